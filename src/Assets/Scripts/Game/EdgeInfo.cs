using UnityEngine;

// One edge of an editable PolygonObject: from its start point to the next edge's start point, possibly curved.
public class EdgeInfo : ICurveUser
{
	public Vector3 startPt;         // local to the polygon object
	public Curve curve;
	public Transform cornerWidget;
	public Transform edgeWidget;
	PolygonObject polygon;

	public EdgeInfo(Vector3 pt, PolygonObject _polygon)
	{
		startPt = pt;
		polygon = _polygon;
		curve = new Curve(this, DefineCurveUsing.ArcHeight);
	}

	public void SetPos(Vector3 pt)
	{
		startPt = pt;
		if (cornerWidget != null)
			cornerWidget.localPosition = pt;
	}

	int index { get { return polygon.edges.IndexOf(this); } }

	public Vector3 GetCurveStart()
	{
		return startPt;
	}

	public Vector3 GetCurveEnd()
	{
		int i = index;
		if (i < 0) return startPt;
		return polygon.edges[Utils.IncMod(i, polygon.edges.Count)].startPt;
	}

	public Vector3 GetChordDirection()
	{
		return (GetCurveEnd() - startPt).normalized;
	}

	public string GetCurveName()
	{
		return polygon.name + " edge " + index;
	}
}
