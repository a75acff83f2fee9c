/*
 * Handles a finished click that is not over UI and not a drag by choosing one area mesh on the
 * current storey and toggling it in the selected area group. It first raycasts on the area layer
 * and maps the hit collider to a mesh and, if there is one, an opening side. If nothing is hit, it
 * falls back to the nearest non-void wall within a small threshold and resolves the wall side and
 * any opening under the click. Both paths can swap to the opening side's plaster mesh and reject
 * the click with a warning when the mesh conflicts with a group or lies outside the current
 * region. A mesh that belongs to a room selects the room's related areas instead.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class FindNearestSelection : IUpdateWalkthrough2D
    {
        /// <summary>
        /// Assigned at the start of each qualifying Update, because IgnoreSelection reads it; the
        /// helpers are only meaningful after that assignment.
        /// </summary>
        private AreaModuleStructure areaStructure;

        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            InputState input = structure.input;

            if (!input.clickEnd) return;

            if (input.clickCycleOverUI) return;

            Storey activeLevel = MainSystem.shared.currentStorey;

            if (activeLevel == null) return;

            var areaStructure = this.areaStructure = structure as AreaModuleStructure;
            if (areaStructure.isTransitioning) return;

            if (areaStructure.sideBar.selectedEntry == null) return;

            if (input.didDrag) return;

            Wall wall = null;
            Wall nearestWall = null;
            float nearestDist = float.PositiveInfinity;

            Ray ray = structure.camera.unityCamera.ScreenPointToRay(input.clickCurrentScreenPosition);
            // Holds only the first hit that Physics.Raycast reports, so the loop below checks at
            // most one collider.
            var hits = new RaycastHit[1];
             
            ObjectInfo columnInfo = null;

            var elements = areaStructure.elements;
            bool didHitMesh = false;

            AreaMesh targetMesh = null;
            OpeningSide targetOpeningSide = null;

            if (Physics.Raycast(ray, out hits[0], float.PositiveInfinity, UnityLayer.AreaMask))
            {
                AreaMesh hitMesh = null;
                foreach (var hit in hits)
                {
                    if (areaStructure.raycastableMeshColliders.TryGetValue(hit.collider, out hitMesh))
                    {
                        // TryGetValue leaves targetOpeningSide null when the collider is a plain
                        // area mesh rather than an opening side.
                        areaStructure.openingSideColliders.TryGetValue(hit.collider, out targetOpeningSide);
                        targetMesh = hitMesh;
                        didHitMesh = true;
                        break;
                    }
                }
            }

            var currentSelection = MainSystem.areaGroups.selected;

            // This runs before the conflict and region checks, so those checks judge the plaster
            // mesh when the swap happens.
            TrySwitchToPlaster(targetOpeningSide, currentSelection, ref targetMesh);

            //If has previous select for the same group in the same storey, show a message
            if (targetMesh != null)
            {
                if (HasPreviousSelection(targetMesh, currentSelection)) return;
            }

            // IgnoreSelection returns false for a null mesh, so a raycast miss still reaches the
            // wall fallback below.
            if (IgnoreSelection(targetMesh)) return;

            // The wall search runs only when the raycast found no registered mesh.
            if (!didHitMesh)
            {
                // The threshold is 0.5 centimetres converted through the current camera. A wall
                // must be closer than this to count.
                float threshold = ScalarConversion.CentimeterToUnityDistance(areaStructure.camera, .5f);

                while ((wall = CameraController.self.ForEachWall(wall)) != null)
                {
                    if (wall.storey != activeLevel) continue;
                    if (wall.isVoid) continue;

                    float distToWall = wall.GetDistanceFromWall(input.clickCurrentWorldPosition, true);

                    // Both comparisons are strict, so on a tie the wall enumerated first is kept.
                    // For example, with a threshold of 0.2 and walls at 0.15 and 0.1, the wall at
                    // 0.1 wins.
                    if (distToWall < nearestDist && distToWall < threshold)
                    { 
                        nearestWall = wall;
                        nearestDist = distToWall;
                    }
                }
            }

            if (columnInfo != null)
            {
                var mesh = columnInfo.GetColumn().areaMesh;
                var willMark = !elements.IsMeshHighlighted(mesh);
                elements.OnClickArea(mesh, willMark, currentSelection, true);
            }
            else if (targetMesh != null)
            {
                //If the selected mesh is from "the room" it self, select based on room, otherwise as usual way
                ArchRoom room;
                if (targetMesh.TryGetRoom(out room))
                {
                    room.SelectRelatedAreas(currentSelection, false, true, false);
                }
                else
                {
                    var mesh = targetMesh;
                    var willMark = !elements.IsMeshHighlighted(mesh);
                    elements.OnClickArea(mesh, willMark, currentSelection, true);
                }
            }
            else if (nearestWall != null)
            {
                var worldPt = input.clickCurrentWorldPosition;
                var distFromStart = nearestWall.GetDistanceFromWorldPt(worldPt, true);
                // This is the point on the wall's line at the click's distance along the wall.
                // GetSide compares it with the click to decide which face was hit.
                var localPt = nearestWall.ParametricToStoreySpace(new Vector3(distFromStart, 0, 0));

                var wallSide = nearestWall.GetSide(worldPt, localPt);
                var parametricPt = nearestWall.StoreySpaceToParametric(worldPt);
                Opening targetOpening = null;

                foreach (var opening in nearestWall.openings)
                {
                    // The bounds are inclusive and the first matching opening wins. For example, x
                    // = 1.2 falls in an opening spanning 1.0 to 1.8.
                    if (parametricPt.x >= opening.startDist && parametricPt.x <= opening.endDist)
                    {
                        targetOpening = opening;
                        break;
                    }
                }

                if (targetOpening != null && wallSide != null)
                {
                    targetOpeningSide = targetOpening.GetOpeningSide(wallSide);
                }

                AreaMesh areamesh = null;

                // An opening side's mesh takes precedence over the plain wall side's mesh.
                if(targetOpeningSide != null)
                {
                    areamesh = targetOpeningSide.areaMesh;
                }
                else if(wallSide != null)
                {
                    areamesh = wallSide.areaMesh;
                }
                
                // The fallback mesh is found only after the earlier checks ran with a null mesh,
                // so the plaster swap, conflict check and region check are repeated here.
                TrySwitchToPlaster(targetOpeningSide, currentSelection, ref areamesh);
                if (areamesh != null)
                {
                    if (HasPreviousSelection(areamesh, currentSelection)) return;
                }
                if (IgnoreSelection(areamesh)) return;
                var willmark = !elements.IsMeshHighlighted(areamesh);
                elements.OnClickArea(areamesh, willmark, currentSelection, true);
            }
        }

        private bool IgnoreSelection(AreaMesh targetMesh)
        {
            var currRegion = areaStructure.currentRegion;
            // The click is ignored only when both a mesh and a current region exist and the mesh's
            // dependency does not include that region.
            var ignore = targetMesh != null && currRegion != null && targetMesh.areaDependency.HasRegion(currRegion) == false;
            if (ignore) NotificationController.ShowNonPersistent("Element is not on " + currRegion.name, "warning", Color.red);
            return ignore;
        }

        private void TrySwitchToPlaster(OpeningSide side, AreaGroup area, ref AreaMesh mesh)
        {
            if (side == null)
            {
                return;
            }

            // The mesh is replaced only when the given group already contains the plaster mesh.
            // Otherwise the caller's mesh is left unchanged.
            if (area.IsContain(side.plasterMesh)) mesh = side.plasterMesh;
        }

        /// <returns>True if has previous selection</returns>
        private bool HasPreviousSelection(AreaMesh areaMesh, AreaGroup selectedGroup)
        {
            // A non-null result names the conflicting group in the warning. Returning true makes
            // Update stop without changing the selection.
            var contained = areaMesh.GetConfictGroup(selectedGroup);
            if (contained != null)
            {
                ShowSelectionOverride(contained.areaName);
                return true;
            }
            return false;
        }

        private void ShowSelectionOverride(string groupName)
        {
            NotificationController.ShowNonPersistent("Element is already assigned on " + groupName, "warning", Color.red);
        }
    }
}
