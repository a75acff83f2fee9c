/*
 * Lets the user sketch walls by pressing, long-holding and then dragging. DrawWalls runs once per
 * frame through Update: it reads pointer positions, decides readiness, creates the first wall,
 * moves the current wall's end joint, ends creation on release and drives the guide lines.
 * MultipleWallDraw keeps the segments made in one gesture and decides when sideways pointer motion
 * should start a new corner wall, reporting each new segment through onNewWall so DrawWalls can
 * build the real wall. DrawThresholds turns fixed centimetre distances into world distances for
 * the current camera and must be updated before the others read inWorld. Per-gesture state lives
 * on the sketcher's createWallState.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;
using UnityEngine.Events;

namespace Walkthrough2D.Sketch {

    /// <summary>
    /// Describes one wall segment made during a gesture. MultipleWallDraw fills it in and passes it
    /// to onNewWall, and UpdateCurrentWall may later rewrite the start point and flip
    /// initialDirection.
    /// </summary>
    public sealed class WallCreateMetadata {
        /// <summary>
        /// Normalized start-to-end direction at creation. It is the axis that UpdateCurrentWall
        /// projects the pointer onto.
        /// </summary>
        public Vector3 initialDirection { get; internal set; }
        public Vector3 startingPoint { get; internal set; }
        public Vector3 endingPoint { get; internal set; }
        public bool isBranching { get; internal set; }
    }

    /// <summary>
    /// Tracks the segments drawn in one gesture, with the last list entry as the current wall.
    /// ResetBranching and UpdateCurrentWall index Count - 1, so they need StartWithInitialWall to
    /// have run first; on an empty list they throw ArgumentOutOfRangeException.
    /// </summary>
    internal sealed class MultipleWallDraw {
        /// <summary>
        /// Invoked after the segment has been added to the list, so the handler already sees
        /// hasPrevWall as true.
        /// </summary>
        public UnityAction<WallCreateMetadata> onNewWall;
        private DrawThresholds threshold;

        private WallDirectionOptions snappedAngles;

        /// <summary>
        /// Assigned by DrawWalls.Update each frame before UpdateCurrentWall reads its
        /// deltaWorldPosition.
        /// </summary>
        public InputState inputState;
        private List<WallCreateMetadata> drawnWalls;

        /// <summary>
        /// True from the first segment of a gesture until End clears the list.
        /// </summary>
        public bool hasPrevWall => generatedWallCount > 0;
        private int generatedWallCount => drawnWalls.Count;

        public MultipleWallDraw(DrawThresholds threshold, NewWallGuide cornerWallGuide, WallDirectionOptions snappedAngles) {
            this.threshold = threshold;
            this.snappedAngles = snappedAngles;

            drawnWalls = new List<WallCreateMetadata>();
        }

        public void StartWithInitialWall(Vector3 inputStartWorldPt, Vector3 inputEndWorldPt, Wall fromWall) {
            Vector3 initialDirection = Vector3.zero;

            if(fromWall != null) {
                initialDirection = fromWall.GetDirection();
            }

            // The end point is snapped in the XZ plane to one of the allowed directions around the
            // start point, so the first segment begins on a snapped angle.
            Vector3 endPt = W2DUtils.GetXZAngleSnapPosition(inputEndWorldPt, inputStartWorldPt, snappedAngles);
            CreateNewWall(inputStartWorldPt, endPt);
        }

        /// <summary>
        /// Clears the flag on the current (last) segment and needs at least one segment.
        /// </summary>
        public void ResetBranching() {
            drawnWalls[generatedWallCount - 1].isBranching = false;
        }

        /// <summary>
        /// Returns where the current wall's end should go: the pointer projected onto the wall's
        /// initialDirection. It returns null when it has created a branch wall instead, and the
        /// caller must then leave the end joint alone. For example, start (0,0,0), direction
        /// (1,0,0) and pointer (3,0,2) give the end point (3,0,0).
        /// </summary>
        public Vector3? UpdateCurrentWall(Vector3 wallStartPt, Vector3 wallEndPt, Vector3 inputEndPt,
                float perpendicularDistance) {

            var currentDrawnWall = drawnWalls[generatedWallCount - 1];
            currentDrawnWall.startingPoint = wallStartPt;
            // Puts the pointer at the wall's height so the projection and the direction test
            // ignore vertical offset.
            inputEndPt.y = currentDrawnWall.startingPoint.y;

            var projectedPosition = Vector3.Project(inputEndPt - currentDrawnWall.startingPoint, currentDrawnWall.initialDirection);

            Vector3 projectedWallEndPt = currentDrawnWall.startingPoint + projectedPosition;

            Vector3 wallDirection = wallEndPt - wallStartPt;
            // Builds the wall direction turned a quarter turn in the XZ plane, (x, z) becoming (z,
            // -x), as the axis across the wall.
            Vector3 perpWallDirection = Utils.To3D(new Vector2(wallDirection.z, -wallDirection.x), currentDrawnWall.initialDirection.y);
            Vector3 mouseDeltaDirection = inputState.deltaWorldPosition;
            var mouseDeltaMagnitude = mouseDeltaDirection.magnitude;
            var deltaCentimeters = ScalarConversion.UnityDistanceToCentimeter(threshold.updateCamera, mouseDeltaMagnitude);

            mouseDeltaDirection.Normalize();
            // Both scores are absolute cosines between the pointer's latest movement and an axis.
            // A branch is possible only when the movement runs more across the wall than along it,
            // which means an angle of more than 45 degrees from the wall line.
            var perpDirectionScore = Mathf.Abs(Vector3.Dot(mouseDeltaDirection, perpWallDirection.normalized));
            var directionScore = Mathf.Abs(Vector3.Dot(mouseDeltaDirection, wallDirection.normalized));
            bool aNewWallIsPossible = perpDirectionScore > directionScore;
            // perpendicularDistance is DrawWalls.pointerLineDistance as last set by
            // HandleWallGuide, which runs after this call in Update. It is turned into
            // centimetres, and a branch needs more than the 1 cm create threshold.
            var distanceThreshold = ScalarConversion.UnityDistanceToCentimeter(threshold.updateCamera, perpendicularDistance);
            bool shouldBranchOut = distanceThreshold > threshold.create.inCM;

            if(aNewWallIsPossible && shouldBranchOut) {
                Vector3 branchEndPt = W2DUtils.GetXZAngleSnapPosition(inputEndPt, wallEndPt, snappedAngles);
                // A branch end that snaps back onto the current wall's line (tolerance 0.001)
                // would add no corner, so that case falls through and the current wall is extended
                // instead.
                if(!Utils.AlmostColinear(branchEndPt, wallEndPt, wallStartPt, 0.001f)) {
                    // The new segment starts at the current wall's end. Through onNewWall,
                    // DrawWalls replaces its current wall with this one.
                    CreateNewWall(wallEndPt, branchEndPt);
                    return null;
                }
            }

            Vector3 newDirection = (inputEndPt - currentDrawnWall.startingPoint).normalized;

            // Keeps initialDirection pointing toward the pointer's side of the start.
            // Vector3.Project gives the same result for either sign, so the flip changes only the
            // stored direction.
            if(Vector3.Dot(currentDrawnWall.initialDirection, newDirection) < 0) {
                currentDrawnWall.initialDirection = -currentDrawnWall.initialDirection;
            }

            return projectedWallEndPt;
        }

        /// <summary>
        /// The direction is the normalized difference between the points, which is the zero vector
        /// when they coincide. The segment is added to the list before the callback runs.
        /// </summary>
        private void CreateNewWall(Vector3 startWorldPt, Vector3 endWorldPt) {
            var wallMetadata = new WallCreateMetadata();
            wallMetadata.startingPoint = startWorldPt;
            wallMetadata.endingPoint = endWorldPt;
            wallMetadata.initialDirection = (endWorldPt - startWorldPt).normalized;
            drawnWalls.Add(wallMetadata);
            onNewWall?.Invoke(wallMetadata);
        }

        /// <summary>
        /// Clears the segments so hasPrevWall becomes false. onNewWall stays assigned.
        /// </summary>
        public void End() {
            drawnWalls.Clear();
        }
    }

    /// <summary>
    /// Holds three distances fixed in centimetres (pre-create 0.5, create 1.0, snap 0.5) and their
    /// world sizes for the current camera. Before the first Update, each inWorld is 0 and
    /// updateCamera is null.
    /// </summary>
    public sealed class DrawThresholds {
        public Camera updateCamera { get; private set; }
        public CentimeterToWorld preCreate { get; private set; } 
        public CentimeterToWorld create { get; private set; } 
        public CentimeterToWorld snap { get; private set; }

        /// <summary>
        /// Every threshold built through CreateThreshold is registered here, so one Update call
        /// refreshes all of them.
        /// </summary>
        private List<CentimeterToWorld> thresholds = new List<CentimeterToWorld>();

        public DrawThresholds() {
            preCreate = CreateThreshold(0.5f);
            create = CreateThreshold(1.0f);
            snap = CreateThreshold(0.5f);
        }

        private CentimeterToWorld CreateThreshold(float cmDistance) {
            var threshold = new CentimeterToWorld(cmDistance);
            thresholds.Add(threshold);
            return threshold;
        }

        /// <summary>
        /// Stores the Unity camera so callers can convert world distances back to centimetres, as
        /// UpdateCurrentWall does.
        /// </summary>
        public void Update(MmCamera camera) {
            updateCamera = camera.unityCamera;
            foreach(var t in thresholds) t.Update(camera);
        }

        /// <summary>
        /// One centimetre distance and its world size, which is recomputed on each Update for the
        /// given camera.
        /// </summary>
        public class CentimeterToWorld {
            public float inCM { get; private set; }
            public float inWorld { get; private set; }

            internal CentimeterToWorld(float cmDistance) {
                inCM = cmDistance;
            }
          
            internal void Update(MmCamera cam) {
                inWorld = ScalarConversion.CentimeterToUnityDistance(cam, inCM);
            }
        }
    }

    /// <summary>
    /// Draws Vectrosity helper lines at the start of a first wall: the chosen direction, two
    /// circles at the pre-create and create distances, and one ray per allowed direction. The lines
    /// are created lazily by SetLine, and Show and Hide do nothing before that.
    /// </summary>
    internal class NewWallGuide {
        private VectorLine projectedBranchLine;
        private VectorLine innerBranchDistanceLine;
        private VectorLine outerBranchDistanceLine;
        private VectorLine angleBranchLine;

        private Color circleColor = UITheme.circle_help_lines.color;
        private Color angleLineColor = UITheme.help_lines.color;
        private Color projectedLineColor = UITheme.element_selected.color;

        private float projectedLineWidth = HelpLinesPool.refWidth;
        private float angleLineWidth = HelpLinesPool.refWidth;
        private float circleWidth = 2f;

        private bool isShown;
        private int layer;

        /// <summary>
        /// Vertical lift added to the circle centres and to the end points of the direction lines.
        /// </summary>
        private float yAxisPt;

        private readonly DrawThresholds threshold;
        private readonly WallDirectionOptions snappedAngles;

        public bool isVisible { get { return isShown; } }

        public NewWallGuide(DrawThresholds threshold, WallDirectionOptions snappedAngles, int layer) {
            this.layer = layer;
            this.threshold = threshold;
            this.snappedAngles = snappedAngles;
            yAxisPt = 2f;
        }

        public void SetLine(Vector3 lineStart, Vector3 direction) {
            Vector3 yVector = Vector3.up * yAxisPt;

            // Mathf.Lerp clamps t to 0..1, so t = 1.2 yields exactly create.inWorld. The projected
            // line is then twice that long.
            var lineDistance = Mathf.Lerp(threshold.preCreate.inWorld, threshold.create.inWorld, 1.2f);
            Vector3 lineEnd = lineStart + direction * (lineDistance * 2f)  + yVector;
            if(projectedBranchLine == null) {
                // The line object is built on the first call and only gets new points afterwards.
                projectedBranchLine = new VectorLine("ProjectedLine", new List<Vector3>() { lineStart, lineEnd }, projectedLineWidth);
            } else {
                projectedBranchLine.points3 = new List<Vector3>() { lineStart, lineEnd };
            }
            projectedBranchLine.lineType = LineType.Discrete;
            projectedBranchLine.SetColor(projectedLineColor);
            projectedBranchLine.SetWidth(projectedLineWidth);
            projectedBranchLine.smoothWidth = true;
            projectedBranchLine.Draw3D();

            if(innerBranchDistanceLine == null) {
                innerBranchDistanceLine = new VectorLine("InnerCircle", new List<Vector3>(32), circleWidth);
            }

            // Inner circle radius is the pre-create distance and outer circle radius is the create
            // distance, both centred on the lifted start point.
            innerBranchDistanceLine.MakeCircle(lineStart + yVector, Vector3.up, threshold.preCreate.inWorld, 16);
            innerBranchDistanceLine.SetColor(circleColor);
            innerBranchDistanceLine.SetWidth(circleWidth);
            innerBranchDistanceLine.Draw3D();

            if(outerBranchDistanceLine == null) {
                outerBranchDistanceLine = new VectorLine("OuterCircle", new List<Vector3>(32), circleWidth);
            }

            outerBranchDistanceLine.MakeCircle(lineStart + yVector, Vector3.up, threshold.create.inWorld, 16);
            outerBranchDistanceLine.SetColor(circleColor);
            outerBranchDistanceLine.SetWidth(circleWidth);
            outerBranchDistanceLine.Draw3D();

            // Points are added in pairs, one ray per allowed direction. The Discrete line type
            // draws each pair as a separate segment.
            List<Vector3> lines = new List<Vector3>();

            lineDistance = lineDistance * 2f;
            foreach(Directable angle in snappedAngles.enumerableDirectables) {
                Vector3 anglelineStart = lineStart;
                Vector3 anglelineEnd = lineStart + angle.direction * lineDistance + yVector;

                lines.Add(anglelineStart);
                lines.Add(anglelineEnd);
            }

            if(angleBranchLine == null) {
                angleBranchLine = new VectorLine("AngleLine", lines, angleLineWidth);
            } else {
                angleBranchLine.points3 = lines;
            }

            angleBranchLine.lineType = LineType.Discrete;
            angleBranchLine.SetColor(angleLineColor);
            angleBranchLine.SetWidth(angleLineWidth);
            angleBranchLine.smoothWidth = true;
            angleBranchLine.Draw3D();

            angleBranchLine.layer = layer;
            outerBranchDistanceLine.layer = layer;
            innerBranchDistanceLine.layer = layer;
            projectedBranchLine.layer = layer;

            // Stays true after Hide, so isVisible reports that the lines exist, not that they are
            // active.
            isShown = true;
        }

        /// <summary>
        /// Only reactivates lines built by an earlier SetLine and does not redraw them.
        /// </summary>
        public void Show() {
            if(!isShown) return;

            outerBranchDistanceLine.active = true;
            innerBranchDistanceLine.active = true;
            projectedBranchLine.active = true;
            angleBranchLine.active = true;
        }

        public void Hide() {
            if(!isShown) return;

            outerBranchDistanceLine.active = false;
            innerBranchDistanceLine.active = false;
            projectedBranchLine.active = false;
            angleBranchLine.active = false;
        }

    }

    /// <summary>
    /// Runs the wall drawing tool once per frame. A press must be held without dragging to become
    /// ready; a drag beyond the create distance then creates a wall whose end joint follows the
    /// pointer; release drops the 2D reference and resets the gesture.
    /// </summary>
    public class DrawWalls : IUpdateWalkthrough2D {

        internal const float LONG_HOLD_TIME = 0.25f;
        internal const float WALL_HEIGHT = 2.4f;
        /// <summary>
        /// Centimetre distance the pointer must move away from a connected wall end before that end
        /// can unsnap.
        /// </summary>
        internal const float UNSNAP_THRESHOLD = 1.5f;

        private MmCamera sketchCam => sketcher.camera;

        /// <summary>
        /// Stored on the sketcher, so the gesture state is shared with it rather than owned here.
        /// </summary>
        private CreateWallState createState {
            get { return sketcher.createWallState; }
            set { sketcher.createWallState = value; }
        }

        private InputState input => sketcher.input;
        private Wall wall3D => createState.wall3D;
        private WallReference wall2D => createState.wall2DReference;

        private bool IsDragging {
            get {  return input.clickDown && input.isDeltaFromStartDrag; } 
        }

        /// <summary>
        /// Compares against the shared emptyWall instance that EndWallCreation puts back after each
        /// gesture.
        /// </summary>
        private bool HasDrawnWall {
            get { return createState != CreateWallState.emptyWall; }
        }

        private DrawThresholds threshold = new DrawThresholds();
        private SketchStructure sketcher;

        /// <summary>
        /// Start and pointer points in world space, refreshed by GetWorldStartAndEnd while a click
        /// cycle is active.
        /// </summary>
        private Vector3 wallStartPt;
        private Vector3 inputEndPt;
        private Vector3 guidePosition;

        /// <summary>
        /// Pointer's absolute XZ distance from the current wall line, or negative infinity when no
        /// segment exists yet.
        /// </summary>
        private float pointerLineDistance;

        /// <summary>
        /// Reset at the start of every Update and set by OnNewWall, so the guide is hidden in the
        /// frame a segment is created.
        /// </summary>
        private bool hasCreatedWall;

        private WallDirectionOptions snappedDirections;

        private NewWallGuide wallGuide;
        private MultipleWallDraw cornerWallEvaluator;
        private FromWalls fromWallFinder;

        private Wall fromWall;
        private Directable newWallDirection;

        /// <summary>
        /// All helpers share one DrawThresholds instance, so the single threshold.Update per frame
        /// refreshes every distance they read.
        /// </summary>
        public DrawWalls() {
            fromWallFinder = new FromWalls(threshold);
            snappedDirections = new WallDirectionOptions(fromWallFinder);
            wallGuide = new NewWallGuide(threshold, snappedDirections, UnityLayer.Sketch);
            cornerWallEvaluator = new MultipleWallDraw(threshold, wallGuide, snappedDirections);
        }

        /// <summary>
        /// If structure is not a SketchStructure, sketcher becomes null and the next line throws.
        /// The steps run in order: readiness before drawing, so the frame that reaches the long
        /// hold can draw; ending after drawing; and the guide last, so it sees hasCreatedWall.
        /// </summary>
        public void Update(W2DStructure structure) {
            sketcher = structure as SketchStructure;

            cornerWallEvaluator.inputState = input;
            threshold.Update(sketcher.camera);

            hasCreatedWall = false;

            var selectable = sketcher.inputClickStartSelectable;
            // True only when the press started on a wall that is part of a single selection.
            sketcher.canSelectionAllowDraw = selectable != null &&
                sketcher.currentSelection != SELECTION_MODE.MULTIPLE &&
                selectable.entity.cached.wallReference != null  &&
                sketcher.selectedObjects.Contains(selectable);

            GetWorldStartAndEnd();
            Predictor.Update(input, removePredictors: false);

            if(!sketcher.CanDrawWall()) return;

            HandleDrawModeIndicator();
            SetWallCreateReadiness();
            DrawWallIfPossible();
            EndWallCreation();
            HandleWallGuide();

            // Brings the 2D reference in line with the 3D wall after this frame's moves.
            if(HasDrawnWall && wall3D.IsValid()) WallReference.UpdateWallReference(wall2D);
        }

        /// <summary>
        /// Refreshes the allowed directions and shows or hides the guide. For a first wall it
        /// allows 45-degree steps with world directions and draws the guide. For corner walls it
        /// allows only relative 90-degree steps and just records pointerLineDistance.
        /// </summary>
        private void HandleWallGuide() {
            if(!createState.isReady && !wallGuide.isVisible) return;

            float wallGuideStartMagnitude = threshold.preCreate.inWorld;
            bool shouldDrawCorner = cornerWallEvaluator.hasPrevWall;
            // During a gesture with segments, an invalid current wall stops all guide work for
            // this frame.
            if(shouldDrawCorner && !wall3D.IsValid()) return;

            fromWall = null;
            fromWallFinder.Search(wallStartPt, sketcher, wall3D);
            guidePosition = fromWallFinder.pointerPosition;

            Vector3 originDir = inputEndPt - guidePosition;
            originDir.y = 0.0f;
            originDir.Normalize();

            var closeToJoint = fromWallFinder.nearestJoint != null;

            int wholeNumDegree = shouldDrawCorner ? 90 : 45;
            snappedDirections.allowRelative = true;
            snappedDirections.allowWorld = !shouldDrawCorner;
            snappedDirections.PopulateDirectables(wholeNumDegree, fromWallFinder.relativeWalls, guidePosition, originDir, closeToJoint);

            bool shouldAllowGuideDraw = true;
            pointerLineDistance = shouldDrawCorner ? 
                Mathf.Abs(W2DUtils.GetXZDistanceFromLine(wall3D.startPt, wall3D.endPt, inputEndPt)) : float.NegativeInfinity;
            
            // For corner walls, the pointer must be farther than the pre-create distance from the
            // wall line, or the guide is hidden below.
            shouldAllowGuideDraw = shouldDrawCorner ? pointerLineDistance > wallGuideStartMagnitude : true;

            bool shouldShowGuideWall = !shouldDrawCorner;
            if(createState.isReady & shouldAllowGuideDraw & shouldShowGuideWall) {
                // Vectrosity draws 3D lines through its own camera, so it is pointed at the sketch
                // camera before drawing.
                if(VectorLine.Camera3D != sketchCam.unityCamera) {
                    VectorLine.SetCamera3D(sketchCam.unityCamera);
                }

                wallGuide.Show();

                var pointerDirection = new VectorDirectable(guidePosition, inputEndPt);
                // When not dragging, the zero direction gives the projected line zero length,
                // while the direction rays are still drawn.
                newWallDirection = IsDragging ? snappedDirections.GetClosestDirection(pointerDirection) : new VectorDirectable(Vector3.zero);

                if(newWallDirection != null) {
                    wallGuide.SetLine(guidePosition, newWallDirection.direction);
                }
            }

            if(hasCreatedWall || input.clickEnd || !shouldAllowGuideDraw) {
                wallGuide.Hide();
            }
        }

        /// <summary>
        /// Opens the undo action before any wall exists so the creation is recorded. The callback
        /// is attached before StartWithInitialWall because that call invokes it right away.
        /// </summary>
        private void CreateInitialWall() {
            UndoAction.StartLongAction(); 
            UndoAction.Open(UndoType.CreateWall);
            cornerWallEvaluator.onNewWall = OnNewWall;

            GetSelectedObjects.CancelMultiSelection(sketcher);
            cornerWallEvaluator.StartWithInitialWall(wallStartPt, inputEndPt, fromWall);
        }

        /// <summary>
        /// Runs on release only when a wall was drawn. It requests predictions at the wall's end,
        /// removes the 2D reference, clears the segment list and puts back the empty state.
        /// </summary>
        private void EndWallCreation() {
            if(!input.clickEnd || !HasDrawnWall) return;

            if(wall2D != null) {
                Predictor.RequestPredictions(wall2D.wall.endPt, wall2D.wall.endJoint, wall2D.wall);
            }

            DropCurrentDrawnWall();
            cornerWallEvaluator.End();

            createState = CreateWallState.emptyWall;
            createState.isReady = false;
        }

        /// <summary>
        /// Destroys the reference entity and its 2D view object and entity, while the 3D wall
        /// remains. OnNewWall also calls this, so a corner step drops the previous segment's
        /// reference.
        /// </summary>
        private void DropCurrentDrawnWall() {
            if(wall2D != null) {
                BaseEntity.DestroyEntity(wall2D.entity);
                Utils.DestroyObject(W2DUtils.GetGameObject(wall2D.wall2D), true, false);
                BaseEntity.DestroyEntity(wall2D.wall2D.entity);
                MainSystem.recentUpdatedArea.AddWall(wall2D.wall, false);
            }

            WallJoint.EndMove(considerMerging: true);
        }

        /// <summary>
        /// The first valid drag frame creates the wall, and later frames only reposition its end.
        /// </summary>
        private void DrawWallIfPossible() {
            if(input.clickEnd) return;
            if(IsInvalidDrawInput()) return;

            if(createState.IsEmpty()) {
                CreateInitialWall();
                return;
            }

            if(wall3D.IsValid()) PositionCreatedWall();
        }

        /// <summary>
        /// Shows the draw-mode splash when a press starts outside UI (or on a dimension) and the
        /// selection does not allow drawing. The splash is hidden on release, drag or pinch, and
        /// the draw cursor is shown while a wall exists.
        /// </summary>
        private void HandleDrawModeIndicator() {
            if(HasInvalidSelection()) return;

            var drawModeIndicator = DrawModeIndicator.sharedInstance;
            bool doCylcleStartOverDimension = input.clickStart && input.clickStartRaycastResults != null &&
                input.clickStartRaycastResults.HasComponent<DimensionObject>();
            if((input.isNonUIClickStart || doCylcleStartOverDimension) && !sketcher.canSelectionAllowDraw) {
                drawModeIndicator.ShowSplash(LONG_HOLD_TIME);
            } else if(input.clickDown) {
                drawModeIndicator.SetScreenPosition(Input.mousePosition);
            }

            if(input.clickEnd || input.didDrag || sketcher.zoomPanState.onPinch){
                drawModeIndicator.ReturnToDefaultCursor();
                drawModeIndicator.HideSplash();
            }

            if(HasDrawnWall) {
                drawModeIndicator.ChangeToDrawCursor();        
            }
        }

        /// <summary>
        /// Once ready, the state stays ready until release. A release after readiness with no wall
        /// drawn requests predictions at the guide position.
        /// </summary>
        private void SetWallCreateReadiness() {
            if(input.clickEnd) {
                if(createState.isReady && !HasDrawnWall) {
                    Predictor.RequestPredictions(guidePosition, null, null);
                }

                createState.isReady = false;
                return;
            } else if(createState.isReady) {
                return;
            }

            // Becomes ready only after a hold of LONG_HOLD_TIME with no drag.
            var doCreate = !input.didDrag && input.IsLongHold(LONG_HOLD_TIME);
            createState.isReady = doCreate;
        }

        private bool IsInvalidDrawInput() {
            if(sketcher.zoomPanState.panState == ZoomPanState.PAN.INPUT) return true;
            if(!createState.isReady) return true;
            
            var doCycle = false;
            if(input.clickCycleOverUI && doCycle) return true;
            if(!IsDragging) return true;
            if(HasInvalidSelection()) return true;

            float inputToWallThreshold = threshold.create.inWorld;

            // The pointer must be at least the create distance (1 cm on screen) from the start
            // before a wall is created or moved.
            if(Vector3.Distance(wallStartPt, inputEndPt) < inputToWallThreshold) return true;

            return false;
        }

        /// <summary>
        /// True when the press began on something that is not a wall, a room or a handle widget.
        /// </summary>
        private bool HasInvalidSelection() {
            Selectable selected = sketcher.inputClickStartSelectable;
            return selected.HasSelectable() &&
                 selected.entity.cached.wallReference == null &&
                 selected.entity.cached.roomReference == null &&
                 selected.entity.GetComponent<HandleWidget>() == null;
        }

        /// <summary>
        /// Freezes both points when no click cycle is active or the current wall is invalid. The
        /// start is the current wall's start during a gesture, or otherwise the click start
        /// position.
        /// </summary>
        private void GetWorldStartAndEnd() {
            if(!input.clickCycleActive) return;
            if(HasDrawnWall && !wall3D.IsValid()) return;

            var xzPt = CameraController.self.GetStoreyElevation();

            wallStartPt = HasDrawnWall ? wall3D.startPt : sketcher.GetWorldClickPosition(input.clickStartScreenPosition);
            
            // With a fromWall, the start moves to where the pointer line crosses that wall's line
            // in XZ. A null result, for example with parallel lines, leaves the start unchanged.
            if(HasDrawnWall && fromWall != null) {
                Vector2? wallLineIntersect = Utils.GetLineIntersectionPoint(
                    Utils.To2D(wallStartPt),
                    Utils.To2D(inputEndPt),
                    Utils.To2D(fromWall.startPt),
                    Utils.To2D(fromWall.endPt)
                );

                if(wallLineIntersect != null) {
                    wallStartPt = Utils.To3D(wallLineIntersect.Value, 0.0f);
                }
            }

            inputEndPt = sketcher.GetWorldClickPosition(input.clickCurrentScreenPosition);

            // Both points are put at the storey elevation, which also replaces the 0 height used
            // above.
            wallStartPt.y = inputEndPt.y = xzPt;
        }

        /// <summary>
        /// Called by MultipleWallDraw for every new segment. It replaces the current wall with a
        /// fresh state that is ready at once, then starts moving the new end joint without an undo
        /// entry so later frames can drag it.
        /// </summary>
        private void OnNewWall(WallCreateMetadata w) {

            if(HasDrawnWall) {
                DropCurrentDrawnWall();
            }
 
            createState = new CreateWallState();
            createState.isReady = true;
            hasCreatedWall = true;
  
            CreateWallAndReference(w.startingPoint, w.endingPoint);

            createState.wall3D.endJoint.StartMove(updateUndo: false);
        }

        private void CreateWallAndReference(Vector3 start, Vector3 end) {

            // Joint snapping uses the 0.5 cm snap distance converted to world units.
            float snapThreshold = threshold.snap.inWorld;;
            Wall createdWall = Wall.CreateWall(start, end, -1f, WALL_HEIGHT, null, Wall.Option_Default, snapThreshold, -1);
            createState.wall2DReference = WallReference.Create(createdWall);
            WallReference.CreateFullWallViews(createState.wall2DReference, sketcher.wallHolder.transform);
            createState.wall3D.startJoint.Move(createState.wall3D.startPt, true, null, false, snapThreshold);
            createdWall.InheritMaterialsAtStart();

            MainSystem.recentUpdatedArea.AddWall(createdWall, false);
        }

        /// <summary>
        /// Moves the current wall's end from the pointer. A connected end is only released by the
        /// unsnap test below. An unconnected end follows MultipleWallDraw, which may instead branch
        /// into a corner wall.
        /// </summary>
        private void PositionCreatedWall() {
            Vector3? newWallEndPosition = null;

            Vector3 wallStartPt = wall3D.offsetStartPt;
            Vector3 wallEndPt = wall3D.offsetEndPt;

            // Case 1 - Snap to new corner
            if(wall3D.IsEndJointConnected()) {
                var distanceFromInputEnd = Vector3.Distance(inputEndPt, wall3D.endPt);
                var snapAngleEndPt = W2DUtils.GetXZAngleSnapPosition(inputEndPt, wallStartPt, snappedDirections);

                var snapAnglePerpDistance = W2DUtils.GetXZDistanceFromLine(wallStartPt, wallEndPt, snapAngleEndPt);
                snapAnglePerpDistance = Mathf.Abs(snapAnglePerpDistance);

                var inputPerpDistance = W2DUtils.GetXZDistanceFromLine(wallStartPt, wallEndPt, inputEndPt);
                inputPerpDistance = Mathf.Abs(inputPerpDistance);

                // Negative when the pointer lies back from the wall end toward its start. For a
                // wall along +x ending at (4,0,0), the pointer (3,0,0.01) gives a negative dot
                // product.
                var isInputBeforeWallEnd = Vector3.Dot((inputEndPt - wallEndPt).normalized, wall3D.GetDirection()) < 0;

                // Unsnap needs the pointer 1.5 cm from the end, within 0.5 cm of the wall line,
                // and its snapped point within 0.2 cm of that line.
                var pointerToEndThreshold = ScalarConversion.CentimeterToUnityDistance(sketchCam, UNSNAP_THRESHOLD);
                var lineDistanceThreshold = ScalarConversion.CentimeterToUnityDistance(sketchCam, 0.5f);
                var guideDistanceThreshold = ScalarConversion.CentimeterToUnityDistance(sketchCam, 0.2f);

                // drag away from connected wall
                if(distanceFromInputEnd > pointerToEndThreshold &&
                    inputPerpDistance < lineDistanceThreshold && 
                    snapAnglePerpDistance <= guideDistanceThreshold && isInputBeforeWallEnd) {
                    newWallEndPosition = snapAngleEndPt;
                    cornerWallEvaluator.ResetBranching();
                    if(wall3D.endJoint != null) {
                        wall3D.endJoint.Move(newWallEndPosition.Value, true, wall3D, false, threshold.snap.inWorld);
                    }
                    return;
                } 
            }

            // A connected end that fails the unsnap test stays where it is this frame.
            if(!wall3D.IsEndJointConnected()) {
                newWallEndPosition = cornerWallEvaluator.UpdateCurrentWall(wallStartPt, wallEndPt, inputEndPt, pointerLineDistance);

                if(newWallEndPosition != null && wall3D.endJoint != null) {
                    wall3D.endJoint.Move(newWallEndPosition.Value, true, wall3D, false, threshold.snap.inWorld);
                }
            }
        }
    }

    /// <summary>
    /// Direction used to pick the closest allowed direction. The two-point constructor normalizes
    /// by default, and Unity's Normalize yields the zero vector when start and end coincide.
    /// </summary>
    public class VectorDirectable : Directable {
        public Vector3 direction { get; private set; }

        public VectorDirectable(Vector3 direction) {
            this.direction = direction;
        }

        public VectorDirectable(Vector3 start, Vector3 end, bool doNormalize = true) {
            Vector3 delta = end - start;
            if(doNormalize) {
                delta.Normalize();
            }
            direction = delta;
        }
    }
}
