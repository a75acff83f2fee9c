namespace Walkthrough2D {
    /// <summary>
    /// Dimension of a curved wall side: its arc height (sagitta) or its chord.
    /// The dimensions are drawn by the wall's measurable (WallMeasurable.ShowCurveMeasurments).
    /// </summary>
    public class CurveMeasurable : WalkthroughMeasurable {
        public WallMeasurable measurable { get; private set; }
        public WallSide side { get; private set; }
        public bool isArcHeight { get; private set; }

        public CurveMeasurable(WallMeasurable measurable, WallSide side, bool isArcHeight) {
            this.measurable = measurable;
            this.side = side;
            this.isArcHeight = isArcHeight;
        }

        public void Create() {
            measurable.ShowCurveMeasurments();
        }

        public void Refresh() {
            measurable.DestroyCurveRiseRun();
            measurable.ShowCurveMeasurments();
        }

        public void Destroy() {
            measurable.DestroyCurveRiseRun();
        }
    }
}
