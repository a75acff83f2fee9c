using System;
using UnityEngine;

/// <summary>
/// Eases a Vector3 (camera position or angles) to a target over a duration: an AnimateValue per component.
/// The callback gets each new vector and whether the animation has finished.
/// </summary>
public class AnimateVector
{
	public AnimateValue[] mValues;
	private readonly Action<Vector3, bool> mCallback;
	private bool mFinishPending;

	public AnimateVector(Vector3 value, Action<Vector3, bool> callback = null)
	{
		mValues = new AnimateValue[] { new AnimateValue(value.x), new AnimateValue(value.y), new AnimateValue(value.z) };
		mCallback = callback;
	}

	public void SetTarget(Vector3 target, float duration)
	{
		bool started = false;
		for (int i = 0; i < 3; i++)
			started |= mValues[i].SetTarget(target[i], duration);
		mFinishPending = !started;	// reported by the next Update: callers (StandAtLite) set their finish callback after SetTarget
	}

	/// Moves one step; true when the vector changed this frame
	public bool Update()
	{
		bool changed = false;
		for (int i = 0; i < 3; i++)
			changed |= mValues[i].Update();
		if ((changed || mFinishPending) && mCallback != null)
			mCallback(GetCurrentValue(), !IsActive());
		mFinishPending = false;
		return changed;
	}

	public void UpdateCurrentVec(Vector3 value)
	{
		for (int i = 0; i < 3; i++)
			mValues[i].UpdateCurrentValue(value[i]);
	}

	public bool IsActive()
	{
		return mValues[0].IsActive() || mValues[1].IsActive() || mValues[2].IsActive();
	}

	public void Cancel()
	{
		for (int i = 0; i < 3; i++)
			mValues[i].Cancel();
	}

	public Vector3 GetCurrentValue()
	{
		return new Vector3(mValues[0].mCurrentValue, mValues[1].mCurrentValue, mValues[2].mCurrentValue);
	}
}
