/*
 * Shows a timed save indicator with DOTween. DoFakeProgress resets both visuals, shows the loader
 * for 2 seconds, swaps to the success mark for 1.5 seconds, then hides it and calls onFinish.
 * While active, the loader's fill image animates back and forth until ActivateLoader(false) stops
 * it.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;

public class SaveStatusView : MonoBehaviour
{
    [SerializeField] GameObject loader;
    [SerializeField] GameObject successSave;
    public void DoFakeProgress(System.Action onFinish)
    {
        Sequence sqc = DOTween.Sequence();
        // Hiding both first kills any running fill tween and resets the fill before the loader is
        // shown again.
        ActivateLoader(false);
        ActivateSuccess(false);
        ActivateLoader(true);
		sqc.AppendInterval(2f);
        sqc.AppendCallback(() =>
        {
            ActivateLoader(false);
            ActivateSuccess(true);
        });
		sqc.AppendInterval(1.5f);
		sqc.AppendCallback(() => {
			ActivateSuccess(false);
			onFinish();
		});
    }

	private void Awake() {
        var image = successSave.GetComponentInChildren<Image>(true);
        image.sprite = Resources.Load<Sprite>("Images/DefaultUI/checkmark");
        image.Bind_Get_SELECTION_BackgroundNormal();

        var text = successSave.GetComponentInChildren<Text>(true);
        text.fontSize = 20;
    }

    public void ActivateSuccess(bool state) {
        successSave.gameObject.SetActive(state);
    }

    void ActivateLoaderFill(bool state)
    {
        // Requires the loader's first child to carry the fill Image.
        var fill = loader.transform.GetChild(0).GetComponent<Image>();
        loader.GetComponent<Image>().color = new Color32(225, 225, 225, 225);
        fill.color = new Color32(50, 50, 50, 255);
        // Killing before restarting keeps repeated activations from stacking fill tweens.
        fill.DOKill();
        fill.gameObject.SetActive(state);
        fill.fillAmount = 0;
        if (state)
        {
            // The fill runs 0 to 1 in 0.75 seconds and back, looping forever. Flipping
            // fillClockwise at each step makes the return sweep run in the opposite direction.
            fill.DOFillAmount(1, .75f).SetLoops(-1, LoopType.Yoyo).OnStepComplete(() =>
            {
                fill.fillClockwise = !fill.fillClockwise;
            })
            .SetEase(Ease.Linear);
        }
    }

    public void ActivateLoader(bool state)
    {
        //don't overload, this should be the responsibility of the caller
        ActivateLoaderFill(state);
        loader.gameObject.SetActive(state);
    }
}
