/*
 * Builds and maintains a room's floor-plan label: a name text plus optional metric and imperial
 * dimension texts, stacked in a vertical layout holder. CreateRoomLabels tears down the room's old
 * labels and creates an entity carrying this component. It sets room, camera, parent and
 * structure, builds the holder and child texts, then registers itself as creator, refresher and
 * destroyer of a ProceduralView. Refresh fits a rectangle inside the room outline that is clipped
 * by walls, positions and sizes the holder there, updates texts, and then runs SetFontSize.
 * SetFontSize decides visibility from camera mode, user preferences, floor state and on-screen
 * size. Name editing commits trimmed text through room.SetRoomName, or restores preEditName when
 * the room rejects it.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;

namespace Walkthrough2D {


	/// <summary>
	/// Label component that is also its own view callback target; the static methods create and
	/// destroy instances, and the instance methods keep them in sync with the room.
	/// </summary>
	public class RoomLabel : RoomLabelBase, ViewCreator, ViewDestroyer, ViewRefresher {
		/// <summary>
		/// Returns this instance, so base-class code reaching through roomLabel gets this object.
		/// </summary>
		override public RoomLabel roomLabel { get { return this; } }

		public static readonly string holderName2D = "RoomNameHolder";
		public static readonly string holderName3D = "RoomName3DHolder";

		public MetricLabel metricLabel { get; private set; }
		public ImperialLabel imperialLabel { get; private set; }

		private Transform parent;

		private UnityEngine.UI.VerticalLayoutGroup holderLayout;
		private const string GAMEOBJECT_NAME = "RoomLabel";
		private Vector2 assignedRectSize;

		public ArchRoom _room {
			get; private set;
		}

		public float recordedArea {
			get; private set;
		}

		public GameObject createdView { get; private set; }
		public ProceduralView view {
			get; private set;
		}
		public bool _is3D {
			get; private set;
		}
		public MmCamera viewingCamera { get; private set; }

		private string _name;
		private string _loweredName;

		public string Name { get { return _name; } }

		/// <summary>
		/// Initialised from CameraController.self when the component is added, so that controller
		/// must already exist; the list is shared, not copied.
		/// </summary>
		public List<Widget> widgets = CameraController.self.w2dStructure.widgets;

		private W2DStructure structure;
		public APEXInputField _editLabelInputField;
		public RoomLabelBase editedLabel;
		public string preEditName;

		public PlaceableRoomLabel placement {
			get; private set;
		}

		/// <summary>
		/// The 90° X rotation lays the holder's local XY plane flat on the ground, and 0.05 lifts
		/// it just above the floor.
		/// </summary>
		public static GameObject CreateRoomNameHolder() {
			var go = new GameObject(holderName2D);
			var transform = go.transform;

			transform.localEulerAngles = new Vector3(90, 0, 0);
			transform.localPosition = new Vector3(0, 0.05f, 0);

			return go;
		}
		/// <summary>
		/// Same flat rotation as the 2D holder, but raised to 2.4 units.
		/// </summary>
		public static GameObject CreateRoomName3DHolder() {
			var go = new GameObject(holderName3D);
			var transform = go.transform;

			transform.localEulerAngles = new Vector3(90, 0, 0);
			transform.localPosition = new Vector3(0, 2.4f, 0);
			
			return go;
		}

		/// <summary>
		/// Label colour will be colour of room when active and gray when inactive.
		/// </summary>
		/// <param name="state"></param>
		public void SetInteractableView(bool state) {
			// Active text uses the default wall line colour preference; only RGB is copied, so
			// each text keeps its own alpha.
			Color textColor = state ? MainSystem.userPrefs.defaultWallLineColour : GameConstants.REGION_INACTIVE_GRAY;
			ApplyColorRetainAlpha(labelTMP, textColor);

			if (metricLabel != null) {
				ApplyColorRetainAlpha(metricLabel.labelTMP, textColor);
			}

			if (imperialLabel != null) {
				ApplyColorRetainAlpha(imperialLabel.labelTMP, textColor);
			}
		}

		/// <summary>
		/// TMPro has no built-in way to retain alpha when changing color.
		/// </summary>
		private static void ApplyColorRetainAlpha(TextMeshPro text, Color color) {
			if (text == null) {
				return;
			}

			// Starts from the current colour so the existing alpha survives.
			Color adjusted = text.color;
			adjusted.r = color.r;
			adjusted.g = color.g;
			adjusted.b = color.b;
			text.color = adjusted;
		}

		/// <summary>
		/// Returns null for a null room. Existing RoomLabel entries are destroyed, and instance
		/// fields are set before Create, which reads room.
		/// </summary>
		public static RoomLabel CreateRoomLabels(ArchRoom room, MmCamera viewingCamera, Transform parent, W2DStructure structure, bool showRoomName = true, bool showMetricDimension = true, bool showImperialDimension = true, bool is3D = false) {
			if (room == null) {
				return null;
			}

			for (var i = 0; i < room.labels.Count; i++) {
				if (room.labels[i] != null && room.labels[i] is RoomLabel) {
					DestroyEntity(room.labels[i] as RoomLabel);
				}
			}

			// DestroyEntity does not remove entries from room.labels, so the list is cleared here.
			room.labels.Clear();


			var baseEntity = BaseEntity.Create();
			var roomName = baseEntity.AddComponent<RoomLabel>();

			// 3D labels stay out of room.labels, so a later rebuild of the 2D label does not
			// destroy them.
			if (!is3D) {
				room.labels.Add(roomName);
			}
			baseEntity.cached.roomLabelReference = roomName;
			baseEntity.cached.labelReference = roomName;

			roomName._room = room;
			roomName.viewingCamera = viewingCamera;
			roomName.parent = parent;
			roomName._is3D = is3D;
			roomName.recordedArea = room.area;
			roomName.structure = structure;
			// Create needs room set, because it checks IsFloorHidden; the name and dimension texts
			// are built after the holder exists.
			roomName.Create();

			roomName.CreateNameAndDimensions(showRoomName, showMetricDimension, showImperialDimension);

			// The view calls back into this label for create, refresh and destroy.
			var proceduralView = baseEntity.AddComponent<ProceduralView>();
			proceduralView.SetCreator(roomName)
				.SetRefresher(roomName)
				.SetDestroyer(roomName);
			roomName.view = proceduralView;

			// Placement is created after the view is wired and receives the same parent.
			roomName.placement = PlaceableRoomLabel.Create(structure, roomName, parent);

			baseEntity.GetGameObject().layer = UnityLayer.Preview;
			return roomName;
		}

		/// <summary>
		/// True only when the room has a type that hides dimensions; a null room type gives false.
		/// </summary>
		internal bool IsInvalidDimensionEdit() {
			var roomType = roomLabel.room.roomType;
			return roomType != null && !roomType.showRoomDimensions;
		}

		/// <summary>
		/// Both dimension fields are reset first, so omitted ones stay null and the null checks
		/// elsewhere skip them.
		/// </summary>
		private void CreateNameAndDimensions(bool showRoomName, bool showMetricDimension, bool showImperialDimension) {
			metricLabel = null;
			imperialLabel = null;
			if (showRoomName) {
				CreateRoomName();
			}
			if (showImperialDimension) {
				imperialLabel = ImperialLabel.CreateImperialLabel(this);
			}
			if (showMetricDimension) {
				metricLabel = MetricLabel.CreateMetricLabel(this);
			}
		}

		/// <summary>
		/// Returns "Void" when the floor is hidden or its mesh has no vertices; otherwise returns
		/// the raw room name, which may be empty.
		/// </summary>
		public override string GetStoredText() {
			var verts = room.floorObj.GetComponent<MeshFilter>().mesh.vertices;
			if (room.IsFloorHidden() || verts.Length == 0) {
				return "Void";
			}

			return room.roomName;
		}

		public override void EditLabel() {
			// In preview mode, a room type that disables room names blocks editing.
			if (room.roomType != null && CameraController.self.previewMode && !room.roomType.displayRoomNames) {
				return;
			}
			EditLabel(this, _name, true);
			ShowMenuButton(false);
		}

		public override void StopLabelEdit() {
			// Does nothing unless editing. If SetRoomName rejects the trimmed text, both the room
			// name and the displayed text return to preEditName.
			if (isEditing) {
				var text = _editLabelInputField.inputField.text;
				text = text.Trim();

				if (room.SetRoomName(text, true)) {
					_name = text;
				} else {
					labelTMP.text = room.roomName = preEditName;
				}
				preEditName = null;

				StopLabelEdit(this);
			}
		}
		private void CreateRoomName() {
			CreateLabel("Room_Name", false);
			SetNameFromRoomName();
		}


		/// <summary>
		/// Adding VerticalLayoutGroup gives the holder a RectTransform. Rooms with a hidden floor
		/// get their holder pushed to z = 3.
		/// </summary>
		public void Create() {
			var go = new GameObject(GAMEOBJECT_NAME);
			holderLayout = go.AddComponent<VerticalLayoutGroup>();

			if (room.IsFloorHidden()) {
				go.GetComponent<RectTransform>().localPosition = new Vector3(0, 0, 3);
			}

			// Children keep their own scaled heights instead of stretching, and stay centred.
			holderLayout.childForceExpandHeight = false;
			holderLayout.childScaleHeight = true;
			holderLayout.childAlignment = TextAnchor.MiddleCenter;

			entity.core.SetCore(go);
		}

		/// <summary>
		/// True before any name has been set, or when the room's lowered name differs from the
		/// cached lowered copy.
		/// </summary>
		public bool IsNameOutdated() {
			return _loweredName == null || room.loweredRoomName != _loweredName;
		}

		/// <summary>
		/// Negative infinity is the sentinel that forces the first layout rebuild.
		/// </summary>
		private float refreshArea = float.NegativeInfinity;

		/// <summary>
		/// Rebuilds only when the net area has changed by more than Epsilon; for example, 12.0 then
		/// 12.0 skips the rebuild, while 12.0 then 12.5 rebuilds.
		/// </summary>
		private void ArrangeLayout() {
			var diff = Math.Abs(refreshArea - room.netArea);
			if (refreshArea == float.NegativeInfinity || diff > Mathf.Epsilon) {
				UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(holderLayout.transform as RectTransform);
				holderLayout.GetComponent<VerticalLayoutGroup>().enabled = true;
				refreshArea = room.netArea;
			}
		}

		public void SetFontSize() {
			ArrangeLayout();
			// The font size is fixed at 0.5 for all three texts; apparent size is controlled by
			// room.roomLabelScale instead.
			float fontSize = 0.5f;

			if (labelTMP != null) labelTMP.fontSize = fontSize;
			if (metricLabel != null) metricLabel.labelTMP.fontSize = fontSize;
			if (imperialLabel != null) imperialLabel.labelTMP.fontSize = fontSize;

			var isDisplayable = true;
			if (roomLabel.roomLabel.allowVisiblityCheck) {
				// For example, scale 0.2 gives 0.1 world units; if 0.15 cm on this camera equals
				// 0.12 units, the labels are treated as too small to show.
				var roomNameSize = fontSize * room.roomLabelScale;
				var displaySize = ScalarConversion.CentimeterToUnityDistance(viewingCamera, 0.15f);

				if (roomNameSize >= displaySize) {
					isDisplayable = true;
				} else {
					isDisplayable = false;
				}
			}
			// Applies preference-based dimension visibility first; the branches below may then
			// override individual texts.
			SetLabelVisibility();
			var isPreview = CameraController.self.preview.isOnPreviewMode;
			if (isDisplayable || isPreview) {
				var verts = room.floorObj.GetComponent<MeshFilter>().mesh.vertices;
				// With a hidden or empty floor every text is hidden, and the name is hidden again
				// next frame in sketch mode in case it was reactivated meanwhile.
				if (room.IsFloorHidden() || verts.Length == 0) {

					Utils.CallMethodNextFrame(() => {

						if (labelTMP != null && CameraController.self.sketchMode) {
							labelTMP.gameObject.SetActive(false);
						}
					});

					if (labelTMP != null) labelTMP.gameObject.SetActive(false);
					metricLabel?.labelTMP.gameObject.SetActive(false);
					imperialLabel?.labelTMP.gameObject.SetActive(false);
				} else {

					if (isPreview) {
						// Preview only re-activates texts that are already active, so texts that
						// are inactive stay hidden.
						if (labelTMP != null && labelTMP.gameObject.activeSelf) { labelTMP.gameObject.SetActive(true); }
						if (metricLabel != null && metricLabel.labelTMP.gameObject.activeSelf) { metricLabel.labelTMP.gameObject.SetActive(true); }
						if (imperialLabel != null && imperialLabel.labelTMP.gameObject.activeSelf) { imperialLabel.labelTMP.gameObject.SetActive(true); }
						ShowHideWidgets(false, true);
					} else {
						if (labelTMP != null) labelTMP.gameObject.SetActive(true);
						SetIndividualDimensionVisibility(metricLabel?.labelTMP.gameObject, true, true);
						SetIndividualDimensionVisibility(imperialLabel?.labelTMP.gameObject, true, false);
						ShowHideWidgets(false, true);
					}
				}

				// In preview mode, a hidden-floor room shows its name, which reads "Void".
				if (room.IsFloorHidden()) {
					if (CameraController.self.previewMode && labelTMP != null) {
						labelTMP.gameObject.SetActive(true);
					}
				}
			} else {
				// Too small and not in preview: hide all texts and hide any shown move, resize and
				// rotate widgets.
				if (labelTMP != null) labelTMP.gameObject.SetActive(false);
				SetIndividualDimensionVisibility(metricLabel?.labelTMP.gameObject, false, true);
				SetIndividualDimensionVisibility(imperialLabel?.labelTMP.gameObject, false, false);
				ShowHideWidgets(true, false);
			}

			// Wrapping decision. For example, "Living Room" is 11 × 0.5 = 5.5 wide and 4 × 0.5 = 2
			// tall; in a 4×3 rect, 5.5 > 4 and 2 < 3, so it becomes "Living\nRoom".
			if (room.labelRectSize != null) {
				var labelRectSize = (Vector2)room.labelRectSize;
				float wordSize = room.roomName.Length * fontSize;
				float lineSize = fontSize * 4;
				bool nextLine = wordSize > labelRectSize.x && lineSize < labelRectSize.y;

				UpdateRoomName(nextLine);
			}
		}

		/// <summary>
		/// Takes its text straight from GetStoredText rather than _name.
		/// </summary>
		private void UpdateRoomName(bool nextLine = true) {
			if (labelTMP == null) {
				return;
			}
			var text = GetStoredText();
			text = SetRoomNameToNextLine(text, nextLine);

			labelTMP.text = text;
		}

		/// <summary>
		/// Visible only when show is true and the preference for the current sketch or area mode is
		/// on; in any other mode it is hidden. "Metres" hides the imperial text and "Imperial"
		/// hides the metric text.
		/// </summary>
		private void SetIndividualDimensionVisibility(GameObject labelObject, bool show, bool isMeeter) {
			bool showDMLabel = false;
			if (CameraController.self.sketchMode) {
				showDMLabel = MainSystem.userPrefs.showRDSketchMode && show ? true : false;
			} else if (CameraController.self.areaMode) {
				showDMLabel = MainSystem.userPrefs.showRDCalculateMode && show ? true : false;
			}

			if (MainSystem.userPrefs.roomDMType == "Metres" && !isMeeter) {
				showDMLabel = false;
			}

			if (MainSystem.userPrefs.roomDMType == "Imperial" && isMeeter) {
				showDMLabel = false;
			}
			if (labelObject != null) labelObject.SetActive(showDMLabel);
		}
		private void SetLabelVisibility() {
			// Applies only outside preview mode. When this room is the sketch-selected room and
			// the preference is off, the dimension objects are left as they are.
			if (!CameraController.self.previewMode) {
				bool showLabel = false;
				if (CameraController.self.sketchMode) {
					showLabel = MainSystem.userPrefs.showRDSketchMode;
				} else if (CameraController.self.areaMode) {
					showLabel = MainSystem.userPrefs.showRDCalculateMode;
				}

				/// Check whether room name/dimension is for sketched room
				/// or the currently selected room
				if (structure.sketchSelectedRoom == null || structure.sketchSelectedRoom != this.room || showLabel) {
					metricLabel?.labelGO.SetActive(showLabel);
					imperialLabel?.labelGO.SetActive(showLabel);
				}

				if (MainSystem.userPrefs.roomDMType == "Metres") {
					imperialLabel?.labelGO.SetActive(false);
				}

				if (MainSystem.userPrefs.roomDMType == "Imperial") {
					metricLabel?.labelGO.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Toggles only Move, Resize and Rotate widgets whose current state equals
		/// currentVisibility.
		/// </summary>
		private void ShowHideWidgets(bool currentVisibility, bool newVisibility) {
			foreach (var widget in widgets) {
				if (widget.type == WidgetType.Resize || widget.type == WidgetType.Rotate || widget.type == WidgetType.Move) {
					if (widget.isShown == currentVisibility) {
						widget.Show(newVisibility);
					}
				}
			}
		}

		/// <summary>
		/// Destroys every label in the room's list, not just roomName, after removing each one from
		/// the matching structure list and its selectables; the caller must clear room.labels.
		/// </summary>
		public static void DestroyEntity(RoomLabel roomName) {
			var structure = roomName.structure;

			for (var i = 0; i < roomName.room.labels.Count; i++) {
				var name = roomName.room.labels[i];
				if (name is RoomLabel) {
					structure.roomLabels.Remove(name as RoomLabel);
				} else if (name is MetricLabel) {
					structure.metricLabels.Remove(name as MetricLabel);
				} else if (name is ImperialLabel) {
					structure.imperialLabels.Remove(name as ImperialLabel);
				}
				name.RemoveSelectables(structure);
				BaseEntity.DestroyEntity(name.entity);
			}

			roomName.Destroy();
		}

		/// <summary>
		/// Destroys the 2D holder object if present.
		/// </summary>
		public void Destroy() {
			if (transform2D != null) {
				Utils.DestroyObject(transform2D.gameObject);
			}
		}

		#region View
		public void Refresh() {
			// check if the label has already been destroyed
			if (labelGO == null || room == null || !room.IsMeshExisting(out Mesh mesh)) {
				return;
			}

			// An outline minimum still at float.MaxValue is treated as no outline, so nothing is
			// placed.
			if (room.outlineMin.x == float.MaxValue) {
				return;
			}

			var min = room.outlineMin;
			var max = room.outlineMax;

			var roomRect = new Bounds();
			roomRect.SetMinMax(min.To3D(0), max.To3D(0));

			// Starts from the mesh's widest point at 0.5, set to the room's height.
			var labelPosition = mesh.GetWidestPtInMeshXZ(0.5f);
			var roomSize = roomRect.size;
			var position = labelPosition;
			position.y = room.transform.position.y;

			var y = position.y;

			Vector3 tl, tr, bl, br;

			float minx = min.x;
			float maxx = max.x;
			float maxz = max.y;
			float minz = min.y;

			// The outline's 2D y maps to world z. The four outline corners are stored in adjacent,
			// and opposite starts as a copy of them.
			tl = new Vector3(minx, y, maxz);
			tr = new Vector3(minx, y, minz);
			br = new Vector3(maxx, y, maxz);
			bl = new Vector3(maxx, y, minz);

			int _tl = 0, _br = 1, _bl = 2, _tr = 3;

			var adjacent = new Vector3[] { tl, br, bl, tr }; // clockwise from top left
			var opposite = new Vector3[] { tl, br, bl, tr };
			// Walls of the room and of its whole child chain block the rays.
			var allVecs = room.GetAllWallVecs();
			var currentChild = room.firstChild;

			while (currentChild != null) {
				allVecs.AddRange(currentChild.GetAllWallVecs());
				currentChild = currentChild.nextChild;
			}

			// Walks backward so RemoveAt does not skip entries; walls missing a joint are dropped.
			for (int i = allVecs.Count - 1; i >= 0; i--) {
				if (allVecs[i].startJoint == null || allVecs[i].endJoint == null) {
					allVecs.RemoveAt(i);
				}
			}


			foreach (var vec in allVecs) {
				var wallStart = vec.startPt;
				var wallEnd = vec.endPt;
				wallStart.y = wallEnd.y = y;
				// Shortens each ray from position to a corner at the nearest wall crossing. For
				// example, position (2,0,2) toward corner (0,0,0) with a hit at (1,0,1): 2 < 8
				// squared, so opposite becomes (1,0,1).
				for (int i = 0; i < 4; ++i) { // clockwise from top left
					var isect = Utils.IsectLineSegmentsXZ(out Vector3 wallIsect, wallStart, wallEnd, position, adjacent[i]);

					if (isect != IsectType.NO) {
						var newAdjacentDir = opposite[i] - position;
						if ((wallIsect - position).sqrMagnitude < newAdjacentDir.sqrMagnitude) {
							opposite[i] = wallIsect;
						}
					}
				}
			}

			tl = opposite[_tl];
			tr = opposite[_tr];
			bl = opposite[_bl];
			br = opposite[_br];

			// expand the label along principal axis to see how far it can reach
			var closestLeft = CloserValue(tl.x, tr.x, position.x);
			var closestTop = CloserValue(tr.z, bl.z, position.z);
			var closestBottom = CloserValue(br.x, bl.x, position.x);
			var closestRight = CloserValue(tl.z, br.z, position.z);

			var closestLeftTop = new Vector3(closestLeft, y, closestTop);
			var closestBottomRight = new Vector3(closestBottom, y, closestRight);

			roomRect.SetMinMax(closestLeftTop, closestBottomRight);

			// Then stretches left and right to the farthest wall hit along the rectangle's centre
			// line.
			WidenBounds(ref roomRect, allVecs, y);

			// Leaves a 0.1 margin, clamped at zero.
			roomSize.x = Mathf.Max(0, roomRect.size.x - 0.1f);
			roomSize.y = Mathf.Max(0, roomRect.size.z - 0.1f);

			// The rectangle's XZ centre becomes the label's local XY, with local z at zero.
			labelPosition.x = roomRect.center.x;
			labelPosition.y = roomRect.center.z;
			labelPosition.z = 0;

			// Order matters: the position is set before the recorded placement is applied, and the
			// texts are updated before SetFontSize runs its wrap and visibility checks.
			room.TryInitializeLabelSize(roomSize);
			SetTransform(parent, labelPosition);
			placement.ApplyRecordedPlacement();
			SetEnclosedRoomSize(roomSize);
			SetNameFromRoomName();
			RefreshRoomDimensions();

			SetFontSize();
			if (holderLayout) {
				// The holder scale comes from roomLabelScale, since the font itself is fixed.
				holderLayout.transform.localScale = Vector3.one * room.roomLabelScale;
			}
			this._lastValidBounds = default;
		}

		/// <summary>
		/// Casts a ray from the centre far along −X and +X and keeps the most extreme crossing of
		/// any wall beyond the current edges; only x changes.
		/// </summary>
		private void WidenBounds(ref Bounds bounds, IEnumerable<WallVec> allVec, float yPos) {
			float left = bounds.min.x;
			float right = bounds.max.x;

			foreach (var vec in allVec) {
				var start = vec.startPt;
				var end = vec.endPt;
				start.y = end.y = yPos;

				var center = bounds.center;
				var farX = Vector3.right * float.MaxValue;
				var leftIsect = Utils.IsectLineSegmentsXZ(out Vector3 isect, start, end, center, center - farX);
				var rightIsect = Utils.IsectLineSegmentsXZ(out Vector3 rightPt, start, end, center, center + farX);

				if (leftIsect != IsectType.NO && isect.x < left) {
					left = isect.x;
				}
				if (rightIsect != IsectType.NO && rightPt.x > right) {
					right = rightPt.x;
				}
			}

			var min = bounds.min;
			var max = bounds.max;

			min.x = left;
			max.x = right;

			bounds.SetMinMax(min, max);
		}

		/// <summary>
		/// On a tie, returns two.
		/// </summary>
		private float CloserValue(float one, float two, float reference) {
			if (Mathf.Abs(one - reference) < Mathf.Abs(two - reference)) {
				return one;
			}
			return two;
		}

		/// <summary>
		/// Resets the name text, then re-runs layout, visibility and wrapping.
		/// </summary>
		public void RefreshName() {
			SetNameFromRoomName();
			SetFontSize();
		}

		public void RefreshRoomDimensions() {
			if (metricLabel != null) {
				metricLabel.UpdateText();
			}
			if (imperialLabel != null) {
				imperialLabel.UpdateText();
			}
		}

		/// <summary>
		/// Returns early without a name text. A hidden floor forces "Void", and an empty name falls
		/// back to the default room name preference when one is set.
		/// </summary>
		private void SetNameFromRoomName() {
			var text = GetStoredText();

			if (labelTMP == null) {
				return;
			}

			if (room.IsFloorHidden()) {
				_name = labelTMP.text = "Void";
			} else {
				if (string.IsNullOrEmpty(text) && MainSystem.userPrefs.defaultRoomName != null) {
					_name = labelTMP.text = MainSystem.userPrefs.defaultRoomName;
				} else {
					_name = labelTMP.text = text;
				}
			}
			// The lowered copy is what IsNameOutdated compares.
			_loweredName = _name.ToLower();
			// The GameObject name uses the stored text, not the fallback.
			entity.GetGameObject().name = "RoomLabel-" + text;
		}


		/// <summary>
		/// Re-parents the holder and resets its local rotation so it lies in the parent's plane.
		/// </summary>
		private void SetTransform(Transform parent, Vector3 localPosition) {
			transform2D.SetParent(parent);
			transform2D.localPosition = localPosition;
			transform2D.localEulerAngles = Vector3.zero;
		}

		/// <summary>
		/// Labels outside the building only record a 4×4 size and leave the rect unchanged. In
		/// preview mode the height is at least 3; the z component is dropped when assigned.
		/// </summary>
		private void SetEnclosedRoomSize(Vector3 size) {
			if (!room.isLabelInsideBuilding) {
				assignedRectSize = new Vector2(4, 4);
				return;
			}

			var rect = transform2D as RectTransform;

			if (CameraController.self.previewMode) {
				size.y = Mathf.Max(size.y, 3);
			}

			rect.sizeDelta = size;
			assignedRectSize = size;
		}

		/// <summary>
		/// Splits only at the first space. Both parts must be at least 4 characters, so "Bed 2"
		/// stays unchanged; when nextLine is false the parts are rejoined with a single space.
		/// </summary>
		private static string SetRoomNameToNextLine(string name = "", bool nextLine = true) {
			var splitName = name.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			if (splitName.Count() > 1 && splitName[0].Length >= 4 && splitName[1].Length >= 4) {
				if (nextLine) {
					name = string.Format("{0}\n{1}", splitName[0], splitName[1]);
				} else {
					name = string.Format("{0} {1}", splitName[0], splitName[1]);
				}
			}
			return name;
		}

		public void ShowRoomTypePanel() {
			// Skipped in preview mode or when user preferences hold no data.
			if (MainSystem.shared.previewMode) { return; }
			if (!MainSystem.userPrefs.hasData) { return; }
			SelectionMenuManager.Instance.SetAndShowViewHandler("RoomType");
			var selectElementView = SelectionMenuManager.Instance.currentViewHandler;
			SelectionMenuManager.Instance.selectionView.ResetViewSize();
			SelectRoomTypeDelegatesHandler.OnRoomTypeOpen(selectElementView, this);
		}

		/// <summary>
		/// Closes only when the current handler is the "RoomType" one.
		/// </summary>
		public void HideRoomTypePanel() {
			if (MainSystem.shared.previewMode) { return; }
			var selectElementView = SelectionMenuManager.Instance.currentViewHandler;
			if (selectElementView != null && selectElementView.viewHandlerName.Equals("RoomType")) {
				SelectRoomTypeDelegatesHandler.OnRoomTypeClose(selectElementView);
				SelectionMenuManager.Instance.HideCurrentViewHandler();
			}
		}

		#endregion
	}
}
