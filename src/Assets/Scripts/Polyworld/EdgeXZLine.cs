/*
 * Represents a named straight segment on the XZ plane that also keeps track of the junctions it
 * touches. It can be split at a ratio into two new edges or merged with a neighbour that shares an
 * end. Junction links are made from NodeLineJunction.AddLines and undone by RemoveFromJunctions.
 */
using System.Collections.Generic;
using UnityEngine;

public class EdgeXZLine
{
    public LineXZ line { get; private set; }
    public string name;

	List<NodeLineJunction> junctions;		
		
    public static EdgeXZLine Create(Vector3 start, Vector3 end, string name)
    {
        return new EdgeXZLine() { line = new LineXZ() { startPt = start, endPt = end }, name = name, junctions = new List<NodeLineJunction>() };
    }
	
	public Vector3 GetDirection() {
		return (this.line.endPt - this.line.startPt).normalized;
	}	

	/// <summary>
	/// For example, an edge "e" from (0,0,0) to (10,0,0) with ratio 0.3 gives "e_1" from (0,0,0) to
	/// (3,0,0) and "e_2" from (3,0,0) to (10,0,0). The new edges start with no junctions, and the
	/// original edge is left unchanged.
	/// </summary>
	public static void SplitLine(EdgeXZLine edge, out EdgeXZLine a, out EdgeXZLine b, float ratio)
	{
		a = null;
		b = null;
		Vector3 pt = edge.line.GetPoint(ratio);
		a = EdgeXZLine.Create(edge.line.startPt, pt, edge.name + "_1");
		b = EdgeXZLine.Create(pt, edge.line.endPt, edge.name + "_2");
	}

	/// <summary>
	/// The ends that are not shared become the result. For example, a (0→5) and b (5→9) merge to
	/// 0→9 with the names simply concatenated.
	/// </summary>
	public static EdgeXZLine MergeLine(EdgeXZLine a, EdgeXZLine b)
	{
		Vector3 start = (Utils.AlmostEqual(a.line.startPt, b.line.endPt) || Utils.AlmostEqual(a.line.startPt, b.line.startPt)) ? a.line.endPt : a.line.startPt;
		Vector3 end = (Utils.AlmostEqual(b.line.startPt, a.line.endPt) || Utils.AlmostEqual(b.line.startPt, a.line.startPt)) ? b.line.endPt : b.line.startPt;
		return EdgeXZLine.Create(start, end, a.name + b.name);
	}

	public void AddJunction(NodeLineJunction junction)
	{
		if (!junctions.Contains(junction))
		{
			junctions.Add(junction);
		}
	}

	public void RemoveFromJunctions()
	{
		// Each junction drops this edge from its list. RemoveLine does not touch this edge's own
		// list, so that list is cleared afterwards.
		for (int i = junctions.Count - 1; i >= 0; i--)
		{
			junctions[i].RemoveLine(this);
		}
		junctions.Clear();
	} 
}
