/*
 * Holds the meshes of one room that lie inside an area group; the area-only constructor instead
 * makes a "no room" group. UpdateGroup first gathers everything tied to the room, floor included,
 * and keeps only what the area contains. It then removes the outside-facing meshes of shared walls
 * and openings whenever the neighbouring room's floor mesh is also in the area. The result
 * replaces allMeshes, which AssignAreas can also set directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class RoomGroup : AreaGroupStrategy
    {
        private ArchRoom target;
        public string roomName
        {
            get
            {
                // The no-room check comes first, so a no-room group never reports "Null Room".
                if (isNoRoom) return "No Room";
                if (target == null) return "Null Room";
                return target.roomName;
            }
        }

        public string labelName
        {
            get
            {
                if (isNoRoom) return "No Room";
                if (target == null) return "Null Room";
                // "NS" stands in for the storey when the room has none. The label is the storey
                // short name, a slash, then the room name.
                string storyName = target.storey != null ? target.storey.ShortName() : "NS";
                return string.Format("{0}/{1}", storyName, target.roomName );
            }
        }

        public bool isNoRoom { get; private set; }
        public Storey storey 
        {
            get 
            {
                if (target == null) return null;
                return target.storey; 
            } 
        }
        public string storeyName
        {
            get 
            { 
                if (storey == null) return "";
                return storey.name;
            }
        }
        public AreaGroup area { get; private set; }
        private HashSet<AreaMesh> areaMeshes = new HashSet<AreaMesh>();
        public RoomGroup(ArchRoom room, AreaGroup area)
        {
            this.target = room;
            this.area = area;
        }
        public RoomGroup(AreaGroup area)
        {
            this.isNoRoom = true;
            this.area = area;
        }
        public void AssignAreas(AreaMesh[] areas)
        {
            allMeshes = areas;
        }
        public bool IsInRegion(BuildingRegion region)
        {
            if (target == null) return false;
            // With no region given, a room matches only when it belongs to no region at all. A
            // group without a room never matches.
            if (region == null) return target.regions.Count == 0;
            return region.Contains(target);
        }
        public void UpdateGroup()
        {
            var roRelated = new RoomRelatedObjects(this.target);
            roRelated.Populate(true);
            areaMeshes.Clear();
            foreach(var am in roRelated.all)
                if (area.IsContain(am)) areaMeshes.Add(am);
            var fd = new FindRelevantRoomSides(this.target, this.area);
            foreach(var rs in fd.includedSides)
            {
                // Shared walls only: the outside face is removed when both it and the neighbouring
                // room's floor are in the area.
                AreaMesh areaMesh = rs.outside.areaMesh;
                if (!area.IsContain(areaMesh)) continue;
                ArchRoom or = rs.outside.room;
                if (area.IsContain(or.floorAreaMesh))
                    areaMeshes.Remove(areaMesh);
            }
            foreach (var os in fd.includedOpenings)
            {
                OpeningSide side = os.outside;
                AreaMesh areaMesh = null;
                // For openings, the area mesh is used if the group holds it, otherwise the plaster
                // mesh. If the group holds neither, the opening is skipped.
                if (area.IsContain(side.areaMesh)) areaMesh = side.areaMesh;
                else if (area.IsContain(side.plasterMesh)) areaMesh = side.plasterMesh;
                if(areaMesh == null) continue;
                ArchRoom or = os.outside.side.room;
                if (area.IsContain(or.floorAreaMesh))
                    areaMeshes.Remove(areaMesh);
            }

            // Overwrites any earlier value, including one set through AssignAreas.
            allMeshes = areaMeshes.ToArray();
        }
    }
}
