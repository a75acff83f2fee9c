/*
 * Slides the settings panel in from the right on show and out to the right on close, and disables
 * its canvas once the close tween finishes; both methods return the tween length.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class SettingsPopup : PopupView
{
    [SerializeField]
    private RectTransform holder;
    [SerializeField]
    private Canvas canvasHolder;
    
    private const float DURATION = 0.15f;

    private void Awake()
    {
        holder.GetComponent<Image>().Bind_Get_MAIN_Background();
    }

    protected override float OnCloseAnimation()
    {
        Vector2 position = holder.anchoredPosition;
        holder.DOAnchorPosX(holder.rect.width, DURATION).SetEase(Ease.InOutQuad).OnComplete(() => canvasHolder.enabled = false);

        return DURATION;
    }

    protected override float OnShowAnimation()
    {
        Vector2 position = holder.anchoredPosition;
        // Starts one panel width to the right, so the tween to 0 slides the panel fully into
        // place.
        position.x = holder.rect.width;
        holder.anchoredPosition = position;
        canvasHolder.enabled = true;
        holder.DOAnchorPosX(0, DURATION).SetEase(Ease.InOutQuad);

        return DURATION;
    }
}
