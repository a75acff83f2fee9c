/*
 * Handles selecting a scene note. Show sets the selection flag and, if the note allows widgets,
 * builds rotate, move and resize handles in the walkthrough structure's widget holder. The handles
 * are placed against the note's background and drive the note through note-specific rotate, move
 * and resize behaviours. Show then registers the note with the scene notes as the selected one.
 * Hide clears the flag, unregisters the selected note and destroys the handles through HideWidget
 * and ShowWidgets. ShowInputfield switches the note's label between editing and not editing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch
{

    public class SelectNote : ISelect
    {
        W2DStructure _w2DStructure = null;
        public Note note { get; private set; }

        public bool isSelected { get; private set; }

        List<HandleWidget> _widgets;

        public SelectNote(W2DStructure structure, Note note)
        {
            _w2DStructure = structure;
            this.note = note;
            isSelected = false;
        }
        /// <summary>
        /// Destroys every handle this selection made and empties the list. It returns early when
        /// the note has widgets turned off or when Show never built handles.
        /// </summary>
        void ShowWidgets(bool show)
        {
            if (!note.isWidgetsShown)
                return;
            if (_widgets != null)
            {
                foreach (var w in _widgets)
                {
                    w.Show(show);
                }
            }

            if (_widgets == null)
                return;
            foreach (var w in _widgets)
            {
                GameObject.Destroy(w.GetGameObject());
            }

            _widgets.Clear();
        }

        public void Hide()
        {
            isSelected = false;
            MainSystem.sceneNotes.RemoveSelectedNote();
            HideWidget();
        }
        /// <summary>
        /// Coroutine that deactivates the item's game object after a 0.1 second wait rather than at
        /// once.
        /// </summary>
        System.Collections.IEnumerator HideButton(Transform item)
        {

            yield return new WaitForSeconds(0.1f);

            item.gameObject.SetActive(false);
        }
        /// <summary>
        /// A null item is ignored.
        /// </summary>
        void ShowButton(Transform item, bool show)
        {
            if (item != null)
            {
                item.gameObject.SetActive(show);
            }

        }

        /// <summary>
        /// True starts label editing on the note's view, passing false to EditLabel. False stops
        /// it.
        /// </summary>
        public void ShowInputfield(bool show)
        {
            if (show)
            {
                note.viewMono.EditLabel(false);
            }
            else
            {
                note.viewMono.StopLabelEdit();
            }
        }

        public void HideWidget()
        {
            ShowWidgets(false);
        }

        public void Show()
        {
            isSelected = true;
            if (!note.isWidgetsShown)
                return;
            _widgets = new List<HandleWidget>();
            for (int i = 0; i < 3; i++)
            {
                WidgetType type;
                Vector2 ratio;
                var color = UITheme.Colors.scene_widgets.color;
                if (i == 0)
                {
                    type = WidgetType.Rotate;
                    ratio = new Vector2(0, 0);
                }
                else if (i == 1)
                {
                    type = WidgetType.Move;
                    ratio = new Vector2(0.5f, 0);
                }
                else
                {
                    type = WidgetType.Resize;
                    ratio = new Vector2(1, 0);
                }
                // Notes that are not movable skip index 1, the move handle, so they get only the
                // rotate and resize handles (two instead of three).
                if (!note.isMovable && i == 1) { continue; }
                var widget = HandleWidget.Create(type);
                widget.GetTransform().SetParent(_w2DStructure.widgetHolder.transform);
                widget.SetWidgetColor(color);
                widget.AddWidgetOnStructure(_w2DStructure);
                widget.AddSelectableOnMovementWidgetOnStructure(_w2DStructure, false);

                //LabelWidgetUpdater
                var lwu = widget.go.GetComponent<LabelWidgetUpdater>();
                lwu.handle = widget;
                lwu.placementRatio = ratio;
                // Handles are placed against the note's background renderer, at ratios 0, 0.5 and
                // 1 across it for rotate, move and resize.
                lwu.renderer = note.background;
                lwu.rotateWithLabel = type == WidgetType.Rotate || type == WidgetType.Resize;

                //Selectable & Movable
                var selectWidget = new SelectWidget(MainSystem.shared.preview.isOnPreviewMode ? MainSystem.shared.w2dStructure : _w2DStructure, widget.GetSelectable());

                var en = widget.entity;

                en.AddSelectable((ISelect)selectWidget);

                IMovable movable = null;

                if (type == WidgetType.Move)
                {
                    movable = new MoveNoteWidget(note, widget);
                }
                else if (type == WidgetType.Rotate)
                {
                    movable = new RotateNoteWidget(note, widget);

                }
                else if (type == WidgetType.Resize)
                {
                    movable = new ResizeNoteWidget(note, widget);
                }

                if (movable != null) en.AddSelectable(movable);

                widget.Show(true);
                _widgets.Add(widget);
                _w2DStructure.widgets.Add(widget);
            }
            // The note is registered with the scene notes only after all handles exist. Hide
            // undoes this with RemoveSelectedNote.
            MainSystem.sceneNotes.SetSelectedNote(note);
            note.isWidgetsShown = true;
        }
    }
}
