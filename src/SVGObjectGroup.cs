/*
 * Serializable sprite prefab entry that computes the scale which makes its sprite match a given
 * object size.
 */
using UnityEngine;

using System;

[Serializable]
public class SVGObjectGroup
{
	public GameObject prefab;
	public int[] relatedObjIDs;
	public Vector2 frontDir;

	private Bounds? _bounds;

	private Bounds spriteBound
	{
		get
		{
			// The bounds are read from the prefab once and cached, so later changes to the prefab
			// aren't picked up.
			if (!_bounds.HasValue)
				_bounds = prefab.GetComponent<SpriteRenderer>().bounds;
			return _bounds.Value;
		}}

	private Vector3 size {get {return spriteBound.size;}}

	public Vector3 ComputeScale(Vector3 objSize)
	{
		for (int i = 0; i < 3; i++)
			objSize[i] = size[i] != 0f ? objSize[i] / size[i] : 1f;
		return objSize;
	}
}
