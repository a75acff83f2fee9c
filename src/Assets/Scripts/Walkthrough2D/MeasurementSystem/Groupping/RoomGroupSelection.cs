/*
 * Works out how a measurement type sorts the meshes of a room chosen within an area group. Related
 * meshes are the ones it would pull in, excludedIncludeType holds those it leaves out, denied
 * holds those other groups block, and overriden holds those it would take from other groups.
 * GetResult builds the object and runs Evaluate once; the query methods then only read the
 * resulting sets. Evaluate first sorts perimeter walls and openings by SideType settings and
 * shared walls by Inclusion settings. It then adds the ceiling, unusable area, stairs and columns,
 * removes denied meshes, and finally looks for overrides. The order matters: denial reads related
 * and relatedExternalSide, and overrides are computed only from what survives denial.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class RoomGroupSelection
    {
        public AreaGroup selectingGroup { get; internal set; }
        public ArchRoom selected { get; internal set; }

        private HashSet<AreaMesh> related;
        /// <summary>
        /// Outside-facing meshes that were added as related. Groups of equal order deny these.
        /// </summary>
        private HashSet<AreaMesh> relatedExternalSide;
        private HashSet<AreaMesh> excluded;
        public bool IsRelated(AreaMesh mesh) {return related.Contains(mesh); }
        public bool IsExcluded(AreaMesh mesh) { return excluded.Contains(mesh); }
        /// <summary>
        /// Meshes the settings leave out: the faces of excluded shared walls and excluded openings,
        /// plus whichever mesh of each opening's area/plaster pair was not chosen.
        /// </summary>
        public HashSet<AreaMesh> excludedIncludeType { get; private set; }
        private HashSet<AreaMesh> denied;
        public bool IsDenied(AreaMesh mesh){ return denied.Contains(mesh); }
        /// <summary>
        /// Keyed by each conflicting group that does not outrank the selecting group. Each value
        /// holds the related meshes, or their opening partners, that this selection would take from
        /// that group.
        /// </summary>
        public Dictionary<AreaGroup, HashSet<AreaMesh>> overriden { get; internal set; }

        private RoomGroupSelection() { }

        public static RoomGroupSelection GetResult(AreaGroup areaGroup, AreaMesh selected)
        {
            // A mesh with no scene element gives a null room, and Evaluate then stops with every
            // set empty.
            ArchRoom areaRoom = selected.sceneElement != null ? selected.sceneElement.floor : null;
            return GetResult(areaGroup, areaRoom);
        }
        public static RoomGroupSelection GetResult(AreaGroup areaGroup, ArchRoom select)
        {
            var rs = new RoomGroupSelection { selectingGroup = areaGroup
                , selected = select
            };
            rs.Evaluate();
            return rs;
        }

        private Inclusion includedWallType { get { return measurementType.includedWalls; } }
        private Inclusion includedDoorType { get { return measurementType.includedDoors; } }
        private Inclusion includeWindowType { get { return measurementType.includedWindow; } }

        private MeasurementType measurementType;
        private void Evaluate()
        {
            this.overriden = new Dictionary<AreaGroup, HashSet<AreaMesh>>();

            relatedExternalSide = new HashSet<AreaMesh>();

            denied = new HashSet<AreaMesh>();
            related = new HashSet<AreaMesh>();
            excluded = new HashSet<AreaMesh>();
            excludedIncludeType = new HashSet<AreaMesh>();
            // The sets are created before these early returns, so IsRelated, IsDenied and
            // IsExcluded work on an empty result instead of failing.
            if (this.selected == null || this.selectingGroup.areaType == null) return;

            measurementType = this.selectingGroup.areaType.measurementType;
            if (measurementType == null) return;
            FindRelevantRoomSides rsides = new FindRelevantRoomSides(this.selected, this.selectingGroup);

            foreach (var sides in rsides.perimeterSides)
            {
                FindPerimeterElements(related, sides);
            }
            foreach(var sides in rsides.includedSides)
            {
                FindIncludedElements(sides);
            }

            // The ceiling mesh is added only when low head height is INCLUDE. The unusable-area
            // mesh is added unless columns are set to EXCLUDE_UNUSABLE.
            if (measurementType.lowHeadHeight == Inclusion.INCLUDE)
                related.Add(this.selected.ceilingAreamesh);
            if (measurementType.columns != Inclusion.EXCLUDE_UNUSABLE)
                related.Add(this.selected.unusableAreaMesh);
            AddObjectSelection(this.selected, measurementType.columns, measurementType.stairs, related);
            RemoveConflicts();
            // Drops any null entry left by the additions above before overrides are looked up for
            // each item.
            related.RemoveNull();
            FindOverridenSelection(selectingGroup);
        }

        /// <summary>
        /// Openings are handled first. Then MIDDLE or OUTSIDE adds the inner wall face, and OUTSIDE
        /// also adds the outer face as an external side. Any other SideType adds no wall face here.
        /// </summary>
        private void FindPerimeterElements(HashSet<AreaMesh> related, RoomSide<WallSide> side)
        {
            AddWallOpenings(side.wall, side.inside, side.outside, measurementType.perimeterDoors, measurementType.perimeterWindows);
            SideType type = measurementType.perimeterWalls;
            if (type == SideType.MIDDLE || type == SideType.OUTSIDE)
            {
                if (side.inside != null)
                    related.Add(side.inside.areaMesh);
                
            }
            if (type == SideType.OUTSIDE && side.outside != null)
                AddRelatedExternal(side.outside.areaMesh);
        }

        /// <summary>
        /// INCLUDE takes both faces of a shared wall, recording the outer one as external. EXCLUDE
        /// records both faces as excluded, and other values do neither. The wall's openings are
        /// then split: the types marked INCLUDE go to related and those marked EXCLUDE go to
        /// excludedIncludeType.
        /// </summary>
        private void FindIncludedElements(RoomSide<WallSide> side)
        {
            if (includedWallType == Inclusion.INCLUDE)
            {
                related.Add(side.inside.areaMesh);
                AddRelatedExternal(side.outside.areaMesh);
            }
            else if (includedWallType == Inclusion.EXCLUDE)
            {
                excludedIncludeType.Add(side.inside.areaMesh);
                excludedIncludeType.Add(side.outside.areaMesh);
            }

            var openings = side.wall.openings;
            AddIncludedOpening(related, openings, measurementType.includedDoors, measurementType.includedWindow, Inclusion.INCLUDE);
            AddIncludedOpening(excludedIncludeType, openings, measurementType.includedDoors, measurementType.includedWindow, Inclusion.EXCLUDE);
        }

        /// <summary>
        /// Each related mesh is checked, and so is the area/plaster partner of each opening mesh.
        /// </summary>
        private void FindOverridenSelection(AreaGroup areaGroup)
        {
            foreach (var item in related)
            {
                FindOverrideByItem(item, areaGroup);
                AreaMesh similar = GetSimilarSide(item);
                if (similar != null)
                    FindOverrideByItem(similar, areaGroup);
            }
        }

        /// <summary>
        /// Nothing is recorded when the mesh has no conflicting group or that group outranks the
        /// selecting group. Otherwise the mesh goes into that group's set, which is created on
        /// first use.
        /// </summary>
        private void FindOverrideByItem(AreaMesh item, AreaGroup areaGroup)
        {
            AreaGroup ag = item.GetConfictGroup(areaGroup);
            if (ag == null) return;
            if (ag.IsPriorityThan(areaGroup)) return; //ignore if have conflict but still  priority.

            HashSet<AreaMesh> meshes;
            if (!overriden.TryGetValue(ag, out meshes))
            {
                meshes = new HashSet<AreaMesh>();
                overriden.Add(ag, meshes);
            }
            meshes.Add(item);
        }

        private void RemoveConflicts()
        {
            FindDeniedMesh();
            foreach (AreaMesh am in denied)
                related.Remove(am);
        }
        /// <summary>
        /// For groups ordered below the selecting group, their meshes that are already related are
        /// denied. For groups of equal order, only meshes recorded as external sides are denied.
        /// Groups ordered above add nothing. In both handled cases, the opening partner of every
        /// mesh in the group is denied, whether or not the mesh itself matched. Example: selecting
        /// order 2 and related mesh M. A group of order 1 holding M denies it, while a group of
        /// order 2 holding M denies it only if M is an external side.
        /// </summary>
        private void FindDeniedMesh()
        {
            foreach (AreaGroup ag in this.selectingGroup.GetOtherAreaFromLayer())
            {
                AreaMesh[] meshes = ag.allMeshes;
                if (ag.order < selectingGroup.order)
                {
                    foreach (AreaMesh item in meshes)
                    {
                        if (related.Contains(item)) denied.Add(item);
                        TryAddSimilarSide(item, denied);
                    }
                }
                else if (ag.order == selectingGroup.order)
                {
                    foreach (AreaMesh item in meshes)
                    {
                        if (relatedExternalSide.Contains(item)) denied.Add(item);
                        TryAddSimilarSide(item, denied);
                    }
                }
            }
        }
        private static void TryAddSimilarSide(AreaMesh mesh, HashSet<AreaMesh> set)
        {
            AreaMesh similar = GetSimilarSide(mesh);
            if (similar != null)
                set.Add(similar);
        }
        /// <summary>
        /// For a mesh on an opening side, returns the other mesh of that side (plasterMesh for
        /// areaMesh and the reverse). Any other mesh gives null.
        /// </summary>
        private static AreaMesh GetSimilarSide(AreaMesh mesh)
        {
            SceneElement se = mesh.sceneElement;
            if (se == null || !se.IsOpeningSide) return null;
            OpeningSide os = se.openingSide;
            if (os.areaMesh == mesh) return os.plasterMesh;
            if (os.plasterMesh == mesh) return os.areaMesh;
            return null;
        }

        /// <summary>
        /// Doors are added only when the door type is not INSIDE, and windows likewise with the
        /// window type. The mesh not chosen for each opening is still recorded as excluded,
        /// whatever the types are.
        /// </summary>
        private void AddWallOpenings(Wall wall, WallSide inside, WallSide outside, SideType doorType, SideType windowType)
        {
            bool offsetToInside = doorType != SideType.INSIDE;
            bool offsetWindowToInside = windowType != SideType.INSIDE;

            // The height threshold is half of the wall's internal height, capped at 2.75. An
            // internal height of 2.4 gives 1.2, and 3.0 gives 1.375.
            float halfMinHeight = Mathf.Min(wall.internalHeight, 2.75f) * 0.5f;
            foreach (var op in wall.openings)
            {
                OpeningSide opInside = op.GetOpeningSide(inside);
                bool isHeightGreater = opInside.opening.Height() > halfMinHeight;
                bool isDominantDoor = doorType == SideType.DOMINANT && op.isDoor;
                bool isDominantWindow = windowType == SideType.DOMINANT && op.isWindow;

                AreaMesh am, ignore;
                // A DOMINANT type with a tall opening takes the plaster mesh and ignores the area
                // mesh; every other case takes the area mesh and ignores the plaster mesh.
                if (isHeightGreater && (isDominantDoor || isDominantWindow))
                {
                    am = opInside.plasterMesh;
                    ignore = opInside.areaMesh;
                }
                else
                {
                    am = opInside.areaMesh;
                    ignore = opInside.plasterMesh;
                }
                AreaMesh externalMesh = op.GetOpeningSide(outside).areaMesh;
                if (offsetToInside && op.isDoor)
                    AddOpeningSide(related, doorType, isHeightGreater, am, externalMesh);
                else if (offsetWindowToInside && op.isWindow)
                    AddOpeningSide(related, windowType, isHeightGreater, am, externalMesh);

                excludedIncludeType.Add(ignore);
                // The outer opening mesh is marked external only if it actually became related.
                if (related.Contains(externalMesh))
                    relatedExternalSide.Add(externalMesh);
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the inner mesh is added for MIDDLE, OUTSIDE,
        /// or DOMINANT with a tall opening. Only OUTSIDE also adds the outer mesh.
        /// </summary>
        private static void AddOpeningSide(HashSet<AreaMesh> set, SideType type, bool isDominant, AreaMesh inside, AreaMesh outside)
        {
            if (type == SideType.MIDDLE || type == SideType.OUTSIDE
                || type == SideType.DOMINANT && isDominant)
            {
                set.Add(inside);
            }

            if (type == SideType.OUTSIDE)
            {
                set.Add(outside);
            }
        }

        /// <summary>
        /// The door setting is checked first. Each side of a matched opening puts its area mesh
        /// into the given set and always puts its plaster mesh into excludedIncludeType.
        /// </summary>
        private void AddIncludedOpening(HashSet<AreaMesh> set, IEnumerable<Opening> openings, Inclusion doorType, Inclusion windowType, Inclusion inclusionType)
        {
            foreach (var op in openings)
            {
                bool add = false;
                if (doorType == inclusionType && op.isDoor) add = true;
                else if (windowType == inclusionType && op.isWindow) add = true;
                if (add)
                    foreach (var os in op.oSides)
                    {
                        set.Add(os.areaMesh);
                        excludedIncludeType.Add(os.plasterMesh);
                    }
            }

        }

        private void AddRelatedExternal(AreaMesh externalSide)
        {
            related.Add(externalSide);
            relatedExternalSide.Add(externalSide);
        }

        /// <summary>
        /// Stairs and columns of the room are added only when their own setting is INCLUDE.
        /// </summary>
        private static void AddObjectSelection(ArchRoom archRoom,Inclusion columnInclusion, Inclusion stairInclusion, HashSet<AreaMesh> positives)
        {
            Stairs[] stairs;
            Column[] columns;
            FindRoomObjects.GetStairsAndColumns(archRoom, out stairs, out columns);
            if (stairInclusion == Inclusion.INCLUDE)
                foreach (var stai in stairs)
                    positives.Add(stai.areaMesh);

            if (columnInclusion == Inclusion.INCLUDE)
                foreach (var colm in columns)
                    positives.Add(colm.areaMesh);
        }
    }
}
