/*
 * Turns finished clicks into selection changes on each update. It tracks single or multi selection
 * mode in currentSelection, adds or removes the clicked selectable, and enters multi mode when the
 * user holds on a multi-selectable object. Two flags carry over between updates: one marks that a
 * long hold already added something in this click cycle, and one blocks further long-hold attempts
 * until the click ends. Each update runs ResetMultiSelectAction and UpdateSelected, then either
 * consumes a pending cancel or runs the click handler, the long-hold handler and the dimension
 * edit check. Preview structures are skipped unless their 2D view mode is on.
 */
using UnityEngine;
namespace Walkthrough2D.Sketch {
    public class GetSelectedObjects : IUpdateWalkthrough2D
    {
        /// <summary>
        /// Values stored in currentSelection.
        /// </summary>
        public const int DEFAULT_SELECTION = 1;
        public const int MULTI_SELECTION = 2;
        const float LONG_HOLD_TIME = 0.5f;
        const float MIN_XZ_EXTENT = 0.25f;
        const float DISTANCE_THRESHOLD = 1;
        const string DEBUG_BOUND_MESSAGE = "IsInsideBoundingBox: {0} BoundingBox: {1}\n";
        
        /// <summary>
        /// Clears the list and marks it dirty, then leaves cancelSelection set for the next Update
        /// to consume.
        /// </summary>
        public static void CancelMultiSelection(W2DStructure structure)
        {
            structure.selectedObjects.Clear();
            structure.isSelectedObjectDirty = true;
            structure.cancelSelection = true;
        }

        /// <summary>
        /// Set once a long hold adds a selectable and cleared on the next click start. It stops the
        /// click end of that same hold from deselecting what was just added.
        /// </summary>
        private bool _hasMultiSelectAction;
        
        /// <summary>
        /// Once true, a long hold does nothing until a click end resets it.
        /// </summary>
        private bool _longHoldMultiSelectFailed;

        private InputState _input;
        private W2DStructure _structure;
        private Selectable _selected;

        public void Update(W2DStructure structure)
        {
            _structure = structure;
            _input = structure.input;

            if (_structure as Preview.PreviewStructure != null && (_structure as Preview.PreviewStructure).isOn2DViewMode == false)
            {
                return; //Execute multiselect logic if not in preview mode, if in preview mode, need to also check if 2DViewMode is on
            }

            ResetMultiSelectAction();

            UpdateSelected();
            if (structure.cancelSelection)
            {
                // A pending cancel blocks long-hold multi-select for the current click and skips
                // all selection handling in this update.
                _longHoldMultiSelectFailed = true;
                structure.cancelSelection = false;
                return;
            }
            else
            {
                OnMainSelectAction();
                OnLongHoldMultiSelect();

                SketchStructure sketchStr = _structure as SketchStructure;
                DimensionObject dimObj= null;
                if (sketchStr !=null)
                {
                    // Opens the edit view for a picked dimension once; clearing it stops the view
                    // from opening again on the next update.
                    if ((dimObj = sketchStr.selectedDimension) != null)
                    {
                        MainSystem.shared.dimensionEditHandler.CreateAndShowEditView(dimObj);
                        sketchStr.selectedDimension = null;
                    }

                }
            }

            ResetLongHoldSelectFailedValues();

            _structure = null;
            _input = null;
            _selected = null;
        }

        private void ResetLongHoldSelectFailedValues()
        {
            if (_input.clickEnd)
                _longHoldMultiSelectFailed = false;
        }

        private void ResetMultiSelectAction()
        {
            if (_input.clickStart)
                _hasMultiSelectAction = false;

            if (_structure.currentSelection == MULTI_SELECTION)
            {
                // Multi mode ends on a click end when nothing is selected.
                if (_input.clickEnd && _structure.selectedObjects.Count == 0)
                    _structure.currentSelection = DEFAULT_SELECTION;
            }
        }

        private void UpdateSelected()
        {
            // Only a click that ended without dragging updates _selected; OnMainSelectAction uses
            // it under the same condition.
            if (!_input.clickEndNoDrag)
                return;
            _selected = _structure.inputClickUpSelectable;
        }

        private void OnMainSelectAction()
        {
            if (!_input.clickEndNoDrag || _input.clickCycleOverUI)
                return;

            bool hasNewSelected = _selected != null;
            bool currentMultiSelect = _structure.currentSelection == MULTI_SELECTION;
            bool isSelectedAlreadySelected = IsObjSelected(_selected);

            // Clicking an already-selected object that allows auto-deselect removes it, unless a
            // long hold added it in this same click. Example: a long hold on A adds A and sets
            // _hasMultiSelectAction. On release, A is already selected and is kept, and
            // SafeAddToSelectedObj below does nothing.
            bool onSimpleDeSelectOnClick =
                hasNewSelected && !_hasMultiSelectAction && isSelectedAlreadySelected && _selected.allowAutoDeselect;

            // In single mode without the multiselect key, clicking a new object, or a selected one
            // that allows auto-deselect, first clears the selection so the click replaces it.
            // Clicking a selected object without auto-deselect keeps the selection.
            bool onClearSelectionOnNotHoldingMultiselect =
                !currentMultiSelect && hasNewSelected && !_input.onMultiSelectKey &&
                !onSimpleDeSelectOnClick && (!isSelectedAlreadySelected || _selected.allowAutoDeselect);

            bool onClearSelectionNotClickedOnValidMultiSelect =
                !hasNewSelected && !_input.onMultiSelectKey;

            if (onClearSelectionOnNotHoldingMultiselect)
                RemoveSelection();

            if (onSimpleDeSelectOnClick)
            {
                RemoveObjOnSelection(_selected);
            }
            else if (hasNewSelected)
            {
                // A selected object that does not allow auto-deselect shows its select view again
                // instead of being added or removed.
                if (!_selected.allowAutoDeselect && isSelectedAlreadySelected)
                {
                    _selected.select.Show();
                }
                else
                {
                    SafeAddToSelectedObj(_selected);
                }
            }

            //clear last remaining selectable in the case user holds multiselect onto a selectable with
            //'allowAutoDeselect' to true while that selectable is the only thing selected
            bool selectedObjEmpty = _structure.selectedObjects.Count == 0;
            // Clicking empty space without the key, or ending up with nothing selected, clears
            // everything and returns to single mode.
            if (onClearSelectionNotClickedOnValidMultiSelect || selectedObjEmpty)
            {
                RemoveSelectionAndStopMultiselect();
                Debug.Log("Remove Selection And Stop Multiselect");
            }
        }

        private void OnLongHoldMultiSelect()
        {
            if (!_input.clickCycleActive)
                return;

            if (_longHoldMultiSelectFailed)
                return;

            Selectable initialSelectable = _structure.inputClickStartSelectable;

            // Any of these conditions makes the hold fail for the rest of the cycle. After a
            // successful hold the initial selectable is selected, so the next update fails here
            // and the object is added only once.
            if (_input.didDrag || initialSelectable == null || !initialSelectable.isMultiSelectable ||
                IsObjSelected(initialSelectable))
            {
                _longHoldMultiSelectFailed = true;
                return;
            }

            // Waits each update until the hold has lasted long enough.
            if (!_input.isLongHold)
                return;

            AddSelectedFromMultiSelect();

            _structure.currentSelection = MULTI_SELECTION;
            return;
        }

        private void AddSelectedFromMultiSelect()
        {
            AddValidSelectable(_structure.inputClickStartSelectable);
            _hasMultiSelectAction = true;
        }

        private void AddValidSelectable(Selectable selectable)
        {
            if (selectable != null)
                SafeAddToSelectedObj(selectable);
        }

        /// <summary>
        /// Duplicates are ignored. Otherwise the selectable is marked selected, listed and tracked,
        /// and the selection is flagged dirty.
        /// </summary>
        private void SafeAddToSelectedObj(Selectable selectable)
        {
            if (IsObjSelected(selectable))
                return;

            selectable.IsSelected = true;
            _structure.selectedObjects.Add(selectable);
            _structure.selectedTracker.AddComponent(selectable);
            _structure.isSelectedObjectDirty = true;
        }

        private bool IsObjSelected(Selectable selectable)
        {
            return _structure.selectedObjects.Contains(selectable);
        }

        private void RemoveObjOnSelection(Selectable selectable)
        {
            _structure.selectedTracker.RemovedComponent(selectable);
            _structure.selectedObjects.Remove(selectable);
            _structure.isSelectedObjectDirty = true;
        }

        private void RemoveSelectionAndStopMultiselect()
        {
            RemoveSelection();
            _structure.currentSelection = DEFAULT_SELECTION;
        }

        private void RemoveSelection()
        {
            Debug.Log("Clear Selection");
            _structure.ClearSelectedObjects();
        }

        private bool IsValidForMultiSelect(Selectable selectable)
        {
            return selectable.entity.core.gameObject.tag != "Widget" && selectable.isMultiSelectable;
        }

        /// <summary>
        /// Same removal steps as the private overload, for callers that hold a SketchStructure.
        /// </summary>
        public static void RemoveObjOnSelection(Selectable selectable, SketchStructure sketchStructure)
        {
            sketchStructure.selectedTracker.RemovedComponent(selectable);
            sketchStructure.selectedObjects.Remove(selectable);
            sketchStructure.isSelectedObjectDirty = true;
        }
    }
}
