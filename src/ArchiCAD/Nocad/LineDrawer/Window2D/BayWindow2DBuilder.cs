/*
 * Builds the 2D plan-view Vectrosity lines for window-like openings: bay windows (a wall polyline
 * plus inset textured panel lines), in-wall windows (one textured panel line) and opening fillers.
 * In each builder, Create calls Refresh, which clears visibleLines, draws new lines, parents them
 * to holderTransform and adds them to visibleLines. Destroy releases the lines each builder keeps.
 * Opening2DExtend turns an opening into an extra 2D outline: the bay's space outline, or a quad
 * covering a door's swing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D {

	using Vectrosity;

	public class BayWindow2DBuilder : Window2DBuilder {

		/// <summary>
		/// Wall and opening lines are moved down on Y by this amount, while panel lines stay at
		/// zero.
		/// </summary>
		private const float Y_OFFSET = 0.01f;
		private VectorLine wallLine;

		private float windowThickness => window3D.opening.wall.thickness;
		/// <summary>
		/// Converts the wall thickness from world units to pixels. For example, a thickness of 0.2
		/// at 0.01 units per pixel gives 20 px.
		/// </summary>
		private float windowThicknesPX => windowThickness / ScalarConversion.UnitsPerPixel(vectrosityCam);
		protected override void OnInitialize() {

		}

		override public void Create() {
			Refresh();
		}

		private BayWindow3DBuilder bay3D => window3D.bayWindow;

		private void GenerateWallLines() {


			// The first panel adds both its start and end points, and later panels add only their
			// end, so 3 panels give 4 points.
			var lines = new List<Vector3>();
			var areaPanels = bay3D.areaPanel;
			for (int i = 0; i < areaPanels.Count; ++i) {
				var p = areaPanels[i];
				if(i == 0) {
					lines.Add(p.view2DLine.startPt);
				}
				lines.Add(p.view2DLine.endPt);
			}
			
			wallLine = new VectorLine("WallLine", lines, Panel.GetDefaultPanelThickness(), LineType.Continuous);
			wallLine.color = MainSystem.userPrefs.defaultWallLineColour;
			wallLine.SetWidth(windowThicknesPX);
			// Fill joins cover the corners where consecutive wall segments meet.
			wallLine.joins = Vectrosity.Joins.Fill;
			wallLine.Draw3D();
			W2DUtils.SetParentAndFollow(wallLine.rectTransform, holderTransform);
			wallLine.rectTransform.localPosition = Vector3.zero - new Vector3(0, Y_OFFSET, 0);
			visibleLines.Add(wallLine);
			// A collider is added only while the camera preview is enabled.
			if (CameraController.self.preview.enabled) {
				AddColliderOnVectorLine(wallLine);
			}
		}

		private void GeneratePanelLines() {

			// ud holds the panel lines so that Destroy can remove them; it is emptied before being
			// refilled.
			ud.Clear();
			foreach (var panel in bay3D.areaPanel) {

				var startPt = panel.view2DLine.startPt;
				var endPt = panel.view2DLine.endPt;
				var dist = Vector3.Distance(startPt, endPt);
				dist = 0.075f;
				// Each panel is trimmed by 0.075 units at both ends along its own direction, so a
				// 1.0-unit panel is drawn 0.85 long.
				var amount = (endPt - startPt).normalized * dist;
				startPt += amount;
				endPt -= amount;
				var nwLine = new VectorLine("BayWindowPanel", new List<Vector3>() { startPt, endPt },
					Panel.GetDefaultPanelThickness());
				nwLine.texture = Resources.Load("Minimap/BasicWindow1") as Texture2D;
				nwLine.SetWidth(windowThicknesPX);
				nwLine.color = Color.white;
				nwLine.Draw3D();
				W2DUtils.SetParentAndFollow(nwLine.rectTransform, holderTransform);
				ud.Add(nwLine);
				visibleLines.Add(nwLine);

			}
		}

		private void GenerateOpening() {
			openingLine = CreateEmptyOpeningRepresentation.CreateOpeningLine(opening);
			if (openingLine != null) {
				openingLine.Draw3D();
				W2DUtils.SetParentAndFollow(openingLine.rectTransform, holderTransform);
				openingLine.rectTransform.Translate(-Vector3.up * Y_OFFSET);
				visibleLines.Add(openingLine);
			}
		}

		override public void Refresh() {
			visibleLines.Clear();
			GenerateWallLines();
			GeneratePanelLines();
			// The opening line is drawn only when the opening has no bay floor.
			if (!window3D.opening.HasBayFloor) {
				GenerateOpening();
			}
		}

		override public void Destroy() {
			VectorLine.Destroy(ref wallLine);
			VectorLine.Destroy(ud);
			if(openingLine != null) {
				VectorLine.Destroy(ref openingLine);
			}
			visibleLines.Clear();
		}
	}

	public sealed class InWallWindow2DBuilder : Window2DBuilder {

		private List<VectorLine> panelLines = new List<VectorLine>();
		private Texture2D panelTexture;

		protected override void OnInitialize() {

		}

		override public void Create() {
			panelTexture = Resources.Load<Texture2D>("Minimap/BasicWindow");
			Refresh();
		}

		override public void Destroy() {
			VectorLine.Destroy(panelLines);
			panelLines.Clear();
			visibleLines.Clear();
		}

		override public void Refresh() {
			visibleLines.Clear();
			var lines = new List<Vector3>();
			// Each panel adds a start and end pair, so every panel becomes its own segment. Weld
			// joins merge the segments where they touch.
			foreach(var p in window3D.panels) {
				lines.Add(p.line.startPt);
				lines.Add(p.line.endPt);
			}
			var vecLine = new VectorLine("InWallPanel", lines, Panel.GetDefaultPanelThickness());
			vecLine.joins = Joins.Weld;
			vecLine.texture = panelTexture;
			vecLine.SetWidth(wallThincknesInPixel);
			vecLine.color = MainSystem.userPrefs.defaultWallLineColour;
			vecLine.Draw3D();
			W2DUtils.SetParentAndFollow(vecLine.rectTransform, holderTransform);
			AddColliderOnVectorLine(vecLine);
			panelLines.Add(vecLine);
			visibleLines.Add(vecLine);
		}
	}

	public sealed class OpeningFiller2DBuilder : Window2DBuilder {
		private VectorLine fillerLine;

		protected override void OnInitialize() {

		}

		override public void Create() {
			Refresh();
		}

		override public void Destroy() {
			if (fillerLine != null) {
				VectorLine.Destroy(ref fillerLine);
			}
			visibleLines.Clear();
		}

		override public void Refresh() {

			visibleLines.Clear();
			var texture = Resources.Load("Minimap/BasicWindow") as Texture2D;
			fillerLine = CreateEmptyOpeningRepresentation.CreateOpeningLine(opening);

			// If no opening line can be made, nothing is drawn and visibleLines stays empty.
			if (fillerLine == null) {
				return;
			}
			fillerLine.texture = texture;
			fillerLine.SetWidth(wallThincknesInPixel);
			fillerLine.Draw3D();
			W2DUtils.SetParentAndFollow(fillerLine.rectTransform, holderTransform);
			AddColliderOnVectorLine(fillerLine);
			visibleLines.Add(fillerLine);

		}
	}

	/// <summary>
	///  Extended opening data
	///  - Bay tray data
	///  - door swing data
	/// </summary>
	public sealed class Opening2DExtend {
		Opening opening;

		public Opening2DExtend(Opening opening) {
			this.opening = opening;
		}

		private bool HasExtends => opening.isBay || HasDoorExtents;
		/// <summary>
		/// A door extends only if its swing distance is above zero, so Podium doors never extend.
		/// </summary>
		private bool HasDoorExtents => opening.isDoor && opening.door != null && GetDoorWallExtendDistance() > 0;

		private float GetDoorWallExtendDistance() {
			switch (opening.door.type) {
				case Door.Type.DoubleDoor:
				case Door.Type.Door:
					// The swing depth is the arc width times sin 40°. For example, an arc width of
					// 0.9 gives about 0.58.
					return opening.ArcWidth() * sinDoorAngle;
				case Door.Type.Garage:
					return opening.door.GetHeight();
				case Door.Type.Podium:
					return 0.0f;
			}
			return 0.0f;
		}

		static float DOOR_ANGLE = 40; // 40 degree
		static float sinDoorAngle = Mathf.Sin(Mathf.Deg2Rad * DOOR_ANGLE);

		/// <summary>
		/// One shared instance serves every GetOutline call, and its opening field is overwritten
		/// each time.
		/// </summary>
		private static Opening2DExtend extend = new Opening2DExtend(null);

		public static Vector2[] GetOutline(Opening opening) {
			extend.opening = opening;
			return extend.GetExtendingOutline();

		}

		private Vector2[] GetExtendingOutline() {
			if (!HasExtends) {
				return null;
			}
			// If an opening is both a bay and a door, the bay outline is the one returned.
			if (opening.isBay) {
				return GetBayOutline();
			} else {
				return GetDoorOutline();
			}
		}

		private Vector2[] GetBayOutline() {
			return opening.bay.spaceOutline;
		}

		static List<Vector2> _doorOutline = new List<Vector2>();

		/// <summary>
		/// Produces four points in loop order: the wall end points P1 and P2, then P2 and P1
		/// shifted along the door's extend direction by the swing distance. The points are gathered
		/// in a static list.
		/// </summary>
		private Vector2[] GetDoorOutline() {
			Vector3 worldP1, worldP2;
			opening.GetWorldEndPoints(out worldP1, out worldP2);
			_doorOutline.Add(worldP1.To2D());
			_doorOutline.Add(worldP2.To2D());
			var dir = opening.door.GetDoorWallExtendDirection().To2D();
			var distance = GetDoorWallExtendDistance();
			dir *= distance;
			_doorOutline.Add(worldP2.To2D() + dir);
			_doorOutline.Add(worldP1.To2D() + dir);

			return _doorOutline.ToArrayClean();
		}
	}

}
