/*
 * Straight-line version of LineBase. It gives clamped interpolated points, normals turned in the
 * XZ plane, translated copies, and conversion of the endpoints through a Wall's storey and
 * parametric spaces. It also tests segment intersection in the XZ plane.
 */
using UnityEngine;

public sealed class LineXZ :
	LineBase
{   
    public Vector3 midpoint
    {
        get
        {
            return (startPt + endPt) / 2;
        }
    }

	public static LineXZ Create(Vector3 start, Vector3 end)
	{		
		return new LineXZ() { startPt = start, endPt = end };
	}
	
	public override Vector3 GetPoint(float ratio)
	{
		// Ratios outside [0, 1] are clamped, so every point lies on the segment.
		ratio = Mathf.Clamp(ratio, 0f, 1f);
		return Vector3.Lerp(startPt, endPt, ratio);
	}
	
	public override Vector3 GetNormal(float ratio)
	{
		// The normal is the vector from the point to the end, turned 90 degrees in XZ. For a line
		// from (0,0,0) to (1,0,0), this gives (0,0,1). At ratio 1 that vector is zero, and the
		// normal is zero as well.
		Vector3 pt = endPt - GetPoint(ratio);		
		Vector3 norm = new Vector3(-pt.z, 0, pt.x);
		norm.Normalize();
		return norm;
	}
	
	public LineXZ CreateMovedLine(Vector3 move)
	{
		return new LineXZ() { startPt = this.startPt + move, endPt = this.endPt + move };
	}
	
	public LineXZ StoreyToParametric(Wall wall)
	{
		return Create(wall.StoreySpaceToParametric(startPt), wall.StoreySpaceToParametric(endPt));
	}
	
    public LineXZ ParametricToStorey(Wall wall)
    {
        return Create(wall.ParametricToStoreySpace(startPt), wall.ParametricToStoreySpace(endPt));
    }

	public bool GetIntersection(out Vector3 result, LineXZ line)
	{
		// Any intersection type other than NO counts as a hit, with a tolerance of 0.001.
		if (Utils.IsectLineSegmentsXZ(out result, this.startPt, this.endPt, line.startPt, line.endPt, 0.001f) != IsectType.NO) 
		{
			return true;
		}
		
		return false;
	}
}
