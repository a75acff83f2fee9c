/*
 * Base class for parametric lines. Subclasses give points and normals for a ratio along the line,
 * while this class stores the two endpoints and raises OnChangeEndpoints whenever either endpoint
 * is assigned.
 */
using UnityEngine;

public abstract class LineBase
{
	private Vector3 _startPt;
	private Vector3 _endPt; 	
		
	
	public abstract Vector3 GetPoint(float ratio);
	public abstract Vector3 GetNormal(float ratio);

	public Vector3 startPt
	{
		get => _startPt;
		// The event fires on every assignment, even when the value is unchanged. Setting both ends
		// raises it twice.
		set
		{
			_startPt = value;
			OnChangeEndpoints?.Invoke();
		}
	}

	public Vector3 endPt
	{
		get => _endPt;
		set
		{
			_endPt = value;
			OnChangeEndpoints?.Invoke();
		}
	}

	public event System.Action OnChangeEndpoints;
	
	public static Vector3 GetPoint(LineBase line, WhichEnd whichEnd)
	{
		return (whichEnd == WhichEnd.Start) ? line.startPt : line.endPt;
	}

	public static Vector3 GetDirection(LineBase line, WhichEnd whichEnd)
	{
		// The direction points from the chosen end into the line, away from that end.
		return (whichEnd == WhichEnd.Start) ? (line.endPt - line.startPt).normalized : (line.startPt - line.endPt).normalized;
	}
	
	public static void DebugDraw(LineBase instance, int steps = 10)
	{
		// The line is drawn as `steps` straight pieces. A value of zero or less draws nothing.
		float step = 1f / steps;
		for (int i = 1; i <= steps; i++)
		{
			Vector3 pt1 = instance.GetPoint((i - 1) * step);
			Vector3 pt2 = instance.GetPoint(i * step);
			Gizmos.DrawLine(pt1, pt2);      
		}
	}
}
