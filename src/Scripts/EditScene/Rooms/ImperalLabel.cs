/*
 * Shows and edits a room's imperial width-by-height dimension as a room label. The static factory
 * builds the entity, registers it with the room and fills in the stored text. Editing allows
 * numbers only, and each Tab press adds the next unit marker. Stopping parses the typed text,
 * fills zero parts from the stored dimension and saves with an undo entry only when the value
 * changed. _unitsPtr is shared by TabCycle and StopLabelEdit.
 */
using Walkthrough2D;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

namespace Walkthrough2D {
	public class ImperialLabel : RoomLabelBase {
		private Button _checkBtn;
		private Text _checkBtnText { get { return _checkBtn != null ? _checkBtn.GetComponentInChildren<Text>() : null; } }

		/// <summary>
		/// Unit markers in the order TabCycle adds them: feet, inches, then the width/height
		/// separator.
		/// </summary>
		public string[] units = new string[] { "'", "\"", "x" };
		/// <summary>
		/// Counts from 0 to 5 over one edit; values above 2 wrap back to an index by subtracting
		/// units.Length.
		/// </summary>
		private int _unitsPtr;

		private RoomLabel _roomEntity;
		override public RoomLabel roomLabel {
			get { return _roomEntity; }
		}

		public static ImperialLabel CreateImperialLabel(RoomLabel _roomLabel) {
			var baseEntity = BaseEntity.Create();
			var imperialName = baseEntity.AddComponent<ImperialLabel>();
			imperialName.Initialise(_roomLabel);
			_roomLabel.room.labels.Add(imperialName);
			baseEntity.cached.labelReference = imperialName;
			imperialName.CreateLabel("Imperial_Dimension", true);
			imperialName.UpdateText();
			return imperialName;
		}
		public void Initialise(RoomLabel _roomLabel) {
			_roomEntity = _roomLabel;
		}

		public override string GetStoredText() {
			var text = room.imperialDimension.GetStringEquivalent();
			return text;
		}

		public override void EditLabel() {
			if (roomLabel.IsInvalidDimensionEdit()) {
				return;
			}
			EditLabel(this, labelTMP.text);
			editLabelInputField.AddOnUpdateListener(TabCycle);
			editLabelInputField.AllowNumbersOnly();
			editLabelInputField.SetToNumberPadCustom();
			var osk = CameraController.self.onScreenKeyboard;

			// The on-screen key "Key 53" has its listeners replaced so that it writes special key
			// 10, and its caption shows the next unit; TabCycle restores the default listener once
			// all units are in.
			var spaceKey = osk.GetSpecialKeyGO("Key 53");
			if (spaceKey != null) {
				_checkBtn = spaceKey.GetComponent<Button>();
				_checkBtn.onClick.RemoveAllListeners();
				_checkBtn.onClick.AddListener(() => osk.WriteSpecialKey(10));
				_checkBtnText.text = units[0];
			}
		}

		public override void StopLabelEdit() {
			if (isEditing) {
				var text = editLabelInputField.inputField.text;
				var newDimension = ImperialDimension.Parse(text);
				var existingDimension = ImperialDimension.Parse(GetStoredText());

				// Warns when both height parts or both width parts are zero, but carries on with
				// the zeros replaced below.
				if (newDimension.h_inches == 0f && newDimension.h_feet == 0f || newDimension.w_feet == 0f && newDimension.w_inches == 0f) {
					NotificationController.ShowNonPersistent("Invalid room dimension input.", "warning", UITheme.Colors.error_color.color);
				}

				if (newDimension.w_feet == 0f) { newDimension.w_feet = existingDimension.w_feet; }
				if (newDimension.w_inches == 0f) { newDimension.w_inches = existingDimension.w_inches; }

				if (newDimension.h_feet == 0f) { newDimension.h_feet = existingDimension.h_feet; }
				if (newDimension.h_inches == 0f) { newDimension.h_inches = existingDimension.h_inches; }




				// Empty or unchanged input leaves the room and the undo history untouched.
				if (!string.IsNullOrEmpty(text) && !existingDimension.Equals(newDimension)) {
					UndoAction.Add(UndoType.ChangeRoomName, _roomEntity.room.gameObject);
					_roomEntity.room.imperialDimension = newDimension;
				}

				editLabelInputField.RemoveOnUpdateListener(TabCycle);
				// Reset so the next edit starts again at feet.
				_unitsPtr = 0;
				roomLabel.RefreshRoomDimensions();
				roomLabel.StopLabelEdit(this);
			}
		}
		private void TabCycle() {
			if (Input.GetKeyDown(KeyCode.Tab) || InputSimulate.GetKeyDown(KeyCode.Tab)) {
				if (editLabelInputField.inputField.isFocused) {
					editLabelInputField.ResetCharacterValidation();
					// All five markers are already in, so further Tabs do nothing.
					if (_unitsPtr == (units.Length + 2)) {
						_checkBtnText.text = "✔";
						CameraController.self.onScreenKeyboard.SetDefaultKey53Listener();
						return;
					}
					// Example: Tab adds ', the next Tab adds " and then x (see below), then ',
					// then " and ptr reaches 5, giving input like 12' 6" x 10' 4".
					editLabelInputField.inputField.text += units[_unitsPtr > 2 ? _unitsPtr - units.Length : _unitsPtr] + " ";
					_unitsPtr++;
					if (_unitsPtr == units.Length - 1) {
						editLabelInputField.inputField.text += units[_unitsPtr] + " ";
						_unitsPtr++;
					}
					_checkBtnText.text = units[_unitsPtr > 2 ? _unitsPtr - units.Length : _unitsPtr];
					editLabelInputField.inputField.caretPosition = editLabelInputField.inputField.text.Length;
					if (_unitsPtr == (units.Length + 2)) {
						_checkBtnText.text = "✔";
						CameraController.self.onScreenKeyboard.SetDefaultKey53Listener();
					}
					editLabelInputField.AllowNumbersOnly();
				}
			}
		}

		public bool IsSameRoom(RoomLabel _roomLabel) {
			return _roomLabel.room == _roomEntity.room;
		}
	}
}
