/*
 * Builds the dashed 2D markers for empty wall openings and the bands for door architraves, as
 * Vectrosity lines drawn in 3D. Generate points Vectrosity at the structure's initial camera and
 * rebuilds every opening reference through UpdateOpeningReference. That method clears the old
 * lines and creates new dash lines with CreateOpeningLines, which places them with
 * AssignLinePoints. It then adds an optional architrave line from CreateArchitraveLine, parents
 * everything under the reference's transform and draws it through Redraw. Bays get no dash lines,
 * and CreateOpeningLine takes the same path to produce one solid line as wide as the wall.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
	public class CreateEmptyOpeningRepresentation : IGenerateWalkthrough2D
	{
		/// <summary>
		/// Set as the textureScale of every dash line in UpdateOpeningReference.
		/// </summary>
		public const float dashScale = 8.0f;
		/// <summary>
		/// Width of one dash line in world units, before it is multiplied by w2dScaleFactor;
		/// AssignLinePoints also subtracts it from the wall thickness when spacing the two dashes.
		/// </summary>
		public const float dashWidth = 0.04f;
		/// <summary>
		/// Loaded once, when the class is first initialised; the `as` cast leaves it null if the
		/// asset is missing or is not a Texture2D.
		/// </summary>
		public static Texture2D dashTexture = Resources.Load ("Minimap/Opening") as Texture2D;

		private W2DStructure _structure;

		public void Generate(W2DStructure structure)
		{
			_structure = structure;

			Camera unityCamera = structure.initialCam.unityCamera;
			// Draw3D in Redraw uses this camera, so it must be set before any opening is rebuilt.
			VectorLine.SetCamera3D(unityCamera);
			List<EmptyOpeningReference> openings = _structure.openings;
			int numOfOpenings = openings.Count;
			for (int x = 0; x < numOfOpenings; x++) {
				EmptyOpeningReference emptyOpeningReference = openings[x];
				// UpdateOpeningReference names each line "Opening_"; the loop below then appends
				// the index, so the third opening's lines become "Opening_2".
				UpdateOpeningReference(openings[x], unityCamera);
				if (emptyOpeningReference.lines != null) {
					for (int y = 0; y < emptyOpeningReference.lines.Count; y++) {
						emptyOpeningReference.lines[y].name = "Opening_" + x;
					}
				}
			}
		}

		/// <summary>
		/// Asks for a single line, which CreateOpeningLines makes as wide as the wall, and returns
		/// it; returns null for bays.
		/// </summary>
		public static VectorLine CreateOpeningLine(Opening opening)
		{
			List<VectorLine> lines = CreateOpeningLines(opening, 1);
			if (lines != null && lines.Count != 0) {
				return lines [0];
			}

			return null;
		}

		/// <summary>
		/// Returns null for bays; otherwise makes numLines lines and positions them through
		/// AssignLinePoints, which places only the first two.
		/// </summary>
		public static List<VectorLine> CreateOpeningLines(Opening opening, int numLines = 2)
		{
			// if opening is a bay, return null, because we don't need to create representation for dash lines
			if (opening.isBay) {
				return null;
			}

			float width;
			if (numLines == 1) {
				// A single line spans the whole wall thickness, so the opening looks like a solid
				// band rather than two dashes.
				width = opening.wall.thickness * CameraController.self.w2dScaleFactor;
			} else {
				width = dashWidth * CameraController.self.w2dScaleFactor;
			}

			List<VectorLine> lines = new List<VectorLine>();
			for (int i = 0; i < numLines; i++) {
				VectorLine line;
				if (opening.wall.IsCurved()) {
					// Curved walls reserve 36 points, which MakeArc fills in AssignLinePoints;
					// straight walls need only the two end points.
					line = new VectorLine("ArcLine_", new List<Vector3>(36), width);
				} else {
					line = new VectorLine("Opening_", new List<Vector3>(2), width);
				}
				lines.Add(line);

				line.color = MainSystem.userPrefs.defaultWallLineColour;
			}

			AssignLinePoints(lines, opening);

			return lines;
		}

		/// <summary>
		/// Returns null unless the opening is a door and at least one side both wants an architrave
		/// and has a skirting board. It builds four points that Vectrosity's default discrete line
		/// type joins as two segments, 0–1 and 2–3, one across the wall at each end of the opening.
		/// </summary>
		public static VectorLine CreateArchitraveLine(Opening opening, float yOffset = 0.05f, Camera cam = null)
		{
			// validate
			bool wantLeft = opening.WantArchitrave(Opening.Architrave.Left) && opening.wall.HasSkirtingBoard(RoomSide.Left, false);
			bool wantRight = opening.WantArchitrave(Opening.Architrave.Right) && opening.wall.HasSkirtingBoard(RoomSide.Right, false);
			if (!wantLeft && !wantRight) {
				return null;
			}

			if (!opening.isDoor) {
				return null;
			}

			Vector3[] points = new Vector3[4];

			// world endpoints
			opening.GetWorldEndPoints(out points[0], out points[2]);

			// opening (wall) direction
			Vector3 xDir = opening.wall.wallVecs[0].GetDirection(points[0], SubdivisionType.Smooth);
			// Directions are sampled separately at each end point, so on a curved wall each end
			// segment stays square to the wall at its own end.
			Vector3 zDir = Utils.Clock90(xDir);
			Vector3 nextXDir = opening.wall.wallVecs[0].GetDirection(points[2], SubdivisionType.Smooth);
			Vector3 nextZDir = Utils.Clock90(nextXDir);

			float architraveHeight = 0;
			if (wantLeft) {
				// If both sides want an architrave, the left one's height is used for both ends.
				architraveHeight = opening.arch[(int) Opening.Architrave.Left].GetHeight();
			} else {
				architraveHeight = opening.arch[(int) Opening.Architrave.Right].GetHeight();
			}
			// The line width equals the architrave height, so each end point is moved outward by
			// half that height; each band then sits just outside the opening instead of centred on
			// its edge.
			points[0] -= architraveHeight / 2 * xDir;
			points[2] += architraveHeight / 2 * nextXDir;
			points[1] = points[0];
			points[3] = points[2];

			if (wantLeft) {
				float archDepth = opening.arch [(int) Opening.Architrave.Left].GetDepth();
				// Measured from the wall's centre line: for thickness 0.1 and depth 0.02 the point
				// moves 0.05 + 0.02 = 0.07 toward the left face.
				float offset = opening.wall.thickness / 2 + archDepth;
				points[1] += offset * zDir;
				points[3] += offset * nextZDir;
			}

			if (wantRight) {
				float archDepth = opening.arch [(int) Opening.Architrave.Right].GetDepth();
				float offset = opening.wall.thickness / 2 + archDepth;
				// With only the left side wanted, points 0 and 2 stay on the centre line, so each
				// segment runs from the centre to just past the left face.
				points[0] -= offset * zDir;
				points[2] -= offset * nextZDir;
			}

			// The width is scaled only after the points are placed, because the points stay in
			// world units.
			architraveHeight *= CameraController.self.w2dScaleFactor;

			return new VectorLine (
				"ArchitraveLine_",
				new List<Vector3>(points),
				architraveHeight
			) {color = MainSystem.userPrefs.defaultWallLineColour};
		}

		/// <summary>
		/// Lifts both end points to yOffset. With two lines, offset = (thickness − dashWidth) / 2,
		/// so each dash's outer edge meets a wall face; with thickness 0.2 that gives ±0.08, and
		/// each 0.04-wide dash covers 0.06 to 0.10 from the centre. With one line, offset stays 0
		/// and the line runs along the centre line.
		/// </summary>
		private static void AssignLinePoints(List<VectorLine> lines, Opening opening) {
			if (lines == null || lines.Count == 0) {
				return;
			}

			float yOffset = 0.05f;

			Wall wall = opening.wall;
			Vector3 start, end;
			end = start = Vector3.zero;

			opening.GetWorldEndPoints(out start, out end);
			start.y = end.y = yOffset;
			// generate 2 points for 2 dash lines
			// since what we see is just the width of opening, not with wall thickness
			// we just have to adjust the position of 2 dash
			List<Vector3> points;
			float offset = 0;
			if (lines.Count >= 2) {
				offset = (wall.thickness - dashWidth) / 2;
			}

			if (wall.IsCurved()) {
				Vector3 startLocal = start - wall.arcCentre;
				Vector3 endLocal = end - wall.arcCentre;
				float startAngle = PointToAngle(startLocal);
				float endAngle = PointToAngle(endLocal);

				// MakeArc runs from startAngle to endAngle, so the pair is swapped for
				// counter-clockwise walls to trace the same span of the arc.
				if (!wall.IsCurvedClockwise()) {
					Utils.Swap(ref startAngle, ref endAngle);
				}

				// add yOffset to avoid little bit of contact with wall going through the line
				Vector3 center = new Vector3(wall.arcCentre.x, yOffset, wall.arcCentre.z);
				// The y value is dropped so the radius is the horizontal distance to the arc
				// centre only.
				startLocal.y = 0;
				float radius = startLocal.magnitude;

				float innerRadius = radius - offset;
				// The first line takes the inner radius and the second the outer, mirroring the ±
				// normal offset used on straight walls.
				VectorLine firstLine = lines[0];
				firstLine.joins = Joins.Weld;
				firstLine.MakeArc(center, Vector3.up, innerRadius, innerRadius, startAngle, endAngle);
				
				if (lines.Count >= 2) {
					float outerRadius = radius + offset;
					VectorLine secondLine = lines[1];
					secondLine.joins = Joins.Weld;
					secondLine.MakeArc(center, Vector3.up, outerRadius, outerRadius, startAngle, endAngle);
				}
			} else {
				// On a straight wall the normal of the first wall vector shifts the two end points
				// to either side of the centre line.
				Vector3 normal = wall.wallVecs[0].GetNormalUncurved3D();
				points = new List<Vector3>(2);
				points.Add(start + offset * normal);
				points.Add(end + offset * normal);

				// assign points to 1st line
				VectorLine firstLine = lines[0];
				firstLine.points3 = points;

				if (lines.Count >= 2) {
					points = new List<Vector3>(2);
					points.Add(start - offset * normal);
					points.Add(end - offset * normal);
					// assign points to 2nd line
					VectorLine secondLine = lines[1];
					secondLine.points3 = points;
				}
			}
		}

		/// <summary>
		/// Returns a bearing in degrees measured from +z toward +x, found with atan2(x, z).
		/// </summary>
		private static float PointToAngle(Vector3 pt) {
			return Utils.RadToDeg(Mathf.Atan2(pt.x, pt.z));
		}

		/// <summary>
		/// The camera is switched only when it is given and differs from the current one; each line
		/// is drawn and then set to follow the reference's transform.
		/// </summary>
		private static void Redraw(EmptyOpeningReference openingReference, Camera cam = null) {
			Transform parent = openingReference.GetTransform();

			if (cam != null && VectorLine.Camera3D != cam) {
				VectorLine.SetCamera3D(cam);
			}

			List<VectorLine> lines = openingReference.lines;
			if (lines != null) {
				for (int i = 0; i < lines.Count; i++) {
					lines[i].Draw3D();
					lines[i].rectTransform.SetParentAndFollow(parent);
				}
			}

			VectorLine container = openingReference.architraveLine;
			if (container != null) {
				container.Draw3D();
				container.rectTransform.SetParentAndFollow(parent);
			}
		}

		/// <summary>
		/// Order matters: old lines and child objects are destroyed first, new lines are created
		/// and parented, and only then is Redraw called. The dash lines get the opening texture;
		/// the architrave line keeps a plain colour.
		/// </summary>
		public static void UpdateOpeningReference(EmptyOpeningReference emptyOpeningReference, Camera cam) {
			emptyOpeningReference.DestroyLines();

			emptyOpeningReference.GetGameObject().DestroyChildren();
			Transform parent = emptyOpeningReference.GetTransform();
			List<VectorLine> lines = CreateOpeningLines(emptyOpeningReference.opening);
			if (lines != null) {
				for (int i = 0; i < lines.Count; i++) {
					VectorLine newLine = lines[i];
					newLine.name = "Opening_";
					newLine.texture = dashTexture;
					newLine.textureScale = dashScale;
					newLine.rectTransform.SetParent(parent);
				}
				emptyOpeningReference.lines = lines;
				emptyOpeningReference.visibleLines.AddRange(lines);
			}

			VectorLine container = CreateArchitraveLine(emptyOpeningReference.opening);
			if (container != null) {
				container.name = "Architraves";
				emptyOpeningReference.architraveLine = container;
				emptyOpeningReference.visibleLines.Add(container);
				container.rectTransform.SetParent(parent);
			}

			Redraw(emptyOpeningReference, cam);
		}

		/// <summary>
		/// Only creates and registers the reference; its lines appear after UpdateOpeningReference
		/// or Generate runs.
		/// </summary>
		public static EmptyOpeningReference AddEmptyOpeningRefrenece(Opening opening, W2DStructure structure)
		{
			EmptyOpeningReference reference = EmptyOpeningReference.Create(opening, structure);
			structure.openings.Add(reference);

			return reference;
		}
	}
}
