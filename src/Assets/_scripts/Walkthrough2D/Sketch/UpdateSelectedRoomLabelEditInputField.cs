/*
 * Keeps the canvas text input for a room label in step with that label while exactly one room's
 * label is selected. Each Update call stores the structure and looks for a single selected room's
 * edited label. If it finds one, it copies the typed text into the label and moves the input over
 * the label's bounds in screen space. It then scales the font to the room's height on screen,
 * sizes the input's rect to the text, and ends editing on Escape or Enter by deselecting the
 * label. The helpers read the label reference and bounds from fields, so these must be set before
 * the helpers run. The bounds are reset at the end of every call.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Walkthrough2D.Sketch
{
    public class UpdateSelectedRoomLabelEditInputField : IUpdateWalkthrough2D
    {
        private W2DStructure _structure;
        private RoomLabelBase _labelRef;
        private Bounds _bounds;
        private int _prevFontSize;

        public void Update(W2DStructure structure)
        {
            _structure = structure;
            _labelRef = GetLabelIfSoleSelected();
            if (_labelRef != null)
            {
                // lastValidBounds is cached here because every helper below reads _bounds instead
                // of the label.
                _bounds = _labelRef.lastValidBounds;

                CopyEditRoomNameToRoomName();
                UpdatePosition();
                UpdateFontSize();
                UpdateSizeDelta();
                UpdateInputs();
                RefocusInputField();
            }
            else if (IsAnyRoomLabelSelected())
            {
                DeselectAllRoomLabels();
            }

            // Clearing the bounds after each pass means no helper sees stale values on the next
            // call.
            _bounds = new Bounds();
        }

        private void DeselectAllRoomLabels()
        {
        }

        private void CopyEditRoomNameToRoomName()
        {
            // The label's display text is overwritten only while it is being edited, so the label
            // shows what is typed.
            if (_labelRef.isEditing)
            {
                _labelRef.labelTMP.text = _labelRef.editLabelInputField.inputField.text;
            }
        }

        private void UpdatePosition()
        {
            // The centre of the label bounds goes to world space, then through the structure to a
            // screen point, which is where the canvas input is placed.
            Vector3 center = _labelRef.LabelBoundsToWorldSpace(_bounds.center);
            Vector3 screenCenter = _structure.GetScreenClickPosition(center);
            _labelRef.editLabelInputField.transform.position = screenCenter;
        }

        private void UpdateFontSize()
        {
            // This gives the room's height as a fraction of the camera view. With a bounds
            // extents.z of 2 and an orthographic size of 10 it is 0.2.
            float height = _bounds.extents.z / _structure.camera.orthographicSize;
            int numVisible = NumVisibleLines;
            int numTotal = NumLines;

            if(numVisible > 0)
            {
                height *= (float)numTotal / numVisible; // if empty space below visible text, increase font size to fill the available space
            }
            height /= NumLines; // if multiple lines, divide so the total height is the same as the room size

            // Continuing the example: text "A\nB\n" has 3 lines, 2 of them visible, so 0.2 becomes
            // 0.3 and then 0.1. With a canvas scaler height of 1080 the target is 108.
            int targetFontSize = (int)(height * UIHelper.canvasScalerHeight);
            // A delayed change starts only when the target differs from both the current size and
            // the target already pending in _prevFontSize. This stops one target from starting a
            // coroutine on every call.
            if (_labelRef.editLabelInputField.inputField.textComponent.fontSize != targetFontSize && targetFontSize != _prevFontSize)
            {
                _prevFontSize = targetFontSize;
                CameraController.self.w2dController.StartCoroutineFromMono(ChangeFontSizeDelay(height));
            }
        }

        /// <summary>
        /// After 0.1 seconds it applies the size computed from the given height, unless the font
        /// already matches the pending target. Resetting _prevFontSize to 0 lets the same target be
        /// scheduled again later. _labelRef is read when the wait ends, not when the change is
        /// scheduled.
        /// </summary>
        private IEnumerator ChangeFontSizeDelay(float ratio)
        {
            yield return new WaitForSeconds(0.1f);

            if (_labelRef.editLabelInputField.inputField.textComponent.fontSize != _prevFontSize)
            {
                _labelRef.editLabelInputField.inputField.textComponent.fontSize = (int)(ratio * UIHelper.canvasScalerHeight);
                _prevFontSize = 0;
            }
        }

        private void UpdateSizeDelta()
        {
            var inputFieldLabel = _labelRef.editLabelInputField;
            var trans = inputFieldLabel.transform as RectTransform;
            var txt = inputFieldLabel.inputField.textComponent;
            string text = txt.text;
            TextGenerator textGen = new TextGenerator();          
            TextGenerationSettings generationSettings = txt.GetGenerationSettings(new Vector2(float.MaxValue, float.MaxValue));
            generationSettings.generateOutOfBounds = true;
            // Preferred width is measured with unlimited bounds and out-of-bounds generation so
            // that wrapping does not shrink it, then tripled.
            float textWidth = textGen.GetPreferredWidth(text, generationSettings) * 3;
            // Width is the larger of twice the component's preferred width and that tripled width,
            // plus 30.
            float width = Mathf.Max(txt.preferredWidth * 2, textWidth) + 30;

            // Height is 1.24 times the font size per line, plus 13, and never less than the
            // preferred height. For example, 20 pt and 2 lines give 49.6 + 13 = 62.6.
            float height = (float)txt.fontSize * NumLines * 1.24f;
            height += 13;
            height = Mathf.Max(txt.preferredHeight, height);

            trans.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Sums each character's advance at the component's font size and style, after requesting
        /// those glyphs in the font texture.
        /// </summary>
        private float CalculateTextWidth(Text textComponent, string textValue)
        {
            int fontSize = textComponent.fontSize;
            FontStyle fontStyle = textComponent.fontStyle;

            Font font = textComponent.font;
            font.RequestCharactersInTexture(textValue, fontSize, fontStyle);

            CharacterInfo characterInfo;

            float width = 0;
            for (int i = 0, iLen = textValue.Length; i < iLen; i++)
            {
                font.GetCharacterInfo(textValue[i], out characterInfo, fontSize, fontStyle);
                width += characterInfo.advance;
            }
            return width;
        }

        /// <summary>
        /// True when any selected object's entity has a label reference, whether or not that label
        /// qualifies for editing.
        /// </summary>
        private bool IsAnyRoomLabelSelected()
        {
            var selecteds = _structure.selectedObjects;

            for (int i = selecteds.Count - 1; i >= 0; i--)
            {
                if (selecteds[i].entity.cached.labelReference != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selected objects without a label reference are ignored. Labels from two different rooms
        /// give null, while two labels of the same room still count as one. The edited label of the
        /// last matching entry is returned, and only if it has an edit input field.
        /// </summary>
        private RoomLabelBase GetLabelIfSoleSelected()
        {
            if(_structure.selectedObjects == null)
            {
                return null;
            }
            int count = _structure.selectedObjects.Count;
            ArchRoom room = null;
            RoomLabelBase roomLabelBase = null;
            for (int i = 0; i < count; ++i)
            {
                var currRLB = _structure.selectedObjects[i].entity.cached.labelReference;
                if (currRLB != null)
                {
                    if (room != null && currRLB.room != room)
                    {
                        return null;
                    }
                    else
                    {
                        room = currRLB.room;
                        roomLabelBase = currRLB.roomLabel.editedLabel;
                    }
                }
            }

            if (roomLabelBase != null && roomLabelBase.editLabelInputField != null)
            {
                return roomLabelBase;
            }
            return null;
        }

        private void UpdateInputs()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelEditRoomLabel(_structure);
            }

            // Enter finishes only single-line labels, because in a multi-line field Enter adds a
            // new line.
            if (Utils.WasEnterHit() && !IsMultiLine())
            {
                FinishRoomLabel();
            }
        }

        private void RefocusInputField()
        {
        }

        private void FinishRoomLabel()
        {
            DeselectRoomLabel();


            // Clearing the reference and bounds ends this label's pass. The next Update looks the
            // label up again from the selection.
            _labelRef = null;
            _bounds = new Bounds();
        }

        /// <summary>
        /// Escape ends editing the same way Enter does, so text already copied into the label
        /// earlier in this Update stays.
        /// </summary>
        private void CancelEditRoomLabel(W2DStructure structure)
        {
            FinishRoomLabel();
        }

        /// <summary>
        /// Clears the selected flag, removes the label's selectable from the selection and marks
        /// the selection dirty. It does nothing when the label is not in the selection.
        /// </summary>
        private void DeselectRoomLabel()
        {
            var roomlabel = SelectableExtension.GetSelectable(_labelRef);

            if (_structure.selectedObjects.Contains(roomlabel))
            {
                if (roomlabel.IsSelected)
                {
                    roomlabel.IsSelected = false;
                }

                _structure.selectedObjects.Remove(roomlabel);
                _structure.isSelectedObjectDirty = true;
            }
        }

        private bool IsMultiLine()
        {
            return _labelRef.editLabelInputField.inputField.lineType != InputField.LineType.SingleLine;
        }

        /// <summary>
        /// Counts newlines plus one in the raw text, so "A\nB\n" is 3 lines and empty text is 1. A
        /// single-line field always counts as 1.
        /// </summary>
        private int NumLines
        {
            get
            {
                if (!IsMultiLine())
                {
                    return 1;
                }

                string str = _labelRef.editLabelInputField.inputField.text;
                int n = 1;
                int i = -1;

                while ((i = str.IndexOf("\n", i + 1)) >= 0)
                {
                    n++;
                }

                return n;
            }
        }

        /// <summary>
        /// Same count on the trimmed text, so trailing blank lines drop out. "A\nB\n" gives 2, and
        /// text that is only whitespace gives 1.
        /// </summary>
        private int NumVisibleLines
        {
            get
            {
                if (!IsMultiLine())
                {
                    return 1;
                }

                string str = _labelRef.editLabelInputField.inputField.text.Trim();
                int n = 1;
                int i = -1;

                while ((i = str.IndexOf("\n", i + 1)) >= 0)
                {
                    n++;
                }

                return n;
            }
        }
    }
}
