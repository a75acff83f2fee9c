/*
 * Represents a meeting point of EdgeXZLine segments at a position. It keeps a two-way link with
 * each edge, so an edge added here also records this junction. It can test whether neighbouring
 * edges run nearly parallel, and it can give the heading of each edge in the XZ plane as seen from
 * the junction.
 */
using System.Collections.Generic;
using UnityEngine;

public class NodeLineJunction
{
    public List<NodeLineJunction> adjacentJunction { get; private set; }
    public List<EdgeXZLine> edges { get; private set; }
	public Vector3 position;

    public NodeLineJunction()
    {
        adjacentJunction = new List<NodeLineJunction>();
        edges = new List<EdgeXZLine>();
    }

    public void AddLines(EdgeXZLine edge0, EdgeXZLine edge1)
    {
        if (!edges.Contains(edge0))
        {
            edges.Add(edge0);
			// The back-link is only made when the edge is new to this junction, which keeps both
			// lists free of duplicates.
			edge0.AddJunction(this);
        }

        if (!edges.Contains(edge1))
        {
            edges.Add(edge1);
			edge1.AddJunction(this);
        }
    }

	public bool IsCollinear()
	{
		bool collinear = false;

		int count = edges.Count;
		// A junction with no edges also returns false, because the loop below never runs.
		if (count == 1)
		{
			Debug.Log("Junction Has only one line");
			return false;
		}

		// Only neighbouring pairs in list order are compared, not every pair.
		for (int i = 0; i < count - 1; i++)
		{
			EdgeXZLine e0 = edges[i];
			EdgeXZLine e1 = edges[i + 1];

			var mag = Mathf.Abs(Vector3.Dot(e0.GetDirection(), e1.GetDirection()));

			// The test uses the absolute dot product, so it catches both parallel and opposite
			// directions within about 11.5 degrees.
			if (mag > 0.98f)
			{
				collinear = true;
				break;
			}
		}

		return collinear;
	}

    public void RemoveLine(EdgeXZLine edge)
    {
        if (edges.Contains(edge))
        {
			edges.Remove(edge);
        }
    }
	
	public static WhichEnd GetClosestEndWithJunction(NodeLineJunction junction, LineBase line)
	{
		float distance0 = (junction.position - line.startPt).sqrMagnitude; 
		float distance1 = (junction.position - line.endPt).sqrMagnitude;
		// When both distances are equal, the result is End.
		return (distance0 < distance1) ? WhichEnd.Start : WhichEnd.End;
	}
	
	public static float GetAngle(NodeLineJunction junction, EdgeXZLine edge)
	{		
		var center = junction.position;				
		Vector3 v0 = edge.line.startPt - center;		
		Vector3 v1 = edge.line.endPt - center;		
		
		//Get the vector with the larger magnitude
		Vector3 vec = (v0.sqrMagnitude > v1.sqrMagnitude) ? v0 : v1;		
		float angle = Mathf.Atan2(vec.z, vec.x) * Mathf.Rad2Deg;
		
		// This maps the angle into [0, 360). For example, a vector of (0,0,-1) gives -90, which
		// becomes 270.
		if (angle < 0)
		{
			angle+=360;
		}
		
		return angle;
	}
	
}
