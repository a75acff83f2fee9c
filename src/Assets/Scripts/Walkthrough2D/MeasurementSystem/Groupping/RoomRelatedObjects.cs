/*
 * Gathers every area mesh tied to a room. That means the floor if asked for, both faces of its
 * perimeter walls, the area and plaster meshes on both sides of its openings, its stairs, columns
 * and their holes, and its ceiling and unusable area. Populate clears and rebuilds the set on each
 * call, then removes nulls. The all property exposes the same live set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class RoomRelatedObjects
    {
        public ArchRoom archRoom { get; private set; }
        private HashSet<AreaMesh> allMesh = new HashSet<AreaMesh>();

        public RoomRelatedObjects(ArchRoom room)
        {
            this.archRoom = room;
        }

        public IEnumerable<AreaMesh> all { get { return this.allMesh; } }

        /// <summary>
        /// Populate() without an argument leaves the floor out. Populate(true) includes it.
        /// </summary>
        public void Populate(bool includeFloor = false)
        {
            allMesh.Clear();
            if (includeFloor)
                allMesh.Add(this.archRoom.floorAreaMesh);
            AddPerimeterSides();
            AddObjects();
            AddRoomMeshes();
            allMesh.RemoveNull();
        }

        private void AddObjects()
        {
            Stairs[] roomStairs;
            Column[] roomColumns;
            FindRoomObjects.GetStairsAndColumns(this.archRoom, out roomStairs, out roomColumns);
            foreach (Stairs s in roomStairs) AddMesh(s.areaMesh);
            foreach (Column c in roomColumns) AddMesh(c.areaMesh);
            AddHoles(roomStairs);
        }

        private void AddHoles(Stairs[] roomStairs)
        {
            foreach (Stairs s in roomStairs)
            {
                // A stair contributes its hole mesh only if it tests true and its ceiling hole
                // exists and belongs to this room.
                if (!s || s.ceilingHole == null || s.ceilingHole.archRoom != archRoom) continue;
                this.AddMesh(s.holeMesh);
            }
        }

        /// <summary>
        /// Public; when called alone it adds to the current set without clearing it.
        /// </summary>
        public void AddRoomMeshes()
        {
            if (archRoom != null)
            {
                AddMesh(this.archRoom.ceilingAreamesh);
                AddMesh(this.archRoom.unusableAreaMesh);
            }
        }

        private void AddPerimeterSides()
        {
            RoomSide<WallSide>[] rsWall;
            RoomSide<OpeningSide>[] rsOpening;
            FindPerimeterSides finder = new FindPerimeterSides(this.archRoom);
            finder.Search(out rsWall, out rsOpening);

            foreach (RoomSide<WallSide> rs in rsWall)
            {
                AddMesh(rs.inside.areaMesh);
                AddMesh(rs.outside.areaMesh);
            }
            foreach (RoomSide<OpeningSide> rs in rsOpening)
            {
                AddMesh(rs.inside.areaMesh);
                AddMesh(rs.inside.plasterMesh);
                AddMesh(rs.outside.areaMesh);
                AddMesh(rs.outside.plasterMesh);
            }
        }
        /// <summary>
        /// The optional list also receives the mesh; no call in this class passes one.
        /// </summary>
        private void AddMesh(AreaMesh mesh, HashSet<AreaMesh> list = null)
        {
            if (list != null) list.Add(mesh);
            allMesh.Add(mesh);
        }
    }
}
