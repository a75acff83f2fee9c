/*
 * Builds 2D plan representations of wall openings (doors, windows and empty openings) and the
 * helpers that keep them in step with the 3D scene. RawOpening.Create picks the opening kind and
 * creates the matching reference component. It then adds a RawOpening to the same entity,
 * registers it with the structure's opening tracker and gives the entity's procedural view a
 * modification checker. EmptyOpeningReference.Create builds its own entity under the opening
 * holder, with EmptyOpeningView as refresher and an OpeningLineList over its visibleLines. Handle
 * views pin resize handles to opening end points, and GhostRoom wraps a room with a move
 * selectable.
 */
using UnityEngine;
using Vectrosity;
using Walkthrough2D.Sketch;
using System.Collections.Generic;
using System.Linq;

namespace Walkthrough2D
{
    /// <summary>
    /// Refresher that redraws an empty opening through CreateEmptyOpeningRepresentation, using the
    /// camera it was constructed with.
    /// </summary>
    public class EmptyOpeningView : ViewRefresher
    {
        public EmptyOpeningReference opening2D { get; private set; }
        public MmCamera viewCam { get; private set; }

        public EmptyOpeningView(EmptyOpeningReference openingReference, MmCamera viewingCamera)
        {
            opening2D = openingReference;
            viewCam = viewingCamera;
        }

        public void Refresh()
        {
            CreateEmptyOpeningRepresentation.UpdateOpeningReference(opening2D, viewCam.unityCamera);
        }
    }

    /// <summary>
    /// Keeps one resize handle on one end of an opening, and optionally refreshes a measurement
    /// view after the handle moves.
    /// </summary>
    public class OpeningResizeHandlerView : ViewRefresher
    {
        private RawOpening _rawOpening;
        private HandleWidget _handle;
        private bool _isStartPt;
        private MeasureView _view;

        public OpeningResizeHandlerView(HandleWidget handle, RawOpening rawOpening, bool isStartPt, MeasureView view = null)
        {
            _handle = handle;
            _rawOpening = rawOpening;
            _isStartPt = isStartPt;
            _view = view;
        }

        public void Refresh()
        {
            // A handle whose widget or game object is gone is skipped, so no position is written
            // to a missing object.
            if (_handle == null || _handle.go == null)
            {
                return;
            }
            var newPos = Vector3.zero;
            // _isStartPt, fixed at construction, decides whether the handle follows the opening's
            // world start point or its world end point.
            if (_isStartPt)
            {
                newPos = _rawOpening.opening.GetWorldStartPt();
            }
            else
            {
                newPos = _rawOpening.opening.GetWorldEndPt();
            }
            _handle.SetPos(newPos);

            // The measurement view is optional, and it is refreshed only when its measurable is an
            // OpeningMeasureable; other measurable types are left alone.
            if (_view != null)
            {
                var handle = _view.measurable as OpeningMeasureable;
                if (handle != null)
                {
                    handle.Refresh();
                }
            }
        }
    }

    /// <summary>
    /// Holds the plan lines of an opening and can tint them temporarily, then restore their earlier
    /// colors.
    /// </summary>
    public sealed class OpeningLineList : BaseComponent
    {
        public Wall wall { get { return opening.wall; } }
        public IEnumerable<VectorLine> lines { get { return _lines; } }

        private Opening opening;
        private List<VectorLine> _lines;
        private List<RecordedLineColor> _recordedColors;

        /// <summary>
        /// Pairs a line with the color it had when RecordColor ran.
        /// </summary>
        struct RecordedLineColor
        {
            public VectorLine line;
            public Color color;
        }

        /// <summary>
        /// Reuses the entity's cached OpeningLineList if there is one, replacing its opening and
        /// line list. In sketch mode nothing is attached and entity.cached.lines is left as it was.
        /// </summary>
        public static void Attach(BaseEntity entity, List<VectorLine> lines, Opening opening)
        {
            if (MainSystem.shared.sketchMode)
            {
                //Sketch mode already implement View2D, this class is not used in sketch mode
                return;
            }

            var go = entity.cached.lines ?? BaseComponent.Create<OpeningLineList>(entity);
            entity.cached.lines = go;
            go.opening = opening;
            // The list is stored by reference, so lines added to it later by the caller are also
            // recolored.
            go._lines = lines;
        }



        /// <summary>
        /// The current colors are recorded before tinting. Repeated calls keep the first record, so
        /// RevertColor goes back to the colors from before the first ApplyColor.
        /// </summary>
        public void ApplyColor(Color color)
        {
            RecordColor();
            foreach (var line in _lines)
            {
                line.color = color;
            }
        }

        /// <summary>
        /// Takes a snapshot only once; while a record exists, later calls log a warning and keep
        /// the old snapshot.
        /// </summary>
        void RecordColor()
        {
            if (_recordedColors != null)
            {
                Utils.LogWarning("Previous record will not be overwritten");
                return;
            }

            _recordedColors = new List<RecordedLineColor>(_lines.Count);
            foreach (var line in _lines)
            {
                _recordedColors.Add(new RecordedLineColor
                {
                    line = line,
                    color = line.color
                });
            }
        }

        /// <summary>
        /// Does nothing if no record exists. Recorded lines that have become null are skipped.
        /// Dropping the record lets the next ApplyColor take a fresh snapshot.
        /// </summary>
        public void RevertColor()
        {
            if (_recordedColors == null)
            {
                return;
            }

            foreach (var record in _recordedColors)
            {
                if (record.line != null)
                {
                    record.line.color = record.color;
                }
            }
            _recordedColors.Clear();
            _recordedColors = null;
        }
    }

    public class RawOpening : BaseComponent
    {
        public Opening opening { get; private set; }
        public Door door3D { get; private set; }
        public DoorReference door2D { get; private set; }
        public Window window3D { get; private set; }
        public WindowReference window2D { get; private set; }

        public EmptyOpening emptyOpening3D { get; private set; }
        public EmptyOpeningReference emptyOpening2D { get; private set; }

        public ProceduralView view { get; private set; }

        /// <summary>
        /// Tracker saved at creation so RemoveCacheAndTrack can unregister from the same tracker.
        /// </summary>
        ComponentTracker<RawOpening> openings;

        public HandleWidget startHandle;
        public HandleWidget endHandle;
        public WalkthroughMeasurable measurable;

        /// <summary>
        /// The door is checked first, then the window, then the empty opening, so only one
        /// reference is made even if several are set. An opening with none of them logs an error
        /// and returns null. attachSelectable also adds the matching selection component.
        /// </summary>
        public static RawOpening Create(Opening opening, W2DStructure structure, bool attachSelectable = false)
        {
            BaseEntity entity = null;
            GameObject obj = null;
            RawOpening rawOpening = null;

            if (opening.door != null)
            {
                var doorReference = DoorReference.Create(opening.door, structure);
                doorReference.door = opening.door;
                obj = opening.door.gameObject;
                SetupComponent(out entity, out rawOpening, doorReference, structure.doors, opening);

                if (attachSelectable)
                {
                    GenerateSelectables.AddDoorSelectableComponent(doorReference, structure);
                }
            }
            else if (opening.window != null)
            {
                var windowReference = WindowReference.Create(opening.window, structure.windowHolder.transform, structure.camera.unityCamera);
                obj = opening.window.gameObject;
                SetupComponent(out entity, out rawOpening, windowReference, structure.windows, opening);

                if (attachSelectable)
                {
                    GenerateSelectables.AddWindowSelectableComponent(windowReference, structure);
                }
            }
            else if (opening.emptyOpening != null)
            {
                var openingReference = EmptyOpeningReference.Create(opening, structure);
                // For empty openings, the source object for modification checks is the opening's
                // own game object rather than a door or window.
                obj = openingReference.opening.GetGameObject();
                SetupComponent(out entity, out rawOpening, openingReference, structure.openings, opening);

                if (attachSelectable)
                {
                    GenerateSelectables.AddEmptyOpeningSelectableComponent(openingReference, structure);
                }
            }
            else
            {
                Utils.LogError("Invalid Opening type detected!");
                return null;
            }

            if (entity == null)
            {
                throw new System.NullReferenceException("Unable to find the entity from opening reference");
            }

            rawOpening.openings = structure.openingTracker;
            entity.cached.rawOpening2D = rawOpening;
            rawOpening.view = entity.cached.proceduralView;

            // The view's modify checker is built from the 3D source object and the structure's
            // modified3Ds collection.
            rawOpening.view.SetNeedsModifyChecker(new IsSourceModified(obj, structure.modified3Ds));
            structure.openingTracker.AddComponent(rawOpening);

            if (rawOpening.view == null)
            {
                throw new System.InvalidProgramException("All opening must attached their procedural view before a valid component");
            }

            if (structure.openingTracker == null)
            {
                throw new System.InvalidProgramException("Unable to create RawOpening without the tracker");
            }

            return rawOpening;
        }

        /// <summary>
        /// The RawOpening goes onto the main component's own entity, so the door, window or
        /// empty-opening reference and its RawOpening share one entity. The main component is also
        /// appended to the structure's per-kind list.
        /// </summary>
        static void SetupComponent<T>(out BaseEntity entity, out RawOpening rawOpening,
                                      T mainComponent, List<T> list, Opening opening)
            where T : BaseComponent
        {
            entity = mainComponent.entity;
            list.Add(mainComponent);

            rawOpening = entity.AddComponent<RawOpening>();
            rawOpening.opening = opening;
        }

        /// <summary>
        /// Clears the entity's cache entry and unregisters from the tracker saved in Create; the
        /// component itself is not removed here.
        /// </summary>
        public void RemoveCacheAndTrack()
        {
            this.entity.cached.rawOpening2D = null;
            this.openings.RemovedComponent(this);
        }
    }

    public class EmptyOpeningReference : BaseComponent
    {
        public Opening opening;
        public List<VectorLine> lines;
        public VectorLine architraveLine;

        public VisibleComponent visible { get; private set; }
        public List<VectorLine> visibleLines { get; private set; }
        public float thickness { get { return opening.wall.thickness; } }
        /// <summary>
        /// These three flags read the opening's door, window and emptyOpening fields independently,
        /// so more than one can be true.
        /// </summary>
        public bool IsDoorOnly { get { return opening.door != null; } }
        public bool IsWindowOnly { get { return opening.window != null; } }
        public bool IsEmptyOpening { get { return opening.emptyOpening != null; } }

        public static EmptyOpeningReference Create(Opening opening, W2DStructure structure)
        {
            var entity = BaseEntity.Create();
            var openingReference = entity.cached.openingReference = entity.AddComponent<EmptyOpeningReference>();
            entity.core.SetCore(new GameObject("Opening2D"));

            openingReference.opening = opening;
            openingReference.visibleLines = new List<VectorLine>();

            var transform = openingReference.GetTransform();
            // The reference starts under the structure's opening holder at zero local position and
            // unit scale.
            transform.SetParent(structure.openingHolder.transform);
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;

            var view = ProceduralView.AddOrGetProceduralView(entity);

            // The refresher redraws using structure.initialCam, while the moulds below use
            // structure.mainCamera.
            view.SetRefresher(new EmptyOpeningView(openingReference, structure.initialCam));

            // visibleLines is handed to OpeningLineList, so tinting applies to whatever this
            // reference later puts in that list.
            OpeningLineList.Attach(entity, openingReference.visibleLines, opening);
            transform = openingReference.GetTransform();
            WindowMould2D.CreateMoulds(opening, transform, structure.mainCamera);

            return openingReference;
        }

        /// <summary>
        /// Moves every given reference under a new "OpeningHolder" at the origin, taking each out
        /// of its previous parent and resetting its local position and scale.
        /// </summary>
        public static GameObject CreateEmptyOpenings(ICollection<EmptyOpeningReference> openings)
        {
            var holderGO = new GameObject("OpeningHolder");
            holderGO.transform.position = Vector3.zero;

            foreach (var opening in openings)
            {
                var transform = opening.GetTransform();
                transform.SetParent(holderGO.transform);
                transform.localPosition = Vector3.zero;
                transform.localScale = Vector3.one;
            }

            return holderGO;
        }

        /// <summary>
        /// visibleLines is only emptied, not destroyed. lines and architraveLine are destroyed and
        /// set to null, so a second call only clears the empty list again.
        /// </summary>
        public void DestroyLines()
        {
            visibleLines.Clear();
            if (lines != null)
            {
                VectorLine.Destroy(lines);
                lines = null;
            }

            if (architraveLine != null)
            {
                VectorLine.Destroy(ref architraveLine);
                architraveLine = null;
            }
        }
    }

    /// <summary>
    /// Every lookup goes through entity.cached.openingReference; the Selectable overloads forward
    /// to the selectable's entity.
    /// </summary>
    public static class OpeningDataExtension
    {
        public static bool HasEmptyOpening(this BaseEntity entity)
        {
            return entity.GetEmptyOpening() != null;
        }

        /// <summary>
        /// Assigns the out value even when it is null, and returns whether it was found.
        /// </summary>
        public static bool TryGetEmptyOpening(this BaseEntity entity, out EmptyOpeningReference emptyOpening)
        {
            return ((emptyOpening = entity.GetEmptyOpening()) != null);
        }

        public static EmptyOpeningReference GetEmptyOpening(this BaseEntity entity)
        {
            return entity.cached.openingReference;
        }

        public static bool HasEmptyOpening(this Selectable selectable)
        {
            return HasEmptyOpening(selectable.entity);
        }

        public static EmptyOpeningReference GetEmptyOpening(this Selectable selectable)
        {
            return GetEmptyOpening(selectable.entity);
        }

    }

    /// <summary>
    /// Uses a separate entity from the room itself. The entity carries a MoveRoom selectable whose
    /// element is the tracked scene room for room.archRoom.
    /// </summary>
    public sealed class GhostRoom : BaseComponent
    {
        public RoomReference room2D { get; private set; }
        public Selectable selectable { get; private set; }

        public static GhostRoom Create(RoomReference room)
        {
            var entity = BaseEntity.Create();
            var roomRef = entity.AddComponent<GhostRoom>();
            roomRef.room2D = room;

            var movableRoom = new Sketch.MoveRoom(room);
            roomRef.selectable = entity.AddSelectable(movableRoom);
            roomRef.selectable.SetElement(SceneTrackers.GetRoom(room.archRoom));
            return roomRef;
        }
    }
}
