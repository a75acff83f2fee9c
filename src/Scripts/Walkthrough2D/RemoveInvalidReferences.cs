/*
 * Each update pass walks the 2D walkthrough structure's entity lists, removes entries whose
 * backing scene object or source data is gone, and then destroys procedural views flagged as
 * destroyed. Update creates one remover per entity type on first use and keeps it for later calls,
 * bound to the structure given when it was created. It hands each remover to OnEntities, which
 * asks IsValid whether an entry is stale and calls OnAction only for stale entries. Walls are
 * processed only when removedWalls holds something. Openings, doors and windows follow, then
 * rooms, labels, widgets, stairs and 2D objects.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Walkthrough2D.Sketch;
using Walkthrough2D.Minimap;

namespace Walkthrough2D
{
    public class RemoveInvalidReference : IUpdateWalkthrough2D
    {
        private bool hasDeletedSomething;
        private W2DStructure structure;

        private SketchStructure sketcher;

        private Object2DRemover object2DRemover;
        private StairRemover stairRemover;
        private WidgetRemove widgetRemover;
        private RoomRemover roomRemover;
        private RoomLabelRemover roomLabelRemover;
        private WallRemove wallRemover;
        private OpeningRemover openingRemover;
        private DoorRemover doorRemover;
        private WindowRemover windowRemover;

        public void Update(W2DStructure structure)
        {
            this.structure = structure;

            sketcher = structure as SketchStructure;

            // Wall
            if (structure.removedWalls.Count > 0)
            {
                wallRemover = wallRemover ?? EntityAction<WallReference>.Create<WallRemove>(structure);
                // The queued walls are passed as an array copy and the queue is cleared
                // afterwards, so each queued wall is checked once; a queued wall that IsValid
                // rejects is dropped from the queue without being torn down.
                OnEntities(wallRemover, structure.removedWalls.ToArray());
                structure.removedWalls.Clear();
            }

            // Opening
            openingRemover = openingRemover ?? EntityAction<EmptyOpeningReference>.Create<OpeningRemover>(structure);
            OnEntities(openingRemover, structure.openings);

            doorRemover = doorRemover ?? EntityAction<DoorReference>.Create<DoorRemover>(structure);
            OnEntities(doorRemover, structure.doors);

            windowRemover = windowRemover ?? EntityAction<WindowReference>.Create<WindowRemover>(structure);
            OnEntities(windowRemover, structure.windows);

            // Room
            roomRemover = roomRemover ?? EntityAction<RoomReference>.Create<RoomRemover>(structure);
            OnEntities(roomRemover, structure.rooms);

            // RoomLabel
            roomLabelRemover = roomLabelRemover ?? EntityAction<RoomLabel>.Create<RoomLabelRemover>(structure);
            OnEntities(roomLabelRemover, structure.roomLabels);

            // Widgets
            widgetRemover = widgetRemover ?? EntityAction<Widget>.Create<WidgetRemove>(structure);
            OnEntities(widgetRemover, structure.widgets);

            // Stairs
            stairRemover = stairRemover ?? EntityAction<Stairs2D>.Create<StairRemover>(structure);
            OnEntities(stairRemover, structure.stairs);

            // Object 2D
            object2DRemover = object2DRemover ?? EntityAction<Object2D>.Create<Object2DRemover>(structure);
            OnEntities(object2DRemover, structure.object2D);

            // Walks backwards so RemoveAt does not shift views that have not been visited yet.
            for (var i = structure.proceduralViews.Count - 1; i >= 0; i--)
            {
                var view = structure.proceduralViews[i];
                if (!view.isDestroyed.IsTrue()) continue;

                view.destroyer.Destroy();
                structure.proceduralViews.RemoveAt(i);
            }
        }

        /// <summary>
        /// Destroys the entity record first and then its core GameObject; the room, opening, door
        /// and window removers use this.
        /// </summary>
        static void DestroyCoreGameobject(BaseEntity entity)
        {
            BaseEntity.DestroyEntity(entity);
            Utils.DestroyObject(entity.core.gameObject, false, false);
        }

        /// <summary>
        /// Scans back to front because most OnAction overrides remove the current entry from this
        /// same list. For example, with three entries, removing index 2 leaves indices 1 and 0 in
        /// place for the next steps.
        /// </summary>
        private void OnEntities<T>(EntityAction<T> action, IList<T> entities) where T : BaseComponent
        {
            for (int i = entities.Count - 1; i >= 0; i--)
            {
                var entity = entities[i];
                if (action.IsValid(entity) == false) continue;
                action.OnAction(entity);
            }
        }


        /// <summary>
        /// Reads the raw opening cached on the component's entity; the opening, door and window
        /// removers use it to drop that cache and tracking.
        /// </summary>
        static RawOpening GetOpening(BaseComponent component)
        {
            return component.entity.cached.rawOpening2D;
        }

        #region Sub-Classes

        /// <summary>
        /// Splits the staleness test (IsValid) from the teardown (OnAction). Create uses the new()
        /// constraint, so subclasses cannot take the structure in a constructor; it sets the
        /// protected field after construction.
        /// </summary>
        abstract class EntityAction<T> where T : BaseComponent
        {
            protected W2DStructure structure;

            public abstract bool IsValid(T component);
            public abstract void OnAction(T component);

            public static K Create<K>(W2DStructure structure) where K : EntityAction<T>, new()
            {
                var retval = new K();
                retval.structure = structure;
                return retval;
            }
        }

        class StairRemover : EntityAction<Stairs2D>
        {
            public override bool IsValid(Stairs2D stairs)
            {
                // A destroyed Unity object compares equal to null. So these checks catch a missing
                // 3D stair, one without object info, and one whose GameObject was destroyed in the
                // scene.
                return stairs.stairs3D == null || stairs.stairs3D.GetObjectInfo() == null || stairs.stairs3D.gameObject == null;
            }

            public override void OnAction(Stairs2D stairs)
            {
                // A false result means the entry was already out of the list, so teardown is
                // skipped rather than run twice.
                if (structure.stairs.Remove(stairs) == false) return;
                stairs.RemoveSelectables(structure);
                stairs.view.destroyer.Destroy();
                BaseEntity.DestroyEntity(stairs.entity);
            }
        }

        class Object2DRemover : EntityAction<Object2D>
        {
            public override bool IsValid(Object2D obj2D)
            {
                return obj2D.objectInfo == null || obj2D.objectInfo.gameObject == null;
            }

            public override void OnAction(Object2D obj2D)
            {
                if (structure.object2D.Remove(obj2D) == false) return;
                obj2D.RemoveSelectables(structure);
                // Besides removing selectables, this also hides the selection highlight before the
                // view is destroyed.
                obj2D.GetSelectable().highlight.Hide();
                obj2D.view.destroyer.Destroy();
                BaseEntity.DestroyEntity(obj2D.entity);
            }
        }

        class WidgetRemove : EntityAction<Widget>
        {
            public override bool IsValid(Widget widget)
            {
                return widget.entity.core.gameObject == null;
            }

            public override void OnAction(Widget widget)
            {
                if (structure.widgets.Remove(widget) == false) return;
                widget.RemoveSelectables(structure);
                BaseEntity.DestroyEntity(widget.entity);
            }
        }

        class RoomRemover : EntityAction<RoomReference>
        {
            public override bool IsValid(RoomReference entity)
            {
                // A room also counts as stale when it is flagged as area-changed, even if its
                // scene object still exists.
                return entity.archRoom == null || entity.IsRoomAreaChanged || entity.archRoom.gameObject == null;
            }

            public override void OnAction(RoomReference roomReference)
            {
                if (structure.rooms.Remove(roomReference) == false) return;
                roomReference.RemoveSelectables(structure);
                RoomReference.DestroyEntity(roomReference);
                // The 2D view's entity and GameObject are destroyed only if a view was assigned.
                if (roomReference.view2D != null)
                {
                    DestroyCoreGameobject(roomReference.view2D.entity);
                }
            }
        }

        class RoomLabelRemover : EntityAction<RoomLabel>
        {
            public override bool IsValid(RoomLabel roomName)
            {
                // A label without a room is always stale. Otherwise it is stale when its recorded
                // area differs from the room's current area, unless Utils.AlmostZero accepts the
                // difference at 0.001, or when the room's GameObject is gone.
                if (roomName.room == null) return true;
                return !Utils.AlmostZero(roomName.recordedArea - roomName.room.area, 0.001f)
                       || roomName.room.gameObject == null;
            }

            public override void OnAction(RoomLabel roomName)
            {
                // Unlike the other removers, this one only checks membership and leaves removal
                // from roomLabels to RoomLabel.DestroyEntity or other code.
                if (structure.roomLabels.Contains(roomName))
                {
                    RoomLabel.DestroyEntity(roomName);
                }
            }
        }

        class WallRemove : EntityAction<WallReference>
        {
            public override bool IsValid(WallReference wallRef)
            {
                // A wall is stale when its wall object is missing or detached from any parent.
                // Otherwise it is stale only when its core exists and the core's GameObject has
                // been destroyed.
                if (wallRef.wall == null || wallRef.wall.transform.parent == null)
                    return true;

                return wallRef.entity.core != null && wallRef.entity.core.gameObject == null;
            }

            public override void OnAction(WallReference wall)
            {
                if (structure.walls.Remove(wall) == false) return;

                // The measurement display is torn down before the wall itself; a wall measurable
                // also has its curve rise/run pieces destroyed.
                var measureView = wall.entity.GetComponent<MeasureView>();

                if (measureView != null)
                {
                    measureView.measurable.Destroy();
                    var wallMeasurable = measureView.measurable as WallMeasurable;
                    if (wallMeasurable != null) wallMeasurable.DestroyCurveRiseRun();
                }

                wall.RemoveSelectables(structure);
                wall.Destroy();
            }
        }

        class OpeningRemover : EntityAction<EmptyOpeningReference>
        {
            public override bool IsValid(EmptyOpeningReference entity)
            {
                // An opening is stale when its opening data, its host wall or its GameObject is
                // missing.
                return entity.opening == null || entity.opening.wall == null || entity.opening.GetGameObject() == null;
            }

            public override void OnAction(EmptyOpeningReference opening)
            {
                if (structure.openings.Remove(opening) == false) return;
                // The steps run in order: drop the opening's cache and tracking, destroy window
                // moulds and outline lines, and only then destroy the entity and its GameObject.
                RemoveInvalidReference.GetOpening(opening).RemoveCacheAndTrack();
                WindowMould2D.DestroyMoulds(opening.opening);
                opening.DestroyLines();
                RemoveInvalidReference.DestroyCoreGameobject(opening.entity);
            }
        }

        class DoorRemover : EntityAction<DoorReference>
        {
            public override bool IsValid(DoorReference entity)
            {
                // A door counts as stale only when its door reference is null.
                return entity.door == null;
            }

            public override void OnAction(DoorReference door)
            {
                if (structure.doors.Remove(door) == false) return;
                RemoveInvalidReference.GetOpening(door).RemoveCacheAndTrack();
                door.DestroyLines();
                RemoveInvalidReference.DestroyCoreGameobject(door.entity);
            }
        }

        class WindowRemover : EntityAction<WindowReference>
        {
            public override bool IsValid(WindowReference entity)
            {
                // A window counts as stale only when its window reference is null.
                return entity.window == null;
            }

            public override void OnAction(WindowReference window)
            {
                if (structure.windows.Remove(window) == false) return;
                RemoveInvalidReference.GetOpening(window).RemoveCacheAndTrack();
                WindowMould2D.DestroyMoulds(window);
                window.builder2D.Destroy();
                RemoveInvalidReference.DestroyCoreGameobject(window.entity);
            }
        }

        #endregion Sub-Classes
    }
}
