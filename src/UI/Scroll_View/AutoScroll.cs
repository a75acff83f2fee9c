/*
 * Shows up and down arrows on a vertical ScrollRect and scrolls it while the pointer hovers over
 * an arrow. Each frame, Update first sets which arrow is visible from the scroll position, then
 * moves the content using the hover flags from the arrows' OnPointer components. Both steps share
 * the increment field, the scroll target that keeps growing while an arrow is hovered.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class AutoScroll : MonoBehaviour
{
    private ScrollRect _scrollRect;
    private RectTransform _contentRect, _mainRect;
    private Vector2 prevPosition = Vector2.zero, normalizePosition = Vector2.one;
    private float scrollSpeed = 0.25f;
    private float scrollValue = 2f;
    bool isMouseOver = false;
    bool isDragging = false;

    Transform bottomArrow, topArrow;
    OnPointer bottomPointer, topPointer;
    float increment;

    /// <summary>
    /// Expects child objects named ArrowUp and ArrowDown, each with an OnPointer and an Image, and
    /// styles them from the theme.
    /// </summary>
    void Awake()
    {
        _scrollRect = GetComponent<ScrollRect>();
        _mainRect = GetComponent<RectTransform>();
        _contentRect = _scrollRect.content;

        topArrow = UIHelper.FindObject<Transform>(transform, "ArrowUp");
        bottomArrow = UIHelper.FindObject<Transform>(transform, "ArrowDown");

        topPointer = topArrow.GetComponent<OnPointer>();
        bottomPointer = bottomArrow.GetComponent<OnPointer>();

        topArrow.GetComponent<Image>().color = UITheme.toolbar_bg_color.color;
        bottomArrow.GetComponent<Image>().color = UITheme.toolbar_bg_color.color;

        topArrow.GetComponent<Image>().sprite = UITheme.scrollmenuup.sprite;
        bottomArrow.GetComponent<Image>().sprite = UITheme.scrollmenudown.sprite;
    }

    void Update()
    {
        CheckArrowVisibility();
        UpdateScrollMovement();
    }

    /// <summary>
    /// Hiding an arrow clears its hover flag and the scroll target, so movement stops at once. With
    /// reset it also snaps the view fully to the top.
    /// </summary>
    private void SetTopArrowActive(bool active, bool reset = false)
    {
        topArrow.gameObject.SetActive(active);
        if (!active)
        {
            increment = 0;
            topPointer.mouseEnter = false;
            if (reset)
                _scrollRect.verticalNormalizedPosition = 1f;
        }
    }
    /// <summary>
    /// Mirror of SetTopArrowActive; with reset it snaps the view to the bottom.
    /// </summary>
    private void SetBottomArrowActive(bool active, bool reset = false)
    {
        bottomArrow.gameObject.SetActive(active);
        if (!active)
        {
            increment = 0;
            bottomPointer.mouseEnter = false;
            if (reset)
                _scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    /// <summary>
    /// Between 0.05 and 0.95 both arrows show. Below 0.05 the bottom arrow hides and the view snaps
    /// to 0, and above 0.95 the top arrow hides and the view snaps to 1. At exactly 0.05 or 0.95
    /// nothing changes.
    /// </summary>
    private void CheckArrowVisibility()
    {
        if (_scrollRect.verticalNormalizedPosition > 0.05f && _scrollRect.verticalNormalizedPosition < 0.95f)
        {
            if (!bottomArrow.gameObject.activeSelf)
                SetBottomArrowActive(true);
            if (!topArrow.gameObject.activeSelf)
                SetTopArrowActive(true);
        }
        else
        {
            if (_scrollRect.verticalNormalizedPosition < 0.05f)
            {
                if (bottomArrow.gameObject.activeSelf)
                    SetBottomArrowActive(false, true);
                if (!topArrow.gameObject.activeSelf)
                    SetTopArrowActive(true);
            }
            if (_scrollRect.verticalNormalizedPosition > 0.95f)
            {
                if (topArrow.gameObject.activeSelf)
                    SetTopArrowActive(false, true);
                if (!bottomArrow.gameObject.activeSelf)
                    SetBottomArrowActive(true);
            }
        }
    }

    private void UpdateScrollMovement()
    {
        if (topPointer.mouseEnter)
        {
            float interval = 0.1f;
            // The target moves up by 0.1 each frame, so it passes 1 within ten frames. From then
            // on the Lerp keeps pulling the view up until the arrow hides past 0.95.
            increment += interval;

            // The Lerp factor depends on frame time, about 0.004 per frame at 60 fps. The
            // horizontal position is also pulled toward 0.
            _scrollRect.normalizedPosition = Vector2.Lerp(_scrollRect.normalizedPosition, new Vector2(0, increment), scrollSpeed * Time.deltaTime);
        }
        else if (increment != 0 && !bottomPointer.mouseEnter)
        {
            // The target resets only when neither arrow is hovered.
            increment = 0;
        }

        if (bottomPointer.mouseEnter)
        {
            float interval = -0.1f;
            increment += interval;

            _scrollRect.normalizedPosition = Vector2.Lerp(_scrollRect.normalizedPosition, new Vector2(0, increment), scrollSpeed * Time.deltaTime);
        }
        else if (increment != 0 && !topPointer.mouseEnter)
        {
            increment = 0;
        }
    }

    /// <summary>
    /// Hides both arrows without snapping the scroll position.
    /// </summary>
    private void OnDisable()
    {
        increment = 0;
        SetBottomArrowActive(false);
        SetTopArrowActive(false);
    }
}
