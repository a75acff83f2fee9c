/*
 * Makes a length label for one room measuring line. The label sits at the line's midpoint at the
 * ceiling height of the room's storey and is always in the SELECTED state. Refresh recomputes the
 * same data and redraws the label, and does nothing once the label or widget is gone.
 */
using UnityEngine;

using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class LineWidgetMeasurable : WalkthroughMeasurable {
        public SketchStructure sketcher;
        private LineWidget _lineWidget;
        public LineWidget lineWidget { get { return _lineWidget; } }
        private RoomDimensions _roomDim;
        public RoomDimensions roomDim { get { return _roomDim; } }
        /// <summary>
        /// Null until Create and again after Destroy.
        /// </summary>
        DimensionObject dimensionObject;

        public LineWidgetMeasurable(SketchStructure sketcher, RoomDimensions roomDim, LineWidget lineWidget) {
            this.sketcher = sketcher;
            this._roomDim = roomDim;
            this._lineWidget = lineWidget;
        }

        public void Create() {
            Camera camera = sketcher.camera.unityCamera;
            Vector3 startPt = _lineWidget.startPt;
            Vector3 endPt = _lineWidget.endPt;
            // Midpoint: start (0,0,0) and end (0,0,3) give (0,0,1.5) before y is replaced.
            Vector3 centerPt = (startPt + endPt) / 2f;
            // Unity compares Vector3 with a small tolerance; any direction other than right, such
            // as forward for vertical lines, gets 90 degrees.
            float angle = _lineWidget.direction == Vector3.right ? 0 : 90f;
            // The height is set to the ceiling elevation of the room's storey, so the label lies
            // at ceiling level.
            centerPt.y = roomDim.roomReference.archRoom.storey.GetCeilingElevation();
            var data = new DimensionMetaData();
            data.Initialize(centerPt, startPt, endPt, angle, this, camera, DimensionState.SELECTED);
            dimensionObject = DimensionObject.Create(data, sketcher.dimensionHolder.transform);
            dimensionObject.SetScale(sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);

            Debug.Log("Linde Widget Measurable Created");
        }

        public void Refresh() {
            // This guard lets Refresh be called safely before Create or after Destroy.
            if (_lineWidget == null || dimensionObject == null) {
                return;
            }
            Camera camera = sketcher.camera.unityCamera;
            Vector3 startPt = _lineWidget.startPt;
            Vector3 endPt = _lineWidget.endPt;
            Vector3 centerPt = (startPt + endPt) / 2f;
            float angle = _lineWidget.direction == Vector3.right ? 0 : 90f;
            centerPt.y = roomDim.roomReference.archRoom.storey.GetCeilingElevation();
            var data = new DimensionMetaData();
            data.Initialize(centerPt, startPt, endPt, angle, this, camera, DimensionState.SELECTED);
            dimensionObject.UpdateView(data);
        }

        public void Destroy() {
            if (dimensionObject != null) {
                dimensionObject.Destroy();
                // Clearing the field makes later Refresh calls return early.
                dimensionObject = null;
            }
        }
    }
}
