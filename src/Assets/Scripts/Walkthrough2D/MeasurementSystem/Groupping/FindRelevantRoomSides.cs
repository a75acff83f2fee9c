/*
 * Splits a room's perimeter wall sides into two kinds. "Included" sides are on walls that another
 * room of the same area group also bounds; "perimeter" sides are all the others. Each side is also
 * paired with sides for every opening in its wall. All work happens in the constructor: the shared
 * walls are collected first, then each side from FindPerimeterSides is routed into one of two
 * pairs of static hash sets. Those sets are copied into the four public arrays and emptied. The
 * static sets are shared by every instance, so each construction relies on them being empty when
 * it starts.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Walkthrough2D.AreaModule
{
    public sealed class FindRelevantRoomSides
    {
        public RoomSide<WallSide>[] perimeterSides { get; private set; }
        public RoomSide<OpeningSide>[] perimeterOpenings { get; private set; }
        public RoomSide<WallSide>[] includedSides { get; private set; }
        public RoomSide<OpeningSide>[] includedOpenings { get; private set; }

        private FindRelevantRoomSides() { }

        /// <summary>
        /// Static scratch sets shared by all instances. ToCleanArray empties each of them after
        /// copying it.
        /// </summary>
        private static HashSet<RoomSide<WallSide>> perimeterWallSet = new HashSet<RoomSide<WallSide>>();
        private static HashSet<RoomSide<OpeningSide>> perimeterOpeningSet = new HashSet<RoomSide<OpeningSide>>();
        private static HashSet<RoomSide<WallSide>> includedWallSet = new HashSet<RoomSide<WallSide>>();
        private static HashSet<RoomSide<OpeningSide>> includedOpeningSet = new HashSet<RoomSide<OpeningSide>>();
        private static HashSet<Wall> tmpOtherWallSet = new HashSet<Wall>();
        private ArchRoom targetRoom;
        private AreaGroup targetArea;

        public FindRelevantRoomSides(ArchRoom room, AreaGroup area)
        {
            this.targetRoom = room;
            this.targetArea = area;
            // Computed before the loop because routing any side needs the complete set of shared
            // walls.
            var includedWalls = FindIncludedWalls();
            foreach (RoomSide<WallSide> rs in new FindPerimeterSides(this.targetRoom).Search())
            {
                if (includedWalls.Contains(rs.wall))
                    AddSides(rs, ref includedWallSet, ref includedOpeningSet);
                else AddSides(rs, ref perimeterWallSet, ref perimeterOpeningSet);
            }

            this.perimeterSides = ToCleanArray(perimeterWallSet);
            this.perimeterOpenings = ToCleanArray(perimeterOpeningSet);
            this.includedSides = ToCleanArray(includedWallSet);
            this.includedOpenings = ToCleanArray(includedOpeningSet);
        }

        /// <summary>
        /// Adds the wall side, then, for every opening in that wall, a side pair built from the
        /// opening's sides that match the wall's inside and outside faces. An entry already present
        /// in a set is not added twice.
        /// </summary>
        private static void AddSides(RoomSide<WallSide> side, ref HashSet<RoomSide<WallSide>> wallSides, ref HashSet<RoomSide<OpeningSide>> openingSides)
        {
            List<Opening> openings = side.wall.openings;
            wallSides.Add(side);
            foreach (Opening op in openings)
            {
                RoomSide<OpeningSide> rsop = new RoomSide<OpeningSide>(op.GetOpeningSide(side.inside), op.GetOpeningSide(side.outside), side.wall);
                openingSides.Add(rsop);
            }
        }
        /// <summary>
        /// Copies first and then clears, so the static buffer is empty for the next instance.
        /// </summary>
        private static RoomSide<T>[] ToCleanArray<T>(HashSet<RoomSide<T>> set)
        {
            var array = set.ToArray();
            set.Clear();
            return array;
        }
        /// <summary>
        /// A wall of the target room counts as included when it also appears among the perimeter
        /// walls of some other room found from the area's meshes. For example, if rooms R1 and R2
        /// share wall W, then for target R1, W is returned and R1's unshared walls are not.
        /// </summary>
        private HashSet<Wall> FindIncludedWalls()
        {
            ArchRoom[] rooms = new FindRoomsOnArea(this.targetArea).Search();
            Wall[] targetWalls = new FindPerimeterSides(this.targetRoom).SearchWalls();
            HashSet<Wall> set = new HashSet<Wall>();
            foreach (ArchRoom r in rooms)
            {
                // The target room is skipped so its own walls do not match themselves.
                if (r == targetRoom) continue;
                FindPerimeterSides find = new FindPerimeterSides(r);
                tmpOtherWallSet.AddRange(find.SearchWalls());
            }
            foreach (Wall wall in targetWalls)
            {
                if (tmpOtherWallSet.Contains(wall))
                    set.Add(wall);
            }
            // Cleared so walls from this search do not carry over into the next one through the
            // static set.
            tmpOtherWallSet.Clear();
            return set;
        }
    }
}
