/*
 * Builds the floor-area mesh of a bay window opening from the inner edges of its sub-panels, and
 * resolves storey and regions through the opening's wall.
 */
using static BayWindow3DBuilder;
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class FloatingbayMesh : AreaMeshBase
    {
		public Opening opening;

        public override Mesh CreateMesh()
        {
            if (opening.bay == null)
                return null;

            // Each sub-panel adds its internal side's start and end points, giving the outline in
            // panel order.
            List<Vector3> vector3s = new List<Vector3>();
			foreach (SubPanel subpanel in opening.bay.areaPanel)
            {
				vector3s.Add(subpanel.noWallInternalSide.startPt);
				vector3s.Add(subpanel.noWallInternalSide.endPt);
            }

            // The list is reversed when the directed area's y is negative, so every bay outline
            // has the same winding before it is flattened to y = 0 and turned into a polygon.
            if (vector3s.ToArray().GetDirectedArea().y < 0f)
            {
                vector3s.Reverse();
            }
            vector3s.BatchSetY(0);
            return Utils.CreatePolygon(vector3s.ToArray(), true);
        }

        public override Storey GetStorey()
        {
            if (opening == null)
                return null;

            return opening.wall.storey;
        }

        public override BuildingRegion[] GetRegions()
        {
            // Without a wall, the shared EMPTY_REGION array is returned.
            if (!opening.TryGetWall(out Wall wall))
                return EMPTY_REGION;

            return wall.regions.ToArray();
        }
    }
}
