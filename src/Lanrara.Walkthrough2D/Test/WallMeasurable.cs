/*
 * Builds and removes the dimension labels and help lines shown for one wall in the 2D sketch. A
 * list of per-side measurables is rebuilt from the wall's sides and forwarded Create, Refresh,
 * Destroy and selection calls. Two extra displays add their own dimension objects and help lines:
 * rise/run legs for straight diagonal walls, and sagitta/chord labels for curved walls. Each help
 * line is registered with the MeasurementDestroyer on the sketcher's measurement holder and with
 * the SketchStructure help-line pool, so DestroyCurveRiseRun can clear it from both. Those extra
 * displays cast the sketcher to SketchStructure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class WallMeasurable : WalkthroughMeasurable {
        public W2DStructure sketcher { get; private set; }
        public WallReference wallRef { get; private set; }
        public Wall wall { get { return wallRef.wall; } }

        private List<WallsideMeasurable> sideMeasurables;
        public bool isSelected;
        private List<DimensionObject> dimensionObjects;
        private Camera camera { get { return sketcher.camera.unityCamera; } }
        Color lineColor = UITheme.help_lines.color;
        /// <summary>
        /// World-unit height added to help lines so they are drawn above the wall sides.
        /// </summary>
        float lineYOffset = 1.0f;

        public WallMeasurable(WallReference wallRef, W2DStructure structure) {
            this.wallRef = wallRef;
            this.sketcher = structure;

            sideMeasurables = new List<WallsideMeasurable>();
            dimensionObjects = new List<DimensionObject>();
            // The side list is filled here, so GetWallSideMeasurables, Refresh and Destroy have
            // entries before Create is ever called.
            RefreshWallSideMeasurables();
        }

        public void Create() {
            RefreshWallSideMeasurables();

            foreach (var measure in sideMeasurables) {
                measure.Create();
            }
        }
        /// <summary>
        /// Unlike Create, this reuses the current side list without rebuilding it, destroying and
        /// then recreating each entry in turn.
        /// </summary>
        public void Recreate() {
            foreach (var measure in sideMeasurables) {
                measure.Destroy();
                measure.Create();
            }
        }
        /// <summary>
        /// The destroyer component is fetched or added on every call, and it collects the line so
        /// DestroyCurveRiseRun can later find and remove it.
        /// </summary>
        private void TrackLine(VectorLine line) {
            MeasurementDestroyer.GetOrAdd(sketcher.measurementHolder).AddLine(line);
        }
        void RefreshWallSideMeasurables() {
            Debug.Log($"RefreshWallSideMeasurables");
            // Clearing first keeps repeated refreshes from adding duplicates. If ForEachWallSide
            // throws, the error is only logged and the list keeps whatever sides were added before
            // the throw.
            sideMeasurables.Clear();

            try {

                wall.ForEachWallSide(AddSideMeasurable);

            } catch (Exception e) {
                Debug.LogError("Catched an exception on Refreshing wallside measurables: "+e);        
            }

        }

        /// <summary>
        /// Cap sides and sides whose computed direction is zero get no measurable.
        /// </summary>
        private bool IsValidSideMeasureable(WallSide wallside) {
            Vector3 direction = WallsideMeasurable.GetDirection(wallside);
            return wallside.isCap == false && (direction != Vector3.zero);
        }

        private void AddSideMeasurable(WallSide wallside) {
            if (IsValidSideMeasureable(wallside)) {
                // The current isSelected is passed so newly built measurables match the wall's
                // selection state.
                WallsideMeasurable measure = new WallsideMeasurable(wallside, this.wallRef, camera, sketcher, false, false, RiseOrRun.Rise, isSelected);
                sideMeasurables.Add(measure);
            }
        }

        /// <summary>
        /// Rebuilds on every call and returns the same list object each time, so a caller holding
        /// an earlier result sees it cleared and refilled.
        /// </summary>
        public List<WallsideMeasurable> GetWallSideMeasurables() {
            RefreshWallSideMeasurables();
            return sideMeasurables;
        }

        public void ShowRiseAndRunMeasurements() {
            // Runs only for diagonal, non-curved walls while createWallState is empty.
            if (wallRef.IsDiagonal() && sketcher.createWallState.IsEmpty() && wall.IsCurved() == false) {
                WallSide wallside = null;
                float y = 0;

                // Passing the previous side returns the next one, and null ends the loop, starting
                // from null.
                while ((wallside = wall.ForEachWallSide(wallside)) != null) {
                    if (!wallside.isCap) {
                        Vector3 pt0 = wallside.start;
                        Vector3 pt1 = wallside.end;
                        var dir = wallside.dir;

                        var pts = new List<Vector3>();
                        Vector3 mid;
                        RiseOrRun first, second;
                        float angle;

                        // Picks the right-angle corner. Example: pt0 (0,0,0), pt1 (3,0,4): x and z
                        // both grow, so mid is (3,0,0), the Run leg of 3 comes first at angle 0
                        // and the Rise leg of 4 second at 90. With pt1 (3,0,-4), mid is (0,0,-4)
                        // and the Rise leg comes first at 90.
                        if ((pt1.x > pt0.x) == (pt1.z > pt0.z)) {
                            mid = new Vector3(pt1.x, pt1.y, pt0.z);
                            first = RiseOrRun.Run;
                            second = RiseOrRun.Rise;
                            angle = 0;
                        } else {
                            mid = new Vector3(pt0.x, pt0.y, pt1.z);
                            first = RiseOrRun.Rise;
                            second = RiseOrRun.Run;
                            angle = 90;
                        }

                        // pts holds four points, pt0 to mid and mid to pt1, tracing both legs.
                        var pt00 = pt0; var pt01 = mid;
                        pts.Add(pt00); pts.Add(pt01);

                        pt00 = mid; pt01 = pt1;
                        pts.Add(pt00); pts.Add(pt01);

                        // Create the rise/run measurments for each side of the wall
                        var measurement = new WallsideMeasurable(wallside, wallRef, camera, sketcher, false, true, first);
                        var md = new DimensionMetaData();
                        // The label sits at the leg's midpoint, and the second leg uses 90 -
                        // angle, so the two labels are always perpendicular.
                        md.Initialize((pt0 + mid) / 2f, pt0, mid, angle, measurement, camera, DimensionState.NORMAL);
                        var dimObj = DimensionObject.Create(md, sketcher.dimensionHolder.transform);
                        // The label scale is the camera's orthographicSize divided by a constant,
                        // so it changes with zoom.
                        dimObj.SetScale(sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);
                        dimensionObjects.Add(dimObj);

                        measurement = new WallsideMeasurable(wallside, wallRef, camera, sketcher, false, true, second);
                        var md1 = new DimensionMetaData();
                        md1.Initialize((mid + pt1) / 2f, mid, pt1, 90 - angle, measurement, camera, DimensionState.NORMAL);
                        dimObj = DimensionObject.Create(md1, sketcher.dimensionHolder.transform);
                        dimObj.SetScale(sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);
                        dimensionObjects.Add(dimObj);

                        // Create the help lines for each side
                        y = wallside.transform.position.y + this.lineYOffset;

                        var line = new VectorLine("RiseRunMeasure", pts, HelpLinesPool.refWidth);
                        line.Draw3D();
                        line.rectTransform.position = new Vector3(0, y, 0);
                        line.layer = UnityLayer.Sketch;
                        line.color = lineColor;
                        TrackLine(line);
                        ((SketchStructure)sketcher).helpLinesPool.AddLine(line);
                        ((SketchStructure)sketcher).isHelpLinesDirty = true;
                    }
                }
            }
        }

        public void ShowCurveMeasurments() {
            // Curved sketch **********************************************************
            if (wall.IsCurved()) {
                // Returns without drawing when there are no side measurables, when the first one
                // is a rise/run measurable, or when either wallVec has no side.
                if ((sideMeasurables.Count == 0) || sideMeasurables[0].isRiseOrRun
                    || wall.wallVecs[0].wallSide == null || wall.wallVecs[1].wallSide == null
                    ) {
                    return;
                }

                // Removes the ordinary side measurables before the curve labels replace them.
                this.Destroy();

                Vector3 pt0, pt1, arcTop, tmpPt;

                float offset = 0.3f;

                WallSide wallside;
                // Always use the wallside going clockwise
                if (wall.IsCurvedClockwise()) {
                    wallside = wall.wallVecs[0].wallSide;
                } else {
                    wallside = wall.wallVecs[1].wallSide;
                }

                float arcHeight = wallside.GetArcHeight();
                Vector3 start = wallside.start; Vector3 end = wallside.end;
                Vector3 dir = wallside.dir;
                Vector3 dirp90 = Utils.CounterClock90(dir);

                var middle = (start + end) / 2.0f;
                // arcTop is the chord midpoint pushed perpendicular to the chord by the arc
                // height.
                arcTop = middle + dirp90 * arcHeight;

                List<Vector3> pts = new List<Vector3>();
                pts.Add(arcTop);

                // Places the sagitta marker beyond the chord's end. Example: for a wall length of
                // 4 it sits 2.4 along dir from arcTop.
                float offsetAlongWall = (wall.Length() / 2) * 1.2f;
                pt0 = arcTop + (dir * offsetAlongWall);
                // The two points added here are tick ends offset along dir and along the
                // perpendicular.
                pt1 = pt0 + dir * offset;
                pts.Add(pt1);
                pt1 = pt0 + dirp90 * offset;
                pts.Add(pt1);
                // pt0 drops half the arc height back toward the chord, giving the midpoint of the
                // sagitta marker, where its label sits.
                pt0 = pt0 - dirp90 * (arcHeight / 2);
                var in_angle = Utils.Angle(Vector3.right, dir); ;

                // Create the sagitta measurment
                var meas = new CurveMeasurable(this, wallside, true);
                var md = new DimensionMetaData();
                // The sagitta spans middle to arcTop, at the chord's angle plus 90.
                md.Initialize(pt0, middle, arcTop, in_angle + 90, meas, camera, DimensionState.NORMAL);
                var dimOb = DimensionObject.Create(md, sketcher.dimensionHolder.transform);
                dimOb.SetScale(sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);
                dimensionObjects.Add(dimOb);

                // Create the chord measurment
                meas = new CurveMeasurable(this, wallside, false);
                var md1 = new DimensionMetaData();
                // The chord label sits at middle and spans start to end, at the wall direction's
                // angle.
                md1.Initialize(middle, start, end, in_angle, meas, camera, DimensionState.NORMAL);
                dimOb = DimensionObject.Create(md1, sketcher.dimensionHolder.transform);
                dimOb.SetScale(sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);
                dimensionObjects.Add(dimOb);

                // Create the help lines for the wallside
                pt0 = pt0 - dirp90 * (arcHeight / 2);
                tmpPt = pt0 - dirp90 * offset;
                pts.Add(tmpPt);
                tmpPt = pt0 + dir * offset;
                pts.Add(tmpPt);

                tmpPt = start - dir * offset;
                pts.Add(tmpPt);
                // All collected points form one line.
                var line = new VectorLine("CurveLineMeasurements", pts, HelpLinesPool.refWidth);
                line.layer = UnityLayer.Sketch;
                line.color = lineColor;
                line.Draw3D();
                // Unlike the rise/run lines, the y here is only lineYOffset and ignores the side's
                // height.
                line.rectTransform.position = new Vector3(0, lineYOffset, 0);
                TrackLine(line);
                ((SketchStructure)sketcher).helpLinesPool.AddLine(line);
                ((SketchStructure)sketcher).isHelpLinesDirty = true;
            }

        }

        public void Refresh() {
            foreach (var wallsideMeasure in this.sideMeasurables) {
                wallsideMeasure.Refresh();
            }
        }

        /// <summary>
        /// Only the side measurables are removed. Rise/run and curve dimension objects and help
        /// lines stay until DestroyCurveRiseRun.
        /// </summary>
        public void Destroy() {
            foreach (var measure in sideMeasurables) {
                measure.Destroy();
            }
        }


        public void DestroyCurveRiseRun() {
            foreach (var dimensionObject in dimensionObjects) {
                dimensionObject.Destroy();
            }
            dimensionObjects.Clear();
            // Lines are read from the destroyer and removed from the pool before DestroyChildren,
            // so the pool no longer lists them once they are destroyed.
            var destroyer = MeasurementDestroyer.GetOrAdd(sketcher.measurementHolder);
            ((SketchStructure)sketcher).helpLinesPool.RemoveLines(destroyer.GetChildLines());
            destroyer.DestroyChildren();

        }

        public void UpdateSelectionState(bool _isSelected) {
            // The flag is stored before the early return, so measurables rebuilt later still pick
            // up the new state on curved or diagonal walls.
            this.isSelected = _isSelected;

            if (wall.IsCurved() || wallRef.IsDiagonal()) {
                // Dont change the selection state of measurements on
                // curved walls until we can fix the rendering

                return;
            }

            foreach (WallsideMeasurable measure in this.sideMeasurables) {
                measure.UpdateSelectionState(this.isSelected);
            }
        }
    }
}
