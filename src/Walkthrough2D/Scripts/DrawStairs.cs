/*
 * Creates 2D stair drawings for a structure's 3D stairs and floor holes. Generate wraps every
 * Stairs component under the target and every distinct down-stair hole in a Stairs2D, skipping
 * those whose room can hide preview objects, and adds each to structure.stairs. CallDraw then
 * points Vectrosity at the initial camera, sets up dirty checking, hands the structure to each
 * builder and creates each view. On a SketchStructure it also makes solid stairs selectable.
 * Update builds Stairs2D only for structure.addedStairs that pass Object2DHelper.CanCreate2D,
 * draws them, then appends them to structure.stairs.
 */
using System.Collections.Generic;
using System.Linq;
using Vectrosity;
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public class DrawStairs : IGenerateWalkthrough2D, IUpdateWalkthrough2D
    {
        private W2DStructure structure;
        private SketchStructure sketcher;
        private bool _delay = true;

        public DrawStairs(bool delay = true)
		{
            _delay = delay;
        }

        public void Generate(W2DStructure structure)
        {
            this.structure = structure;
            sketcher = structure as SketchStructure;

            GenerateStairs();
        }

        /// <summary>
        /// PopulateNewStairs clears and returns this same list on every call, so its result is
        /// replaced by the next call.
        /// </summary>
        private static List<Stairs2D> tempStairs = new List<Stairs2D>();
        private void GenerateStairs()
        {
            Transform mapStrParent = structure.wallHolder.transform;
            // The holder's layer is set before any stairs are parented under it.
            mapStrParent.gameObject.layer = structure.assignedLayer;

            // Find 3D model -> pass it to 2D construction class
            Stairs[] sketcherStairs = structure.target.GetComponentsInChildren<Stairs>();
            foreach (Stairs model3D in sketcherStairs)
            {
                ArchRoom room = CameraController.GetObjectInfo(model3D.gameObject).GetRoom();

                // The bool cast is Unity's object conversion, false for a null or destroyed room,
                // so stairs without a room are kept.
                if ((bool)room && room.canHidePreviewObjects)
                {
                    continue;
                }

                structure.stairs.Add(Stairs2D.Create(model3D, mapStrParent, structure.camera));
            }

            var storeys = structure.target.GetComponentsInChildren<ArchRoom>();
            // Each staircase is kept only once, even when several rooms list a hole for it.
            var all3DDownStairs = FindStoreyHoles(storeys);
            foreach (var downStair3D in all3DDownStairs)
            {
                if (downStair3D.archRoom != null && downStair3D.archRoom.canHidePreviewObjects)
                {
                    continue;
                }
                structure.stairs.Add(Stairs2D.Create(downStair3D, mapStrParent, structure.camera));
            }

            CallDraw(structure.stairs);
		}

        private void CallDraw(List<Stairs2D> stairs) {
            VectorLine.SetCamera3D (structure.initialCam.unityCamera);

            foreach (Stairs2D stair2d in stairs)
            {
                stair2d.SetupDirtyChecker(structure.modified3Ds);

                // At most one of these casts succeeds for a given creator; upStairsBuilder may be
                // null and is still passed to TouchStairs.
                UpStairsBuilder upStairsBuilder = stair2d.view.creator as UpStairsBuilder;
                if (upStairsBuilder != null)
                {
                    upStairsBuilder.structure = structure;
                }

                DownStairsBuilder downStairsBuilder = stair2d.view.creator as DownStairsBuilder;
                if (downStairsBuilder != null)
                {
                    downStairsBuilder.structure = structure;
                }

                // Create runs after the builders receive the structure.
                stair2d.view.creator.Create();

                // Only sketch structures get interaction, and only for solid stairs. The touch,
                // resize, bounds and object-info selectables hang off one entity, while the move
                // handler is added to stair2d.entity.
                if (sketcher != null && stair2d.isSolid)
                {
                    IHighlight highlight = new HighlightStairs(stair2d);

                    Selectable stairSelectable = stair2d.entity.AddSelectable(new TouchStairs(structure.mainCamera, upStairsBuilder), highlight);
                    var resize = new ObjectAccordionInfo("Resize", SelectionGroupType.SKETCH_STAIRS);
                    stairSelectable.entity.AddSelectable(resize);

                    ScreenBoundable bounds = new VectorLineBounds(stair2d.lines, sketcher.mainCamera);
                    stairSelectable.entity.AddSelectable(bounds);

                    stair2d.entity.AddSelectable(new MoveStairs(stair2d, highlight));

                    ObjectInfo objInfo = CameraController.GetObjectInfo(stair2d.source);
                    ISelect selectObjInfo = new SelectObjectInfo(sketcher, objInfo, stairSelectable);
                    stairSelectable.entity.AddSelectable(selectObjInfo);

                    stairSelectable.SetElement(SceneTrackers.GetStairs(stair2d.stairs3D));

                    sketcher.selectables.Add(stairSelectable);
                }
            }
        }

        /// <summary>
        /// Returns early when the target is missing. New stairs are drawn before they join
        /// structure.stairs.
        /// </summary>
        public void Update(W2DStructure structure)
        {
            this.structure = structure;
            if (structure != null && structure.target == null)
            {
                return;
            }
            sketcher = structure as SketchStructure;

            List<Stairs2D> newStairs = PopulateNewStairs();
            CallDraw(newStairs);

            foreach(Stairs2D stair in newStairs)
            {
                structure.stairs.Add(stair);
            }
        }

        private List<Stairs2D> PopulateNewStairs()
        {
            tempStairs.Clear();
            List<Stairs2D> stairs = tempStairs;
            Transform parent = structure.wallHolder.transform;
            parent.gameObject.layer = structure.assignedLayer;

            if (structure.addedStairs.Count > 0)
            {
                // Iterates over a copy of addedStairs.
                foreach (Stairs sketcherStair in structure.addedStairs.ToArray())
                {
                    if (Object2DHelper.CanCreate2D(sketcherStair, sketcherStair.element))
                    {
                        stairs.Add(Stairs2D.Create(sketcherStair, parent, structure.camera));
                    }
                }
            }

            return stairs;
        }

        /// <summary>
        /// Deduplicates on the stairs field with a linear Find. If two storeys list a hole for the
        /// same stairs, the hole from the room earliest in the array is kept.
        /// </summary>
        private List<DownStairHoles> FindStoreyHoles(ArchRoom[] rooms)
        {
            List<DownStairHoles> stairHoles = new List<DownStairHoles>();
            foreach (ArchRoom storey in rooms)
            {
                foreach (DownStairHoles stairHole in storey.floorHoles)
                {
                    if (stairHoles.Find(x => x.stairs == stairHole.stairs) == null)
                    {
                        stairHoles.Add(stairHole);
                    }
                }
            }

            return stairHoles;
        }
    }
}
