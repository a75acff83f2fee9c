using System.Collections.Generic;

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
                new CreateRoomLabels3D(),       // first: a new label destroys the room's listed labels, and only 2D ones are listed
                new CreateRoomLabels(true),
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
            preview.areasInStoreys = AreaModule.AreasInStoreys.FindFrom(preview.storeyStructures);    // the areas that the area table and the highlights show
        }

        private void AddSelectables(PreviewStructure preview, W2DStructure storeyStructure)
        {
            storeyStructure.storey.AddSelectable(preview.selectables, preview.camera.unityCamera,
                HighlightFinalize.sketchHighlightMaterial, storeyStructure);

            // CreateRoomLabels made the labels selectable on the storey structure; the preview deselects them too
            AddLabelSelectables(preview, storeyStructure.roomLabels);
            AddLabelSelectables(preview, storeyStructure.metricLabels);
            AddLabelSelectables(preview, storeyStructure.imperialLabels);
        }

        private void AddLabelSelectables<T>(PreviewStructure preview, List<T> labels) where T : RoomLabelBase
        {
            foreach (T label in labels)
            {
                Selectable selectable = label.GetSelectable();
                if (selectable != null)
                {
                    preview.TryAddSelectable(selectable);
                }
            }
        }
    }
}
