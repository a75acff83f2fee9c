/*
 * Binds a Slider and an optional InputField to one numeric setting. Bind puts a PointerRelay on
 * the slider and listens to both controls. A slider change stores the value, echoes it into the
 * field and notifies listeners. A field edit strips the unit, parses the number and moves the
 * slider. UpdateView reads the range and unit from the view node before the value. Float values
 * are shown multiplied by SettingsController.UnitFactor and are divided back when stored.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AccordionUI
{
	// A numeric setting shown as a slider with a typed-value field; pointer and drag events of the slider are
	// passed on to listeners with the variable.
	[Serializable]
	public class SliderViewInstance : ViewInstance
	{
		public delegate void SliderPointerDownDelegate(VariableViewData variable);
		public delegate void SliderPointerUpDelegate(VariableViewData variable);
		public delegate void SliderDragStartDelegate(VariableViewData variable);
		public delegate void SliderDraggingDelegate(VariableViewData variable);
		public delegate void SliderEndDragDelegate(VariableViewData variable);

		event SliderPointerDownDelegate onPointerDown;
		event SliderPointerUpDelegate onPointerUp;
		event SliderDragStartDelegate onDragStart;
		event SliderDraggingDelegate onDragging;
		event SliderEndDragDelegate onEndDrag;

		/// <summary>
		/// Removing the listener before adding it means a listener added twice is still called only
		/// once.
		/// </summary>
		public void AddSliderPointerDownListener(SliderPointerDownDelegate listener) { onPointerDown -= listener; onPointerDown += listener; }
		public void RemoveSliderPointerDownListener(SliderPointerDownDelegate listener) { onPointerDown -= listener; }
		public void AddSliderPointerUpListener(SliderPointerUpDelegate listener) { onPointerUp -= listener; onPointerUp += listener; }
		public void RemoveSliderPointerUpListener(SliderPointerUpDelegate listener) { onPointerUp -= listener; }
		public void AddSliderDragStartListener(SliderDragStartDelegate listener) { onDragStart -= listener; onDragStart += listener; }
		public void RemoveSliderDragStartListener(SliderDragStartDelegate listener) { onDragStart -= listener; }
		public void AddSliderDraggingListener(SliderDraggingDelegate listener) { onDragging -= listener; onDragging += listener; }
		public void RemoveSliderDraggingListener(SliderDraggingDelegate listener) { onDragging -= listener; }
		public void AddSliderEndDragListener(SliderEndDragDelegate listener) { onEndDrag -= listener; onEndDrag += listener; }
		public void RemoveSliderEndDragListener(SliderEndDragDelegate listener) { onEndDrag -= listener; }

		/// <summary>
		/// The five slider events are cleared as well as the base listeners.
		/// </summary>
		public override void RemoveAllListeners()
		{
			base.RemoveAllListeners();
			onPointerDown = null;
			onPointerUp = null;
			onDragStart = null;
			onDragging = null;
			onEndDrag = null;
		}

		// Relays the slider's pointer and drag events to the instance.
		class PointerRelay : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
		{
			internal SliderViewInstance owner;
			/// <summary>
			/// Each handler forwards the event with the bound variable, and only when that event
			/// has listeners.
			/// </summary>
			public void OnPointerDown(PointerEventData eventData) { if (owner.onPointerDown != null) owner.onPointerDown(owner.drawableVariable); }
			public void OnPointerUp(PointerEventData eventData) { if (owner.onPointerUp != null) owner.onPointerUp(owner.drawableVariable); }
			public void OnBeginDrag(PointerEventData eventData) { if (owner.onDragStart != null) owner.onDragStart(owner.drawableVariable); }
			public void OnDrag(PointerEventData eventData) { if (owner.onDragging != null) owner.onDragging(owner.drawableVariable); }
			public void OnEndDrag(PointerEventData eventData) { if (owner.onEndDrag != null) owner.onEndDrag(owner.drawableVariable); }
		}

		internal Slider slider;
		internal InputField valueField;
		internal string unit = string.Empty;
		bool showing;

		internal void Bind(Slider slider, InputField valueField)
		{
			this.slider = slider;
			this.valueField = valueField;
			// The relay sits on the slider's own object, so it receives the pointer and drag
			// events aimed at the slider.
			slider.gameObject.AddComponent<PointerRelay>().owner = this;
			slider.onValueChanged.AddListener(value =>
			{
				// Value changes raised while UpdateView applies the range are ignored, so they are
				// never stored as user input.
				if (showing)
					return;
				Store(value);
				ShowValue();
				SafeValueChangedInvoke(slider);
			});
			if (valueField != null)
			{
				valueField.onEndEdit.AddListener(text =>
				{
					float value;
					// The unit is stripped before parsing. For example, "12.5%" with unit "%"
					// parses as 12.5. Setting slider.value clamps it to the range and, when the
					// value changes, runs the listener above, which stores it. Text that cannot be
					// parsed is replaced by the slider's current value.
					string number = unit.Length > 0 ? text.Replace(unit, string.Empty) : text;
					if (float.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
						slider.value = value;
					else
						ShowValue();
				});
			}
			UpdateView();
		}

		// The setting's value as its data node holds it, in the unit shown.
		float CurrentValue()
		{
			FloatNode node = drawableVariable.dataValueNode as FloatNode;
			if (drawableVariable.varData.type == VAR_TYPE.INT)
				return DropdownViewTemplate.GetValue(drawableVariable);
			// Ints are read as they are. Floats are converted from the node into the shown unit:
			// with a factor of 100, a node value of 0.5 puts the slider at 50.
			return node != null ? node.FloatValue * SettingsController.UnitFactor(drawableVariable.varData.key) : drawableVariable.numValue;
		}

		void Store(float value)
		{
			if (drawableVariable.varData.type == VAR_TYPE.INT)
			{
				// A slider position is rounded to the nearest int before an int setting stores it.
				drawableVariable.intValue = Mathf.RoundToInt(value);
				IntNode node = drawableVariable.dataValueNode as IntNode;
				if (node != null)
					node.IntValue = drawableVariable.intValue;
			}
			else
			{
				// This is the reverse of CurrentValue: with a factor of 100, moving the slider to
				// 60 stores 0.6 in the node.
				drawableVariable.SetUnconvertedValue(value);
				FloatNode node = drawableVariable.dataValueNode as FloatNode;
				if (node != null)
					node.SetFloat(value / SettingsController.UnitFactor(drawableVariable.varData.key));
			}
		}

		void ShowValue()
		{
			if (valueField != null)
				valueField.SetTextWithoutNotify(slider.value.ToString(slider.wholeNumbers ? "0" : "0.##", CultureInfo.InvariantCulture) + unit);
		}

		// The range and unit of the view data (the settings give them anew when the unit of measurement changes).
		void ShowRange()
		{
			DataNode node = drawableVariable.viewNode;
			if (node == null)
				return;
			// A missing min or max leaves the slider's current bound in place.
			DataNode range = node.FindChild<DataNode>(SliderViewTemplate.RangeKey);
			if (range.HasChild<FloatNode>(SliderViewTemplate.MinKey))
				slider.minValue = range.FindChild<FloatNode>(SliderViewTemplate.MinKey).FloatValue;
			if (range.HasChild<FloatNode>(SliderViewTemplate.MaxKey))
				slider.maxValue = range.FindChild<FloatNode>(SliderViewTemplate.MaxKey).FloatValue;
			if (node.HasChild<StringNode>(SliderViewTemplate.UnitKey))
				unit = node.FindChild<StringNode>(SliderViewTemplate.UnitKey).StrValue;
		}

		public override void UpdateView()
		{
			showing = true;     // a range that clamps the value shown is no value set by the user
			// The range is applied before the value, so the value is clamped to the new range and
			// not the old one.
			ShowRange();
			slider.SetValueWithoutNotify(CurrentValue());
			showing = false;
			slider.interactable = drawableVariable.interactable;
			// The field is refreshed last so that it shows the value after clamping.
			ShowValue();
		}

		public override void ResetValue()
		{
			// Reset only redraws from the stored value.
			UpdateView();
		}

		public override void SetInteractableState(bool state)
		{
			drawableVariable.interactable = state;
			slider.interactable = state;
			if (valueField != null)
				valueField.interactable = state;
		}

		public override bool IsFocused()
		{
			// Only the typed-value field can hold focus; without a field this is always false.
			return valueField != null && valueField.isFocused;
		}
	}
}
