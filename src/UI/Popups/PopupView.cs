using System;
using System.Collections;
using UnityEngine;

// Base of the popup windows shown through QueuedPopupViews. Subclasses animate in and out and return the
// animation's length; onFinishShow / onFinishClose are called when it is over.
public class PopupView : MonoBehaviour
{
	public Action onFinishShow;
	public Action onFinishClose;

	public bool isShown { get; private set; }

	protected virtual float OnShowAnimation()
	{
		gameObject.SetActive(true);
		return 0f;
	}

	protected virtual float OnCloseAnimation()
	{
		gameObject.SetActive(false);
		return 0f;
	}

	// Called by QueuedPopupViews.ShowTarget.
	internal void Show()
	{
		isShown = true;
		gameObject.SetActive(true);
		float duration = OnShowAnimation();
		RunAfter(duration, () => { if (onFinishShow != null) onFinishShow(); }, this);	// hidden before the end, it does not finish
	}

	public void Close()
	{
		Close(true);
	}

	// Without animation the finish callbacks run at once.
	public void Close(bool animate)
	{
		QueuedPopupViews.Remove(this);
		if (!isShown)
			return;
		isShown = false;
		float duration = OnCloseAnimation();
		RunAfter(animate ? duration : 0f, () => { if (onFinishClose != null) onFinishClose(); }, QueuedPopupViews.instance);
	}

	void RunAfter(float seconds, Action action, MonoBehaviour runner)
	{
		if (seconds <= 0f)
		{
			action();
			return;
		}
		runner = runner != null && runner.isActiveAndEnabled ? runner : this;
		if (runner.isActiveAndEnabled)
			runner.StartCoroutine(Delayed(seconds, action));
		else
			action();
	}

	static IEnumerator Delayed(float seconds, Action action)
	{
		yield return new WaitForSeconds(seconds);
		action();
	}
}
