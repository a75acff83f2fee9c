/*
 * Makes the flat mesh of a stair's ceiling opening, and takes storey and room from the room that
 * owns that ceiling hole.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class HoleAreaMesh : AreaMeshBase
    {
        public Stairs stairs;

        public override Mesh CreateMesh()
        {
            // Hole 0 comes in the stairs' local space; each point is moved to world space with the
            // stairs' transform and then set to y = 0.
            Vector3[] vector3s = stairs.GetCeilingHole(0);
            if (vector3s == null)
                return null;

            for (int i = 0; i < vector3s.Length; i++)
            {
                vector3s[i] = stairs.transform.TransformPoint(vector3s[i]);
            }
            
            Utils.BatchSetY(ref vector3s, 0f);

            PolyMesh polyMesh = new PolyMesh("Hole", -1);
            // The outline is reversed before it is added, unlike StairAreaMesh, which adds its
            // polygon as returned.
            System.Array.Reverse(vector3s);
            polyMesh.AddPolygon(vector3s);
            return polyMesh.Triangulate();
        }

        public override Storey GetStorey()
        {
            if (stairs == null || stairs.ceilingHole == null)
                return null;

            return stairs.ceilingHole.archRoom.storey;
        }

        public override ArchRoom GetRoom()
        {
            if (stairs == null || stairs.ceilingHole == null)
                return null;

            return stairs.ceilingHole.archRoom;
        }

        public override BuildingRegion[] GetRegions()
        {
            return GetRegionsFromRoom();
        }
    }
}
