namespace Walkthrough2D
{
	using UnityEngine;
	using System.Collections.Generic;
	using Vectrosity;

	/// <summary>
	/// Represents a Door Reference in the core: the 2D lines and panels of a door.
	/// </summary>
	public class DoorReference : BaseComponent
	{
		/// <summary>
		/// Width of the jamb lines, before the 2D scale factor.
		/// </summary>
		const float JAMB_WIDTH = 0.04f;

		/// <summary>
		/// The door.
		/// </summary>
		public Door door;

		/// <summary>
		/// The main line of the door (the cavity of a sliding door or the outline of a garage door).
		/// </summary>
		public VectorLine line;

		/// <summary>
		/// The dash lines of a central bifold door.
		/// </summary>
		public List<VectorLine> openingLines;

		/// <summary>
		/// The architrave line.
		/// </summary>
		public VectorLine architraveView2D;

		/// <summary>
		/// The drawn panels of the door.
		/// </summary>
		public PanelDraw[] panels = new PanelDraw[0];

		/// <summary>
		/// The object enclosing the drawn panels.
		/// </summary>
		public GameObject panelHolder;

		/// <summary>
		/// Lines shown for the door (coloured together, see OpeningLineList).
		/// </summary>
		public List<VectorLine> visibleLines { get; private set; }

		/// <summary>
		/// Lines owned by this reference, destroyed by DestroyLines.
		/// </summary>
		private List<VectorLine> lines = new List<VectorLine>();

		/// <summary>
		/// Gets the opening.
		/// </summary>
		public Opening opening
		{
			get { return door.opening; }
		}

		/// <summary>
		/// Gets the type of the door.
		/// </summary>
		public Door.Type doorType
		{
			get { return door.type; }
		}

		/// <summary>
		/// Create the door reference of the specified door.
		/// </summary>
		public static DoorReference Create(Door door, W2DStructure structure)
		{
			var entity = BaseEntity.Create();
			var doorReference = entity.cached.doorReference = entity.AddComponent<DoorReference>();
			entity.core.SetCore(new GameObject("Door2D"));

			doorReference.door = door;
			doorReference.visibleLines = new List<VectorLine>();

			if (structure.doorHolder != null)
			{
				W2DUtils.SetParentAndFollow(doorReference.GetTransform(), structure.doorHolder.transform);
			}

			OpeningLineList.Attach(entity, doorReference.visibleLines, door.opening);
			ProceduralView.AddOrGetProceduralView(entity).SetRefresher(new DoorView(doorReference, structure));

			return doorReference;
		}

		/// <summary>
		/// Creates the door holder.
		/// </summary>
		/// <returns>The door holder.</returns>
		/// <param name="doors">Doors.</param>
		public static GameObject CreateDoorHolder(List<DoorReference> doors)
		{
			var holderObj = new GameObject("DoorHolder");
			holderObj.transform.position = Vector3.zero;
			Transform holderTransform = holderObj.transform;

			foreach (var door in doors)
				W2DUtils.SetParentAndFollow(door.GetTransform(), holderTransform);

			return holderObj;
		}

		/// <summary>
		/// Adds a line that is shown for the door.
		/// </summary>
		public void AddVisibleLine(VectorLine visibleLine)
		{
			if (visibleLine != null && !visibleLines.Contains(visibleLine))
				visibleLines.Add(visibleLine);
		}

		/// <summary>
		/// Adds a line owned (and destroyed) by this reference; it is shown for the door too.
		/// </summary>
		public void AddLines(VectorLine ownedLine)
		{
			if (ownedLine == null)
				return;

			if (!lines.Contains(ownedLine))
				lines.Add(ownedLine);
			AddVisibleLine(ownedLine);
		}

		/// <summary>
		/// Destroys the lines of this reference.
		/// </summary>
		public void DestroyLines()
		{
			visibleLines.Clear();
			VectorLine.Destroy(lines);
			lines.Clear();

			line = null;
			openingLines = null;
			architraveView2D = null;
		}

		/// <summary>
		/// Draws the jambs of the door: a line across the wall at each end of the opening.
		/// </summary>
		/// <param name="parent">Parent of the lines.</param>
		/// <param name="cam">Camera to draw with.</param>
		public void DrawDoorJams(Transform parent, Camera cam)
		{
			if (cam != null && VectorLine.Camera3D != cam)
			{
				VectorLine.SetCamera3D(cam);
			}

			Vector3 start, end;
			opening.GetWorldEndPoints(out start, out end);

			Wall wall = opening.wall;
			float halfThickness = wall.thickness / 2f;
			float width = JAMB_WIDTH * CameraController.self.w2dScaleFactor;

			foreach (var end3D in new[] { start, end })
			{
				Vector3 normal = wall.wallVecs[0].GetNormal(end3D);
				var points = new List<Vector3>(2)
				{
					end3D - normal * halfThickness,
					end3D + normal * halfThickness
				};

				var jamb = new VectorLine("DoorJamb", points, width)
				{
					color = MainSystem.userPrefs.defaultWallLineColour
				};
				jamb.Draw3D();
				if (parent != null)
				{
					jamb.rectTransform.SetParent(parent);
				}
				AddLines(jamb);
			}
		}

		/// <summary>
		/// DoorView: Holds the reference and redraws it.
		/// </summary>
		private class DoorView : ViewRefresher
		{
			private DoorReference doorReference;
			private W2DStructure structure;

			public DoorView(DoorReference doorReference, W2DStructure structure)
			{
				this.doorReference = doorReference;
				this.structure = structure;
			}

			/// <summary>
			/// Refresh this instance.
			/// </summary>
			public void Refresh()
			{
				var cam = structure.initialCam != null ? structure.initialCam.unityCamera : null;
				CreateDoorRepresentations.UpdateDoorReference(doorReference, cam);
			}
		}
	}
}
