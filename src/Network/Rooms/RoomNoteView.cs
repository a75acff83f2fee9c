/* This class represent the note view content that will be spawned in scene */

using DG.Tweening;
using DG.Tweening.Plugins;
using DG.Tweening.Plugins.Core;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;

public class RoomNoteView : MonoBehaviour
{
    /// <summary>
    /// Instantiates the RoomNotePortal or RoomNote prefab from Resources/UI, adds this component to
    /// it and finds its parts by child name; for portal notes the edit button, input field and tick
    /// and cross buttons are never looked up and stay null, which is why later methods return early
    /// or skip them when _isPortal is set.
    /// </summary>
    public static RoomNoteView Create(int layer, NoteInfo sketchNotes, bool isPortal, W2DStructure structure)
    {
        GameObject container = Instantiate(Resources.Load(string.Format("UI/{0}", isPortal ? "RoomNotePortal" : "RoomNote"), typeof(GameObject))) as GameObject;

        RoomNoteView roomNoteView = container.AddComponent<RoomNoteView>();
        roomNoteView._isPortal = isPortal;

        roomNoteView.roomNotePrefab = container;
        roomNoteView.roomNotePrefab.layer = layer;

        roomNoteView.roomNoteMainRenderer = roomNoteView.roomNotePrefab.GetComponent<Renderer>();
        roomNoteView.roomNoteMainRenderer.material.SetColor("_Color", new Color(191, 191, 191, 0));

        roomNoteView.roomNoteMainMeshRenderer = roomNoteView.roomNotePrefab.GetComponent<MeshRenderer>();

        roomNoteView.roomNoteLabelRect = UIHelper.FindObject<RectTransform>(roomNoteView.roomNotePrefab.transform, "RoomNoteLabel");
        roomNoteView.roomNoteLableTrans = UIHelper.FindObject<Transform>(roomNoteView.roomNotePrefab.transform, "RoomNoteQuad");

        roomNoteView.roomNoteQuadRenderer = UIHelper.FindObject<Renderer>(roomNoteView.roomNotePrefab.transform, "Quad");
        roomNoteView.roomNoteCanvas = UIHelper.FindObject<Canvas>(roomNoteView.roomNotePrefab.transform, "Canvas");

        roomNoteView.roomNoteTextMesh = roomNoteView.roomNoteLabelRect.GetComponent<TMPro.TextMeshPro>();

        //Setup the colors of the notes

        ColorUtility.TryParseHtmlString(sketchNotes.textColour, out Color textColorRGB);
        // Colours come from HTML-style strings in the note info, for example "#FFFFFF" for white
        // text.
        ColorUtility.TryParseHtmlString(sketchNotes.backgroundColor, out Color bgColorRGB);
        roomNoteView.roomNoteTextMesh.color = textColorRGB;
        roomNoteView.roomNoteQuadRenderer.material.SetColor("_Color", bgColorRGB);
        roomNoteView.roomNoteTextMesh.text = sketchNotes.content;

        // Keeps the canvas parented under the note until the buttons are to be shown.
        roomNoteView.SetCanvas(false);

        roomNoteView.deleteButton = UIHelper.FindObject<APEXButton>(roomNoteView.roomNoteCanvas.transform, "DeleteButton");
        roomNoteView.copyButton = UIHelper.FindObject<APEXButton>(roomNoteView.roomNoteCanvas.transform, "CopyNoteButton");
        // ShowButtons and EditLabel set this same layer again on the buttons and the input field.
        roomNoteView.deleteButton.gameObject.layer = UnityLayer.SketchDeselectExempted;
        roomNoteView.copyButton.gameObject.layer = UnityLayer.SketchDeselectExempted;

        if (!isPortal)
        {
            roomNoteView.editButton = UIHelper.FindObject<APEXButton>(roomNoteView.roomNoteCanvas.transform, "EditButton");
            roomNoteView.apexInputField = UIHelper.FindObject<APEXInputField>(roomNoteView.roomNoteCanvas.transform, "ApexInputField");
            roomNoteView.tickButton = UIHelper.FindObject<Button>(roomNoteView.apexInputField.transform, "TickButton");
            roomNoteView.crossButton = UIHelper.FindObject<Button>(roomNoteView.apexInputField.transform, "CrossButton");
        }

        // Sizes the label to its text at once instead of waiting for the first Update.
        roomNoteView.UpdateNoteSize();
        roomNoteView.isEditing = false;

        return roomNoteView;
    }

    public void SetInputFieldPosition()
    {
        // Reads noteBounds, which Update refreshes before calling this each frame.
        center = noteBounds.center;
        apexInputField.transform.position = center;
    }

    public void SetCanvas(bool show)
    {
        // Render mode and scale factor are reapplied on every call; only the parent depends on
        // show: CameraController.self.newCanvas when true, the note itself when false.
        roomNoteCanvas.renderMode = RenderMode.WorldSpace;
        roomNoteCanvas.scaleFactor = UIHelper.canvasScaleFactor;
        roomNoteCanvas.transform.SetParent(show ? CameraController.self.newCanvas.transform : roomNotePrefab.transform);
    }

    void UpdateInputField()
    {
        SetInputFieldPosition();
        UpdateSizeDelta();
    }

    /// <summary>
    /// Width is the text's preferred width plus 8; e.g. text 120 units wide gives 128. The label's
    /// sizeDelta x and the quad's local x scale get the same value, so the backing panel matches
    /// the text; heights are left as they are.
    /// </summary>
    private void UpdateNoteSize()
    {
        float padding = 8.0f;

        //Format width
        //Dynamic sizing for note
        float iW = roomNoteTextMesh.preferredWidth + padding;

        //Backing panel
        Vector2 newSize = roomNoteLabelRect.sizeDelta;
        newSize.x = iW;
        roomNoteLabelRect.sizeDelta = newSize;

        Vector3 newQuadSize = roomNoteQuadRenderer.transform.localScale;
        newQuadSize.x = iW;
        roomNoteQuadRenderer.transform.localScale = newQuadSize;
    }

    void Update()
    {
        // Bounds are refreshed first because UpdateInputField reads them through
        // SetInputFieldPosition.
        noteBounds = Utils.GetTotalBounds(roomNoteMainMeshRenderer.transform, null);

        if (apexInputField != null && apexInputField.gameObject.activeSelf)
        {
            UpdateInputField();
        }

        // Runs every frame so any change to the note text resizes the label and backing quad.
        UpdateNoteSize();
    }

    public void ShowButtons(bool show)
    {
        deleteButton.gameObject.SetActive(show);
        copyButton.gameObject.SetActive(show);

        deleteButton.gameObject.layer = UnityLayer.SketchDeselectExempted;
        copyButton.gameObject.layer = UnityLayer.SketchDeselectExempted;

        // Portal notes have no edit button, so only delete and copy are toggled for them.
        if (!_isPortal)
        {
            editButton.gameObject.SetActive(show);
            editButton.gameObject.layer = UnityLayer.SketchDeselectExempted;
        }
    }

    public void EditLabel(bool multiLine = false)
    {
        if (_isPortal)
        {
            return;
        }

        isEditing = true;

        apexInputField.gameObject.layer = UnityLayer.SketchDeselectExempted;
        apexInputField.gameObject.SetActive(true);
        var input = apexInputField.inputField;

        // The note text is limited to 30 characters while editing.
        input.characterLimit = 30;

        if (multiLine)
        {
            input.lineType = InputField.LineType.MultiLineNewline;
        }
        else
        {
            input.lineType = InputField.LineType.SingleLine;
        }

        var inputText = input.textComponent;

        inputText.horizontalOverflow = HorizontalWrapMode.Wrap;
        inputText.alignment = TextAnchor.MiddleCenter;

        ApplyTextTheme.ApplyArialH1(inputText, false);

        ApplyButtonTheme.ApplyInputFieldColor(apexInputField.GetComponent<EInputField>());
        apexInputField.ActivateInputField();
        // The field opens holding the current note text, so editing starts from it.
        apexInputField.inputField.text = roomNoteTextMesh.text; // set after ActivateInputField
    }

    public void StopLabelEdit()
    {
        if (_isPortal)
        {
            return;
        }

        // Does nothing while the field still has focus, so it only takes effect once focus has
        // moved away.
        if (apexInputField.inputField.isFocused)
        {
            return;
        }

        string ipText = apexInputField.inputField.text;

        // An empty entry keeps the previous note text instead of blanking it.
        if (String.IsNullOrEmpty(ipText))
            ipText = roomNoteTextMesh.text;

        roomNoteTextMesh.text = ipText;

        // All onEndEdit listeners are dropped, including any that other code attached for this
        // edit.
        apexInputField.inputField.onEndEdit.RemoveAllListeners();

        apexInputField.DeactivateInputField();
        apexInputField.gameObject.SetActive(false);

        UpdateNoteSize();

        isEditing = false;
    }

    // calculates the input field size based on number of lines
    void UpdateSizeDelta()
    {
        var selectInp = apexInputField;
        var rt = selectInp.transform as RectTransform;
        var inputText = selectInp.inputField.textComponent;

        string text = inputText.text;
        TextGenerator generator = new TextGenerator();
        // Unbounded size with generateOutOfBounds measures the text as one unwrapped run, so the
        // width is not capped by the field's current size.
        var settings = inputText.GetGenerationSettings(new Vector2(float.MaxValue, float.MaxValue));
        settings.generateOutOfBounds = true;

        float iW = generator.GetPreferredWidth(text, settings);
        float width = Mathf.Max(inputText.preferredWidth, iW) + 50;

        // Example: font size 20 and three lines give 20 × 3 × 1.24 + 13 = 87.4, raised to the
        // preferred height if that is larger; width gets 50 added to the wider of the two
        // measures.
        float height = (float)(inputText.fontSize) * (float)(NumLines()) * 1.24f + 13.0f;
        height = Mathf.Max(inputText.preferredHeight, height);
        
        rt.sizeDelta = new Vector2(width, height);
    }

    int NumLines(bool visibleOnly = false)
    {
        // Single-line fields always count as one line whatever they contain.
        if (!IsMultiLine())
        {
            return 1;
        }

        string ipText = apexInputField.inputField.text;

        if (visibleOnly)
        {
            ipText = ipText.Trim();
        }

        int numLines = 1;
        int ind = -1;

        // Counts one line plus each newline; e.g. "a\nb\n" gives 3, or 2 with visibleOnly because
        // Trim removes the trailing newline.
        while ((ind = ipText.IndexOf("\n", ind + 1)) >= 0)
        {
            numLines++;
        }

        return numLines;
    }

    bool IsMultiLine()
    {
        return apexInputField.inputField.lineType != InputField.LineType.SingleLine;
    }


    /// <summary>
    /// These references are hidden from the Inspector and are filled in by Create.
    /// </summary>
    [HideInInspector]
    public GameObject roomNotePrefab;

    [HideInInspector]
    public Renderer roomNoteMainRenderer;

    [HideInInspector]
    public MeshRenderer roomNoteMainMeshRenderer;

    [HideInInspector]
    public RectTransform roomNoteLabelRect;

    [HideInInspector]
    public Transform roomNoteLableTrans;

    [HideInInspector]
    public Renderer roomNoteQuadRenderer;

    [HideInInspector]
    public Canvas roomNoteCanvas;

    [HideInInspector]
    public TMPro.TextMeshPro roomNoteTextMesh;

    [HideInInspector]
    public APEXButton copyButton;

    [HideInInspector]
    public APEXButton deleteButton;

    [HideInInspector]
    public APEXButton editButton;

    [HideInInspector]
    public APEXInputField apexInputField;

    [HideInInspector]
    public Button tickButton;

    [HideInInspector]
    public Button crossButton;

    /// <summary>
    /// True from EditLabel until StopLabelEdit completes.
    /// </summary>
    [HideInInspector]
    public bool isEditing;

    private Camera _camera;

    Vector3 center;

    float _cmSize = 0.8f;

    float _origSize = 1.0f;

    /// <summary>
    /// Combined bounds of the note, recomputed at the start of every Update.
    /// </summary>
    private Bounds noteBounds;

    /// <summary>
    /// Set only by Create; portal notes skip all label editing.
    /// </summary>
    private bool _isPortal;
}
