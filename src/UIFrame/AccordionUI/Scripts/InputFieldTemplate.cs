/*
 * Shows a setting as an editable text field and writes the edited text back according to the
 * variable's VAR_TYPE. Create instantiates the template and sets its label. When the view data
 * names a keyboard type, Create attaches KeyboardType; Bind then hooks onEndEdit. After an edit
 * the text is parsed and stored, then the field is redrawn from the stored value, and only then
 * are listeners told. Float values are shown multiplied by SettingsController.UnitFactor for the
 * variable's key.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws a setting as an input field (text, or a number for int and float variables). The view data may
	// name the touch keyboard to open on mobile.
	public class InputFieldTemplate : ItemViewTemplate
	{
		internal const string KeyboardTypeKey = "keyboard_type";

		public static void SetTouchKeyboardType(DataNode viewData, TouchScreenKeyboardType type)
		{
			// Stored as an int child; Create reads it back and casts it to
			// TouchScreenKeyboardType.
			viewData.AddChild(IntNode.CreateIntNode(KeyboardTypeKey, (int)type));
		}

		// Opens the touch keyboard of the given type when its input field is selected on a touch device.
		internal class KeyboardType : MonoBehaviour, ISelectHandler
		{
			internal TouchScreenKeyboardType type;
			TouchScreenKeyboard keyboard;

			/// <summary>
			/// The keyboard opens with the field's current text.
			/// </summary>
			public void OnSelect(BaseEventData eventData)
			{
				InputField field = GetComponent<InputField>();
				if (field != null && TouchScreenKeyboard.isSupported)
					keyboard = TouchScreenKeyboard.Open(field.text, type);
			}

			/// <summary>
			/// Polled every frame while a keyboard is open. The keyboard's text is copied into the
			/// field, and once the keyboard closes onEndEdit is invoked by hand, so the value is
			/// stored the same way as a desktop edit.
			/// </summary>
			void Update()
			{
				if (keyboard == null)
					return;
				InputField field = GetComponent<InputField>();
				field.text = keyboard.text;
				if (!keyboard.active)
				{
					keyboard = null;
					field.onEndEdit.Invoke(field.text);
				}
			}
		}

		class InputFieldViewInstance : ViewInstance
		{
			internal InputField field;

			internal void Bind(InputField field)
			{
				this.field = field;
				// Storing before redrawing makes rejected text snap back. For example, "abc" in an
				// int field fails to parse, nothing is stored, and the old number is shown again.
				field.onEndEdit.AddListener(text =>
				{
					Store(text);
					UpdateView();
					SafeValueChangedInvoke(field);
				});
				UpdateView();
			}

			VAR_TYPE type { get { return drawableVariable.varData.type; } }

			// The setting's value as its data node holds it.
			string CurrentText()
			{
				FloatNode f = drawableVariable.dataValueNode as FloatNode;
				StringNode str = drawableVariable.dataValueNode as StringNode;
				switch (type)
				{
					case VAR_TYPE.INT: return DropdownViewTemplate.GetValue(drawableVariable).ToString(CultureInfo.InvariantCulture);
					// Floats are shown in the display unit with at most two decimals. For example,
					// a shown value of 1.23456 appears as "1.23".
					case VAR_TYPE.FLOAT: return (f != null ? f.FloatValue * SettingsController.UnitFactor(drawableVariable.varData.key) : drawableVariable.numValue).ToString("0.##", CultureInfo.InvariantCulture);
					// A null string is shown as an empty field.
					default: return (str != null ? str.StrValue : drawableVariable.stringValue) ?? string.Empty;
				}
			}

			void Store(string text)
			{
				switch (type)
				{
					case VAR_TYPE.INT:
						int i;
						// Parsing uses the invariant culture, so "1.5" parses as a float while
						// "1,5" fails. Text that fails to parse leaves the value unchanged.
						if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
						{
							drawableVariable.intValue = i;
							IntNode node = drawableVariable.dataValueNode as IntNode;
							if (node != null)
								node.IntValue = i;
						}
						break;
					case VAR_TYPE.FLOAT:
						float f;
						if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && !drawableVariable.SetFloat(f))
							drawableVariable.SetUnconvertedValue(f);
						break;
					default:
						// Text variables store the text exactly as typed, with no parsing.
						drawableVariable.stringValue = text;
						StringNode str = drawableVariable.dataValueNode as StringNode;
						if (str != null)
							str.StrValue = text;
						break;
				}
			}

			public override void UpdateView()
			{
				// Setting the text without notification keeps the redraw from running onEndEdit
				// again.
				field.SetTextWithoutNotify(CurrentText());
				field.interactable = drawableVariable.interactable;
			}

			public override void ResetValue()
			{
				// Reset only redraws from the stored value, so no change event is raised.
				UpdateView();
			}

			public override void SetInteractableState(bool state)
			{
				drawableVariable.interactable = state;
				field.interactable = state;
			}

			/// <summary>
			/// Unlike the toggle-based views, this one reports focus while the user is typing.
			/// </summary>
			public override bool IsFocused() { return field.isFocused; }
		}

		public override bool IsValidTemplate()
		{
			return template != null && template.GetComponentInChildren<InputField>(true) != null;
		}

		public override ViewInstance Create(VariableViewData data)
		{
			GameObject view = Object.Instantiate(template);
			view.SetActive(true);
			InputFieldViewInstance instance = ViewInstance.Create<InputFieldViewInstance>(view, data);
			Text label = view.transform.FindObject<Text>("Name");
			if (label != null)
				label.text = data.shownName;
			InputField field = view.GetComponentInChildren<InputField>(true);
			// KeyboardType is attached only when the view data holds the keyboard_type entry.
			if (data.viewNode != null && data.viewNode.HasChild<IntNode>(KeyboardTypeKey))
				field.gameObject.AddComponent<KeyboardType>().type = (TouchScreenKeyboardType)data.viewNode.FindChild<IntNode>(KeyboardTypeKey).IntValue;
			instance.Bind(field);
			return instance;
		}
	}
}
