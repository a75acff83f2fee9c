/*
 * Holds a serialized list of RectTransforms that serve as layout templates. It copies a chosen
 * template's anchors, pivot, anchored position and size onto a target rect, either at once or as a
 * short tween. AnimateRectToVariant sets the pivot at once. It then stops any tweens on the target
 * and starts four 0.15 s InOutQuad tweens. Optional listener callbacks attach only to the size
 * tween. AssignRectFromVariant stops tweens first, then applies the same values at once.
 */
using DG.Tweening;
using UnityEngine;


//store several anchor,pivot and size values for a given rect transform
public class RectVariants : MonoBehaviour
{
    public delegate void RectTransition();
    /// <summary>
    /// Bundles optional callbacks; any left null is never attached to the tween.
    /// </summary>
    public class Listener
    {
        public RectTransition onStart;
        public RectTransition onUpdate;
        public RectTransition onFinish;
    }
    [SerializeField]
    RectTransform[] rectVariants;
    /// <summary>
    /// Length in seconds of every tween started by AnimateRectToVariant.
    /// </summary>
    const float duration = .15f;

    public int Count
    {
        get
        {
            if(rectVariants == null)
            {
                return 0;
            }
            return rectVariants.Length;
        }
    }
    public RectTransform GetRectVariant(int index)
    {
        // Valid range is 0 to Length-1; with 3 variants, index 3 logs an error and returns null.
        if(index < 0 || index > rectVariants.Length-1)
       {
            Debug.LogError("Invalid Index");
            return null;
       }
        return rectVariants[index];
    }

    public void AnimateRectToVariant(RectTransform rect,int index,Listener listener = null)
    {
        var usedRect = GetRectVariant(index);
       
        // Pivot is not tweened, so it takes its final value before the position tween starts.
        rect.pivot = usedRect.pivot;

        // Killing first keeps tweens from an earlier call from fighting the new ones over the same
        // properties.
        rect.DOKill();
        rect.DOAnchorMax(usedRect.anchorMax,duration).SetEase(Ease.InOutQuad);
        rect.DOAnchorMin(usedRect.anchorMin,duration).SetEase(Ease.InOutQuad);
        rect.DOAnchorPos(usedRect.anchoredPosition,duration).SetEase(Ease.InOutQuad);
   
        // Only the size tween's handle is kept; all four tweens share duration and ease, so its
        // callbacks stand for the whole transition.
        var tween = 
        rect.DOSizeDelta(usedRect.sizeDelta,duration).SetEase(Ease.InOutQuad);

        if(listener == null)
        {
            return;
        }

        if(listener.onStart != null)
        {
            tween.OnStart(()=>
            {
                listener.onStart();
            });
        }

        if(listener.onUpdate != null)
        {
            tween.OnUpdate(()=>
            {
                listener.onUpdate();
            });
        }

        if (listener.onFinish != null)
        {
            tween.OnComplete(() =>
            {
                listener.onFinish();
            });
        }

    }
    public void AssignRectFromVariant(RectTransform rect, int index)
    {
        // Stops running tweens so they cannot move the rect away from the values assigned below.
        rect.DOKill();
        var usedRect = GetRectVariant(index);
        rect.anchorMax = usedRect.anchorMax;
        rect.anchorMin = usedRect.anchorMin;
        rect.pivot     = usedRect.pivot;
        rect.anchoredPosition = usedRect.anchoredPosition;
        rect.sizeDelta = usedRect.sizeDelta;
    }

}
