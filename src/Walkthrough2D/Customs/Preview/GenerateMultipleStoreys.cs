using Walkthrough2D.Sketch;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Draws every storey structure made by GenerateReference (labels, openings, doors, windows, stairs,
    /// objects, notes, dimensions) and makes its storey and labels selectable in the preview.
    /// </summary>
    public class GenerateMultipleStoreys : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;

            IGenerateWalkthrough2D[] storeyGenerators = new IGenerateWalkthrough2D[]
            {
                new CreateRoomLabels(true),
                new CreateRoomLabels3D(),
                new DrawMiscSpace(preview),
                new CreateEmptyOpeningRepresentation(),
                new CreateDoorRepresentations(),
                new CreateWindowRepresentations(true),
                new DrawStairs(true),
                new DrawObject2D(true),
                new CreateNotes(),
                new CreateWallDimensions(),
                new CreateDimensionArrows(),
            };

            foreach (W2DStructure storeyStructure in preview.storeyStructures)
            {
                storeyStructure.scaleFactor = preview.scaleFactor;

                foreach (IGenerateWalkthrough2D generator in storeyGenerators)
                {
                    generator.Generate(storeyStructure);
                }

                AddSelectables(preview, storeyStructure);
            }
        }

        private void AddSelectables(PreviewStructure preview, W2DStructure storeyStructure)
        {
            storeyStructure.storey.AddSelectable(preview.selectables, preview.camera.unityCamera,
                HighlightFinalize.sketchHighlightMaterial, storeyStructure);

            foreach (RoomLabel roomLabel in storeyStructure.roomLabels)
            {
                AddLabelSelectable(preview, roomLabel, new HighlightRoomLabel(roomLabel));
            }

            foreach (MetricLabel metricLabel in storeyStructure.metricLabels)
            {
                AddLabelSelectable(preview, metricLabel, Selectable.defaultHighlight);
            }

            foreach (ImperialLabel imperialLabel in storeyStructure.imperialLabels)
            {
                AddLabelSelectable(preview, imperialLabel, Selectable.defaultHighlight);
            }
        }

        private void AddLabelSelectable(PreviewStructure preview, RoomLabelBase label, IHighlight highlight)
        {
            SelectableExtension.AddSelectable(label.entity, new TouchLabel(label), highlight);

            Selectable selectable = SelectableExtension.AddSelectable(label.entity, new SelectRoomLabel(preview, label, true, true));
            selectable.AllowMultiselect(false);
            preview.TryAddSelectable(selectable);
        }
    }
}
