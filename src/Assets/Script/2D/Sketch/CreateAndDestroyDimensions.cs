namespace Walkthrough2D.Sketch
{
    /// <summary>
    /// Creates the wall dimensions of the sketch when it is generated, and takes them all down when it is cleaned.
    /// </summary>
    public class CreateAndDestroyDimensions : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            DimensionObject.pool.DestroyAll();

            foreach (WallReference wallRef in structure.walls)
            {
                if (wallRef == null || wallRef.wall == null) continue;

                MeasureView measureView = wallRef.entity.GetComponent<MeasureView>() ?? wallRef.AddMeasureView(structure);
                measureView.measurable.Create();
            }

            structure.arePreviewDimensionsShown = true;
        }

        public void Clean(W2DStructure structure)
        {
            DimensionObject.pool.DestroyAll();
            structure.arePreviewDimensionsShown = false;

            if (structure.measurementHolder != null)
            {
                MeasurementDestroyer.GetOrAdd(structure.measurementHolder).DestroyChildren();
            }
        }
    }
}
