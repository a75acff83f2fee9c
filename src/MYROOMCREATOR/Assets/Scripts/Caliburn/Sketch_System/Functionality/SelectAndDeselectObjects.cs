/*
 * Refreshes selection visuals on a sketch or preview structure, but only when its selected-object
 * dirty flag is set. Update caches the structure in typed fields and then runs three steps in
 * order. First it clears select and highlight state from selectables that are not in the selected
 * list and destroys height-indicator and joint-handle widgets. Next it shows selection and
 * highlight on the selected entries, and last it may hide the dimension editor. The shared state
 * is the structure's selectables, selectedObjects and widgets lists plus the SceneTrackers current
 * selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch
{
    public class SelectAndDeselectObjects : IUpdateWalkthrough2D
    {
        private SketchStructure _sketchStructure;
        private PreviewStructure _previewStructure;
        private W2DStructure structure;

        public void Update(W2DStructure structure)
        {
            // Both casts use as, so a structure of neither type leaves both fields null and Update
            // does nothing.
            _sketchStructure = (structure as SketchStructure);
            _previewStructure = (structure as PreviewStructure);
            this.structure = structure;

            if (_sketchStructure != null || _previewStructure != null)
            {
                if (structure.isSelectedObjectDirty == false)
                {
                    return;
                }
                // Deselection must run before highlighting, because it hides every highlight,
                // including those of selected entries, and ShowHighlightOnSelected then restores
                // them.
                DeselectAllSelectables();
                ShowHighlightOnSelected();
                EvaluateDimensionEditVisibility();

                if (_sketchStructure != null)
                {
                    _sketchStructure.isJointWidgetDirty = true;
                    _sketchStructure.isLineWidgetDirty = true;
                }
                // Clearing the flag last makes later calls return early until something marks the
                // selection dirty again.
                structure.isSelectedObjectDirty = false;
            }
        }

        void DeselectAllSelectables()
        {
            List<Selectable> selectables = structure.selectables;
            List<Selectable> selectedObjects = structure.selectedObjects;

            // The count is read once, so the selectables list must not change while this loop
            // runs.
            for (int i = 0, selectableCount = selectables.Count; i < selectableCount; i++)
            {
                Selectable selectable = selectables[i];

                if (selectable == null)
                {
                    continue;
                }

                // An unselected entry still shown as selected has its select hidden; if that
                // really clears isSelected, its highlight is hidden and the tracker step is
                // skipped.
                if (!selectedObjects.Contains(selectable))
                {
                    if (selectable.select.isSelected)
                    {
                        selectable.select.Hide();
                        
                        if (!selectable.select.isSelected)
                        {
                            selectable.highlight.Hide();
                            continue;
                        }
                    }
                }

                SceneElement element = selectable.sceneElement;
                // Elements missing from the selected list but still held in SceneTrackers' current
                // selection are removed there, keeping the tracker in step with selectedObjects.
                if(element != null && !selectedObjects.Contains(selectable) && SceneTrackers.currentSelected.Contains(element))
                {
                    SceneTrackers.Deselect(element);
                }

                selectable.highlight.Hide();
            }
            if (_previewStructure != null)
            {
                // In preview, every storey's selectables that are highlighted or selected lose
                // both visuals, so no storey keeps stale marks.
                foreach (W2DStructure ws in _previewStructure.storeyStructures)
                {
                    foreach (Selectable s in ws.selectables)
                    {
                        if (s.highlight.isHighlighted || s.select.isSelected)
                        {
                            s.select.Hide();
                            s.highlight.Hide();
                        }
                    }
                }
            }

            DestroyAllWidgets();
        }

        void DestroyAllWidgets()
        {
            // The loop walks backwards because RemoveAt shifts later items, and a forward walk
            // would skip the widget after each removal.
            for (int i = structure.widgets.Count - 1; i >= 0; i--)
            {
                Widget widget = structure.widgets[i];

                if (widget.type == WidgetType.WallHeightIndicator ||
                    widget.type == WidgetType.JointHandle)
                {
                    Selectable selectable = widget.GetSelectable();

                    SelectOpeningWidget selectOpeningWidget = null;
                    if (selectable != null)
                    {
                        selectOpeningWidget = selectable.select as SelectOpeningWidget;
                    }
                    // A handle whose select is an opening widget with a measurable has that
                    // measurable destroyed before the widget's GameObject goes.
                    if (selectOpeningWidget != null && selectOpeningWidget.viewMeasurable != null)
                    {
                        selectOpeningWidget.viewMeasurable.measurable.Destroy();
                    }

                    if (widget.go.GetComponent<ObjectScalerByCameraSize>() != null)
                    {
                        widget.go.GetComponent<ObjectScalerByCameraSize>().OnDestroyPointIndicator();
                    }

                    structure.widgets.RemoveAt(i);
                    GameObject.Destroy(widget.go);
                }
            }
        }

        public void ShowHighlightOnSelected()
        {
            List<Selectable> selectedObjects = structure.selectedObjects;
            
            for (int i = 0; i < selectedObjects.Count; i++)
            {
                Selectable selectable = selectedObjects[i];

                if (selectable != null)
                {
                    // Select.Show and SceneTrackers.Select run only when the entry is not already
                    // shown as selected; the highlight is shown every time because deselection hid
                    // it.
                    if (!selectable.select.isSelected && selectedObjects.Contains(selectable))
                    {
                        selectable.select.Show();
                        SceneTrackers.Select(selectable.sceneElement);
                    }

                    selectable.highlight.Show();
                }
            }
        }

        void EvaluateDimensionEditVisibility()
        {
            if (_sketchStructure == null)
            {
                return;
            }
            
            DimensionEditHandler dimensionHandler = CameraController.self.dimensionEditHandler;
            
            bool isShowing = dimensionHandler.IsEditingDimension;
            bool hasChangedSelection = _sketchStructure.selectedTracker.HasNewItem();
            bool hasDeselectedAll = _sketchStructure.selectedObjects.Count == 0;
            // Example: if the editor is open, no new dimension object exists and the selection
            // changed or became empty, the editor hides; if hasNewDimensionObject is true, it
            // stays open.
            bool hideDimensionEdit = isShowing && !dimensionHandler.hasNewDimensionObject && (hasChangedSelection || hasDeselectedAll);

            if (hideDimensionEdit)
            {
                dimensionHandler.Hide();
            }
        }
    }
}
