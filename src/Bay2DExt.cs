/*
 * Builds the 2D floor-plan outline of one side of a bay-window opening as a closed XZ polygon.
 * Find first walks the panels forward along their face lines, then walks them back along plaster
 * lines, so the two runs join into one loop. On the internal side, plaster line ends that pass the
 * opening's start or end distance are clipped against a box around the opening in wall parametric
 * space. The result gets a positive directed area, is flattened to y = 0 and is returned as a new
 * array, and the reusable point buffer is emptied.
 */
using UnityEngine;

using System.Collections.Generic;

public sealed class Bay2DSidePoints
{
	OpeningSide openingSide;

	private Opening opening { get { return openingSide.opening; } }
	private Wall wall { get { return opening.wall; } }
	private WallSide side { get { return openingSide.side; } }
	private float startDist { get { return opening.startDist; } }
	private float endDist { get { return opening.endDist; } }
	private IList<BayWindow3DBuilder.SubPanel> areaPanels { get { return opening.bay.areaPanel; } }
	/// <summary>
	/// A side is internal when its index differs from the bay's own side index, and only internal
	/// sides are clipped against the opening.
	/// </summary>
	private bool isInternal { get { return side.GetSideIndex() != opening.bay.sideIndex; } }

	private List<Vector3> allPoints;

	public Bay2DSidePoints(OpeningSide oSide)
	{
		openingSide = oSide;
		allPoints = new List<Vector3>();
	}

	/// <summary>
	/// plasterRatio sets how far each plaster line sits from the face line toward the mid line: 0
	/// gives the face line, 1 gives the mid line and 0.5 gives the line halfway between them.
	/// </summary>
	public Vector3[] Find(float plasterRatio)
	{
		allPoints.Clear();

		int panelCount = areaPanels.Count;
		// This is a parametric z offset taken from the side's start point, and the clipping cap
		// runs from z = edgeOffset to z = -edgeOffset.
		float edgeOffset = -wall.StoreySpaceToParametric(side.start).z;

		for (int i = 0; i < panelCount; i++)
		{
			LineXZ faceSide = isInternal ? areaPanels[i].internalSide : areaPanels[i].externalSide;
			allPoints.Add(faceSide.startPt);
			allPoints.Add(faceSide.endPt);
		}

		// The reverse order brings the plaster run back toward the first panel, which closes the
		// loop begun by the face run.
		for (int i = panelCount - 1; i >= 0; i--)
		{
			LineXZ midSide = areaPanels[i].midSide;
			LineXZ faceSide = isInternal ? areaPanels[i].internalSide : areaPanels[i].externalSide;
			LineXZ plasterLine = LineXZ.Create(Vector3.Lerp(faceSide.startPt, midSide.startPt, plasterRatio), Vector3.Lerp(faceSide.endPt, midSide.endPt, plasterRatio));
			LineXZ parametricLine = plasterLine.StoreyToParametric(wall);

			Vector3 farPt = parametricLine.endPt;
			Vector3 nearPt = parametricLine.startPt;
			// Sorting by parametric x means the far and near tests against endDist and startDist
			// work whichever way the panel line was drawn.
			if (farPt.x < nearPt.x)
				Utils.Swap(ref farPt, ref nearPt);

			Vector3? endTransition = null;
			if (isInternal && farPt.x > endDist)
			{
				Vector3 endPt = plasterLine.endPt;
				TryFindMidEndpoints(out endTransition, ref endPt, parametricLine, wall, edgeOffset, endDist, opening.wall.Length());
				plasterLine.endPt = endPt;
			}
			// The corner point is added before the clipped end and after the clipped start, so the
			// outline steps around the opening corner at each clipped end.
			if (endTransition.HasValue)
				allPoints.Add(endTransition.Value);
			allPoints.Add(plasterLine.endPt);

			Vector3? startTransition = null;
			if (isInternal && nearPt.x < startDist)
			{
				Vector3 startPt = plasterLine.startPt;
				TryFindMidEndpoints(out startTransition, ref startPt, parametricLine, wall, edgeOffset, startDist, 0.0f);
				plasterLine.startPt = startPt;
			}
			allPoints.Add(plasterLine.startPt);
			if (startTransition.HasValue)
				allPoints.Add(startTransition.Value);
		}

		// A negative y on the directed area means the opposite winding, so the list is reversed to
		// give every result the same winding.
		if (Utils.GetDirectedArea(allPoints.ToArray()).y < 0.0f)
			allPoints.Reverse();

		Utils.BatchSetY(allPoints, 0.0f);
		var points = allPoints.ToArray();
		allPoints.Clear();
		return points;	
	}

	/// <summary>
	/// Moves one plaster endpoint onto the clipping outline. A hit on the cap replaces only the
	/// endpoint, and a hit on the edge also returns the corner (capDist, edgeOffset) as a
	/// transition point. With no hit, the endpoint is unchanged and transitionPt stays null.
	/// </summary>
	private static void TryFindMidEndpoints(out Vector3? transitionPt, ref Vector3 midEdge, LineXZ midLine, Wall wall, float edgeOffset, float capDist, float capLimit)
	{
		LineXZ cap, edge;
		GetSurroundOpeningOutline(out cap, out edge, edgeOffset, capDist, capLimit);
		transitionPt = null;

		Vector3 intersection;
		if (cap.GetIntersection(out intersection, midLine))
		{
			midEdge = wall.ParametricToStoreySpace(intersection);
			return;
		}
		if (edge.GetIntersection(out intersection, midLine))
		{
			transitionPt = wall.ParametricToStoreySpace(new Vector3(capDist, 0.0f, edgeOffset));
			midEdge = wall.ParametricToStoreySpace(intersection);
		}
	}

	private static void GetSurroundOpeningOutline(out LineXZ cap, out LineXZ edge, float edgeOffset, float capDist, float capLimit)
	{
		// The cap is the cross line at x = capDist, and the edge runs along z = edgeOffset from
		// capDist to capLimit, which is the wall length for the end and 0 for the start.
		cap = LineXZ.Create(new Vector3(capDist, 0.0f, edgeOffset), new Vector3(capDist, 0.0f, -edgeOffset));
		edge = LineXZ.Create(new Vector3(capDist, 0.0f, edgeOffset), new Vector3(capLimit, 0.0f, edgeOffset));
	}
}
