/*
 * Adds area views for unusable space and low ceilings to a 2D structure, plus the holes left by
 * down stairs. Generate copies every room's ArchRoom into structure.addedRooms. It draws unusable
 * space only for valid rooms and only when a preview exists, then draws low ceilings for all added
 * rooms, asks each preview storey's down-stair builders to cut their 2D holes, and finally empties
 * addedRooms. Update draws low ceilings for whatever has been placed in addedRooms since. Every
 * new view is parented through structure.layers and kept in structure.proceduralViews; with a
 * preview, it is also recorded there and sets the preview's visibility flags.
 */
using System.Collections.Generic;
using Vectrosity;
using UnityEngine;
using Walkthrough2D.Preview;
using Walkthrough2D.AreaModule;


namespace Walkthrough2D
{
    public sealed class DrawMiscSpace : IUpdateWalkthrough2D, IGenerateWalkthrough2D
    {
        private PreviewStructure preview;

        public DrawMiscSpace(PreviewStructure preview)
        {
            this.preview = preview;
        }

        public void Generate(W2DStructure structure)
        {
            foreach (RoomReference roomRef in structure.rooms)
            {
                ArchRoom room = roomRef.archRoom;
                structure.addedRooms.Add(room);
                // Invalid rooms are still recorded in addedRooms; CreateLowHeadHeightRooms filters
                // them again itself.
                if (preview == null || IsRoomInvalid(room))
                {
                    continue;
                }

                DrawUnusableSpace(room, structure);
            }

            // Unlike unusable space, low ceilings are drawn even when there is no preview.
            CreateLowHeadHeightRooms(structure.addedRooms, structure);
            
            CreateDownStairsPolygon();

            // empty list after creation
            structure.addedRooms.Clear();
        }

        private void CreateDownStairsPolygon()
        {
            if (preview == null)
            {
                return;
            }

            foreach (W2DStructure preStructure in preview.storeyStructures)
            {
                foreach (Stairs2D stair2D in preStructure.stairs)
                {
                    DownStairsBuilder builder = stair2D.downStairs;
                    if (builder == null)
                    {
                        continue;
                    }

                    builder.CreateHole2D();
                }
            }
        }

        private void CreateLowHeadHeightRooms(IEnumerable<ArchRoom> newRooms, W2DStructure structure)
        {
            foreach (ArchRoom room in newRooms)
            {
                if (IsRoomInvalid(room))
                {
                    continue;
                }

                DrawLowHeadHeight(room, structure);
            }
        }

        /// <summary>
        /// A room is skipped when it is null, not interior, has a hidden floor or has no visible
        /// polygon.
        /// </summary>
        private bool IsRoomInvalid(ArchRoom archRoom)
        {
            return archRoom == null || archRoom.isInterior == false || archRoom.IsFloorHidden() || archRoom.IsVisiblePolygon() == false;
        }

        private void DrawLowHeadHeight(ArchRoom archRoom, W2DStructure structure)
        {
            // A room that already has a 2D view only refreshes its low ceiling, so no second view
            // is created.
            if (archRoom.Has2DView())
            {
                archRoom.RefreshLowCeiling2D();
                return;
            }

            AreaMesh mesh = archRoom.ceilingAreamesh;
            if (mesh.HasMissingMeshDependency("Low Ceiling"))
            {
                return;
            }

            // The low-ceiling view gets checks tied to the floor object and the structure's
            // modified 3D set, whereas the unusable-space view below gets none.
            var lowCeilingView = AreaMeshView.Create(new IsSourceModified(archRoom.floorObj, structure.modified3Ds), new IsRoomViewInvalid(archRoom), HighlightFinalize.lowCeilingMaterial, mesh);
            if (preview != null)
            {
                // The OR keeps the flag true once any room has produced a visible mesh.
                preview.hasLowCeiling = preview.hasLowCeiling || lowCeilingView.hasVisibleMesh;
                preview.areaMeshViews.Add(lowCeilingView);
            }

            lowCeilingView.lowRoomCeiling = archRoom;

            GameObject view = lowCeilingView.proceduralView.creator.createdView;
            structure.layers.ParentToLowHeadHeight(view.transform);

            structure.proceduralViews.Add(lowCeilingView.proceduralView);
        }

        private void DrawUnusableSpace(ArchRoom room, W2DStructure structure)
        {
            AreaMesh mesh = room.unusableAreaMesh;
            if (mesh.HasMissingMeshDependency("UnusableSpace"))
            {
                return;
            }

            var unusableView = AreaMeshView.Create(null, null, HighlightFinalize.unusableMaterial, mesh);
            
            if (preview != null)
            {
                preview.hasUnusableSpace = preview.hasUnusableSpace || unusableView.hasVisibleMesh;
                unusableView.isUnusable = true;
                preview.areaMeshViews.Add(unusableView);
            }

            GameObject view = unusableView.proceduralView.creator.createdView;
            structure.layers.ParentToUnusableSpace(view.transform);
            structure.proceduralViews.Add(unusableView.proceduralView);
        }

        /// <summary>
        /// Draws only low ceilings for rooms added since the last Generate; addedRooms is not
        /// cleared here.
        /// </summary>
        public void Update(W2DStructure structure)
        {
            CreateLowHeadHeightRooms(structure.addedRooms, structure);
        }
    }
}
