using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Drag handle of a floating UI panel: dragging it moves the panel (as a resize handle, it sizes the panel),
/// and the panel is kept inside its canvas.
/// </summary>
public class FlexibleDraggableObject : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// The panel that is moved; by default the top-most RectTransform below the canvas
    /// </summary>
    public RectTransform target;

    /// <summary>
    /// Resize handle: the drag changes the size of the target instead of its position
    /// </summary>
    public bool resizeTarget;
    public Vector2 minSize = new Vector2(200, 150);

    private RectTransform Target
    {
        get
        {
            if (target == null)
            {
                target = FindPanel(transform);
            }
            return target;
        }
    }

    /// <summary>
    /// Place the panel at its start position, inside the canvas
    /// </summary>
    public void Initialized(Vector2 startPosition)
    {
        if (Target == null)
        {
            return;
        }
        Target.anchoredPosition = startPosition;
        KeepInsideParent();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (Target != null)
        {
            Target.SetAsLastSibling();
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (Target == null)
        {
            return;
        }
        Vector2 delta = eventData.delta / Mathf.Max(0.01f, UIHelper.canvasScaleFactor);
        if (resizeTarget)
        {
            // grows away from the pivot corner: right and down for a top-left pivot
            Vector2 size = Target.sizeDelta;
            size.x = Mathf.Max(minSize.x, size.x + (Target.pivot.x > 0.5f ? -delta.x : delta.x));
            size.y = Mathf.Max(minSize.y, size.y + (Target.pivot.y > 0.5f ? -delta.y : delta.y));
            Target.sizeDelta = size;
        }
        else
        {
            Target.anchoredPosition += delta;
        }
        KeepInsideParent();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        KeepInsideParent();
    }

    void KeepInsideParent()
    {
        RectTransform parent = Target.parent as RectTransform;
        if (parent == null)
        {
            return;
        }
        Rect bounds = parent.rect;
        if (bounds.width <= 0f || bounds.height <= 0f)
        {
            return;
        }
        Rect own = Target.rect;
        Vector3 local = Target.localPosition;
        float xMin = local.x + own.xMin, xMax = local.x + own.xMax;
        float yMin = local.y + own.yMin, yMax = local.y + own.yMax;

        Vector2 shift = Vector2.zero;
        if (xMax > bounds.xMax) shift.x = bounds.xMax - xMax;
        if (xMin + shift.x < bounds.xMin) shift.x = bounds.xMin - xMin;
        if (yMin < bounds.yMin) shift.y = bounds.yMin - yMin;
        if (yMax + shift.y > bounds.yMax) shift.y = bounds.yMax - yMax;
        Target.anchoredPosition += shift;
    }

    static RectTransform FindPanel(Transform from)
    {
        RectTransform panel = from as RectTransform;
        Transform current = from;
        while (current.parent != null && current.parent.GetComponent<Canvas>() == null)
        {
            current = current.parent;
            if (current is RectTransform)
            {
                panel = (RectTransform)current;
            }
        }
        return panel;
    }
}
