/*
 * Pipeline steps for the 2D area view. RemoveInvalidRooms drops rooms with a hidden floor when the
 * structure is generated. SetAreaView recolors walls, openings, labels and stairs when the focused
 * building region changes, then refreshes area figures in the side bar. ApplyHighlightChanges
 * applies the group highlight hides and shows recorded in MainSystem.recentUpdatedArea and then
 * has Area2DElements resolve the resulting requests.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class RemoveInvalidRooms : IGenerateWalkthrough2D
    {
        void IGenerateWalkthrough2D.Generate(W2DStructure structure)
        {
            // Iterates backwards so RemoveAt does not shift rooms that are still to be checked.
            for (int i = structure.rooms.Count - 1; i >= 0; i--)
            {
                if (structure.rooms[i].archRoom.IsFloorHidden())
                {
                    structure.rooms.RemoveAt(i);
                }
            }
        }
    }

    public class SetAreaView : IUpdateWalkthrough2D
    {
        /// <summary>
        /// Does nothing unless the structure is an AreaModuleStructure.
        /// </summary>
        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            AreaModuleStructure areaModuleStructure = structure as AreaModuleStructure;
            if (areaModuleStructure == null)
                return;

            // Region recoloring runs only when the focus changed; a null region means no filter,
            // so every element is drawn active.
            if (MainSystem.buildingRegion.events.changedFocus)
            {
                BuildingRegion region = areaModuleStructure.currentRegion = MainSystem.buildingRegion.current;
                areaModuleStructure.elements.SetFilter(region);
                MainSystem.areaGroups.SetRegionFilter(region);
                areaModuleStructure.UpdateAllAreaTypes();

                // One list collects the colors of all wall elements in order and is passed once to
                // wallLines; it is then cleared and reused for the openings.
                List<Color32> colors = new List<Color32>();
                foreach (WallPointsColor color in areaModuleStructure.wallColors)
                {
                    // Elements outside the focused region turn REGION_INACTIVE_GRAY, and all
                    // others turn black.
                    if (region != null && !color.parent.regions.Contains(region))
                    {
                        color.SetColor(GameConstants.REGION_INACTIVE_GRAY);
                    }
                    else
                    {
                        color.SetColor(Color.black);
                    }

                    color.GetColors(ref colors);
                }
                areaModuleStructure.wallLines.SetColors(colors);

                colors.Clear();
                foreach (WallPointsColor color in areaModuleStructure.openingColors)
                {
                    if (region != null && !color.parent.regions.Contains(region))
                    {
                        color.SetColor(GameConstants.REGION_INACTIVE_GRAY);
                    }
                    else
                    {
                        color.SetColor(Color.black);
                    }

                    color.GetColors(ref colors);
                }
                areaModuleStructure.openingLines.SetColors(colors);

                foreach (RoomLabel item in areaModuleStructure.roomLabels)
                {
                    bool active = region == null || item.room.regions.Contains(region);
                    item.SetInteractableView(active);
                }

                foreach (OpeningLineList lines in areaModuleStructure.openingViewLineList)
                {
                    // Colors are reverted first, so lines that were gray for the previous region
                    // go back to normal before the new region is applied.
                    lines.RevertColor();
                    if (region != null && !lines.wall.regions.Contains(region))
                    {
                        lines.ApplyColor(GameConstants.REGION_INACTIVE_GRAY);
                    }
                }
                
                foreach (Stairs2D item in areaModuleStructure.stairs)
                {
                    UpStairsBuilder upStair = item.upStairs;
                    if(upStair != null)
                    {
                        ArchRoom affectedRoom = upStair.affectedRoom;
                        // A stair counts as active when the room it affects belongs to the region.
                        bool active = region == null || affectedRoom.regions.Contains(region);
                        upStair.SetActiveColor(active);
                    }
                }
            }

            // Side-bar entries queued in needEntryUpdates get their group's current total area;
            // null groups and groups without a view are skipped, and the queue is emptied
            // afterwards.
            foreach (AreaGroup group in areaModuleStructure.needEntryUpdates)
            {
                if (group == null)
                    continue;

                AreaEntryView view = areaModuleStructure.sideBar.FindGroupView(group);
                if (view == null)
                    continue;

                view.SetArea(view.group.totalArea, "m²");
            }
            areaModuleStructure.needEntryUpdates.Clear();

            // Without a selected entry the method returns here, so the highlight sets keep their
            // contents for a later call.
            AreaEntryView entry = areaModuleStructure.sideBar.selectedEntry;
            if (entry == null)
                return;

            // The selected entry's area is refreshed only when a highlight was shown or hidden
            // since the last clearing.
            if (areaModuleStructure.hasShowHighlight.Count > 0 || areaModuleStructure.hasHideHighlight.Count > 0)
            {
                entry.SetArea(entry.group.totalArea, "m²");
            }

            areaModuleStructure.hasShowHighlight.Clear();
            areaModuleStructure.hasHideHighlight.Clear();
        }
    }

    public class ApplyHighlightChanges : IUpdateWalkthrough2D
    {
        /// <summary>
        /// Set at the start of each Update and used by the helper methods during that call.
        /// </summary>
        private AreaModuleStructure area;
        private Area2DElements elements;

        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            if (MainSystem.areaGroups == null)
                return;

            area = structure as AreaModuleStructure;
            elements = area.elements;

            RecentUpdatedArea recentArea = MainSystem.recentUpdatedArea;

            // Hides are processed before shows, and ResolveHighlightRequests runs after both.
            foreach (AreaGroup group in recentArea.onHideGroupHighlight)
            {
                RemoveHighlightedElements(group);
            }
            
            foreach (AreaGroup group in recentArea.onShowGroupHighlight)
            {
                HighlightStoreyMeshes(group);
            }

            elements.ResolveHighlightRequests();
        }

        /// <summary>
        /// Removes the group's highlight from every highlighted mesh of the group, on any storey.
        /// </summary>
        private void RemoveHighlightedElements(AreaGroup group)
        {
            foreach (AreaMesh mesh in group.allMeshes)
            {
                if (elements.IsMeshHighlighted(mesh))
                    area.elements.RemoveMeshHighlight(mesh, group);
            }
        }

        /// <summary>
        /// Highlights only meshes on the current storey, and only those that have no highlight yet.
        /// </summary>
        private void HighlightStoreyMeshes(AreaGroup group)
        {
            Storey current = MainSystem.shared.currentStorey;
            AreaMesh[] meshes = group.FindAreaMeshesInStorey(current);
            foreach (AreaMesh mesh in meshes)
            {
                if (elements.HasNoMeshHighlight(mesh))
                    area.elements.AddMeshHighlight(mesh, group);
            }
        }
    }
}
