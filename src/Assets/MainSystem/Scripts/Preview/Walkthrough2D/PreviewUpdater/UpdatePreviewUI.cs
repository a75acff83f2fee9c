/*
 * Drives in-place editing of the preview disclaimer through the DisclaimerController each frame. A
 * click, or a dirty flag, over the disclaimer swaps its static text for a draggable input field. A
 * later click there while editing focuses the field. A click elsewhere that is not on another
 * draggable commits the edit, as do Enter and Escape. Starting copies position and text into the
 * field; finishing copies them back, stores the text on CameraController and destroys the field.
 */
using UnityEngine;

namespace Walkthrough2D.Preview
{
public class UpdatePreviewUI : IUpdateWalkthrough2D
{
    private PreviewStructure previewStructure = null;
    private CameraController cameraController = null;
    private DisclaimerController disclaimerController = null;

    /// <summary>
    /// False after finishing. The first Show(true) only sets it, and later ones also focus the
    /// input field.
    /// </summary>
    private bool isSecondClick;

    public void Update(W2DStructure structure)
    {
        // Update expects a PreviewStructure.
        previewStructure = structure as PreviewStructure;
        cameraController = CameraController.self;
        disclaimerController = cameraController.disclaimerController;

        // Do not intercept floor plan
        if (previewStructure.input.wasClickStartOverUI)
        {
            return;
        }

        // The dirty flag lets the disclaimer be processed without a new click.
        if (previewStructure.input.clickStart || disclaimerController.IsDirty)
        {
            if (disclaimerController.IsOverDisclaimerBounds(previewStructure.input.clickCurrentScreenPosition))
            {
                if (!disclaimerController.IsEditing)
                {
                    disclaimerController.CreateDraggableInputField();
                    StartEditDisclaimer();
                }
                else
                {
                    Show(true);
                }
            }
            else
            {
                // If clicking over other draggables, do not consider disclaimer
                bool isDraggableObject = UIHelperExtensions.HasComponent<FlexibleDraggableObject>(
                    previewStructure.input.clickStartRaycastResults);

                // Skips handling only when the click cycle was over UI and hit another draggable.
                // The dirty flag is left set in that case.
                if (previewStructure.input.clickCycleOverUI & isDraggableObject)
                {
                    return;
                }

                if (disclaimerController.IsEditing)
                {
                    FinishEditDisclaimer();
                }
            }
            // Cleared once handled, so a dirty flag triggers one pass.
            disclaimerController.IsDirty = false;
        }

        UpdateInputs();

        // Editing is ended if the disclaimer is hidden in the middle of an edit.
        if (!disclaimerController.IsShown && disclaimerController.IsEditing)
        {
            CancelEditDisclaimer();
        }
    }

    /// <summary>
    /// Editing copies the disclaimer position to the field; finishing copies the field position
    /// back.
    /// </summary>
    private void UpdatePosition(bool isEditing)
    {
        if (disclaimerController.draggableInputField == null) return;

        if (isEditing)
        {
            disclaimerController.draggableInputField.draggableTransform.position
                = disclaimerController.disclaimerTransform.position;
        }
        else
        {
            disclaimerController.disclaimerTransform.position
                = disclaimerController.draggableInputField.draggableTransform.position;
        }
    }

    private void CopyEditDisclaimer(bool isEditing)
    {
        if (disclaimerController.draggableInputField == null) return;

        if (isEditing)
        {
            disclaimerController.draggableInputField.editInputField.inputField.text
                = disclaimerController.disclaimerText.text;
        }
        else
        {
            disclaimerController.disclaimerText.text
                = disclaimerController.draggableInputField.editInputField.inputField.text;

            // The committed text is also stored on CameraController.
            cameraController.disclaimerText = disclaimerController.disclaimerText.text;
        }
    }

    private void Show(bool isEditing)
    {
        if (disclaimerController.draggableInputField == null) return;

        if (isEditing)
        {
            disclaimerController.draggableInputField.draggableTransform.gameObject.SetActive(true);
            disclaimerController.disclaimerTransform.gameObject.SetActive(false);

            if (isSecondClick)
            {
                disclaimerController.draggableInputField.editInputField.ActivateInputField();
            }

            isSecondClick = true;
            disclaimerController.UpdateDraggabeInputFieldPosition();
        }
        else
        {
            // The displayed text takes the field's size, so resizing during editing carries over.
            disclaimerController.disclaimerText.rectTransform.sizeDelta =
                disclaimerController.draggableInputField.draggableInputFieldRect.sizeDelta;

            disclaimerController.draggableInputField.editInputField.DeactivateInputField();

            // Reactivated only if the disclaimer is meant to be shown.
            disclaimerController.disclaimerTransform.gameObject.SetActive(disclaimerController.IsShown);
            isSecondClick = false;

            disclaimerController.DestroyDraggableInputField();
            disclaimerController.UpdateDisclaimerTextPosition(true);
        }
    }

    private void UpdateInputs()
    {
        // Escape and Enter are checked every frame. With no input field, each finish step returns
        // at its null check, so nothing changes.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CancelEditDisclaimer();
        }

        if (Utils.WasEnterHit())
        {
            FinishEditDisclaimer();
        }
    }

    private void StartEditDisclaimer()
    {
        UpdatePosition(true);
        CopyEditDisclaimer(true);
        Show(true);
    }

    private void FinishEditDisclaimer()
    {
        UpdatePosition(false);
        CopyEditDisclaimer(false);
        Show(false);
    }

    /// <summary>
    /// Runs the same path as finishing, so Escape keeps the typed text.
    /// </summary>
    private void CancelEditDisclaimer()
    {
        FinishEditDisclaimer();
    }
}
}
