using System;
using UnityEngine;

/// <summary>
/// Eases a float from its current value to a target over a duration (smooth start and stop), one step per Update();
/// the callback gets each new value and whether the animation has finished.
/// </summary>
public class AnimateValue
{
	public float mCurrentValue;
	public float mTargetValue;

	private float mStartValue;
	private float mStartTime;
	private float mDuration;
	private bool mActive;
	private readonly Action<float, bool> mCallback;

	public AnimateValue(float value, Action<float, bool> callback = null)
	{
		mCurrentValue = mTargetValue = mStartValue = value;
		mCallback = callback;
	}

	/// Starts moving to the target; false when there is nothing to animate (the value is then set at once)
	public bool SetTarget(float target, float duration)
	{
		mTargetValue = target;
		if (duration <= 0f || Mathf.Approximately(mCurrentValue, target))
		{
			bool wasActive = mActive;
			mActive = false;
			if (mCurrentValue != target || wasActive)
			{
				mCurrentValue = target;
				if (mCallback != null)
					mCallback(mCurrentValue, true);
			}
			return false;
		}
		mStartValue = mCurrentValue;
		mStartTime = Time.time;
		mDuration = duration;
		mActive = true;
		return true;
	}

	/// Moves one step; true when the value changed this frame
	public bool Update()
	{
		if (!mActive)
			return false;
		float t = (Time.time - mStartTime) / mDuration;
		bool finished = t >= 1f;
		mCurrentValue = finished ? mTargetValue : Mathf.Lerp(mStartValue, mTargetValue, Mathf.SmoothStep(0f, 1f, t));
		if (finished)
			mActive = false;
		if (mCallback != null)
			mCallback(mCurrentValue, finished);
		return true;
	}

	public void UpdateCurrentValue(float value)
	{
		mCurrentValue = value;
	}

	public bool IsActive()
	{
		return mActive;
	}

	public void Cancel()
	{
		mActive = false;
	}
}
