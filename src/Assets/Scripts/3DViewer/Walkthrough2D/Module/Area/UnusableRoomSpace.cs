/*
 * Builds the mesh of the space in one room that columns make unusable. CreateMesh gathers the
 * storey's columns related to the room into a static set shared by all instances. For each column
 * it builds the unusable outline for that room, cuts out other columns whose effect squares
 * overlap it, and triangulates all outlines into one mesh named UnusableSpace. The set is cleared
 * at the end of each call, so the next call starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class UnusableRoomSpace : AreaMeshBase
    {
        public ArchRoom archRoom;
        /// <summary>
        /// Static and shared by every instance; CreateMesh fills and clears it within one call.
        /// </summary>
        private static HashSet<ObjectInfo> columns = new HashSet<ObjectInfo>();

        public override Mesh CreateMesh()
        {
            Storey storey = GetStorey();
            ArchRoom target = GetRoom();
            if (storey == null)
                return null;

            if (target == null)
                return null;

            PolyMesh polyMesh = new PolyMesh(null, -1);
            // A column is kept when any room found through its relatedRoom is the target room; the
            // set holds each column only once.
            for (ObjectInfo o = storey.firstObject; o != null; o = o.nextInStorey)
            {
                if (o.GetColumn() == null)
                    continue;

                List<ArchRoom> rooms = o.relatedRoom.FindRooms();
                foreach (ArchRoom room in rooms)
                {
                    if (room == target)
                    {
                        columns.Add(o);
                        break;
                    }
                }
            }

            foreach (ObjectInfo column in columns)
            {
                // The target room is passed to the outline lookup, and columns that return no
                // outline are skipped.
                List<List<Vector2>> polygons = column.GetUnusableAreaOutline(MainSystem.unusableAreaThreshold, null, target);
                if (polygons == null)
                    continue;

                // Outlines are lifted to y = 0.5 before the other columns are cut from them.
                List<LinkedList<PolygonPt>> polyList = ConvertPolygonsToPolyList(polygons, 0.5f);
                CutOtherColumns(column, columns, polyList);
                polyMesh.AddPolygons(polyList);
            }

            columns.Clear();

            Mesh mesh = new Mesh();
            mesh.name = GetMeshName();
            return polyMesh.Triangulate(mesh, 0.001f);
        }

        private List<LinkedList<PolygonPt>> ConvertPolygonsToPolyList(List<List<Vector2>> polygons, float yPos)
        {
            List<LinkedList<PolygonPt>> polylists = new List<LinkedList<PolygonPt>>();
            foreach (List<Vector2> polygon in polygons)
            {
                List<Vector3> points = polygon.To3D(yPos);
                polylists.Add(Utils.ToPolygonPtLinkedList(points));
            }
            return polylists;
        }

        /// <summary>
        /// Cuts the outline of every other collected column whose effect square overlaps the
        /// target's out of the polygons.
        /// </summary>
        private void CutOtherColumns(ObjectInfo target, IEnumerable<ObjectInfo> allColumns, List<LinkedList<PolygonPt>> polygons)
        {
            foreach (ObjectInfo other in allColumns)
            {
                if (target == other)
                    continue;

                if (other.IsSunk() || other.GetRoom() != archRoom)
                {
                    other.IsObjectSunkInRoom(archRoom);
                }

                if (AreColumnEffectOverlapping(target, other))
                {
                    CutColumnFromSpace(other.GetColumn(), polygons);
                }
            }
        }

        private static bool AreColumnEffectOverlapping(ObjectInfo target, ObjectInfo other)
        {
            Rect rect1 = GetColumnXZEffectRect(target);
            Rect rect2 = GetColumnXZEffectRect(other);
            return rect1.Overlaps(rect2);
        }

        /// <summary>
        /// The square's side is the dimension on the axis picked by Utils.GetMajorAxis plus the
        /// threshold on both sides: a column 0.6 wide on that axis with a threshold of 0.5 gives a
        /// 1.6 square.
        /// </summary>
        private static Rect GetColumnXZEffectRect(ObjectInfo objInfo)
        {
            Rect rect = new Rect();
            rect.center = objInfo.transform.position.To2D();
            Vector2 dim = objInfo.dimensions.To2D();
            
            int maxDimAxis = Utils.GetMajorAxis(dim);
            float maxDim = dim[maxDimAxis] + MainSystem.unusableAreaThreshold * 2f;
            rect.size = new Vector2(maxDim, maxDim);

            return rect;
        }

        /// <summary>
        /// The outline is reversed before insertion, as FloorAreaMesh does for columns.
        /// </summary>
        private void CutColumnFromSpace(Column column, List<LinkedList<PolygonPt>> polyList)
        {
            Vector3[] outlinePt = column.GetOutline(false, true);
            System.Array.Reverse(outlinePt);
            InsertHole(polyList, outlinePt);
        }

        public override string GetMeshName()
        {
            return "UnusableSpace";
        }

        public override Storey GetStorey()
        {
            return archRoom.storey;
        }

        public override ArchRoom GetRoom()
        {
            return archRoom;
        }

        public override BuildingRegion[] GetRegions()
        {
            return GetRegionsFromRoom();
        }
    }
}
