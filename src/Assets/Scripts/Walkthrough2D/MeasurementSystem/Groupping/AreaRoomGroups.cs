/*
 * Builds one room group for each room that owns meshes in an area group. Rooms with a hidden floor
 * or an invisible polygon are skipped, and each kept group refreshes its own mesh set straight
 * away. SortedRooms searches again on every call and returns the groups with those on a chosen
 * storey first. Static lists act as scratch buffers and are cleared before it returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Walkthrough2D.AreaModule
{
    public sealed class AreaRoomGroups
    {
        public static readonly RoomGroup[] EMPTY = new RoomGroup[0];
        /// <summary>
        /// Shared scratch list for SortedRooms, emptied before SortedRooms returns.
        /// </summary>
        private static List<RoomGroup> _sortedRooms = new List<RoomGroup>();
        private static HashSet<AreaMesh> _roomedMesh = new HashSet<AreaMesh>();
        private static HashSet<AreaMesh> _unroomedMesh = new HashSet<AreaMesh>();

        private AreaGroup area;
        private ArchRoom[] roomSource;
        /// <summary>
        /// Reused on every search. GetRoomsOnArea returns this same list, so a later FindRooms or
        /// SortedRooms call clears and refills a list a caller may still hold.
        /// </summary>
        List<RoomGroup> _rooms = new List<RoomGroup>(EMPTY);
       
        public AreaRoomGroups(AreaGroup area)
        {
            this.area = area;
        }

        private List<RoomGroup> FindRooms()
        {
            var finder = new FindRoomsOnArea(this.area);
            roomSource = finder.Search();
            _rooms.Clear();
            foreach (ArchRoom r in roomSource)
            {
                if (r.IsFloorHidden() || !r.IsVisiblePolygon()) continue;
                var rg = new RoomGroup(r, this.area);
                rg.UpdateGroup();
                _rooms.Add(rg);
            }
            return _rooms;
        }


        public RoomGroup[] SortedRooms(Storey topPriority)
        {
            FindRooms();
            int i = 0;
            // Inserting at a moving index keeps top-storey groups in their found order ahead of
            // the rest: A(top), B, C(top) gives A, C, B.
            foreach (RoomGroup rg in _rooms)
            {
                if (rg.storey == topPriority)
                {
                    _sortedRooms.Insert(i, rg);
                    ++i;
                }
                else _sortedRooms.Add(rg);

                _roomedMesh.AddRange(rg.allMeshes);
            }

            bool hasIgnore = false;
            foreach (AreaMesh areaMesh in area.allMeshes)
            {
                if (!_roomedMesh.Contains(areaMesh))
                {
                    _unroomedMesh.Add(areaMesh);
                    hasIgnore = true;
                }
            }

            var result = _sortedRooms.ToArray();
            
            _sortedRooms.Clear();
            _roomedMesh.Clear();

            return result;
        }

        public List<RoomGroup> GetRoomsOnArea()
        {
            return this.FindRooms();
        }
    }
}
