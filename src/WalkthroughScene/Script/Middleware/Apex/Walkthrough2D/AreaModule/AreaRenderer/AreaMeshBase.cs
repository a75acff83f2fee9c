/*
 * AreaMeshBase describes the 2D area shape of one building element. Subclasses override CreateMesh
 * to build a flat Unity mesh, and override GetStorey, GetRoom and GetRegions to say where the
 * shape belongs; the base versions return null, a fixed name or an empty region array. HasRegion
 * compares a given set of regions with GetRegions using a static scratch set. A column's outline
 * has the outlines of the walls it is sunk into cut out of it, and wall-side and opening-side
 * shapes come from wall and opening geometry. The low-head-height shape is built from a room's
 * low-ceiling polygons, flattened to y = 0, with object areas cut out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class AreaMeshBase
    {
        /// <summary>
        /// A shared zero-length array returned when there are no regions, so no new array is
        /// allocated.
        /// </summary>
        protected static readonly BuildingRegion[] EMPTY_REGION = new BuildingRegion[0];
        /// <summary>
        /// Static scratch set shared by every instance. HasRegion clears and refills it on each
        /// call.
        /// </summary>
        static HashSet<BuildingRegion> _tmpRegions = new HashSet<BuildingRegion>();

        public virtual Mesh CreateMesh()
        {
            return null;
        }

        public virtual Storey GetStorey()
        {
            return null;
        }

        public virtual string GetMeshName()
        {
            return "AreaMeshBase";
        }

        public virtual ArchRoom GetRoom()
        {
            return null;
        }

        /// <summary>
        /// Copies the room's regions with ToArray. When GetRoom gives null, it returns the shared
        /// empty array.
        /// </summary>
        protected BuildingRegion[] GetRegionsFromRoom()
        {
            ArchRoom room = GetRoom();
            if (room != null)
            {
                return room.regions.ToArray();
            }
            return EMPTY_REGION;
        }

        public virtual BuildingRegion[] GetRegions()
        {
            return EMPTY_REGION;
        }

        /// <summary>
        /// True if any passed region appears in GetRegions. A null array gives false, and so does
        /// calling with no arguments. Example: GetRegions {R1, R2} with arguments (R3, R2) returns
        /// true on R2.
        /// </summary>
        public bool HasRegion(params BuildingRegion[] regions)
        {
            if (regions == null)
            {
                return false;
            }

            _tmpRegions.Clear();
            _tmpRegions.AddRange(GetRegions());

            foreach (BuildingRegion region in regions)
            {
                if (_tmpRegions.Contains(region))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts the points to PolygonPt and cuts them into the polygon list as a hole.
        /// </summary>
        protected static void InsertHole(List<LinkedList<PolygonPt>> polyList, Vector3[] points)
        {
            Utils.InsertHole(polyList, Utils.ToPolygonPtArray(points), false, false, true);
        }
    }



    public sealed class ColumnAreaMesh : AreaMeshBase
    {
        public ObjectInfo objectInfo;

        public Column column { get { return objectInfo.GetColumn(); } }

        public override Mesh CreateMesh()
        {
            // The column's 2D outline is the outer ring of the polygon.
            List<Vector3> exOutline = column.Get2DOutline().ToList();

            List<LinkedList<PolygonPt>> polyList = new List<LinkedList<PolygonPt>>();
            polyList.Add(Utils.ToPolygonPtLinkedList(exOutline));

            // Holes are only cut when the column is sunk and snapped to a wall. The snapped wall's
            // outline is reversed before it is cut out.
            if (objectInfo.IsSunk())
            {
                if (objectInfo.snappedWall != null)
                {
                    List<Vector3> innerOutline = objectInfo.snappedWall.wall.GetOutline();
                    innerOutline.Reverse();
                    InsertHole(polyList, innerOutline.ToArray());

                    WallVec vec0 = objectInfo.snappedWall.GetWallVec();
                    WallVec vec1 = null;
                    if (objectInfo.snappedWall2 != null)
                    {
                        vec1 = objectInfo.snappedWall2.GetWallVec();
                    }

                    // A joint is looked for only when both snapped walls have wall vectors. The
                    // joint is used only if the two share one.
                    WallJoint joint = null;
                    if (vec0 != null && vec1 != null)
                    {
                        joint = vec0.FindSharedJoint(vec1);
                    }

                    if (joint != null)
                    {
                        // vec1 is reset to null as the starting value for ForEachWallVec. The loop
                        // then cuts every wall at the joint except vec0, whose wall is already
                        // cut, and the second snapped wall is among them.
                        vec1 = null;
                        while ((vec1 = joint.ForEachWallVec(vec1)) != null)
                        {
                            if (vec1 == vec0)
                            {
                                continue;
                            }

                            innerOutline = vec1.wall.GetOutline();
                            innerOutline.Reverse();
                            InsertHole(polyList, innerOutline.ToArray());
                        }
                    }
                }
            }

            // CreatePolygons can return null, so the name is set only on a real mesh.
            Mesh columnMesh = Utils.CreatePolygons(polyList);
            if (columnMesh != null)
            {
                columnMesh.name = "Column";
            }

            return columnMesh;
        }

        public override Storey GetStorey()
        {
            if(objectInfo == null)
            {
                return null;
            }
            return objectInfo.storey;
        }

        public override ArchRoom GetRoom()
        {
            if(objectInfo == null)
            {
                return null;
            }
            return objectInfo.GetRoom();
        }

        public override BuildingRegion[] GetRegions()
        {
            return GetRegionsFromRoom();
        }
    }

    public sealed class WallSideAreaMesh : AreaMeshBase
    {
        public WallSide wallSide;

        /// <summary>
        /// Returns null without a side or wall. Otherwise it builds this side's top mesh, moves it
        /// by the wall's transform and triangulates it.
        /// </summary>
        public override Mesh CreateMesh()
        {
            if(wallSide == null || wallSide.wall == null)
            {
                return null;
            }
            PolyMesh polyMesh = new PolyMesh("WallSide", -1);
            wallSide.wall.CreateWallTopMesh(polyMesh, 0, true, true, false, true, wallSide.GetSideIndex());
            polyMesh.LocalTransform(wallSide.wall.transform);
            return polyMesh.Triangulate();
        }

        public override Storey GetStorey()
        {
            if(wallSide == null)
            {
                return null;
            }
            return wallSide.wall.storey;
        }

        public override ArchRoom GetRoom()
        {
            if(wallSide == null)
            {
                return null;
            }
            return wallSide.room;
        }

        /// <summary>
        /// Regions come from the wall when TryGetWall finds one, and otherwise the shared empty
        /// array is returned.
        /// </summary>
        public override BuildingRegion[] GetRegions()
        {
            Wall wall;
            if (!wallSide.TryGetWall(out wall))
            {
                return EMPTY_REGION;
            }

            return wall.regions.ToArray();
        }
    }

    public sealed class OpeningSideAreaMesh : AreaMeshBase
    {
        OpeningSide openingSide;
        bool isPlaster;

        /// <summary>
        /// isPlaster picks GeneratePlasterMesh; otherwise the XZ mesh of the opening side is used.
        /// </summary>
        public OpeningSideAreaMesh(OpeningSide side, bool isPlaster = false)
        {
            this.isPlaster = isPlaster;
            this.openingSide = side;
        }
        public override Mesh CreateMesh()
        {
            if (isPlaster)
            {
                return openingSide.GeneratePlasterMesh();
            }
            return openingSide.GenerateXZMesh();
        }

        public override Storey GetStorey()
        {
            if (openingSide == null || openingSide.opening == null)
            {
                return null;
            }

            return openingSide.opening.wall.storey;
        }

        public override ArchRoom GetRoom()
        {
            if (openingSide == null || openingSide.side == null)
            {
                return null;
            }

            return openingSide.side.room;
        }

        public override BuildingRegion[] GetRegions()
        {
            Wall wall;
            if (!openingSide.TryGetWall(out wall))
            {
                return EMPTY_REGION;
            }

            return wall.regions.ToArray();
        }
    }

    public sealed class LowHeadHeightAreaMesh : AreaMeshBase
    {
        public ArchRoom room;

        /// <summary>
        /// Returns null without a room or storey. Otherwise it takes the room's polygons below
        /// MainSystem.lowHeadHeight, reverses each, sets every y to 0 and cuts out object areas on
        /// the storey. A null polygon result leaves an empty list that still goes to
        /// CreatePolygons.
        /// </summary>
        public override Mesh CreateMesh()
        {
            if (room == null)
            {
                return null;
            }

            if (GetStorey() == null)
            {
                return null;
            }

            List<LinkedList<PolygonPt>> polyList = new List<LinkedList<PolygonPt>>();
            List<List<Vector3>> results = room.CreateLowCeilingPolygons(MainSystem.lowHeadHeight, true, false, false);

            if (results != null)
            {
                foreach (List<Vector3> pts in results)
                {
                    pts.Reverse();
                    Utils.BatchSetY(pts, 0f);
                    polyList.Add(Utils.ToPolygonPtLinkedList(pts));
                }
            }

            FloorAreaMesh.CutOutObjectAreas(polyList, GetStorey());

            Mesh outputMesh = Utils.CreatePolygons(polyList);
            if(outputMesh != null)
            {
                outputMesh.name = GetMeshName();
            }
            return outputMesh;
        }

        public override string GetMeshName()
        {
            return "LowCeiling";
        }

        public override Storey GetStorey()
        {
            if(room == null)
            {
                return null;
            }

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
