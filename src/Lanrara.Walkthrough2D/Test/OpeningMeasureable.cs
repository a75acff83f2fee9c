/*
 * Makes a length label for a window or door opening, running from its world start point to its
 * world end point, with the label always in the NORMAL state. Create builds the label under the
 * sketcher's dimension holder, and Refresh reuses GenerateData to redraw it.
 */
using UnityEngine;

using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class OpeningMeasureable : WalkthroughMeasurable {
        private SketchStructure _sketcher;
        private RawOpening _rawOpening;
        public Opening opening { get { return _rawOpening.opening; } }
        DimensionObject dimensionObject;

        public OpeningMeasureable(SketchStructure sketcher, RawOpening rawOpening) {
            _sketcher = sketcher;
            _rawOpening = rawOpening;
        }

        public void Create() {
            // Removing an existing label first keeps a repeated Create from leaving an old label
            // in the scene.
            if (dimensionObject != null) {
                Destroy();
            }
            dimensionObject = DimensionObject.Create(GenerateData(), _sketcher.dimensionHolder.transform);
            dimensionObject.SetScale(_sketcher.camera.unityCamera.orthographicSize / DimensionObject.DIMENSION_SIZE_SCALE_OFFSET);
        }

        public void Destroy() {
            if (dimensionObject != null) {
                dimensionObject.Destroy();
                dimensionObject = null;
            }
        }

        public void Refresh() {
            // Needs a prior Create; after Destroy, dimensionObject is null.
            dimensionObject.UpdateView(GenerateData());
        }

        DimensionMetaData GenerateData() {
            var pt0 = _rawOpening.opening.GetWorldStartPt();
            var pt1 = _rawOpening.opening.GetWorldEndPt();
            var dirDimObject = pt1 - pt0;
            float diff = dirDimObject.magnitude / 2;
            dirDimObject.Normalize();
            // Centre is the midpoint of start and end, with y between theirs; unlike the wall
            // labels, no height offset is set.
            var centerDimeObj = dirDimObject * diff + pt0;
            float angle = Utils.Angle(Vector3.right, dirDimObject);
            return new DimensionMetaData(centerDimeObj, pt0, pt1, angle, this, _sketcher.camera.unityCamera, DimensionState.NORMAL);
        }
    }
}
