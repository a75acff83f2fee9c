/*
 * Keeps the 2D room references, selectables and labels in step with changes to the rooms. Each
 * Update builds references for newly added rooms on the target's storey, hides the 2D room meshes,
 * refreshes the labels of renamed rooms, resizes fonts while zooming and refreshes labels flagged
 * for update. Nothing happens while the structure has no target. The structure is cached in a
 * field so that every helper works on the one passed to Update.
 */
namespace Walkthrough2D
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using Walkthrough2D.Sketch;

    public class UpdateForRoomChanges : IUpdateWalkthrough2D
    {
        private List<ArchRoom> unhandledRooms = new List<ArchRoom>();
        private W2DStructure structure;

        public void Update(W2DStructure structure)
        {
            this.structure = structure;
            if (structure != null && structure.target == null)
                return;

            // References are created only for added rooms that have none yet and are on the same
            // storey as the target.
            if (structure.addedRooms.Count > 0)
            {
                ArchRoom[] rooms = structure.addedRooms.ToArray();
                PopulateUnhandledRooms(rooms);
                GenerateUnhandleRoomContent(unhandledRooms);
            }

            DisableRoomRenders();
            RenameChangedRoomNames();
            EvaluateZoomSizing();
            RefreshRooms();
        }

        void DisableRoomRenders()
        {
            // Only the 2D mesh renderer is turned off; the reference and its selectable stay in
            // place.
            foreach (RoomReference roomRef in structure.rooms)
            {
                if (roomRef.view2D != null)
                {
                    roomRef.view2D.visible.meshRenderer.enabled = false;
                }
            }
        }

        void PopulateUnhandledRooms(ArchRoom[] rooms)
        {
            // Cleared on every call, so this list never holds rooms from an earlier batch.
            unhandledRooms.Clear();

            foreach (ArchRoom room in rooms)
            {
                if (room == null)
                    continue;

                if (!IsRoomOnRoomReference(room) && room.IsOnSameStorey(structure.target))
                {
                    unhandledRooms.Add(room);
                }
            }
        }

        /// <summary>
        /// A linear scan that compares references, so it answers true only when an existing
        /// RoomReference holds this exact ArchRoom.
        /// </summary>
        bool IsRoomOnRoomReference(ArchRoom room)
        {
            foreach (RoomReference rRef in structure.rooms)
            {
                if (rRef.archRoom == room)
                    return true;
            }
            return false;
        }

        void GenerateUnhandleRoomContent(List<ArchRoom> rooms)
        {
            foreach (ArchRoom area in rooms)
            {
                GenerateRoomContent(area);
            }
        }

        void GenerateRoomContent(ArchRoom room)
        {
            // Rooms without a valid floor get no reference, label or selectable.
            if (!RoomReference.IsValidFloor(room.gameObject))
                return;

            var rref = RoomReference.Create(room.floorObj.GetComponent<MeshRenderer>());
            rref.SetRelatedWalls();
            RoomReference.Create2DRoom(structure.roomHolder.transform, rref);

            rref.AddSelectable(
                structure.selectables,
                structure.camera.unityCamera,
                structure.roomhighlightMaterial);
            CreateRoomLabels.CreateRoomName(room, structure);

            if (!structure.rooms.Contains(rref))
                structure.rooms.Add(rref);

            // Every room's selectable is rebuilt after each added room. For example, three new
            // rooms added to ten existing ones rebuild 11, 12 and then 13 selectables.
            UpdateRoomSelectables();

        }

        void UpdateRoomSelectables()
        {
            for (var i = 0; i < structure.rooms.Count; i++)
            {
                RoomReference room = structure.rooms[i];
                room.SetRelatedWalls();
                room.AddSelectable(
                    structure.selectables,
                    structure.camera.unityCamera,
                    structure.roomhighlightMaterial);
            }
        }

        /// <summary>
        /// For each element in changedRoomName, only the first label whose room matches is
        /// refreshed.
        /// </summary>
        void RenameChangedRoomNames()
        {
            foreach (SceneElement element in SceneTrackers.changedRoomName)
            {
                foreach (RoomLabel roomLabel in structure.roomLabels)
                {
                    if (roomLabel.room == element.floor)
                    {
                        roomLabel.RefreshName();
                        break;
                    }
                }
            }
        }

        void EvaluateZoomSizing()
        {
            if (structure.zoomPanState.isZooming)
            {
                foreach (RoomLabel room in structure.roomLabels)
                {
                    room.SetFontSize();
                }
            }
        }

        void RefreshRooms()
        {
            foreach (RoomLabel roomLabel in structure.roomLabels)
            {
                // The label and its matching reference are refreshed together, so both show the
                // same room state.
                if (roomLabel.view.needsModifyUpdate.IsTrue())
                {
                    roomLabel.Refresh();
                    FindRoomReference(roomLabel).Refresh();
                }
            }
        }

        /// <summary>
        /// Throws when no reference holds the label's room, so every label must be matched by a
        /// reference in structure.rooms.
        /// </summary>
        RoomReference FindRoomReference(RoomLabel label)
        {
            foreach (RoomReference rRef in structure.rooms)
            {
                if (rRef.archRoom == label.room)
                    return rRef;
            }

            throw new System.Exception("Invalid Use Case: We always expectg a RoomReference with a RoomLabel");
        }
    }
}
