/*
 * Collects, between updates, which area meshes need recomputing after edits and which groups
 * should show or hide highlights. Callers register walls, openings, placed objects and rooms.
 * PopulateForUpdatesAreaMeshes resolves these into meshes and empties the queues, while
 * OnLateUpdate clears the highlight requests and the room-action flag. Meshes recorded during undo
 * replay wait in a separate queue until no undo action is open or the current one is closing.
 * Rooms are accepted only after a room-changing user action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Walkthrough2D.AreaModule
{
    public sealed class RecentUpdatedArea
    {
        private HashSet<AreaGroup> _onShowGroupHighlight = new HashSet<AreaGroup>();
        private HashSet<AreaGroup> _onHideGroupHighlight = new HashSet<AreaGroup>();
        public IEnumerable<AreaGroup> onShowGroupHighlight { get { return _onShowGroupHighlight; } }
        public IEnumerable<AreaGroup> onHideGroupHighlight { get { return _onHideGroupHighlight; } }
        private HashSet<ArchRoom> updatedRooms = new HashSet<ArchRoom>();
        /// <summary>
        /// Sources are resolved only when populating. One that is no longer valid by then is
        /// skipped.
        /// </summary>
        private HashSet<IUpdateMeshSource> updatedMeshes = new HashSet<IUpdateMeshSource>();
        private HashSet<IUpdateMeshSource> undoUpdatedMeshes = new HashSet<IUpdateMeshSource>();

        private bool hasRoomUpdateAction = false;
        /// <summary>
        /// User actions after which room registrations are accepted.
        /// </summary>
        private static readonly HashSet<UndoType> ROOM_UPDATE_TRIGGER = new HashSet<UndoType> {
            UndoType.DeleteWall
            , UndoType.MergeWalls
            , UndoType.MoveRoom
            , UndoType.ChangeRoom
        };
        /// <summary>
        /// Set only while AddFromUndo runs, so that AddAreaMesh sends meshes to the undo queue.
        /// </summary>
        private bool addOnUndo;

        public HashSet<AreaMesh> PopulateForUpdatesAreaMeshes()
        {
            updatedRooms.RemoveNull();
            // Rooms are expanded first because AddAreaMesh feeds their meshes into updatedMeshes,
            // which is read just below. Only interior rooms are expanded, and the floor is left
            // out.
            foreach (ArchRoom r in updatedRooms)
            {
                if (r.isInterior)
                {
                    RoomRelatedObjects ro = new RoomRelatedObjects(r);
                    ro.Populate();
                    foreach (var am in ro.all)
                        AddAreaMesh(am);
                }
            }
            updatedRooms.Clear();

            HashSet<AreaMesh> res = new HashSet<AreaMesh>();
            updatedMeshes.RemoveNull();
            foreach (var mc in updatedMeshes)
                if (mc.IsValid()) res.Add(mc.Get());
            updatedMeshes.Clear();

            // The undo queue is held back while an undo action is open and not yet closing.
            if (UndoAction.IsClosing || !UndoAction.isOpen)
            {
                undoUpdatedMeshes.RemoveNull();
                foreach (var mc in undoUpdatedMeshes)
                    if (mc.IsValid()) res.Add(mc.Get());
                undoUpdatedMeshes.Clear();
            }
            return res;
        }
        /// <summary>
        /// Both wall vector ends are registered, which assumes wallVecs has at least two entries.
        /// The wall's openings follow unless ignoreOpening is set.
        /// </summary>
        public void AddWall(Wall wall, bool ignoreOpening = false)
        {
            if (wall == null) return;

            AddUpdatedSource(new WallVecSource(wall.wallVecs[0]));
            AddUpdatedSource(new WallVecSource(wall.wallVecs[1]));

            if (ignoreOpening) return;
            foreach (var o in wall.openings)
                TryAddOpening(o);
        }


        /// <summary>
        /// Queues both meshes on both opening sides. A null mesh is logged and not queued.
        /// </summary>
        public void TryAddOpening(Opening opening)
        {
            if (opening == null) return;
            AddAreaMesh(opening.oSides[0].areaMesh);
            AddAreaMesh(opening.oSides[0].plasterMesh);
            AddAreaMesh(opening.oSides[1].plasterMesh);
            AddAreaMesh(opening.oSides[1].areaMesh);
        }

        /// <summary>
        /// MoveObject queues the placed object. CreateObject and Paste queue the opening and the
        /// object without the room-change check. Any other undo type adds nothing.
        /// </summary>
        public void AddFromUndo(GameObject toCheck, UndoType undoType)
        {
            addOnUndo = true;
            switch (undoType)
            {
                case UndoType.MoveObject:
                    TryAddPlaceobject(CameraController.GetObjectInfo(toCheck)); break;
                case UndoType.CreateObject:
                case UndoType.Paste:
                    TryAddOpening(CameraController.GetOpening(toCheck, true)); 
                    TryAddPlaceobject(CameraController.GetObjectInfo(toCheck), false);
                    break;
            }
            addOnUndo = false;
        }


        /// <summary>
        /// A column queues its mesh plus the unusable-area mesh of each room returned for its
        /// related room. Stairs queue their mesh and hole mesh. Any other object adds nothing. The
        /// room-change tracker is built only when checkIfRoomChanged is set and is shared by every
        /// queued source.
        /// </summary>
        public void TryAddPlaceobject(ObjectInfo toAdd, bool checkIfRoomChanged = true)
        {
            if (toAdd == null) return;
            var hasChangeRoom = checkIfRoomChanged ? new HasChangedInternalRooms(toAdd.relatedRoom) : null;
            Column col = toAdd.GetColumn();
            if (col)
            {
                AddAreaMesh(col.areaMesh, hasChangeRoom);
                foreach (ArchRoom r in toAdd.relatedRoom.FindRooms())
                    AddAreaMesh(r.unusableAreaMesh, hasChangeRoom);
                return;
            }

            Stairs stairs = toAdd.GetStairs();
            if (stairs)
            {
                AddAreaMesh(stairs.areaMesh, hasChangeRoom);
                AddAreaMesh(stairs.holeMesh, hasChangeRoom);
                return;
            }
        }

        private void AddAreaMesh(AreaMesh areaMesh, HasChangedInternalRooms hasChangeRoom = null)
        {
            if (areaMesh == null)
            {
                Utils.LogError("AreaMesh will not be updated, use other source for UpdateRequest");
                return;
            }
            var ds = new DefaultSource(areaMesh, hasChangeRoom);
            if (addOnUndo)
                undoUpdatedMeshes.Add(ds);
            else AddUpdatedSource(ds);
        }
        private void AddUpdatedSource(IUpdateMeshSource source)
        {
            updatedMeshes.Add(source);
        }

        public void TryAddRoom(ArchRoom archRoom)
        {
            if (HadRoomUpdateUserAction())
                updatedRooms.Add(archRoom);
        }
        /// <summary>
        /// True when OnNewUserAction flagged a room-changing action, or when an undo action is open
        /// and its type is a trigger. The &amp;&amp; binds before the ||.
        /// </summary>
        private bool HadRoomUpdateUserAction()
        {
            UndoType curType = UndoType.Unknown;
            if (UndoAction.current != null)
                curType = UndoAction.current.type;
            return hasRoomUpdateAction || UndoAction.isOpen && ROOM_UPDATE_TRIGGER.Contains(curType);
        }

        public void OnNewUserAction(UndoType type)
        {
            hasRoomUpdateAction = hasRoomUpdateAction || ROOM_UPDATE_TRIGGER.Contains(type);
        }
        public void RequestShowHighlight(AreaGroup group)
        {
            if (group == null) return;
            _onShowGroupHighlight.Add(group);
        }
        public void RequestHideHighlight(AreaGroup group)
        {
            if (group == null) return;
            _onHideGroupHighlight.Add(group);
        }

        /// <summary>
        /// Clears only the mesh queues. Rooms, highlights and the room-action flag stay as they
        /// are.
        /// </summary>
        public void OnResetScene()
        {
            updatedMeshes.Clear();
            undoUpdatedMeshes.Clear();
        }
        /// <summary>
        /// After this, highlight requests and the room-action flag start empty again.
        /// </summary>
        public void OnLateUpdate()
        {
            _onShowGroupHighlight.Clear();
            _onHideGroupHighlight.Clear();
            hasRoomUpdateAction = false;
        }
    }
}
