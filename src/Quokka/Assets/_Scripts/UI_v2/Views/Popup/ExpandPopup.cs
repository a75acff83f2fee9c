/*
 * Popup that grows from zero to full scale when shown and shrinks to zero when closed, each over
 * 0.15 seconds. Each override returns that duration as its animation length.
 */
using DG.Tweening;
using UnityEngine;

public sealed class ExpandPopup : PopupView
{
	private RectTransform m_RectTransform;

	private RectTransform RectTransform
	{
		get
		{
			// Caches the transform cast to RectTransform on first access.
			m_RectTransform = m_RectTransform != null ? m_RectTransform : transform as RectTransform;
			return m_RectTransform;
		}
	}

	protected override float OnShowAnimation()
	{
		float duration = 0.15f;

		// Starts from zero so the tween always grows from nothing, even when shown again.
		RectTransform.localScale = Vector3.zero;
		RectTransform.DOScale(Vector3.one, duration);

		return duration;
	}

	protected override float OnCloseAnimation()
	{
		float duration = 0.15f;

		RectTransform.DOScale(Vector3.zero, duration);

		return duration;
	}
}
