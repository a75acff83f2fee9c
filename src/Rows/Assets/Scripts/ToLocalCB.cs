using UnityEngine;

// Callback of Utils.WorldToLocal and Utils.RelativeTransformPt: converts a world point to the local coords of transform.
public delegate Vector3 ToLocalCB(Transform transform, Vector3 pt);
