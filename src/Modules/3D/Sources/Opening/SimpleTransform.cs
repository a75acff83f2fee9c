using System;
using UnityEngine;

// A position/rotation/scale record, e.g. of a transform before a change.
[Serializable]
public class SimpleTransform
{
	public Vector3 position;
	public Quaternion rotation = Quaternion.identity;
	public Vector3 scale = Vector3.one;
}
