/*
 * Builds one floor-name label per storey of a preview, sizes and places it from the storey's plan
 * bounds, and makes it selectable. The preview last generated is kept in a static field so
 * SetFloorNameFontSize can refit the fonts of all its labels without an instance.
 */
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Creates the name label of every storey in the preview layout (below its plan, or where the user left it).
    /// </summary>
    public class CreateFloorNameLabels : IGenerateWalkthrough2D
    {
        private const float BOTTOM_PADDING = 0.5f;

        /// <summary>
        /// Shared by every instance; only the most recently generated preview is refit.
        /// </summary>
        private static PreviewStructure currentPreview;

        public void Generate(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            currentPreview = preview;
            // Emptied first so the list holds only the labels of this run.
            preview.floorNames.Clear();

            foreach (W2DStructure storeyStructure in preview.storeyStructures)
            {
                FloorName floorName = CreateFloorName(preview, storeyStructure);
                preview.floorNames.Add(floorName);
                // Each storey keeps exactly its one new label.
                storeyStructure.floorNames.Clear();
                storeyStructure.floorNames.Add(floorName);
            }

            SetFloorNameFontSize();
        }

        private FloorName CreateFloorName(PreviewStructure preview, W2DStructure storeyStructure)
        {
            StoreyReference storeyReference = storeyStructure.storey;
            FloorName floorName = FloorName.Create(storeyReference, preview.camera);
            floorName.SetName(storeyReference.storey.name);
            floorName.SetTransform(storeyStructure.floorNameHolder.transform);

            Bounds bounds = storeyStructure.layers.GetFullBounds();
            floorName.SetRectSize(bounds.size);
            // Passes half the plan's depth plus the padding, e.g. 5.5 for a plan 10 deep.
            floorName.FloorNamePosition(bounds.extents.z + BOTTOM_PADDING);
            floorName.SetFontScaleFactor(preview.camera);

            GameObject labelObject = floorName.textMeshPro.gameObject;
            // Two selectables on the same entity: the first makes the label's text object
            // touchable by its bounds with the default highlight; the second handles selecting the
            // floor name, only on its own, and is registered with the preview.
            SelectableExtension.AddSelectable(floorName.entity, new TouchBounds(labelObject), Selectable.defaultHighlight);
            Selectable selectable = SelectableExtension.AddSelectable(floorName.entity, new SelectFloorName(preview, floorName));
            selectable.AllowMultiselect(false);
            preview.TryAddSelectable(selectable);

            return floorName;
        }

        /// <summary>
        /// Fits the font of the floor names to the current zoom of the preview camera.
        /// </summary>
        public static void SetFloorNameFontSize()
        {
            // Nothing to fit before a preview has been generated or when it has no camera.
            if (currentPreview == null || currentPreview.camera == null)
            {
                return;
            }

            foreach (FloorName floorName in currentPreview.floorNames)
            {
                // Null labels and labels without text are skipped.
                if (floorName != null && floorName.textMeshPro != null)
                {
                    floorName.SetFontScaleFactor(currentPreview.camera);
                }
            }
        }
    }
}
