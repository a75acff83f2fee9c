/*
 * Gathers the rooms that own at least one mesh of an area group. Meshes without a room are
 * skipped, and the static set keeps each room once even when several of its meshes belong to the
 * group.
 */
using System.Collections.Generic;

namespace Walkthrough2D.AreaModule
{
    public sealed class FindRoomsOnArea : FindRooms
    {
        private static HashSet<ArchRoom> temporaryRooms = new HashSet<ArchRoom>();

        private AreaGroup group;
        public FindRoomsOnArea(AreaGroup target) 
        {
            group = target;
        }

        public ArchRoom[] Search()
        {
            foreach (AreaMesh am in this.group.allMeshes)
            {
                ArchRoom ar;
                if (am.TryGetRoom(out ar)) temporaryRooms.Add(ar);
            }

            return temporaryRooms.ToCleanArray();
        }
    }
}
