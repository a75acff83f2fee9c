/*
 * Records, for one room, which area groups each candidate AreaMesh is explicitly part of.
 * GetResult is the only way to build an instance: it sets the room, scans the meshes once, and
 * GetExplicitArea then answers lookups, returning null for a null mesh or one with no explicit
 * group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class ExplicitSideSelections
    {
        private ExplicitSideSelections() { }

        private Dictionary<AreaMesh, HashSet<AreaGroup>> explicitElements = new Dictionary<AreaMesh, HashSet<AreaGroup>>();

        private ArchRoom archRoom;

        public static ExplicitSideSelections GetResult(ArchRoom targetRoom, IEnumerable<AreaMesh> toCheck)
        {
            var result = new ExplicitSideSelections();
            result.archRoom = targetRoom;
            result.Find(toCheck);
            return result;
        }

        public HashSet<AreaGroup> GetExplicitArea(AreaMesh areaMesh)
        {
            if (areaMesh == null) return null;
            HashSet<AreaGroup> result = null;
            explicitElements.TryGetValue(areaMesh, out result);
            return result;
        }

        private void Find(IEnumerable<AreaMesh> toCheck)
        {
            foreach (var mesh in toCheck)
            {
                if (mesh == null) continue;
                var groups = mesh.groups;
                var room = archRoom;
                // A null room or room floor skips every mesh, leaving the result empty.
                if (room == null || room.floorAreaMesh == null) continue;
                foreach (var toTest in groups)
                {
                    if (mesh.IsExplicitInGroup(toTest)) AddExplicitElement(mesh, toTest);
                }
            }
        }

        /// <summary>
        /// Creates the mesh's set on first use; adding a group twice keeps one entry.
        /// </summary>
        private void AddExplicitElement(AreaMesh mesh, AreaGroup area)
        {
            HashSet<AreaGroup> areaSet;
            if (explicitElements.TryGetValue(mesh, out areaSet) == false)
            {
                areaSet = new HashSet<AreaGroup>();
                explicitElements.Add(mesh, areaSet);
            }
            areaSet.Add(area);
        }
    }
}
