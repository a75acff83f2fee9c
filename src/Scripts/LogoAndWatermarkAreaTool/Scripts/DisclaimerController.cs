/*
 * Manages a single disclaimer text panel drawn over the preview. The panel is created lazily from
 * a Resources prefab and parented to the aspect-ratio rectangle. Its position is kept as a ratio
 * of the aspect-ratio area, so whenever the aspect ratio changes while the panel is shown,
 * UpdateDisclaimer converts that ratio back to a screen position and reapplies the scale. Dragging
 * clamps the panel inside the area and stores the new ratio. Capture copies the panel's text, size
 * and canvas-corrected position onto a separate panel owned by MonoPropertyAreaUIHandler.
 */
using Walkthrough2D;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Walkthrough2D.Preview;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;

public class DisclaimerController : MonoBehaviour
{
    private static DisclaimerController _instance;

    public static DisclaimerController instance
    {
        get
        {
            // Builds the panel on first access; each later access returns the cached component.
            _instance = _instance ?? CreateInstance();
            return _instance;
        }
    }

    private const string RES_PATH = "UI_v2/DraggableUI/DisclaimerPanel";
    public static string DEFAULT_TEXT = "Enter disclaimer text here";



    private const string DISCLAIMER_TEXT = "DisclaimerText";


    public Transform disclaimerTransform;
    public RectTransform disclaimerPanelRect;
    public Text disclaimerText;

    private Vector2 previousAreaLabelPosition;

    /// <summary>
    /// Initial anchored Y offset given to the panel in CreateInstance.
    /// </summary>
    float startinfPositionOffset = 15;
    /// <summary>
    /// Margin on the left edge, multiplied by UIHelper.canvasScaleFactor, that the bounds checks
    /// add before comparing the panel with the area.
    /// </summary>
    float handleWidth = 11.5f;

    public DraggableInputField draggableInputField = null;
    public bool IsShown { get; private set; }
    /// <summary>
    /// Editing means an input field currently exists; DestroyDraggableInputField clears it.
    /// </summary>
    public bool IsEditing => draggableInputField != null;
    public bool IsDirty { get; set; }

    private Vector3 _disclaimerInitPosition;
    public Vector3 disclaimerInitPosition => _disclaimerInitPosition;

    /// <summary>
    /// Ensures the initial position is computed only on the first Show(true).
    /// </summary>
    private bool initialize;

    /// <summary>
    /// Panel position as a ratio of the aspect-ratio area. While it is Vector2.zero it counts as
    /// unset, and InitPosition fills it in.
    /// </summary>
    private Vector2 _ratioPosition;
    public Vector2 ratioPosition => _ratioPosition;

    public void SetRatioPosition(Vector2 position)
    {
        _ratioPosition = position;
    }

    /// <summary>
    /// The new panel starts inactive with its whole hierarchy on the Preview layer. Show(true) has
    /// to make it visible.
    /// </summary>
    public static DisclaimerController CreateInstance()
    {

        GameObject prefab = Resources.Load<GameObject>(RES_PATH);
        GameObject go = Instantiate(prefab);
        DisclaimerController comp = go.AddComponent<DisclaimerController>();
        comp.transform.SetParent(CameraController.self.aspectRationHandler.aspectRationRect.transform);

        comp.disclaimerTransform = comp.transform;
        comp.disclaimerPanelRect = go.GetComponent<RectTransform>();
        comp.disclaimerText = UIHelper.FindObject<Text>(go.transform, DISCLAIMER_TEXT);
        ApplyTextTheme.ApplyArialH2(comp.disclaimerText, false);
        comp.disclaimerText.text = DEFAULT_TEXT;

        // Initial state
        comp.disclaimerPanelRect.anchoredPosition = new Vector2(0, comp.startinfPositionOffset);
        comp.IsDirty = false;

        go.SetActive(false);
        Utils.SetRecursiveLayer(comp.transform, UnityLayer.Preview);


        return comp;
    }

    public void Hide()
    {
        Show(false);
        DestroyDraggableInputField();
    }

    /// <summary>
    /// Changes made outside editing mode do not mark the panel dirty.
    /// </summary>
    public void SetDirty()
    {
        if (IsEditing)
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Copies the on-screen disclaimer onto the capture panel. The position is divided by
    /// modifiedHeight / startHeight: with a start height of 1080 and a modified height of 540, the
    /// factor is 0.5, so an anchored position of (100, 15) becomes (200, 30). Passing false only
    /// hides the capture panel.
    /// </summary>
    public void Capture(bool isCapturing = true)
    {
        RectTransform panelRectTransform = MonoPropertyAreaUIHandler.instance.disclaimerPanelRect;
        TextMeshProUGUI text = MonoPropertyAreaUIHandler.instance.disclaimerText;

        if (isCapturing)
        {
            // Any open input field is removed before the copy.
            DestroyDraggableInputField();
            if (disclaimerTransform.gameObject.activeSelf)
            {
                panelRectTransform.gameObject.SetActive(true);
            }

            float startHeight = MonoPropertyAreaUIHandler.instance.previewCanvas.GetComponent<RectTransform>().rect.height;
            float modifiedHeight = AspectRatioHandler.modifiedHeight;
            float canvasScaleFactor = modifiedHeight / startHeight;

            Vector3 position = disclaimerPanelRect.anchoredPosition;
            float positionX = position.x / canvasScaleFactor;
            float positionY = position.y / canvasScaleFactor;

            panelRectTransform.anchoredPosition = new Vector2(positionX, positionY);

            text.text = disclaimerText.text;
            text.rectTransform.sizeDelta = disclaimerText.rectTransform.sizeDelta;
        }
        else
        {
            panelRectTransform.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// if preview is deactivated or activated
    /// </summary>
    /// <param name="show"></param>
    public void Show(bool show)
    {
        IsShown = show;
        disclaimerPanelRect.gameObject.SetActive(show);
        if (show)
        {
            // Scale and text are refreshed on every show. When the camera controller holds no
            // text, the default prompt is used.
            disclaimerPanelRect.localScale = Vector3.one * CameraController.self.aspectRationHandler.scale;
            disclaimerText.text = CameraController.self.disclaimerText == null ? DEFAULT_TEXT : CameraController.self.disclaimerText;
            if (!initialize)
            {
                DisclaimerInitialPosition();
                initialize = true;
            }

            disclaimerText.color = MainSystem.userPrefs.defaultWallLineColour;
            // Runs after the text is set, so the panel width matches the current text.
            UpdateTextRectSize();
        }

        // Follows aspect-ratio changes only while the panel is visible.
        if (show)
        {
            AspectRatioHandler.OnChangeAspectRatioUpdate += UpdateDisclaimer;
        }
        else
        {
            AspectRatioHandler.OnChangeAspectRatioUpdate -= UpdateDisclaimer;
        }
    }

    /// <summary>
    /// Treats the argument as a screen point. The comparisons are strict, so a point exactly on an
    /// edge counts as outside.
    /// </summary>
    public bool IsOverDisclaimerBounds(Vector2 delta)
    {
        Rect disclaimerRect = GetDisclaimerBound(this.disclaimerPanelRect.position, disclaimerText.rectTransform.sizeDelta);
        if (delta.x > disclaimerRect.x && delta.x < disclaimerRect.width
            && delta.y > disclaimerRect.y && delta.y < disclaimerRect.height)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only the left edge subtracts the scaled handle margin; the other three edges are compared
    /// without any margin.
    /// </summary>
    public bool IsDisclaimerOutOfBounds(Vector3 position, Vector2 sizeDelta, bool hasScale = true)
    {
        Rect disclaimerRect = GetDisclaimerBound(position, sizeDelta, hasScale);
        Rect aspectRatioRect = GetAspectRationBounds();

        float offset = handleWidth * UIHelper.canvasScaleFactor;
        if (disclaimerRect.x - offset < aspectRatioRect.x || disclaimerRect.width > aspectRatioRect.width ||
            disclaimerRect.y < aspectRatioRect.y || disclaimerRect.height > aspectRatioRect.height)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Without dragging, the stored ratio sets the position. With dragging, the current position is
    /// clamped into the area and saved back as the new ratio.
    /// </summary>
    public void UpdateDisclaimerTextPosition(bool isDragging = false)
    {
        var screenpos = AspectRatioHandler.RatioToScreenPosition(_ratioPosition);
        Vector3 position = isDragging ? GetUpdatePosition(disclaimerPanelRect.transform, disclaimerText.rectTransform.sizeDelta) : new Vector3(screenpos.x, screenpos.y, 0);

        if (isDragging)
        {
            _ratioPosition = AspectRatioHandler.ScreenPositionToRatio(position);
        }

        disclaimerPanelRect.position = position;
    }

    private void UpdateDisclaimerTextScale()
    {
        disclaimerPanelRect.localScale = Vector3.one * CameraController.self.aspectRationHandler.scale;
    }

    /// <summary>
    /// Puts the panel one sixth of the area's width in from its right edge. Vertically it sits half
    /// the panel's height plus a scaled 15 above the bottom edge. Example: for an area running from
    /// 240 to 1680, x = 1680 − 1440 / 6 = 1440. An already stored ratio takes precedence over this
    /// default.
    /// </summary>
    private Vector3 InitPosition()
    {
        Rect aspectRatio = GetAspectRationBounds();
        Vector2 disclaimerSize = GetDisclaimerSize(hasScale: true);

        float originalWidth = 15 * UIHelper.canvasScaleFactor;

        float x = aspectRatio.width - ((aspectRatio.width - aspectRatio.x) / 6);
        float y = aspectRatio.y + disclaimerSize.y + originalWidth;
        var position = new Vector3(x, y, 0);
        Vector2 ratioPosition = AspectRatioHandler.ScreenPositionToRatio(position);
        if (this._ratioPosition == Vector2.zero)
        {
            this._ratioPosition = ratioPosition;
        }
        else
        {
            position = AspectRatioHandler.RatioToScreenPosition(_ratioPosition);
        }

        return position;
    }

    public void DisclaimerInitialPosition()
    {
        _disclaimerInitPosition = InitPosition();
        disclaimerTransform.position = this._disclaimerInitPosition;
    }

    public void CreateDraggableInputField()
    {
        draggableInputField = new DraggableInputField();
        draggableInputField.CreateDraggableInputField();
    }

    public void DestroyDraggableInputField()
    {
        if (IsEditing)
        {
            Destroy(draggableInputField.draggableTransform.gameObject);
            draggableInputField = null;
        }
    }

    /// <summary>
    /// Needs an existing input field. The input field is clamped with the canvas scale factor, not
    /// with the panel's own scale.
    /// </summary>
    public void UpdateDraggabeInputFieldPosition()
    {
        draggableInputField.draggableTransform.position = GetUpdatePosition(draggableInputField.draggableTransform, draggableInputField.draggableInputFieldRect.sizeDelta, hasScale: false);
    }

    /// <summary>
    /// Sets the width to the text's preferred width under the current generation settings and
    /// leaves the height unchanged.
    /// </summary>
    public void UpdateTextRectSize()
    {
        var text = disclaimerText.text;
        var rectTransform = disclaimerText.GetComponent<RectTransform>();
        var sizeDelta = rectTransform.sizeDelta;
        TextGenerationSettings settings = disclaimerText.GetGenerationSettings(sizeDelta);
        var generator = disclaimerText.cachedTextGenerator;
        var newWidth = generator.GetPreferredWidth(text, settings);
        rectTransform.sizeDelta = new Vector2(newWidth, sizeDelta.y);
    }

    /// <summary>
    /// One horizontal and one vertical correction at most. The left check takes precedence over the
    /// right, and the bottom check over the top, so a panel wider than the area is corrected only
    /// on its left. A bottom correction puts the edge on the bound: a bottom of −10 against a bound
    /// of 0 moves the panel up by 10.
    /// </summary>
    private Vector3 GetUpdatePosition(Transform transform, Vector3 size, bool hasScale = true)
    {
        bool isOutOfBounds = IsDisclaimerOutOfBounds(transform.position, size, hasScale);
        var currentPosition = transform.position;
        if (isOutOfBounds)
        {
            Rect disclaimerRect = GetDisclaimerBound(transform.position, size, hasScale);
            Rect aspectRatioRect = GetAspectRationBounds();
            float offset = handleWidth * UIHelper.canvasScaleFactor;

            float xFix = 0;
            float yFix = 0;

            // Left
            if (disclaimerRect.x - offset < aspectRatioRect.x)
            {
                xFix = aspectRatioRect.x - disclaimerRect.x - offset;
            }
            // Right
            else if (disclaimerRect.width > aspectRatioRect.width)
            {
                xFix = -(disclaimerRect.width - aspectRatioRect.width - offset);
            }


            // Bottom
            if (disclaimerRect.y < aspectRatioRect.y)
            {
                yFix = aspectRatioRect.y - disclaimerRect.y;
            }
            // Top
            else if (disclaimerRect.height > aspectRatioRect.height)
            {
                yFix = -(disclaimerRect.height - aspectRatioRect.height);
            }

            // offset movement to align the window inside the aspect ratio
            currentPosition.x += xFix;
            currentPosition.y += yFix;
        }
        return currentPosition;
    }

    /// <summary>
    /// The Rect's x and y carry the left and bottom edges, while its width and height fields carry
    /// the right and top edges; the callers compare against them that way. Example: position (500,
    /// 300), size (200, 40) and scale 1 give left 400, right 600, bottom 280 and top 320.
    /// </summary>
    private Rect GetDisclaimerBound(Vector3 position, Vector2 sizeDelta, bool hasScale = true)
    {
        var scale = hasScale ? disclaimerPanelRect.localScale.x : UIHelper.canvasScaleFactor;
        var screenPos = (Vector2)position;

        var size = sizeDelta * scale / 2;
        var left = screenPos.x - size.x;
        var right = screenPos.x + size.x;
        var bottom = screenPos.y - size.y;
        var top = screenPos.y + size.y;

        return new Rect(left, bottom, right, top);
    }

    /// <summary>
    /// Returns half the scaled size.
    /// </summary>
    private Vector2 GetDisclaimerSize(bool hasScale = true)
    {
        var scale = hasScale ? disclaimerPanelRect.localScale.x : UIHelper.canvasScaleFactor;
        var size = disclaimerText.rectTransform.sizeDelta * scale / 2;

        return size;
    }

    /// <summary>
    /// The aspect-ratio area is centred on the screen. On a 1920×1080 screen with a 1440×1080 area,
    /// left is 240, right is 1680, bottom is 0 and top is 1080. As above, the right and top edges
    /// sit in the width and height fields.
    /// </summary>
    private Rect GetAspectRationBounds()
    {
        float screenheight = (float)Screen.height;
        float modifiedHeight = AspectRatioHandler.modifiedHeight;
        float diffHeight = screenheight - modifiedHeight;

        float screenWidth = (float)Screen.width;
        float modifiedWidth = AspectRatioHandler.modifiedWidth;
        float diffWidth = screenWidth - modifiedWidth;

        float bottom = diffHeight / 2;
        float top = modifiedHeight + bottom;
        float left = diffWidth / 2;
        float right = modifiedWidth + left;

        var bound = new Rect(left, bottom, right, top);
        return bound;
    }

    private void UpdateDisclaimer()
    {
        UpdateDisclaimerTextPosition();
        UpdateDisclaimerTextScale();
    }
}
