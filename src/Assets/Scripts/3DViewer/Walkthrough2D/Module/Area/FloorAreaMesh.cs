/*
 * Builds the usable floor mesh of one room from the room's floor polygon, flattened to y = 0.
 * Low-ceiling areas, floor holes, stair openings, columns and the unusable margins around columns
 * are cut out of it as holes. CreateMesh copies the polygon, then CutOtherAreas removes the room's
 * own holes and CutOutObjectAreas removes holes for objects on the storey. The result is
 * triangulated into one mesh named Floor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class FloorAreaMesh : AreaMeshBase
    {
        public ArchRoom room;

        /// <summary>
        /// Returns null when there is no room or storey, but returns an empty mesh named Floor when
        /// the room's floor is hidden or its polygon is not visible.
        /// </summary>
        public override Mesh CreateMesh()
        {
            ArchRoom targetRoom = room;
            if (room == null)
                return null;

            Storey storey = GetStorey();
            if (storey == null)
                return null;

            Mesh mesh = new Mesh();
            mesh.name = "Floor";
            if (storey == null || targetRoom == null || targetRoom.IsFloorHidden() || !targetRoom.IsVisiblePolygon())
                return mesh;

            targetRoom.CreateFill(false, true);

            // Holes are inserted into the list returned by CopyPolygons, which is read after
            // CreateFill(false, true) has run on the room.
            List<LinkedList<PolygonPt>> polyList = targetRoom.areaCalcFloorPolygon.CopyPolygons();
            polyList.BatchSetY(0f);
            CutOtherAreas(polyList);
            CutOutObjectAreas(polyList, storey);

            return polyList.CreatePolygons(false, (GameObject)null, mesh);
        }

        /// <summary>
        /// Cuts holes for the parts of the room lower than MainSystem.lowHeadHeight and for each
        /// entry in the room's floorHoles.
        /// </summary>
        private void CutOtherAreas(List<LinkedList<PolygonPt>> polygons)
        {
            if (IsPolygonListInvalid(polygons))
                return;

            List<List<Vector3>> lowHeadPoints = room.CreateLowCeilingPolygons(MainSystem.lowHeadHeight, true, false, false);
            if (lowHeadPoints != null)
            {
                for (int i = 0; i < lowHeadPoints.Count; i++)
                {
                    InsertHole(polygons, lowHeadPoints[i].ToArray());
                }
            }

            foreach (DownStairHoles holes in room.floorHoles)
            {
                InsertHole(polygons, holes.holes);
            }
        }

        /// <summary>
        /// Walks the storey's linked object list. A stair adds its floor hole as returned, while a
        /// column adds its outline and the unusable-area outlines around it, both reversed before
        /// insertion. Unusable areas are looked up only for objects that are columns.
        /// </summary>
        public static void CutOutObjectAreas(List<LinkedList<PolygonPt>> polygons, Storey storey)
        {
            if (IsPolygonListInvalid(polygons))
                return;

            for (ObjectInfo o = storey.firstObject; o != null; o = o.nextInStorey)
            {
                Stairs stairs = o.GetStairs();
                if (stairs != null)
                {
                    Vector3[] floorHole = stairs.GetFloorHole();
                    InsertHole(polygons, floorHole);
                }

                Column column = o.GetColumn();
                if (column != null)
                {
                    Vector3[] columnOutline = column.GetOutline(false, true);
                    System.Array.Reverse(columnOutline);
                    InsertHole(polygons, columnOutline);

                    List<List<Vector2>> unusableArea = o.GetUnusableAreaOutline(MainSystem.unusableAreaThreshold);
                    if (unusableArea != null)
                    {
                        foreach (List<Vector2> item in unusableArea)
                        {
                            Vector3[] points = item.To3D(0f).ToArray();
                            System.Array.Reverse(points);
                            InsertHole(polygons, points);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty list means there is nothing to cut, so both cutting steps return early.
        /// </summary>
        private static bool IsPolygonListInvalid(List<LinkedList<PolygonPt>> polyList)
        {
            return polyList == null || polyList.Count == 0;
        }

        public override Storey GetStorey()
        {
            if (room == null)
                return null;

            return room.storey;
        }

        public override ArchRoom GetRoom()
        {
            return room;
        }

        public override BuildingRegion[] GetRegions()
        {
            return GetRegionsFromRoom();
        }
    }
}
