/*
 * Describes an arc in the XZ plane between the start and end points. GetCircleCenter finds the
 * circle centre from the radius and the direction flag. GetPoint sweeps the angle from the start
 * point to the end point around that centre. GetNormal returns the radial direction at a point,
 * flipped toward the centre for clockwise arcs.
 */
using UnityEngine;

public sealed class CircularArcXZLine :
	LineBase
{
	/// <summary>
	/// This is the midpoint of the chord, not the centre of the circle; GetCircleCenter computes
	/// that.
	/// </summary>
	public Vector3 arcCentre { get => (startPt + endPt) / 2; }

	public bool arcClockwise { get; internal set; }
	public float radius { get; internal set; }

	public CircularArcXZLine(float radius, bool arcClockwise)
	{
		this.radius = radius;
		this.arcClockwise = arcClockwise;
	}

	/// <summary>
	/// Moves from the chord midpoint along the unit perpendicular (z1-z2, x2-x1)/d by
	/// sqrt(r²-(d/2)²). Example: a start of (0,0,0), an end of (2,0,0) and r=√2 give the centre
	/// (1,0,1), or (1,0,-1) when clockwise. The radius must be at least half the chord and the
	/// points must differ, or the result is NaN. The Y value is always 0.
	/// </summary>
	private Vector3 GetCircleCenter()
	{
		float rSquare = this.radius * this.radius;
		float x1 = this.startPt.x;
		float x2 = this.endPt.x;
		float z1 = this.startPt.z;
		float z2 = this.endPt.z;
		float distance = UnityEngine.Mathf.Sqrt((x2 - x1) * (x2 - x1) + (z2 - z1) * (z2 - z1));
		float side = arcClockwise ? -1f : 1f;
		float cX = (x1 + x2) / 2 + side * Mathf.Sqrt(rSquare - (distance / 2) * (distance / 2)) * ((z1 - z2) / distance);
		float cZ = (z1 + z2) / 2 + side * Mathf.Sqrt(rSquare - (distance / 2) * (distance / 2)) * ((x2 - x1) / distance);
		return new Vector3(cX, 0, cZ);
	}

	public override Vector3 GetPoint(float ratio)
	{
		Vector3 cent = GetCircleCenter();
		Vector3 c2StartDir, c2EndDir;

		c2StartDir = this.startPt - cent;
		c2EndDir = this.endPt - cent;

		float angleClippedStart = Mathf.Atan2(c2StartDir.z, c2StartDir.x) * Mathf.Rad2Deg;
		float angleClippedEnd = Mathf.Atan2(c2EndDir.z, c2EndDir.x) * Mathf.Rad2Deg;

		// LerpAngle takes the shorter way around, so a ratio of 0 gives the start angle and 1
		// gives the end angle. The returned point's Y comes from the centre and is therefore 0.
		float clippedAngle = Mathf.LerpAngle(angleClippedStart, angleClippedEnd, ratio) * Mathf.Deg2Rad;

		cent.x = cent.x + Mathf.Cos(clippedAngle) * radius;
		cent.z = cent.z + Mathf.Sin(clippedAngle) * radius;

		return cent;
	}
	
    bool IsCurvedConvex()
    {
        return !arcClockwise;
    }

    public override Vector3 GetNormal(float ratio)
    {
        var pt = GetPoint(ratio);
        var norm = pt - GetCircleCenter();
        norm.y = 0;
        norm.Normalize();        
        // Clockwise arcs count as concave, so their normal points toward the centre instead of
        // away from it.
        if (!IsCurvedConvex())
            norm = -norm;
        return norm;        
    }

}
