/*
 * Shows a bool setting as one toggle, and holds the view construction shared by the radio-button
 * and check-box templates. CreateView instantiates the template, sets its label and passes the
 * first Toggle found to a bind callback. The toggle's listener writes isOn to both boolValue and
 * the variable's BoolNode, when there is one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws a bool setting as a toggle.
	public class ToggleViewTemplate : ItemViewTemplate
	{
		class ToggleViewInstance : ViewInstance
		{
			internal Toggle toggle;

			internal void Bind(Toggle toggle)
			{
				this.toggle = toggle;
				toggle.onValueChanged.AddListener(isOn =>
				{
					drawableVariable.boolValue = isOn;
					BoolNode node = drawableVariable.dataValueNode as BoolNode;
					if (node != null)
						node.BoolValue = isOn;
					SafeValueChangedInvoke(toggle);
				});
				UpdateView();
			}

			public override void UpdateView()
			{
				// The view is redrawn from boolValue without notification, so no write-back
				// happens.
				toggle.SetIsOnWithoutNotify(drawableVariable.boolValue);
				toggle.interactable = drawableVariable.interactable;
			}

			public override void ResetValue()
			{
				BoolNode node = drawableVariable.dataValueNode as BoolNode;
				// Reset prefers the node's value. Assigning isOn with notification runs the
				// listener when the state changes, which writes the value back to both places.
				toggle.isOn = node != null ? node.BoolValue : drawableVariable.boolValue;
			}

			public override void SetInteractableState(bool state)
			{
				drawableVariable.interactable = state;
				toggle.interactable = state;
			}

			public override bool IsFocused() { return false; }
		}

		public override bool IsValidTemplate()
		{
			return HasToggle(template);
		}

		// A template for the toggle-based views: it holds a toggle.
		internal static bool HasToggle(GameObject template)
		{
			// The search includes inactive children, so a hidden toggle still makes a template
			// valid.
			return template != null && template.GetComponentInChildren<Toggle>(true) != null;
		}

		public override ViewInstance Create(VariableViewData data)
		{
			return CreateView<ToggleViewInstance>(template, data, (instance, toggle) => instance.Bind(toggle));
		}

		// Makes a toggle-based view from the template: named after the setting, its first toggle bound to the instance.
		internal static T CreateView<T>(GameObject template, VariableViewData data, System.Action<T, Toggle> bind) where T : ViewInstance, new()
		{
			GameObject view = Object.Instantiate(template);
			view.SetActive(true);
			T instance = ViewInstance.Create<T>(view, data);
			Text label = view.transform.FindObject<Text>("Name");
			if (label != null)
				label.text = data.shownName;
			bind(instance, view.GetComponentInChildren<Toggle>(true));
			return instance;
		}
	}
}
