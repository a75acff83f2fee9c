/*
 * Rebuilds every selectable of a sketch from scratch. The structure's selectables list is cleared
 * first. Doors, windows, empty openings, rooms, walls and the room, metric and imperial labels
 * then each get touch, highlight, selection, move or accordion components on their entities. The
 * three opening helpers share SetOpeningSelectable, which binds the scene element and screen
 * bounds, adds the opening mover and registers the selectable on the structure. Those helpers are
 * public, static and take any W2DStructure, so they can register a single opening outside
 * Generate.
 */
using UnityEngine;
using UnityEngine.Assertions;

namespace Walkthrough2D.Sketch
{
    public class GenerateSelectables : IGenerateWalkthrough2D
    {
        private SketchStructure _sketchStructure;

        public void Generate(W2DStructure structure)
        {
            _sketchStructure = structure as SketchStructure;
            // Cleared first so that a rebuild does not keep selectables from the previous
            // generation; everything after this line adds them again.
            structure.selectables.Clear();

            foreach(var doorReference in _sketchStructure.doors)
                AddDoorSelectableComponent(doorReference, _sketchStructure);

            foreach(var windowReference in _sketchStructure.windows)
                AddWindowSelectableComponent(windowReference, _sketchStructure);

            foreach(var emptyOpeningReference in _sketchStructure.openings)
                AddEmptyOpeningSelectableComponent(emptyOpeningReference, _sketchStructure);

            Camera unityCamera = structure.camera.unityCamera;
            // Stored on the structure before the room loop because each room's AddSelectable
            // receives this material.
            structure.roomhighlightMaterial = HighlightFinalize.sketchHighlightMaterial;
            foreach(var roomReference in _sketchStructure.rooms)
            {
                // For each room, SetRelatedWalls runs before AddSelectable.
                roomReference.SetRelatedWalls();
                roomReference.AddSelectable(_sketchStructure.selectables, unityCamera, structure.roomhighlightMaterial);
            }

            foreach(var wallReference in _sketchStructure.walls)
            {
                wallReference.AddSelectableWallOnStructure(_sketchStructure);
                wallReference.AddMeasureView(_sketchStructure);

                // One wall entity gets several components through separate AddSelectable calls: a
                // select behaviour, a mover that works against all walls and selectables, and
                // accordion info.
                SelectableExtension.AddSelectable(wallReference.entity, new SelectWall(_sketchStructure, wallReference));

                // movable component  class
                MoveWallObject movable = new MoveWallObject(wallReference.wall, _sketchStructure.walls, _sketchStructure.selectables);
                SelectableExtension.AddSelectable(wallReference.entity, movable);
                SelectableExtension.AddSelectable(wallReference.entity, new ObjectAccordionInfo("Wall", SelectionGroupType.SKETCHWALL));
            }

            foreach (var roomLabel in _sketchStructure.roomLabels)
            {
                SelectableExtension.AddSelectable(roomLabel.entity, new TouchLabel(roomLabel), new HighlightRoomLabel(roomLabel));

                Selectable selectable = SelectableExtension.AddSelectable(roomLabel.entity, new SelectRoomLabel(_sketchStructure, roomLabel, true, true));
                // Label selection is single-only. Multiselect is turned off, and the Contains
                // check keeps the same selectable from being listed twice.
                selectable.AllowMultiselect(false);

                if (!_sketchStructure.selectables.Contains(selectable))
                    _sketchStructure.selectables.Add(selectable);
            }
            foreach (var metricLabel in _sketchStructure.metricLabels)
            {
                // Metric and imperial labels follow the room label pattern, but they use the
                // default highlight and register through TryAddSelectable.
                SelectableExtension.AddSelectable(
                    metricLabel.entity, new TouchLabel(metricLabel), Selectable.defaultHighlight);

                Selectable selectable = SelectableExtension.AddSelectable(
                    metricLabel.entity, new SelectRoomLabel(
                        _sketchStructure, metricLabel, true, true));
                selectable.AllowMultiselect(false);
                _sketchStructure.TryAddSelectable(selectable);
            }

            foreach (var imperialLabel in _sketchStructure.imperialLabels)
            {
                SelectableExtension.AddSelectable(
                    imperialLabel.entity, new TouchLabel(imperialLabel), Selectable.defaultHighlight);

                Selectable selectable = SelectableExtension.AddSelectable(
                    imperialLabel.entity, new SelectRoomLabel(
                        _sketchStructure, imperialLabel, true, true));
                selectable.AllowMultiselect(false);
                _sketchStructure.TryAddSelectable(selectable);
            }

            _sketchStructure = null;
        }

        public static Selectable AddDoorSelectableComponent(DoorReference doorReference, W2DStructure sketchStructure)
        {
            BaseEntity entity = doorReference.entity;
            GameObject gameObject = doorReference.entity.core.gameObject;
            var touchable = new TouchBounds(gameObject);
            // Doors highlight with the initial camera, while windows and the screen bounds in
            // SetOpeningSelectable use the current camera.
            var highlightable = new HighlightDoor(doorReference, sketchStructure.initialCam.unityCamera);

            Selectable selectableComp = SelectableExtension.AddSelectable(entity, touchable, highlightable);
            SelectableExtension.AddSelectable(entity, new ObjectAccordionInfo("Door", SelectionGroupType.SKETCHDOOR));

            SetOpeningSelectable(selectableComp, sketchStructure, gameObject, SceneTrackers.GetDoor(doorReference.door));
            return selectableComp;
        }

        public static Selectable AddWindowSelectableComponent(WindowReference windowReference, W2DStructure sketchStructure)
        {
            BaseEntity entity = windowReference.entity;
            var touchable = new TouchWindow(windowReference, sketchStructure.camera.unityCamera);
            var highlightable = new HighlightWindow(windowReference.opening, windowReference.GetGameObject());

            Selectable selectableComp = SelectableExtension.AddSelectable(entity, touchable, highlightable);
            SelectableExtension.AddSelectable(entity, new ObjectAccordionInfo("Window", SelectionGroupType.SKETCHWINDOW));

            SetOpeningSelectable(selectableComp, sketchStructure, windowReference.GetGameObject(), SceneTrackers.GetWindow(windowReference.window));
            return selectableComp;
        }

        public static Selectable AddEmptyOpeningSelectableComponent(EmptyOpeningReference emptyOpeningReference, W2DStructure sketchStructure)
        {
            BaseEntity entity = emptyOpeningReference.entity;
            GameObject gameObject = emptyOpeningReference.GetGameObject();

            IHighlight highlightable = null;
            // An empty opening that is a window gets the window highlight; any other empty opening
            // highlights its GameObject. Its accordion entry is labelled Window but is grouped as
            // an empty opening.
            if (emptyOpeningReference.opening.isWindow)
                highlightable = new HighlightWindow(emptyOpeningReference.opening, gameObject);
            else
                highlightable = new HighlightGameobject(gameObject);

            var touchable = new TouchBounds(emptyOpeningReference.entity.core.gameObject);

            Selectable selectableComp = SelectableExtension.AddSelectable(entity, touchable, highlightable);
            SelectableExtension.AddSelectable(entity, new ObjectAccordionInfo("Window", SelectionGroupType.SKETCH_EMPTY_OPENING));

            SetOpeningSelectable(selectableComp, sketchStructure, gameObject, SceneTrackers.GetOpening(emptyOpeningReference.opening));
            return selectableComp;
        }

        private static void SetOpeningSelectable(Selectable selectable, W2DStructure structure, GameObject boundSource, SceneElement element)
        {
            // The scene element must be set first, because the next line reads its opening2D to
            // find the opening for the mover.
            selectable.SetOpeningSceneElement(element).SetScreenBoundable(new GameObjectBounds(structure.camera.unityCamera, boundSource));
            RawOpening rawOpening = selectable.sceneElement.opening2D;
            // The cast passes the mover as IMovable; the mover works against the structure's
            // walls.
            SelectableExtension.AddSelectable(selectable.entity,
                                              (IMovable) new MoveOpeningObject(selectable, rawOpening.opening, structure.walls));
            structure.TryAddSelectable(selectable);
        }
    }
}
