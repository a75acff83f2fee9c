/*
 * Shorthand GameObject helpers for toggling active state and reading the transform's world height.
 */
using UnityEngine;


public static class ApexGameObjectExtension
{
	public static void Show(this GameObject go)
	{
		go.SetActive(true);
	}

	public static void Hide(this GameObject go)
	{
		go.SetActive(false);
	}

	public static float GetY(this GameObject go)
	{
		return go.transform.position.y;
	}
}
