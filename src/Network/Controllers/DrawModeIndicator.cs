/*
 * Shows a screen-space indicator while the user draws: a splash that grows in and then pulses at a
 * given point, and a pen image that replaces the hidden system cursor. A single instance is loaded
 * from a resource prefab the first time sharedInstance is read. SetScreenPosition stores the point
 * that the splash uses at once and that the pen image follows on every Update while the draw
 * cursor is on. Sizes are set in centimetres and converted to pixels, and the larger touch size is
 * used whenever any touch is present.
 */
using DG.Tweening;
using Scribe;
using UnityEngine;
using UnityEngine.UI;
using Ease = DG.Tweening.Ease;

public class DrawModeIndicator : MonoBehaviour
{
    public const string RES_PATH = "DrawModeIndicator";
    public const string CURSOR_PATH = "Minimap/pen_black";
    const float splashSizeWithMouse = 0.7f;// cm
    const float splashSizeWithTouch = 1.5f; // cm
    public const float penSizeWithMouse = 0.7f; //cm
    public const float penSizeWithTouch = 1f; // cm
    /// <summary>
    /// Stays null until sharedInstance is first read, which then creates it.
    /// </summary>
    private static DrawModeIndicator _sharedInstance;
    /// <summary>
    /// Peak scale of the pulse loop, 1.5 times the splash's fully grown size.
    /// </summary>
    private static readonly Vector3 emphasizedScale = Vector3.one * 1.5f;
    /// <summary>
    /// Set by OverrideCursorVisibility; while true, Update moves and resizes the pen image every
    /// frame.
    /// </summary>
    private bool hasOverrideCursor;
    /// <summary>
    /// Last point given to SetScreenPosition; its z is zero because it comes from a Vector2.
    /// </summary>
    private Vector3 screenPosition;

    public RectTransform splashRectTransform;
    public RectTransform penRectTransform;
    private Rect cursorRect;
    Vector2 cursorPosition = Vector2.zero;


    #region static

    public static DrawModeIndicator sharedInstance
    {
        get {
            // The ?? keeps the first instance, so later reads reuse it without loading the prefab
            // again.
            _sharedInstance = _sharedInstance ?? CreateInstance();
            return _sharedInstance;
        }
    }

    public static DrawModeIndicator CreateInstance()
    {
        // Instantiates the prefab named by RES_PATH and returns the first DrawModeIndicator on it
        // or its children.
        return Instantiate(Resources.Load<GameObject>(RES_PATH)).GetComponentInChildren<DrawModeIndicator>();
    }

    #endregion

    #region Splash

    /// <summary>
    /// Display a splash indicating that the user starts a draw
    /// </summary>
    /// <param name="seconds">The time in second that it will display the indicator</param>
    public void ShowSplash(float seconds)
    {
        SetSplashVisibility(true);
        GrowSplash(seconds);
    }

    void GrowSplash(float second)
    {
        // Example: with any touch present the splash is 1.5 cm wide, otherwise 0.7 cm, each turned
        // into pixels by ScalarConversion.
        float sizeInPx;
        if (Input.touchCount > 0)
            sizeInPx = ScalarConversion.CentimeterToPixels(splashSizeWithTouch);
        else
            sizeInPx = ScalarConversion.CentimeterToPixels(splashSizeWithMouse);

        // sizeDelta fixes the pixel size; the tween below only scales from zero up to it.
        splashRectTransform.sizeDelta = Vector2.one * sizeInPx;

        // Scale is reset to zero and running tweens are killed, so a second ShowSplash restarts
        // the grow instead of mixing with a grow or pulse already running.
        splashRectTransform.localScale = Vector3.zero;
        ((Transform)splashRectTransform).DOKill();

        // OnStepComplete fires when the single grow step ends and hands over to Pulsate.
        splashRectTransform.DOScale(Vector3.one, second)
            .SetEase(Ease.InOutQuad)
            .OnStepComplete(Pulsate);//start pulse at the end the scaling
    }

    void Pulsate()
    {
        ((Transform)splashRectTransform).DOKill();
        // Loops of -1 run forever; Yoyo swings between 1 and 1.5 and back, each half taking 0.15
        // s, until HideSplash kills it.
        splashRectTransform.DOScale(emphasizedScale, 0.15f)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutQuad);
    }

    public void SetScreenPosition(Vector2 screenPos)
    {
        screenPosition = screenPos;
        // Only the splash moves here; the pen image picks up the same point in Update.
        splashRectTransform.position = screenPosition;
    }

    /// <summary>
    /// Stop the splash display
    /// </summary>
    public void HideSplash()
    {
        ((Transform)splashRectTransform).DOKill();
        // Tweens are killed first so the deactivated splash is left with no running pulse loop.
        SetSplashVisibility(false);
    }

    //turn splash display on or off
    void SetSplashVisibility(bool state)
    {
        splashRectTransform.gameObject.SetActive(state);
    }

    #endregion

    #region Cursor

    public void ChangeToDrawCursor()
    {
        OverrideCursorVisibility(true);
    }

    public void ReturnToDefaultCursor()
    {
        OverrideCursorVisibility(false);
    }

    void OverrideCursorVisibility(bool state)
    {
        hasOverrideCursor = state;
        // The system cursor is hidden exactly while the pen image is shown, so only one pointer is
        // visible.
        Cursor.visible = !state;
        // The activeSelf checks skip SetActive when the pen is already in the requested state.
        if (!penRectTransform.gameObject.activeSelf && state) penRectTransform.gameObject.SetActive(state);
        else if (penRectTransform.gameObject.activeSelf && !state) penRectTransform.gameObject.SetActive(state);
    }

    void Update()
    {
        if (hasOverrideCursor) ComputeCursorPosition();
    }

    void ComputeCursorPosition() {
        cursorPosition.x = screenPosition.x;
        cursorPosition.y = Screen.height - screenPosition.y;
        float sizeInPx = 0;
        if (Input.touchCount > 0)
        {
            sizeInPx = ScalarConversion.CentimeterToPixels(penSizeWithTouch);
        }
        else
        {
            sizeInPx = ScalarConversion.CentimeterToPixels(penSizeWithMouse);
        }
        // The pen follows the stored screenPosition, not the live pointer, so it moves only when
        // SetScreenPosition is called; its size is chosen again each frame, so switching between
        // touch and mouse switches between 1 cm and 0.7 cm.
        penRectTransform.position = screenPosition;
        penRectTransform.sizeDelta = Vector2.one * sizeInPx;
    }

    void ComputeCursorRect()
    {
        float cursorSizeInPx;
        if (Input.touchCount > 0)
            cursorSizeInPx = ScalarConversion.CentimeterToPixels(penSizeWithTouch);
        else
            cursorSizeInPx = ScalarConversion.CentimeterToPixels(penSizeWithMouse);

        cursorRect.x = cursorPosition.x;
        cursorRect.y = cursorPosition.y - cursorSizeInPx;
        cursorRect.width = cursorSizeInPx;
        cursorRect.height = cursorSizeInPx;
    }

    #endregion
}
