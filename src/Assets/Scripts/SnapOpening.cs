using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

// Snaps an opening that is being moved or resized on its wall onto the edges of the other openings:
// its start and end onto the starts and ends of the openings of the same wall, its bottom and top onto
// the bottoms and tops of the openings of the storey; the lines it snapped to are shown as guide lines.
public class SnapOpening
{
	Opening opening;
	Vector2 scaleMask;                                  // resizing: x -1 start / 1 end moves, y -1 bottom / 1 top moves
	float snapDist;
	readonly List<ParametricSnapLine> verticalLines = new List<ParametricSnapLine>();     // starts and ends to snap to
	readonly List<ParametricSnapLine> horizontalLines = new List<ParametricSnapLine>();   // bottoms and tops to snap to
	readonly List<ParametricSnapLine> snappedLines = new List<ParametricSnapLine>();
	readonly List<VectorLine> drawnLines = new List<VectorLine>();

	public void InitializeSnap(Opening opening, Vector2 scaleMask)
	{
		this.opening = opening;
		this.scaleMask = scaleMask;
		verticalLines.Clear();
		horizontalLines.Clear();
		snappedLines.Clear();
		if (opening == null || opening.wall == null)
		{
			return;
		}

		CameraController cc = CameraController.self;
		snapDist = cc != null ? cc.ScreenCMToWorld(cc.moveHandleSnapDistCM, opening.GetCenter()) : 0.05f;

		Storey storey = opening.wall.storey;
		if (storey == null)
		{
			AddLinesOf(opening.wall);
			return;
		}
		for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
		{
			AddLinesOf(wall);
		}
	}

	void AddLinesOf(Wall wall)
	{
		if (wall.openings == null)
		{
			return;
		}
		foreach (Opening other in wall.openings)
		{
			if (other == null || other == opening || other.snapLines == null)
			{
				continue;
			}
			if (wall == opening.wall)
			{
				verticalLines.Add(other.snapLines.start);
				verticalLines.Add(other.snapLines.end);
			}
			horizontalLines.Add(other.snapLines.bottom);
			horizontalLines.Add(other.snapLines.top);
		}
	}

	// resizing: the moving edges snap onto the nearest lines
	public void TryScaleSnap(RectMask mask)
	{
		if (opening == null)
		{
			return;
		}
		ParametricSnapLine line;
		if ((mask & RectMask.Left) != 0 && scaleMask.x < 0 && (line = Nearest(verticalLines, opening.startDist, true)) != null)
		{
			float x = line.start.x;
			if (opening.endDist - x >= Opening.minWidth)
			{
				opening.SetStart(x);
				snappedLines.Add(line);
			}
		}
		if ((mask & RectMask.Right) != 0 && scaleMask.x > 0 && (line = Nearest(verticalLines, opening.endDist, true)) != null)
		{
			float x = line.start.x;
			if (x - opening.startDist >= Opening.minWidth)
			{
				opening.SetEnd(x);
				snappedLines.Add(line);
			}
		}
		if ((mask & RectMask.Bottom) != 0 && scaleMask.y < 0 && (line = Nearest(horizontalLines, opening.bottom, false)) != null)
		{
			float y = line.start.y;
			if (opening.top - y >= Opening.minHeight)
			{
				opening.SetBottom(y);
				snappedLines.Add(line);
			}
		}
		if ((mask & RectMask.Top) != 0 && scaleMask.y > 0 && (line = Nearest(horizontalLines, opening.top, false)) != null)
		{
			float y = line.start.y;
			if (y - opening.bottom >= Opening.minHeight)
			{
				opening.SetTop(y);
				snappedLines.Add(line);
			}
		}
	}

	// moving up or down: the bottom or the top snaps onto the nearest bottom or top of another opening
	public void TryVerticalMoveSnap()
	{
		if (opening == null)
		{
			return;
		}
		TrySnapPair(horizontalLines, opening.snapLines.bottom, opening.bottom, opening.snapLines.top, opening.top, false);
	}

	// moving along the wall: the start or the end snaps onto the nearest start or end of another opening
	public void TryHorizontalMoveSnap()
	{
		if (opening == null)
		{
			return;
		}
		TrySnapPair(verticalLines, opening.snapLines.start, opening.startDist, opening.snapLines.end, opening.endDist, true);
	}

	void TrySnapPair(List<ParametricSnapLine> candidates, ParametricSnapLine myLineA, float valueA, ParametricSnapLine myLineB, float valueB, bool vertical)
	{
		ParametricSnapLine bestA = Nearest(candidates, valueA, vertical);
		ParametricSnapLine bestB = Nearest(candidates, valueB, vertical);
		float distA = bestA != null ? Mathf.Abs(Value(bestA, vertical) - valueA) : float.MaxValue;
		float distB = bestB != null ? Mathf.Abs(Value(bestB, vertical) - valueB) : float.MaxValue;
		ParametricSnapLine best = distA <= distB ? bestA : bestB;
		ParametricSnapLine mine = distA <= distB ? myLineA : myLineB;
		if (best == null)
		{
			return;
		}
		if (vertical)
		{
			opening.SnapToVerticalLine(best, mine);
		}
		else
		{
			opening.SnapToHorizontalLine(best, mine);
		}
		if (Utils.AlmostEqual(Value(mine, vertical), Value(best, vertical), 0.001f))
		{
			snappedLines.Add(best);
		}
	}

	static float Value(ParametricSnapLine line, bool vertical)
	{
		return vertical ? line.start.x : line.start.y;
	}

	ParametricSnapLine Nearest(List<ParametricSnapLine> candidates, float value, bool vertical)
	{
		ParametricSnapLine best = null;
		float bestDist = snapDist;
		foreach (ParametricSnapLine line in candidates)
		{
			float dist = Mathf.Abs(Value(line, vertical) - value);
			if (dist < bestDist)
			{
				bestDist = dist;
				best = line;
			}
		}
		return best;
	}

	// the guide lines run over the whole wall: up the wall for a start or end, along it for a bottom or top
	void GetGuideLine(ParametricSnapLine line, out Vector3 from, out Vector3 to)
	{
		Wall wall = opening.wall;
		float z = wall.MidRadius(true);
		float yOffset = wall.transform.position.y + opening.GetHeightOffset();
		Vector2 pt = line.start;
		if (line.isVertical)
		{
			from = new Vector3(pt.x, 0, z);
			to = new Vector3(pt.x, wall.internalHeight, z);
		}
		else
		{
			from = new Vector3(0, pt.y, z);
			to = new Vector3(wall.Length(), pt.y, z);
		}
		from = wall.WallToStoreySpace(from);
		to = wall.WallToStoreySpace(to);
		from.y = yOffset + (line.isVertical ? 0 : pt.y);
		to.y = yOffset + (line.isVertical ? wall.internalHeight : pt.y);
	}

	public void DrawLines()
	{
		ClearLines();
		if (opening == null || opening.wall == null)
		{
			return;
		}
		foreach (ParametricSnapLine line in snappedLines)
		{
			GetGuideLine(line, out Vector3 from, out Vector3 to);
			var vl = new VectorLine("OpeningSnapLine", new List<Vector3> { from, to }, Walkthrough2D.Sketch.HelpLinesPool.refWidth);
			vl.color = UITheme.element_selected.color;
			vl.Draw3D();
			drawnLines.Add(vl);
		}
	}

	void ClearLines()
	{
		VectorLine.Destroy(drawnLines);
		drawnLines.Clear();
	}

	public void EndTouchDraw()
	{
		ClearLines();
		snappedLines.Clear();
		verticalLines.Clear();
		horizontalLines.Clear();
		opening = null;
	}

	public void OnDrawGizmos(Storey storey)
	{
		if (opening == null || opening.wall == null || opening.wall.storey != storey)
		{
			return;
		}
		Gizmos.color = Color.cyan;
		foreach (ParametricSnapLine line in snappedLines)
		{
			GetGuideLine(line, out Vector3 from, out Vector3 to);
			Gizmos.DrawLine(from, to);
		}
	}
}
