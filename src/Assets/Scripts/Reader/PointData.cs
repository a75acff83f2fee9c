/*
 * Holds start and end points, radii and angles for one batch query.
 */
using UnityEngine;

public class BatchGetPtData {
	public Vector3 startPt;
	public Vector3 endPt;
	public float startRadius;
	public float endRadius;
	public float startAngle;
	public float endAngle;
}
