using UnityEngine;
using System.Collections.Generic;

/* Items used to guide user when drawing a line along objects, lines, openings, patterns, ...
 */
public class SnapItems {
	public static bool enabled = true;
	public static SnapItems self;      // Singleton
	public static float yOffset = 0;   // Offset used to display snapping lines in correct storey

	public static void GlobalInit() {
		self = new SnapItems();
	}


	private float refLineWidth = Walkthrough2D.Sketch.HelpLinesPool.refWidth;
	public Color unsnappedColor = UITheme.help_lines.color;
	public Color snappedColor = UITheme.element_selected.color;
	const float unsnappedRefWidth = 1f;                 // Width of drawn snap raw line
	const float snappedWidthScale = 1f;                 // Width multiplier for snapped line
	public const float gettingCloseFactor = 3f;         // Multiplication factor on snap distance showing the reach of source point in a detection phasis before snapping
	public const float snapLineReach = 50;              // Scope of research around snapped lines
	public const float snappedQuality = float.MaxValue;      // Quality value given to the best detected snap line (only one of this kind) 

	List<SnapLine> snapLines;
	List<SnapPoint> snapPoints;

	public SnapItems() {
		snapLines = new List<SnapLine>();
		snapPoints = new List<SnapPoint>();
	}

	// Clear all items from last compute
	LinePool linePool = new LinePool();
	LinePool openingLinePool = new LinePool();
	/// <summary>
	/// GlobalInit must run first, since self is dereferenced.
	/// </summary>
	public static void Clear() {
		self.snapLines.Clear();
		self.snapPoints.Clear();
		self.linePool.Clear();
		SnapItems.yOffset = 0;
	}


	// Registers a new line candidate for snapping.
	// snapPt is the point where we could snap corresponding to 
	// the snap mode argument. If another line already contains snapPt
	// then quality is added to the point.
	public static void AddLine(SnapLineType type, Vector3 pt, Vector3 dir, float quality, bool addTicks = false, Vector3 tickPt = new Vector3()) {

		// Lines with no positive quality are dropped. If a line with the same point and direction
		// already exists, only tickPt is recorded on it and its first quality is kept.
		if (!enabled || quality <= 0 || self.FindLine(pt, dir, addTicks, tickPt) != null)
			return;


		self.snapLines.Add(new SnapLine(type, pt, dir, quality, addTicks, tickPt));
	}

	// Load next line, if source pointer is enough close. True on success.
	public static bool AddLine(SnapLineType type, Vector3 origPt, Vector3 linePt, Vector3 lineDir, float snapSoonDist, float snapDist, bool addTicks = false) {
		if (!enabled)
			return false;

		Vector3 normDir = Utils.Clock90(lineDir);
		float normDist = Vector3.Dot(origPt - linePt, normDir);            // distance between orig point and snap line
		float distAbs = Mathf.Abs(normDist);
		if (distAbs >= snapSoonDist)                        // too far away, return
			return false;

		float ratio = Utils.Ratio(distAbs, snapSoonDist, snapDist);      // what quality at 1cm, 2cm, 3cm ... snap dist - [0,1]
		// Projects origPt onto the snap line along its normal. linePt becomes the tick point.
		Vector3 snapPt = origPt - normDir * normDist;           // intersection pt between orig line and snap line
		AddLine(type, snapPt, lineDir, ratio, addTicks, linePt);

		return true;
	}

	// Returns the line matching parameters, or null
	public SnapLine FindLine(Vector3 pt, Vector3 dir, bool addTicks = false, Vector3 tickPt = new Vector3()) {
		for (int i = 0; i < snapLines.Count; i++) {
			if (snapLines[i].Matches(pt, dir)) {
				if (addTicks)
					snapLines[i].AddPoint(tickPt);
				return snapLines[i];
			}
		}

		return null;
	}

	// Return best registered candidate for snapping, and change its quality to snappedQuality
	public static SnapLine FindSnapLine() {
		SnapLine bestSnapLine = null;
		float bestQuality = 0;

		for (int il = 0; il < self.snapLines.Count; il++) {
			SnapLine line = self.snapLines[il];

			if (line.quality > bestQuality) {
				bestSnapLine = line;
				bestQuality = bestSnapLine.quality;
			}

			// Find point near orig snap point
			if (line.points != null && line.points.Count > 1) {
				// Sorting by position along dir puts neighbouring ticks next to each other.
				line.points.Sort(
				  delegate(Vector3 a, Vector3 b) {
					  return Vector3.Dot(a, line.dir).CompareTo(Vector3.Dot(b, line.dir));
				  });

				// Walks backwards so RemoveAt does not skip an entry. Ticks closer than 1e-3 along
				// dir collapse into one.
				for (int i = line.points.Count - 1; i >= 1; i--) {
					if (Utils.AlmostEqual(Vector3.Dot(line.points[i], line.dir), Vector3.Dot(line.points[i - 1], line.dir), 1e-3f))
						line.points.RemoveAt(i);
				}

				float realPt = Vector3.Dot(line.pt, line.dir);
				int ind = 0;
				while (ind < line.points.Count && realPt > Vector3.Dot(line.points[ind], line.dir))
					ind++;
				// ind is the last tick strictly before pt, or -1 when none is.
				ind--;

				line.tickIndex = ind;
				float distBefore = snappedQuality;
				// Spacings use snappedQuality when there are too few ticks. With ticks at 0, 2, 5,
				// 9 and pt at 3, ind is 1, distBefore is 2 and distAfter is 4.
				if (ind >= 1) distBefore = Vector3.Dot(line.points[ind] - line.points[ind - 1], line.dir);
				float distAfter = snappedQuality;
				if (ind < line.points.Count - 2) distAfter = Vector3.Dot(line.points[ind + 2] - line.points[ind + 1], line.dir);

				line.tickDist = distBefore;
				// A negative tickDist means the spacing after pt was smaller.
				if (distAfter < distBefore) line.tickDist = -distAfter;

			}
		}
		// Lines below quality 1 are only displayed and never snapped. Their ticks are still
		// processed above.
		if (bestSnapLine == null || bestQuality < 1)
			return null;

		// Will be the only line able to say yes
		bestSnapLine.quality = snappedQuality;

		return bestSnapLine;
	}

	public static bool FindSnapPoint(out Vector3 snapPt, Vector3 origPt, float snapDist, bool allowDoubleSnap) {
		snapPt = Vector3.zero;
		SnapLine bestSnapLine = FindSnapLine();
		if (bestSnapLine == null)
			return false;

		bestSnapLine.SnapToTick(origPt, snapDist);
		snapPt = bestSnapLine.pt;


		if (allowDoubleSnap)
			FindSnapAlongLine(out snapPt, snapPt, bestSnapLine.pt, bestSnapLine.dir, snapDist);

		return true;
	}

	// Find best registered candidate for snapping whose direction is same
	// as the given line
	public static bool FindSnapAlongLine(out Vector3 snapPt, Vector3 origPt,
		Vector3 linePt, Vector3 lineDir, float snapDist) {

		snapPt = origPt;
		int ind = -1;
		// Compares squared distances, so only intersections within snapDist count.
		float bestDist = snapDist * snapDist;
		for (int il = 0; il < self.snapLines.Count; il++) {
			SnapLine snap = self.snapLines[il];
			if (snap.quality < 1)
				continue;

			Vector3 isect;
			if (!Utils.IsectRaysXZ(out isect, snap.pt, snap.dir,
				linePt, lineDir, 1e-3f)) continue;

			float sqrDist = (isect - origPt).sqrMagnitude;
			if (sqrDist < bestDist) {
				snapPt = isect;
				ind = il;
				bestDist = sqrDist;
			}

		}

		if (ind < 0)
			return false;

		// The second line is also marked snapped, so Draw labels both.
		self.snapLines[ind].quality = snappedQuality;
		return true;
	}


	// Draw all snapLines with chosen best snapLine hightLighted
	public void Draw(Storey storey) {
		// Draw snapping lines
		float refWidth = refLineWidth;
		float width = refWidth;

		int layer = UnityLayer.Sketch;
		if (CameraController.self.is2DMode)
			layer = UnityLayer.Sketch;
		else
			layer = UnityLayer.Architectural;

		for (int il = 0; il < snapLines.Count; il++) {
			snapLines[il].Draw(linePool, layer, refWidth, width, storey);
		}

		// Show value done at help line
		if (CameraController.self.showWallJoints) {
			for (int il = 0; il < snapLines.Count; il++) {
				float quality = snapLines[il].quality;
				// Exact comparison holds because snappedQuality is assigned directly.
				string desc = quality == snappedQuality ? "Snap" : quality.ToString();
				Utils.DebugDrawText(snapLines[il].pt, desc);
			}
		}
	}

}
