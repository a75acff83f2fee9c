using UnityEngine;

// One side of a SnapShape's rectangle: either a SnapSocket (the whole side joins another shape's side, end to end)
// or a SnapSide (other shapes may join it in tee, each through a socket along the side).
// The four regions of a shape are indexed by whichSide, so regions[i] and regions[i + 2] are opposite sides.
public abstract class SnapRegion : ICurveUser
{
	public enum WhichSide { Back = 0, Right = 1, Front = 2, Left = 3 }   // Back: -z, Right: +x, Front: +z, Left: -x

	public SnapShape snapShape;
	public WhichSide whichSide;
	public Vector3 localStartPt;        // in the shape's local space, going round the outline
	public Vector3 localEndPt;
	public Curve curve;                 // the side in local space: straight, or an arc when the shape is curved

	protected SnapRegion(SnapShape snapShape, WhichSide whichSide)
	{
		this.snapShape = snapShape;
		this.whichSide = whichSide;
		curve = new Curve(this);
	}

	public abstract bool IsConnected();

	// the side as a curve in the shape's local space
	public SnapRegion GetLocalCurve()
	{
		return this;
	}

	public Vector3 GetCurveStart() { return localStartPt; }
	public Vector3 GetCurveEnd() { return localEndPt; }
	public Vector3 GetChordDirection() { return (localEndPt - localStartPt).normalized; }
	public string GetCurveName() { return "SnapRegion " + whichSide; }
}
