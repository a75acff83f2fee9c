using UnityEngine;
using System.Collections.Generic;
using Vectrosity;

/* A guide line that a point being drawn or moved may snap onto (see SnapItems).
 * pt is the point of the line nearest to the source point, dir its direction; the optional
 * tick points are the points of other items lying on the line, used to snap to equal spacings.
 */
public class SnapLine {
	const float matchEps = 1e-3f;

	public SnapLineType type;
	public Vector3 pt;
	public Vector3 dir;
	public float quality;
	public List<Vector3> points;       // tick points along the line, or null
	public int tickIndex = -1;         // index of the last tick point before pt (see SnapItems.FindSnapLine)
	public float tickDist = SnapItems.snappedQuality; // spacing to repeat after points[tickIndex] (>0), or before points[tickIndex+1] (<0)

	public SnapLine(SnapLineType type, Vector3 pt, Vector3 dir, float quality, bool addTicks, Vector3 tickPt) {
		this.type = type;
		this.pt = pt;
		this.dir = dir.normalized;
		this.quality = quality;
		if (addTicks) {
			AddPoint(tickPt);
			AddPoint(pt);
		}
	}

	// True if the line through pt along dir (either way) is this line
	public bool Matches(Vector3 otherPt, Vector3 otherDir) {
		Vector2 d = Utils.To2D(dir);
		Vector2 od = Utils.To2D(otherDir).normalized;
		// The 2D cross product of the two unit directions is zero for parallel lines whichever way
		// they point, so a reversed direction still matches.
		if (Mathf.Abs(d.x * od.y - d.y * od.x) > matchEps)
			return false;
		Vector2 offset = Utils.To2D(otherPt - pt);
		// The offset of otherPt across this line must be within matchEps too, or the lines are
		// parallel but apart.
		return Mathf.Abs(d.x * offset.y - d.y * offset.x) <= matchEps;
	}

	public void AddPoint(Vector3 tickPt) {
		if (points == null)
			points = new List<Vector3>();
		points.Add(tickPt);
	}

	// Moves pt to the next tick at equal spacing, if the source point is within snapDist of it
	public void SnapToTick(Vector3 origPt, float snapDist) {
		// A tickDist still equal to ±snappedQuality means no spacing was found, so there is
		// nothing to snap to.
		if (points == null || tickIndex < 0 || tickDist == SnapItems.snappedQuality || tickDist == -SnapItems.snappedQuality)
			return;

		// A positive spacing repeats forward from points[tickIndex]; a negative one steps back
		// from points[tickIndex+1].
		int baseIndex = tickDist > 0 ? tickIndex : tickIndex + 1;
		if (baseIndex >= points.Count)
			return;

		Vector3 tickPt = points[baseIndex] + dir * tickDist;
		float along = Vector3.Dot(tickPt - origPt, dir);
		float alongPt = Vector3.Dot(tickPt - pt, dir);
		// The test uses the source point's distance along the line, but pt moves by its own
		// offset, so pt stays on the line.
		if (Mathf.Abs(along) < snapDist)
			pt += dir * alongPt;
	}

	internal void Draw(LinePool linePool, int layer, float refWidth, float width, Storey storey) {
		bool snapped = quality == SnapItems.snappedQuality;
		float y = (storey != null ? storey.GetElevation() : pt.y) + SnapItems.yOffset;

		Vector3 from, to;
		if (points != null && points.Count > 0) {
			// from the farthest tick point to the snap point
			from = pt;
			// Both ends start at pt, so the drawn line always reaches the snap point even if every
			// tick lies on one side.
			to = pt;
			for (int i = 0; i < points.Count; i++) {
				float d = Vector3.Dot(points[i] - pt, dir);
				if (d < Vector3.Dot(from - pt, dir)) from = pt + dir * d;
				if (d > Vector3.Dot(to - pt, dir)) to = pt + dir * d;
			}
		} else {
			from = pt - dir * SnapItems.snapLineReach;
			to = pt + dir * SnapItems.snapLineReach;
		}
		from.y = y;
		to.y = y;

		Color color = snapped ? SnapItems.self.snappedColor : SnapItems.self.unsnappedColor;
		if (!snapped)
			color.a *= Mathf.Clamp01(quality);

		VectorLine line = linePool.Create();
		line.points3 = new List<Vector3> { from, to };
		line.color = color;
		line.lineWidth = snapped ? width : refWidth;
		line.layer = layer;
		line.Draw3D();
	}
}
