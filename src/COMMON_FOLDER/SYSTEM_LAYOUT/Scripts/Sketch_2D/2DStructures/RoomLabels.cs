/*
 * Builds TextMeshPro labels under a room label entity and runs in-place editing of their text
 * through a themed input field. RoomLabelBase creates the 2D or 3D label object, shares one pair
 * of text materials across all labels, caches the footprint bounds of visible text, and hosts the
 * edit session. EditLabel(label, value) creates the input field with tick and cross buttons.
 * StopLabelEdit(label) destroys the field and reloads the text from GetStoredText. The RoomLabel
 * holds the single edited label and its input field, so starting an edit first stops the previous
 * one. MetricLabel reads its text from the room's metric dimension, uses Tab to append units, and
 * on stop parses the input and commits it with an undo entry.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Walkthrough2D {

	public class RoomLabelBase : BaseComponent {

		private string gothicFont = "Fonts & Materials/Century_Gothic_Regular SDF";
		private string arialNarrowFont = "Fonts & Materials/ARIALN SDF";
		/// <summary>
		/// Read once when the type is initialised, so later preference changes don't reach this
		/// field; AddLabel and CreateLabel read the preference directly instead.
		/// </summary>
		public static Color DEFAULT_COLOR = MainSystem.userPrefs.defaultWallLineColour;
		public static Color DEFAULT_DIMENSION_COLOR = DEFAULT_COLOR;
		public static Color COLOR_3D = Color.white;
		private static Color COLOR_OUTLINE = Color.black;

		public virtual RoomLabel roomLabel {
			get;
		}
		/// <summary>
		/// Loads the Arial Narrow SDF asset from Resources on every access.
		/// </summary>
		private TMP_FontAsset targetFont {
			get { 
				return Resources.Load (arialNarrowFont) as TMP_FontAsset;
			}
		}

		public GameObject labelGO {
			get;
			protected set;
		}

		public TextMeshPro labelTMP {
			get;
			protected set;
		}

		/// <summary>
		/// New label objects are parented to this transform, the RoomLabel entity's transform.
		/// </summary>
		public Transform transform2D {
			get {
				return roomLabel.entity.GetTransform ();
			}
		}

		public bool is3D {
			get {
				return roomLabel._is3D;
			}
		}

		public ArchRoom room {
			get {
				return roomLabel._room;
			}
		}

		public APEXInputField editLabelInputField { 
			get {
				return roomLabel._editLabelInputField;
			}
		}
		/// <summary>
		/// True only while an input field exists and this instance is the label recorded as edited
		/// on the shared RoomLabel.
		/// </summary>
		public bool isEditing {
			get {
				return editLabelInputField != null && this == roomLabel.editedLabel;
			}
		}

		public bool allowVisiblityCheck = true;

		/// <summary>
		/// Alpha must be at least 0.98, so a partly faded label counts as hidden, as does one with
		/// empty text or an inactive object.
		/// </summary>
		public bool isVisible {
			get {
				return
				    (labelTMP != null) &&
				    (labelTMP.color.a >= 0.98f) &&	// Alpha not zero
				    (!string.IsNullOrEmpty (labelTMP.text)) &&
				    (labelTMP.gameObject.activeSelf);
			}
		}

		protected Bounds _lastValidBounds;
		/// <summary>
		/// While visible, bounds are recomputed and cached. When hidden, or when the computed size
		/// has negative x or z, the cached value is returned instead. That value is a default zero
		/// Bounds until the first computation, and again after StopLabelEdit resets it.
		/// </summary>
		public Bounds lastValidBounds {
			get {
				if (!isVisible) {
					return _lastValidBounds;
				}

				Bounds bounds = CalculateTMPBounds ((labelTMP).textBounds, labelTMP.rectTransform);
				if (bounds.size.x < 0 || bounds.size.z < 0) {
					return _lastValidBounds;
				}

				return _lastValidBounds = bounds;
			}
		}

		/// <summary>
		/// Caches button 0 of the edit buttons. Outside editing GetEditButton returns null, so
		/// nothing is cached and the lookup repeats on the next access.
		/// </summary>
		public Button menuButton {
			get {
				if (_menuButton == null) {
					return _menuButton = GetEditButton(0);
				}
				return _menuButton;
			}
		}
		private Button _menuButton;

		//== Instance Methods ============================================= 
		public void AddMenuButtonListener(UnityAction action) {
			if (menuButton != null) {
				_menuButton.onClick.AddListener(action);
			}
		}

		public void RemoveListeners() {
			if (menuButton != null) {
				_menuButton.onClick.RemoveAllListeners ();
			}
		}

		/// <summary>
		/// Sets labelGO and labelTMP, which UpdateText and the bounds code need. Dimension labels
		/// are white in 3D and take the wall line colour in 2D. Other labels only change to bold,
		/// and only in 3D.
		/// </summary>
		public void CreateLabel(string name, bool isDimension) {
			labelGO = is3D ? AddLabel3D() : AddLabel();
			labelGO.name = name;
			labelTMP = labelGO.GetComponent<TextMeshPro> ();

			if (isDimension) {
				labelTMP.color = is3D ? RoomLabelBase.COLOR_3D : MainSystem.userPrefs.defaultWallLineColour;
			} else {
				if (is3D) labelTMP.fontStyle = FontStyles.Bold;
			}
		}

		/// <summary>
		/// 2D variant: centred, unwrapped and overflowing text, the plain shared material, identity
		/// rotation, and a layout minimum height of 0.5.
		/// </summary>
		private GameObject AddLabel() {
			GameObject child = new GameObject ("New_Label");
			child.transform.SetParent (transform2D);

			LayoutElement layoutElement = child.AddComponent<LayoutElement>();
			layoutElement.minHeight = 0.5f;

			TextMeshPro tmp = child.AddComponent<TextMeshPro>();
			tmp.font = targetFont;
			tmp.alignment = TextAlignmentOptions.Center;
			tmp.color = MainSystem.userPrefs.defaultWallLineColour;

			tmp.enableWordWrapping = false;
			tmp.isOrthographic = true;
			tmp.overflowMode = TextOverflowModes.Overflow;

			AssignMaterial (tmp);

			RectTransform rectTransform = child.GetComponent<RectTransform> ();
			rectTransform.rotation = Quaternion.identity;

			return child;
		}

		/// <summary>
		/// Differs from AddLabel in its white colour, the underlay material, a zeroed local
		/// position and no layout minimum height.
		/// </summary>
		private GameObject AddLabel3D() {
			GameObject child = new GameObject ("New_Label");
			child.transform.SetParent (transform2D);

			LayoutElement layoutElement = child.AddComponent<LayoutElement>();

			TextMeshPro tmp = child.AddComponent<TextMeshPro>();
			tmp.font = targetFont;
			tmp.alignment = TextAlignmentOptions.Center;
			tmp.color = RoomLabelBase.COLOR_3D;

			tmp.enableWordWrapping = false;
			tmp.isOrthographic = true;
			tmp.overflowMode = TextOverflowModes.Overflow;

			AssignMaterial (tmp, true);

			RectTransform rectTransform = child.GetComponent<RectTransform> ();
			rectTransform.rotation = Quaternion.identity;
			rectTransform.localPosition = Vector3.zero;

			return child;
		}

		private static Material textMaterial = null;
		private static Material textMaterialUnderlay = null;

		/// <summary>
		/// The first call captures the shared font material of whichever TMP arrives first. It
		/// turns underlay off on that material and clones an underlay-enabled copy. Every later
		/// label is given one of these two, so all labels share them.
		/// </summary>
		public static void AssignMaterial(TextMeshPro tmp, bool underlay = false) {
			if (textMaterial == null) {
				textMaterial = tmp.fontSharedMaterial;
				textMaterial.DisableKeyword("UNDERLAY_ON");
				textMaterialUnderlay = new Material(textMaterial);
				textMaterialUnderlay.EnableKeyword("UNDERLAY_ON");
			}

			if (underlay) tmp.fontSharedMaterial = textMaterialUnderlay;
			else tmp.fontSharedMaterial = textMaterial;
		}

		/// <summary>
		/// The incoming centre is discarded. The new centre is the holder's world position plus the
		/// label's local position passed through Utils.RotateX90. Size y and z are swapped, so a
		/// size of (2, 0.5, 0) becomes (2, 0, 0.5).
		/// </summary>
		private Bounds CalculateTMPBounds(Bounds bounds, RectTransform rectXform) {
			Bounds returnBounds = bounds;
			var dimensionHolder = roomLabel.GetTransform();
			returnBounds.center = dimensionHolder.position + Utils.RotateX90(labelGO.transform.localPosition);
			var size = returnBounds.size;
			Utils.Swap(ref size.y, ref size.z);
			returnBounds.size = size;

			if (CameraController.self.showRoomLabelBounds)
				Utils.DebugDrawBounds (returnBounds, Color.blue);
			return returnBounds;
		}

		/// <summary>
		/// The base version returns null, so UpdateText clears the text unless a subclass overrides
		/// this.
		/// </summary>
		public virtual string GetStoredText() {
			return null;
		}

		public virtual void EditLabel() {

		}

		public virtual void StopLabelEdit() {

		}
			
		public virtual void UpdateText () {
			if (labelTMP != null) {
				labelTMP.text = GetStoredText ();
			}
		}

		//== Public Instance Methods ======================================== 
		public void EditLabel(RoomLabelBase label, string value, bool multiLine = false) {
			// Only 1 label can be edit at a time.
			RoomLabelBase editedLabel = roomLabel.editedLabel;
			// Stopping through the virtual overload runs the subclass commit. This tears down the
			// old field before a new one replaces it in the shared _editLabelInputField slot.
			if (editedLabel != null) editedLabel.StopLabelEdit();
			roomLabel.editedLabel = label;

			// The field is stored on the RoomLabel, so every label reading editLabelInputField
			// sees this same instance.
			roomLabel._editLabelInputField = APEXInputField.CreateThemedInstance();

			// add tick and cross buttons which allow user to commit or discard their changes
			AddTickCrossButtons();

			editLabelInputField.gameObject.layer = UnityLayer.SketchDeselectExempted;		// dont deselect input field

			var rectTransform = editLabelInputField.transform as RectTransform;
			// The field is reparented onto the camera controller's canvas. Its local scale is
			// reset to one because SetParent keeps world scale by default.
			rectTransform.SetParent(CameraController.self.newCanvas.transform);
			rectTransform.localScale = Vector3.one;

			// Set the index after the dimensions panel
			int index = MainSystem.shared.dimensionsPanel.transform.GetSiblingIndex() + 1;
			rectTransform.SetSiblingIndex(index);

			var input = editLabelInputField.inputField;
			input.characterLimit = 30;
			if (multiLine) input.lineType = InputField.LineType.MultiLineNewline;

			var inputText = input.textComponent;
			// preEditName and the field text both start from value.
			roomLabel.preEditName = input.text = value;

			inputText.horizontalOverflow = HorizontalWrapMode.Overflow;
			inputText.verticalOverflow = VerticalWrapMode.Overflow;
			inputText.alignment = TextAnchor.MiddleLeft;
			ApplyTextTheme.ApplyArialH1(inputText);

			ApplyButtonTheme.ApplyInputFieldColor(editLabelInputField.GetComponent<EInputField>());

			editLabelInputField.ActivateInputField();
		}

		/// <summary>
		/// Does nothing unless the given label is editing. The field's listeners are cleared before
		/// the field is deactivated and destroyed. Both shared slots are then emptied, and the text
		/// is reloaded from the stored value, so uncommitted input is not kept on the label.
		/// </summary>
		public void StopLabelEdit(RoomLabelBase label) {
			if (!label.isEditing) {
				return;
			}

			// Clears the bounds cache, so a hidden label does not report bounds from before the
			// edit.
			_lastValidBounds = new Bounds ();

			editLabelInputField.inputField.onEndEdit.RemoveAllListeners();
			editLabelInputField.DeactivateInputField ();

			UnityEngine.Object.Destroy(editLabelInputField.gameObject);
			roomLabel._editLabelInputField = null;

			roomLabel.editedLabel = null;

			label.UpdateText();
		}

		/// <summary>
		/// AddTickCrossButtons appends the button prefab as the field's last child. Within it,
		/// index 0 is the menu button, 1 the tick and 2 the cross. Returns null when no edit is
		/// active.
		/// </summary>
		public Button GetEditButton(int index) {
			if (!isEditing) return null;

			return editLabelInputField.transform.GetChild(editLabelInputField.transform.childCount - 1).GetChild(index).GetComponent<Button>();
		}

		public Button GetTickButton() {
			return GetEditButton(1);
		}

		public Button GetCrossButton() {
			return GetEditButton(2);
		}

		/// <summary>
		/// Needs an active edit, since menuButton is null otherwise.
		/// </summary>
		public void ShowMenuButton(bool isActive) {
			menuButton.gameObject.SetActive(isActive);
		}

		/// <summary>
		/// Must run after the input field exists, because the prefab is parented to it. The menu
		/// button gets the normal background colour and is hidden. The tick is tinted green and the
		/// cross the error colour.
		/// </summary>
		private void AddTickCrossButtons() {
			var buttonsGO = UnityEngine.Object.Instantiate(Resources.Load("UI/TickCrossButtons", typeof(GameObject))) as GameObject;
			buttonsGO.transform.SetParent(editLabelInputField.transform);

			// set the default background color to the hide/delete label button
			if (menuButton != null) {
				menuButton.transform.GetChild (0).GetComponent<Image> ().color = UITheme.btn_bg_normal_color.color;
				ShowMenuButton (false);
			}

			Transform tickInner = GetTickButton().transform.GetChild(0);
			Transform crossInner = GetCrossButton().transform.GetChild(0);

			tickInner.GetComponent<Image>().color = new Color(0f, 0.7f, 0f); // green
			crossInner.GetComponent<Image>().color = UITheme.Colors.error_color.color;
		}

		/// <summary>
		/// Goes through the virtual StopLabelEdit so that subclass commit logic runs.
		/// </summary>
		public void StopAllLabelEdits() {
			RoomLabelBase editedLabel = roomLabel.editedLabel;
			if (editedLabel != null && editedLabel.isEditing) editedLabel.StopLabelEdit();
		}

		//== Public Class Methods ======================================== 
		public Vector3 WorldToLabelBoundsSpace(Vector3 pt) {
			Transform transform = roomLabel.GetTransform();
			Vector3 dimHolderPos = transform.position;
			dimHolderPos.y = 0;
			pt.y = 0;
			pt = pt - (dimHolderPos);
			// Rotate the point to the -ve of the dim holder so we can check distance
			pt = Quaternion.Euler(0, transform.localEulerAngles.z, 0) * pt;

			// Convert to bounds space
			pt.x = pt.x / transform.localScale.x;
			pt.z = pt.z / transform.localScale.z;
			// Set back to world space
			pt = pt + dimHolderPos;
			return pt;
		}

		/// <summary>
		/// Inverse of WorldToLabelBoundsSpace: scale first, then rotate by the negated angle. With
		/// the same holder, (3,0,1) gives (1,0,1), then (2,0,4), then (4,0,4). The original y is
		/// not restored.
		/// </summary>
		public Vector3 LabelBoundsToWorldSpace (Vector3 pt) {
			Transform transform = roomLabel.GetTransform();
			Vector3 dimHolderPos = transform.position;
			dimHolderPos.y = 0;
			pt.y = 0;
			pt = pt - (dimHolderPos);
			pt.x = pt.x * transform.localScale.x;
			pt.z = pt.z * transform.localScale.z;
			// Rotate the point back by the dim holder's rotation
			pt = Quaternion.Euler(0, -transform.localEulerAngles.z, 0) * pt;

			// Set back to world space
			pt = pt + dimHolderPos;
			return pt;
		}
	}

	//== Metric Label ============================================================ 
	public class MetricLabel : RoomLabelBase {
		/// <summary>
		/// Tab appends units. _unitsPtr counts how many have been appended in the current edit, up
		/// to _unitCount, and is reset to 0 on stop.
		/// </summary>
		private int _unitCount = 2;
		private int _unitsPtr = 0;
		private RoomLabel _roomEntity;
		private Button _checkBtn;
		/// <summary>
		/// Searches the check button's children for its Text on each access; null when no button is
		/// held.
		/// </summary>
		private Text _checkBtnText { get { return _checkBtn != null ? _checkBtn.GetComponentInChildren<Text>() : null; } }

		//== Instance Properties ======================================== 
		public override RoomLabel roomLabel {
			get {
				return _roomEntity;
			}
		}

		/// <summary>
		/// Initialise must come before CreateLabel, because CreateLabel reads is3D through
		/// roomLabel. The label is registered in the room's labels and the entity cache, then
		/// filled from the stored dimension.
		/// </summary>
		public static MetricLabel CreateMetricLabel(RoomLabel _roomLabel) {
			BaseEntity entity = BaseEntity.Create();
			MetricLabel label = entity.AddComponent<MetricLabel>();

			label.Initialise (_roomLabel);
			_roomLabel.room.labels.Add (label);

			// Set Cached Components
			entity.cached.labelReference = label;

			label.CreateLabel("Metric_Dimension", true);
			label.UpdateText();

			return label;
		}

		public void Initialise(RoomLabel _roomLabel){
			_roomEntity = _roomLabel;
		}
		public override string GetStoredText() {
			return room.metricDimension.GetStringEquivalent(false);
		}

		/// <summary>
		/// Returns without editing when the RoomLabel reports an invalid dimension edit. Otherwise
		/// it starts the shared edit with the current text, limits input to numbers, hooks Tab
		/// cycling, and rebinds the keyboard key found as "Key 53" with its caption set to "m".
		/// </summary>
		public override void EditLabel() {
			if (roomLabel.IsInvalidDimensionEdit()) {
				return;
			}

			EditLabel(this, labelTMP.text);

			// Add event listener for on value change for tab button
			editLabelInputField.AddOnUpdateListener(delegate { TabCycle(); });
			editLabelInputField.AllowNumbersOnly();
			editLabelInputField.SetToNumberPadCustom();

			var osk = CameraController.self.onScreenKeyboard;

			GameObject key53GO = osk.GetSpecialKeyGO("Key 53");
			if (key53GO != null) {
				_checkBtn = key53GO.GetComponent<Button>();
				_checkBtn.onClick.RemoveAllListeners();
				_checkBtn.onClick.AddListener(delegate {
					osk.WriteSpecialKey(10);
				});
				_checkBtnText.text = "m";
			}
		}

		/// <summary>
		/// The field text is read before the base teardown destroys the field. A zero height or
		/// width shows a warning and that side falls back to the stored value. For example, stored
		/// height 3 width 4 and input width 5 height 0 give height 3 width 5. The value is
		/// committed, with undo, only if the input is non-empty and differs from the stored value.
		/// </summary>
		public override void StopLabelEdit() {
			if (!isEditing) {
				return;
			}

			string value = editLabelInputField.inputField.text;

			// Set dimensions
			MetricDimension metricDim = MetricDimension.Parse(value);
			MetricDimension storedVal = MetricDimension.Parse(GetStoredText());
			if (metricDim.height == 0 || metricDim.width == 0) {
				NotificationController.ShowNonPersistent("Invalid room dimension input.", "warning", UITheme.Colors.error_color.color);
			}
			if (metricDim.height == 0) metricDim.height = storedVal.height;
			if (metricDim.width == 0) metricDim.width = storedVal.width;

			if (!string.IsNullOrEmpty(value) && !storedVal.Equals(metricDim)) {
				UndoAction.Add(UndoType.ChangeRoomName, _roomEntity.room.gameObject);
				_roomEntity.room.metricDimension = metricDim;
			}

			// Remove event listener for on value change for tab button
			editLabelInputField.RemoveOnUpdateListener(delegate { TabCycle(); });
			CameraController.self.onScreenKeyboard.SetDefaultKey53Listener();
			_checkBtn = null;
			_unitsPtr = 0;

			roomLabel.RefreshRoomDimensions ();
			// Base teardown runs last, after the keyboard key, unit pointer and room dimensions
			// are reset.
			roomLabel.StopLabelEdit(this);
		}

		/// <summary>
		/// Runs on each field update and acts only on Tab while the field is focused. Typing 4,
		/// Tab, 3, Tab gives "4m", then "4m x ", then "4m x 3m". The second unit switches the check
		/// caption to a tick and restores the default key listener. Further Tabs only reset
		/// validation.
		/// </summary>
		private void TabCycle() {
			if (Input.GetKeyDown(KeyCode.Tab) || InputSimulate.GetKeyDown(KeyCode.Tab)) {
				if (editLabelInputField.inputField.isFocused) {
					editLabelInputField.ResetCharacterValidation();
					if (_unitsPtr == _unitCount) return;

					editLabelInputField.inputField.text += "m"; // add a metric unit after the number before it
					_unitsPtr++;

					if (_unitsPtr == _unitCount - 1) editLabelInputField.inputField.text += " x "; // add message after first unit

					// Move caret to end of input
					editLabelInputField.inputField.caretPosition = editLabelInputField.inputField.text.Length;

					// If at the end of dimension input, set tick mark
					if (_unitsPtr == _unitCount) {
						_checkBtnText.text = "✔";
						CameraController.self.onScreenKeyboard.SetDefaultKey53Listener();
					}
					editLabelInputField.AllowNumbersOnly();
				}
			}
		}

		/// <summary>
		/// Compares the two rooms by reference.
		/// </summary>
		public bool IsSameRoom (RoomLabel _roomLabel){
			return _roomLabel.room == _roomEntity.room;
		}
	}
}
