/*
 * Makes a flat mesh from the stairs' top-view outline, set to y = 0 and triangulated as given,
 * with storey and room taken from the stairs.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class StairAreaMesh : AreaMeshBase
    {
        public Stairs stairs;

        public override Mesh CreateMesh()
        {
            Vector3[] vector3s = stairs.GetTopViewPolygon();
            Utils.BatchSetY(ref vector3s, 0f);
            PolyMesh polyMesh = new PolyMesh("Stairs", -1);
            polyMesh.AddPolygon(vector3s);
            return polyMesh.Triangulate();
        }

        public override Storey GetStorey()
        {
            if (stairs == null)
                return null;

            return stairs.GetStorey();
        }

        public override ArchRoom GetRoom()
        {
            if (stairs == null)
                return null;

            // The room comes from the stairs' ObjectInfo, and GetRegions derives the regions from
            // it through GetRegionsFromRoom.
            return stairs.GetObjectInfo().GetRoom();
        }

        public override BuildingRegion[] GetRegions()
        {
            return GetRegionsFromRoom();
        }
    }
}
