/*
 * Builds wall dimension measurements. Generate stores the structure in a field for its helpers and
 * clears the DimensionObject pool. Then, if the user preference showWallDimensionPreview is on, it
 * adds a measure view to each non-null wall and calls Create on each measurable. The helpers read
 * the field, so they depend on Generate having set it. Clean works on its own argument and removes
 * the DimensionObject components found under the structure's dimensionHolder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
    public class CreateWallDimensions : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        private W2DStructure _structure;

        public void Generate(W2DStructure structure)
        {
            _structure = structure;

            // The pool is cleared even when the preference is off.
            DestroyWallDimension();
            if (MainSystem.userPrefs.showWallDimensionPreview)
            {
                CreateWallMeasurables();
            }
        }

        private void DestroyWallDimension()
        {
            DimensionObject.pool.Clear();
        }

        private void CreateWallMeasurables()
        {
            var m = GetWallMeasurables();
            foreach (MeasureView measureView in m)
            {
                measureView.measurable.Create();
            }
        }

        private List<MeasureView> GetWallMeasurables()
        {
            List<MeasureView> w = new List<MeasureView>();
            foreach (WallReference item in _structure.walls)
            {
                if (item == null) continue;

                MeasureView wallMeasure = item.AddMeasureView(_structure);

                // A wall may return no measure view. Such walls are skipped.
                if (wallMeasure != null)
                {
                    w.Add(wallMeasure);
                }
            }
            return w;
        }

        public void Clean(W2DStructure structure)
        {
            if (structure.dimensionHolder == null) return;

            // GetComponentsInChildren with no argument skips inactive children. Components on
            // inactive objects are not destroyed.
            var items = structure.dimensionHolder.GetComponentsInChildren<DimensionObject>();

            foreach (var item in items)
            {
                // Object.Destroy on a component removes only that component, and only at the end
                // of the frame.
                GameObject.Destroy(item);
            }
        }
    }
}
