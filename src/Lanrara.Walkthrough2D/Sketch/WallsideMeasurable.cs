/*
 * Builds and updates a length label for a straight wall side that spans from the start of the
 * side's span to the end of it. The label is centred between those points, lifted to the storey
 * elevation plus HEIGHT_OFFSET, and given a state from selection and length locking. Create must
 * run before Refresh or UpdateSelectionState, since both use the label it makes. Refresh fetches
 * the side again by its stored index, so it follows side objects that the wall has replaced.
 * Clicking the label's padlock unlocks the side and redraws the label.
 */
using UnityEngine;

using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class WallsideMeasurable : WalkthroughMeasurable {
        /// <summary>
        /// Static and writable, so a change moves every label created or refreshed afterwards.
        /// </summary>
        public static float HEIGHT_OFFSET = 1.0f;

        public W2DStructure structure { get; private set; }
        public Wall wall { get { return wallReference.wall; } }
        public WallSide wallSide { get; private set; }
        public bool isShownByParentElement { get; private set; }
        public WallReference wallReference;
        public Camera camera;

        public bool isRiseOrRun;
        public RiseOrRun riseOrRun;
        public DimensionObject dimensionObj;
        /// <summary>
        /// Captured once in the constructor; Refresh uses it to get the current side from the wall.
        /// </summary>
        private int sideIndex;
        private bool isSelected;

        public WallsideMeasurable(WallSide wallSide, WallReference wallRef, Camera camera, W2DStructure structure, bool isShownByParentElement = false, bool isRiseOrRun = false, RiseOrRun riseOrRun = RiseOrRun.Rise, bool isSelected = false) {
            this.structure = structure;
            this.camera = camera;
            this.wallSide = wallSide;
            this.isShownByParentElement = isShownByParentElement;
            wallReference = wallRef;

            this.isRiseOrRun = isRiseOrRun;
            this.riseOrRun = riseOrRun;
            this.isSelected = isSelected;
            this.sideIndex = wallSide.GetSideIndex();
        }

        public static Vector3 GetDirection(WallSide wallside) {
            return wallside.end - wallside.start;
        }

        public void Create() {
            if (wallSide.IsCurved()) {
                // Curved sides get no label, so dimensionObj stays null for them.
                return; // do not create measurements for curved walls
            }
			Vector3 pt0;
			Vector3 pt1;
			Vector3 dirDimeObj;
			Vector3 centerDimeObj;

            // Measuring from the span's start to its end lets a label cover several sides that
            // form one span, not just this side.
            pt0 = wallSide.StartOfSpan(false).start;
            pt1 = wallSide.EndOfSpan(false, WhichEnd.End).end;

            dirDimeObj = pt1 - pt0;
			float diff = dirDimeObj.magnitude / 2;
			dirDimeObj.Normalize();
			// Midpoint: pt0 (0,0,0) and pt1 (4,0,0) give magnitude 4, diff 2, direction (1,0,0)
			// and centre (2,0,0).
			centerDimeObj = dirDimeObj * diff + pt0;
			if (wall.IsCurved()) {
				centerDimeObj = wall.wallVecs[0].arcMidPt;
			}

			float angle = Utils.Angle(Vector3.right, dirDimeObj);
            var state = isSelected ? DimensionState.SELECTED : DimensionState.NORMAL;
            // A lock overrides selection: a locked side shows LOCKED when its length still
            // matches, otherwise FAILED_LOCK; rise/run labels ignore locks.
            if (wallSide.IsLocked() && !isRiseOrRun) {
                if (wallSide.MatchesLockedLength() == true) {
                    state = DimensionState.LOCKED;
                } else {
                    state = DimensionState.FAILED_LOCK;
                }
            }

            // The height is replaced, not added to, so the label sits HEIGHT_OFFSET above the
            // storey elevation whatever the points' y.
            centerDimeObj.y = wallSide.room.storey.GetElevation() + HEIGHT_OFFSET;
            var data = new DimensionMetaData();
            data.Initialize(centerDimeObj, pt0, pt1, angle, this, camera, state);
            dimensionObj = DimensionObject.Create(data, structure.dimensionHolder.transform);
            // Scale follows the orthographic size, so labels stay a steady size on screen as the
            // camera zooms.
            dimensionObj.SetScale(structure.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);

            var selectableDim = dimensionObj.padlockObject.GetComponent<SimpleSelectableEvent>();
            if (selectableDim != null) {
                // Handlers run in the order they were added: the unlock sets state NORMAL first,
                // then UpdateView redraws with it.
                selectableDim.onClick += UnlockSideLength;
                selectableDim.onClick += dimensionObj.UpdateView;
            }
        }

        void OnDimensionClick() {
            SketchController.SelectDimension(dimensionObj);
        }

        public void UnlockSideLength() {
            // The undo step is opened before the unlock, so the change can be undone.
            UndoAction.Open(UndoType.UnlockWall);
            wallSide.UnlockLength();
            dimensionObj.metaData.state = DimensionState.NORMAL;
        }

        public void Refresh() {
            // A side or wall that has gone removes the label instead of moving it.
            if (wallSide.wall == null || wall == null) {
                if (dimensionObj != null) {
                    dimensionObj.Destroy();
                }
                return;
            }

            // Reaching the else branch means a straight side whose label was never created.
            if (dimensionObj != null && wall != null) {
                if (wallSide.IsCurved()) {
                    return;
                }
                Vector3 pt0;
				Vector3 pt1;
				Vector3 dirDimObj;
				Vector3 centerDimObj;

                //Since refresh is used to move dimension objects around, 
                //If the sidemeasurable is not current, we must update it here
                wallSide = wall.GetSide(sideIndex);

                pt0 = wallSide.StartOfSpan(false).start;
                pt1 = wallSide.EndOfSpan(false, WhichEnd.End).end;

                dirDimObj = pt1 - pt0;
                float diff = dirDimObj.magnitude / 2;
                dirDimObj.Normalize();
                centerDimObj = dirDimObj * diff + pt0;
                if (wall.IsCurved()) {
                    centerDimObj = wall.wallVecs[0].arcMidPt;
                }

                float angle = Utils.Angle(Vector3.right, dirDimObj);
                var state = isSelected ? DimensionState.SELECTED : DimensionState.NORMAL;
                if (wallSide.IsLocked() && !isRiseOrRun) {
                    if (wallSide.MatchesLockedLength() == true) {
                        state = DimensionState.LOCKED;
                    } else {
                        state = DimensionState.FAILED_LOCK;
                    }

                }
                centerDimObj.y = wallSide.room.storey.GetElevation() + HEIGHT_OFFSET;
                var data = new DimensionMetaData();
                data.Initialize(centerDimObj, pt0, pt1, angle, this, camera, state);
                dimensionObj.UpdateView(data);
            } else {
                Debug.LogError("Missing dimension object.");
            }
        }

        public bool IsSpan() {
            if (wallSide == null) {
                return false;
            }

            WallSide newStart = wallSide.StartOfSpan(false);
            WallSide newEnd = wallSide.EndOfSpan(false, WhichEnd.End);
            // A side that is both the start and the end of its span stands alone and is not a
            // span.
            if (newStart == newEnd) {
                return false;
            } else {
                return true;
            }
        }

        public bool IsStartOfSpan() {
            return wallSide == wallSide.StartOfSpan(false);
        }

        public void Destroy() {
            if (dimensionObj != null) {
                dimensionObj.Destroy();
            }
        }

        public void UpdateSelectionState(bool isSelected) {
            //Can't select padlocked sides. They must be unlocked first.
            if (dimensionObj.metaData.state == DimensionState.LOCKED ||
                dimensionObj.metaData.state == DimensionState.FAILED_LOCK) {
                return;
            }

            dimensionObj.metaData.state = isSelected ? DimensionState.SELECTED : DimensionState.NORMAL;

            dimensionObj.UpdateView();
        }
    }
}
