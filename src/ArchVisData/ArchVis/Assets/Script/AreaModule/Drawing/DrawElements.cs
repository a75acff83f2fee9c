/*
 * Builds and tears down the 2D plan view of the current storey. Wall tops, opening sides and
 * column outlines become three discrete Vectrosity lines. Wall sides, opening sides, bay windows,
 * columns, stairs and rooms each get a MeshCollider, registered in area.raycastableMeshColliders
 * against its AreaMesh. Generate stores what it creates on the AreaModuleStructure (lines,
 * instantiated meshes, color lists), and Clean destroys or clears that state, so Clean belongs
 * between two Generate calls on one structure. Update only redraws the lines while zooming.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D.AreaModule
{
    public class DrawElements : IGenerateWalkthrough2D, IUpdateWalkthrough2D, ICleanWalkthrough2D
    {
        /// <summary>
        /// Set from the structure by Generate and Update; every helper below reads it, so it must
        /// be assigned before they run.
        /// </summary>
        private AreaModuleStructure area;
        /// <summary>
        /// Wall and opening lines are kept on the structure so Clean, given that structure, can
        /// reach them; columnLines lives only on this instance.
        /// </summary>
        private VectorLine wallLines { get => area == null ? null : area.wallLines; set => area.wallLines = value; }
        private VectorLine columnLines;
        private VectorLine openingLines { get => area == null ? null : area.openingLines; set => area.openingLines = value; }

        void ICleanWalkthrough2D.Clean(W2DStructure structure)
        {
            var moduleStructure = structure as AreaModuleStructure;
            if (moduleStructure == null) return;

            // VectorLine.Destroy takes a ref, and properties cannot be passed by ref, hence the
            // locals.
            var currentWallLines = wallLines;
            VectorLine.Destroy(ref currentWallLines);
            var currentOpeningLines = openingLines;
            VectorLine.Destroy(ref currentOpeningLines);
            VectorLine.Destroy(ref columnLines);

            if (moduleStructure.highlighter2D != null) moduleStructure.highlighter2D.Clear();

            if (moduleStructure.rawOpenings != null)
            {
                // Generate allocates a fresh two-element sides array for each raw opening.
                foreach (var raw in moduleStructure.rawOpenings) raw.opening.sides = null;
            }

            if (structure.stairs != null)
            {
                foreach (var stair in structure.stairs)
                {
                    if (stair.cachedMesh != null) { GameObject.Destroy(stair.cachedMesh); stair.cachedMesh = null; }
                }
            }

            if (moduleStructure.createdMesh != null)
            {
                // Each mesh instantiated during Generate is destroyed here before the list is
                // emptied.
                for (int i = moduleStructure.createdMesh.Count - 1; i >= 0; i--) GameObject.Destroy(moduleStructure.createdMesh[i]);
                moduleStructure.createdMesh.Clear();
            }

            if (moduleStructure.wallColors != null) moduleStructure.wallColors.Clear();
            if (moduleStructure.openingColors != null) moduleStructure.openingColors.Clear();
            if (moduleStructure.openingViewLineList != null) moduleStructure.openingViewLineList.Clear();
        }

        void IGenerateWalkthrough2D.Generate(W2DStructure structure)
        {
            // Assigned first because the property accessors and helpers all go through this field.
            area = structure as AreaModuleStructure;

            // Meshes belonging to other storeys are regenerated in bulk here; meshes on this
            // storey are regenerated one by one as they are drawn below.
            UpdateMeshFromOtherStoreys();

            List<WallJoint> wallJoints = MainSystem.shared.currentStorey.joints;
            // Fresh collections each pass; every mesh or collider created below is added to them
            // so Clean can find it.
            area.createdMesh = new List<UnityEngine.Mesh>();
            area.wallColors = new List<WallPointsColor>();
            area.raycastableMeshColliders = new Dictionary<Collider, AreaMesh>();

            // Draw3D on each line below renders against this camera.
            VectorLine.SetCamera3D(structure.mainCamera);

            List<Vector3> wallPoints = new List<Vector3>();
            var visitedWalls = new HashSet<Wall>();

            foreach (WallJoint wallJoint in wallJoints)
            {
                WallVec wallVec = null;
                // ForEachWallVec returns the wall vector after the one passed in, starting from
                // null and ending with null.
                while ((wallVec = wallJoint.ForEachWallVec(wallVec)) != null)
                {
                    var wall = wallVec.wall;
                    // Void walls get no outline, no color entry and no collider.
                    if (wall.isVoid) continue;
                    var wallColor = new WallPointsColor(wall);
                    // Both sides of a wall share one WallPointsColor, which gets one color point
                    // per segment added.
                    AddSidePoints(wall.GetSide(0), ref wallPoints, ref wallColor);
                    AddSidePoints(wall.GetSide(1), ref wallPoints, ref wallColor);
                    visitedWalls.Add(wall);
                    area.wallColors.Add(wallColor);
                }
            }
            wallPoints.BatchSetY(3);
            // LineType.Discrete treats each consecutive pair of points as a separate segment,
            // width 1.
            area.wallLines = wallLines = new VectorLine("WallLines", wallPoints, 1, LineType.Discrete);

            var wallColor32s = new List<Color32>();

            // Colors are appended in the same wall order as the points, so the nth color lines up
            // with the nth segment.
            foreach (var wallColor in area.wallColors)
            {
                wallColor.GetColors(ref wallColor32s);
            }

            wallLines.SetColors(wallColor32s);
            wallLines.Draw3D();
            structure.ParentToGlobalHolder(wallLines.rectTransform);

            List<OpeningLineList> openingViewLineList = area.openingViewLineList = new List<OpeningLineList>();

            // Door lines, flat window tags and opening tags are hidden while this view is built;
            // bay windows stay visible.
            foreach (var tag in area.doors)
            {
                if (tag.openingLines == null) continue;
                foreach (VectorLine line in tag.openingLines) line.active = false;
            }

            foreach (var tag in area.windows)
            {
                if (tag.opening.isBay == false)
                    tag.GetGameObject().SetActive(false);
            }

            foreach (var openingTag in area.openings)
                openingTag.GetGameObject().SetActive(false);

            var openingPoints = new List<Vector3>();
            area.openingColors = new List<WallPointsColor>();
            area.openingSideColliders = new Dictionary<Collider, OpeningSide>();

            // For each raw opening, its cached view lines are recorded, its two sides are
            // outlined, and each side gets a collider on its own GameObject.
            foreach (var rawOpening in area.rawOpenings)
            {
                openingViewLineList.Add(rawOpening.entity.cached.lines);
                var opening = rawOpening.opening;
                opening.sides = new GameObject[2];

                // Must run before oSides is read below.
                OpeningSide.UpdateSides(opening);

                var openingColor = new WallPointsColor(opening.wall);
                // Both opening sides feed one WallPointsColor keyed to the opening's wall.
                GenerateOpeningSidePoints(opening.oSides[0], ref openingPoints, ref openingColor);
                opening.sides[0] = new GameObject();
                structure.ParentToGlobalHolder(opening.sides[0]);

                GenerateOpeningSidePoints(opening.oSides[1], ref openingPoints, ref openingColor);
                opening.sides[1] = new GameObject();
                structure.ParentToGlobalHolder(opening.sides[1]);

                area.openingColors.Add(openingColor);

                // Each side collider is keyed in two maps: to its AreaMesh for raycasts and to its
                // OpeningSide for side lookups.
                AddOpeningSideCollider(opening.oSides[0], opening.sides[0]);
                AddOpeningSideCollider(opening.oSides[1], opening.sides[1]);

                // A bay window without a bay floor gets its own 2D view with a collider built from
                // the floating bay mesh.
                if (opening.isBay && !opening.HasBayFloor)
                {
                    var go = View2D.CreateNew(structure.globalHolder.transform, SceneTrackers.GetWindow(opening.window).entity, null);
                    var c = go.GetGameObject().AddComponent<MeshCollider>();
                    var bayMesh = MainSystem.areaGroups.GetOrAddFloatBay(opening);
                    UpdateDrawableMesh(bayMesh);
                    // The collider gets a copy, tracked in createdMesh so Clean destroys it.
                    var mesh = GameObject.Instantiate(bayMesh.mesh);
                    c.sharedMesh = mesh;
                    // Raised by 1 on Y, as column views are.
                    go.GetTransform().Translate(0, 1, 0);

                    area.createdMesh.Add(mesh);
                    area.raycastableMeshColliders.Add(c, bayMesh);
                }
            }

            openingPoints.BatchSetY(3);
            // Opening outlines are drawn at width 2, wall outlines at width 1.
            openingLines = new VectorLine("OpeningLines", openingPoints, 2, LineType.Discrete);

            wallColor32s = new List<Color32>();

            // With no openings there are no colors, so SetColors is skipped.
            if (area.openingColors.Count > 0)
            {
                foreach (var openingColor in area.openingColors)
                {
                    openingColor.GetColors(ref wallColor32s);
                }
                openingLines.SetColors(wallColor32s);
            }

            openingLines.joins = Joins.Weld;
            openingLines.Draw3D();
            structure.ParentToGlobalHolder(openingLines.rectTransform);

            // The highlighter's group parent is created here and moved under the global holder
            // like the lines.
            GameObject highlightGroupParent = area.highlighter2D.Initialize();
            structure.ParentToGlobalHolder(highlightGroupParent);

            // Stairs, columns and rooms come last; rooms report whether any low-ceiling or
            // unusable-space area exists.
            DrawStairMeshes();
            DrawColumns(area);
            DrawRoomMeshes(structure, out var hasLowCeiling, out var hasUnusableSpace);

            // These legend entries show only when at least one room produced a valid polygon of
            // that kind.
            MainSystem.area2D.legends.EnableLowCeiling(hasLowCeiling);
            MainSystem.area2D.legends.EnableUnusableSpace(hasUnusableSpace);
        }

        private void UpdateMeshFromOtherStoreys()
        {
            foreach (var group in MainSystem.areaGroups.aliveGroups)
            {
                foreach (var mesh in group.allMeshes)
                {
                    var areaMesh = mesh.areaDependency;
                    if (areaMesh == null) continue;
                    // Meshes tied to the target storey are skipped here.
                    if (areaMesh.GetStorey() == area.targetStorey) continue;
                    mesh.GenerateMesh();
                }
            }
        }

        /// <summary>
        /// Regenerates the side's area and plaster meshes, then gives the side holder a collider
        /// built from a copy of the area mesh.
        /// </summary>
        private void AddOpeningSideCollider(OpeningSide openingSide, GameObject side2DHolder)
        {
            var sideMesh = openingSide.areaMesh;
            UpdateDrawableMesh(sideMesh);
            UpdateDrawableMesh(openingSide.plasterMesh);

            var generatedCollider = side2DHolder.AddComponent<MeshCollider>();

            area.raycastableMeshColliders.Add(generatedCollider, sideMesh);
            area.openingSideColliders.Add(generatedCollider, openingSide);

            // The copy is added to createdMesh so Clean destroys it.
            var mesh = generatedCollider.sharedMesh = GameObject.Instantiate(sideMesh.mesh);
            area.createdMesh.Add(mesh);
        }

        /// <summary>
        /// Outlines every column on the current storey as a closed black loop and gives each a
        /// raised 2D view with a collider.
        /// </summary>
        private void DrawColumns(AreaModuleStructure structure)
        {
            List<Vector3> columnPts = new List<Vector3>();

            foreach (var column in SceneTrackers.GetAllColumns())
            {
                if (column.GetObjectInfo().storey != MainSystem.shared.currentStorey) continue;
                Vector3[] corners = column.Get2DOutline();
                int length = corners.Length;

                // Consecutive corners form segments, then the last corner joins the first: 4
                // corners give 3 + 1 = 4 segments, 8 points.
                for (int i = 1; i < length; i++)
                {
                    columnPts.Add(corners[i - 1]);
                    columnPts.Add(corners[i]);
                }
                columnPts.Add(corners[0]);
                columnPts.Add(corners[length - 1]);

                var sceneElement = SceneTrackers.GetColumn(column);

                var columnView = View2D.CreateNew(structure.globalHolder.transform, sceneElement.entity, null);
                var c = columnView.GetGameObject().AddComponent<MeshCollider>();
                UpdateDrawableMesh(column.areaMesh);
                var mesh = GameObject.Instantiate(column.areaMesh.mesh);
                c.sharedMesh = mesh;
                // Raised by 1 on Y, matching the bay window views.
                columnView.GetTransform().Translate(0, 1, 0);
                area.createdMesh.Add(mesh);
                area.raycastableMeshColliders.Add(c, column.areaMesh);
            }

            columnPts.BatchSetY(3);
            columnLines = new VectorLine("ColumnLines", columnPts, 2, LineType.Discrete);

            columnLines.color = Color.black;
            columnLines.joins = Joins.Weld;
            columnLines.Draw3D();
            structure.ParentToGlobalHolder(columnLines.rectTransform);
        }

        /// <summary>
        /// Gives each stair's GameObject a collider shaped by the stair hole: the floor hole for an
        /// up stair, the ceiling hole for a down stair.
        /// </summary>
        private void DrawStairMeshes()
        {
            foreach (var stair in area.stairs)
            {
                var go = stair.GetGameObject();

                MeshCollider generatedCollider = stair.meshCollider;

                // An existing collider on the stair is reused; otherwise one is added.
                if (generatedCollider == null) generatedCollider = go.AddComponent<MeshCollider>();

                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();

                if (stair.upStairs != null)
                {
                    // cachedMesh holds the generated hole so Clean can destroy it.
                    stair.cachedMesh = generatedCollider.sharedMesh = stair.upStairs.GenerateFloorHole();
                    var mesh = stair.stairs3D.areaMesh;
                    area.raycastableMeshColliders.Add(generatedCollider, mesh);
                }

                if (stair.downStairs != null)
                {
                    stair.cachedMesh = generatedCollider.sharedMesh = stair.downStairs.GenerateCeilingHole();
                    var mesh = stair.stairs3D.holeMesh;
                    area.raycastableMeshColliders.Add(generatedCollider, mesh);
                }
            }
        }

        /// <summary>
        /// Builds three meshes per room: the floor, a low-ceiling overlay and an unusable-space
        /// overlay. Each gets a collider keyed to its AreaMesh. The two flags come back true once
        /// any room yields a valid polygon of that kind.
        /// </summary>
        private void DrawRoomMeshes(W2DStructure structure, out bool hasLowCeling, out bool hasUnusableSpace)
        {
            hasLowCeling = false;
            hasUnusableSpace = false;

            var mainSystem = MainSystem.shared;

            var parent = structure.roomHolder.transform;

            foreach (var ceilingRef in structure.rooms)
            {
                // Rooms without a floor get no meshes and do not affect either flag.
                if (ceilingRef.IsFloorMissing) continue;

                var archRoom = ceilingRef.archRoom;

                var floorAreaMesh = archRoom.floorAreaMesh;
                var floorMesh = floorAreaMesh.areaDependency;
                UpdateDrawableMesh(floorAreaMesh);
                var newMesh = floorMesh.CreateMesh();
                area.createdMesh.Add(newMesh);
                RoomReference.Create2DRoom(parent, ceilingRef, newMesh);

                // The room's own collider takes the new floor mesh.
                ceilingRef.collider.sharedMesh = newMesh;
                area.raycastableMeshColliders.Add(ceilingRef.collider, archRoom.floorAreaMesh);

                var ceilingAreaMesh = archRoom.ceilingAreamesh;
                UpdateDrawableMesh(ceilingAreaMesh);
                var oCeiling = new GameObject();
                var oMeshFilter = oCeiling.AddComponent<MeshFilter>();
                var oRenderer = oCeiling.AddComponent<MeshRenderer>();

                // The low-ceiling overlay is drawn with the shared low-ceiling material.
                oRenderer.sharedMaterial = HighlightFinalize.lowCeilingMaterial;

                structure.ParentToGlobalHolder(oCeiling);

                var oGeneratedCollider = oCeiling.AddComponent<MeshCollider>();
                var oMesh = ceilingAreaMesh.areaDependency.CreateMesh();
                // The flag is only set, never cleared, across rooms; a null ceiling mesh leaves it
                // unchanged.
                hasLowCeling = hasLowCeling || oMesh != null && oMesh.HasValidPolygon();
                oMeshFilter.sharedMesh = oGeneratedCollider.sharedMesh = oMesh;
                area.createdMesh.Add(oMesh);
                area.raycastableMeshColliders.Add(oGeneratedCollider, ceilingAreaMesh);

                var unusableGO = new GameObject(archRoom.roomName + " -UnusableSpace");
                var unusableCollider = unusableGO.AddComponent<MeshCollider>();
                UpdateDrawableMesh(archRoom.unusableAreaMesh);
                structure.ParentToGlobalHolder(unusableGO);
                // A copy of the unusable-area mesh, shared by filter and collider and tracked in
                // createdMesh.
                var unusableMesh = GameObject.Instantiate(archRoom.unusableAreaMesh.mesh);

                hasUnusableSpace = hasUnusableSpace || unusableMesh.HasValidPolygon();

                unusableGO.AddComponent<MeshFilter>().sharedMesh
                    = unusableCollider.sharedMesh
                    = unusableMesh;

                unusableGO.AddComponent<MeshRenderer>().sharedMaterial
                    = HighlightFinalize.unusableMaterial;

                area.createdMesh.Add(unusableMesh);

                area.raycastableMeshColliders.Add(unusableCollider, archRoom.unusableAreaMesh);
            }
        }

        static void AddLineOnPts(LineXZ line, ref List<Vector3> openingPts)
        {
            openingPts.Add(line.startPt);
            openingPts.Add(line.endPt);
        }

        /// <summary>
        /// Adds a closed outline for each top polygon of one wall side, then a collider for that
        /// side under the wall holder. Returns early on a null side or a side with no wall.
        /// </summary>
        void AddSidePoints(WallSide side, ref List<Vector3> points, ref WallPointsColor colors)
        {
            if (side == null) return;
            var wall = side.wall;
            if (wall == null) return;
            // The side index picks which side's top polygons are built.
            var topLoops = wall.CreateWallTopPolygons(0, false, true, false, true, side.GetSideIndex());
            var t = wall.transform;

            foreach (var wallTopPolygon in topLoops)
            {
                var length = wallTopPolygon.Count;
                // Polygons with fewer than 3 points are skipped, so degenerate loops add no points
                // or colors.
                if (length < 3) continue;

                // A 4-point polygon gives 3 segments here plus a closing one below: 8 points and 4
                // color points.
                for (int i = 1; i < length; i++)
                {
                    points.Add(Utils.LocalTransformPt(t, wallTopPolygon[i - 1]));
                    points.Add(Utils.LocalTransformPt(t, wallTopPolygon[i]));
                    colors.AddColorPoint();
                }

                // Closing segment from the first point to the last.
                points.Add(Utils.LocalTransformPt(t, wallTopPolygon[0]));
                points.Add(Utils.LocalTransformPt(t, wallTopPolygon[length - 1]));
                colors.AddColorPoint();
            }

            var areaMesh = side.areaMesh;
            UpdateDrawableMesh(areaMesh);

            // The collider's GameObject is named after the side.
            var gameObject = new GameObject(side.ShortName() + "_Collider");
            var generatedCollider = gameObject.AddComponent<MeshCollider>();
            var mesh = GameObject.Instantiate(areaMesh.mesh);
            generatedCollider.sharedMesh = mesh;
            area.createdMesh.Add(mesh);
            area.raycastableMeshColliders.Add(generatedCollider, areaMesh);
            area.ParentToWallHolder(generatedCollider.gameObject);
        }

        /// <summary>
        /// Adds an open polyline for one opening side: n mesh points give n - 1 segments with no
        /// closing segment, and fewer than 2 points add nothing.
        /// </summary>
        private void GenerateOpeningSidePoints(OpeningSide side, ref List<Vector3> points, ref WallPointsColor colors)
        {
            var meshPoints = side.GenerateMeshPoints();

            for (int i = 1; i < meshPoints.Length; i += 1)
            {
                points.Add(meshPoints[i - 1]);
                points.Add(meshPoints[i]);

                colors.AddColorPoint();
            }
        }

        /// <summary>
        /// Only while zooming: labels resize and each existing line is redrawn.
        /// </summary>
        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            area = structure as AreaModuleStructure;

            if (structure.zoomPanState.isZooming)
            {
                foreach (var label in structure.roomLabels)
                {
                    label.SetFontSize();
                }

                if (wallLines != null) wallLines.Draw3D();
                if (openingLines != null) openingLines.Draw3D();
                if (columnLines != null)
                {
                    columnLines.Draw3D();
                }
            }
        }

        /// <summary>
        /// Regenerates the AreaMesh before its mesh is copied or read by the callers.
        /// </summary>
        private static void UpdateDrawableMesh(Walkthrough2D.AreaModule.AreaMesh areaMesh)
        {
            areaMesh.GenerateMesh();
        }
    }
}
