/*
 * Shows an int setting as a set of exclusive toggles. ToggleViewTemplate.CreateView supplies the
 * template's first toggle to Bind. Bind puts a ToggleGroup on that toggle's parent and clones the
 * toggle for each further option. Each toggle stores its option's ID as the value when it turns
 * on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws an int setting as radio buttons, one toggle per option of its view data (laid out as for
	// DropdownViewTemplate). The template's first toggle is the pattern of the option toggles.
	public class RadioButtonsTemplate : ItemViewTemplate
	{
		class RadioButtonsViewInstance : ViewInstance
		{
			readonly List<Toggle> toggles = new List<Toggle>();
			List<KeyValuePair<string, int>> options;

			internal void Bind(Toggle pattern)
			{
				options = DropdownViewTemplate.GetOptions(drawableVariable.viewNode);
				// Because the pattern and its clones share one parent, they share this group, and
				// turning one toggle on turns the others off.
				ToggleGroup group = UIHelper.AddOrGet<ToggleGroup>(pattern.transform.parent.gameObject);
				for (int i = 0; i < options.Count; i++)
				{
					Toggle toggle = i == 0 ? pattern : Object.Instantiate(pattern.gameObject, pattern.transform.parent).GetComponent<Toggle>();
					toggle.onValueChanged.RemoveAllListeners();
					toggle.group = group;
					Text text = toggle.GetComponentInChildren<Text>(true);
					if (text != null)
						text.text = options[i].Key;
					int value = options[i].Value;
					toggle.onValueChanged.AddListener(isOn =>
					{
						// When the choice switches from A to B, the group sends false to A and
						// true to B. Only B's event stores a value, so the value is written once.
						if (!isOn)
							return;
						DropdownViewTemplate.SetValue(drawableVariable, value);
						SafeValueChangedInvoke(toggle);
					});
					toggles.Add(toggle);
				}
				if (options.Count == 0)
					pattern.gameObject.SetActive(false);
				UpdateView();
			}

			public override void UpdateView()
			{
				int value = DropdownViewTemplate.GetValue(drawableVariable);
				for (int i = 0; i < toggles.Count; i++)
				{
					// A value that matches no option leaves every toggle off.
					toggles[i].SetIsOnWithoutNotify(options[i].Value == value);
					toggles[i].interactable = drawableVariable.interactable;
				}
			}

			public override void ResetValue()
			{
				int value = DropdownViewTemplate.GetValue(drawableVariable);
				int index = options.FindIndex(o => o.Value == value);
				// Assigning isOn raises the change, and the group turns the other toggles off. A
				// value that matches no option changes nothing.
				if (index >= 0)
					toggles[index].isOn = true;
			}

			public override void SetInteractableState(bool state)
			{
				drawableVariable.interactable = state;
				foreach (Toggle toggle in toggles)
					toggle.interactable = state;
			}

			public override bool IsFocused() { return false; }
		}

		public override bool IsValidTemplate()
		{
			return ToggleViewTemplate.HasToggle(template);
		}

		public override ViewInstance Create(VariableViewData data)
		{
			return ToggleViewTemplate.CreateView<RadioButtonsViewInstance>(template, data, (instance, toggle) => instance.Bind(toggle));
		}
	}
}
