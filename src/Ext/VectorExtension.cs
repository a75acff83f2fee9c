/*
 * Vector3 helpers that mark a vector as unknown by setting it to negative infinity, and that take
 * component-wise maxima.
 */
using UnityEngine;

public static class ApexVectorExtensions
{
	public static Vector3 ToInvalid(this Vector3 current)
	{
		// The receiver is ignored: every component becomes negative infinity, which IsInvalid then
		// detects.
		return new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
	}

	/// <summary>
	/// 단 하나라도 알 수 없는 정점이 있다면 true를 리턴. 
	/// </summary>
	public static bool IsInvalid(this Vector3 current)
	{
		for (int i = 0; i < 3; i++)
			if (current[i].AlmostEqual(float.NegativeInfinity, 0.001f))
				return true;
		return false;
	}

	public static Vector3 GetMax(this Vector3 current, Vector3 other)
	{
		for (int i = 0; i < 3; i++)
			current[i] = Mathf.Max(current[i], other[i]);
		return current;
	}
}
