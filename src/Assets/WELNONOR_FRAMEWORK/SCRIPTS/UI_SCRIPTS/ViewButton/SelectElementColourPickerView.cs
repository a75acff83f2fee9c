/*
 * Builds a vertical panel with a preview swatch and three sliders from 0 to 1 for red, green and
 * blue, all starting at 1, so the preview starts white. Any slider change reads all three sliders
 * into an opaque colour, paints the preview and raises OnColorChanged. Create builds the panel;
 * Destroy removes the event's listeners and the GameObject.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Colour section of a selection-menu view handler: red, green and blue sliders whose colour is sent through
// picker.OnColorChanged (CameraController.ChangeColorOfSelectedObject listens to it).
public class SelectElementColourPickerView
{
	[Serializable]
	public class ColorChangedEvent : UnityEvent<Color> { }

	public class ColourPicker : MonoBehaviour
	{
		public ColorChangedEvent OnColorChanged = new ColorChangedEvent();
		/// <summary>
		/// Index 0 is red, 1 green, 2 blue, in the order of CHANNEL_NAMES.
		/// </summary>
		internal Slider[] channels = new Slider[3];
		internal Image preview;

		internal void OnChannelChanged(float value)
		{
			// The slider's own value is not used; all three are read, and alpha is always 1.
			Color color = new Color(channels[0].value, channels[1].value, channels[2].value, 1f);
			if (preview != null)
				preview.color = color;
			OnColorChanged.Invoke(color);
		}
	}

	private static readonly string[] CHANNEL_NAMES = { "R", "G", "B" };
	private const float ROW_HEIGHT = 30f;
	private const float SPACING = 10f;

	public GameObject go { get; private set; }
	public ColourPicker picker { get; private set; }

	public static SelectElementColourPickerView Create()
	{
		SelectElementColourPickerView view = new SelectElementColourPickerView();
		view.go = new GameObject("SelectElementColourPickerView");
		view.go.AddComponent<RectTransform>();
		VerticalLayoutGroup layout = view.go.AddComponent<VerticalLayoutGroup>();
		layout.spacing = SPACING;
		layout.padding = new RectOffset(15, 15, 15, 15);
		layout.childControlWidth = true;
		layout.childForceExpandHeight = false;

		ColourPicker picker = view.go.AddComponent<ColourPicker>();
		GameObject previewGO = new GameObject("Preview");
		previewGO.AddComponent<RectTransform>().SetParent(view.go.transform);
		previewGO.AddComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
		picker.preview = previewGO.AddComponent<Image>();
		picker.preview.color = Color.white;

		for (int i = 0; i < CHANNEL_NAMES.Length; i++)
		{
			GameObject sliderGO = new GameObject(CHANNEL_NAMES[i]);
			sliderGO.AddComponent<RectTransform>().SetParent(view.go.transform);
			sliderGO.AddComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
			Slider slider = sliderGO.AddComponent<Slider>();
			slider.minValue = 0f;
			slider.maxValue = 1f;
			// Sets the start value without raising onValueChanged, so building the panel sends no
			// colour.
			slider.SetValueWithoutNotify(1f);
			slider.onValueChanged.AddListener(picker.OnChannelChanged);
			picker.channels[i] = slider;
		}
		view.picker = picker;
		return view;
	}

	public void Destroy()
	{
		if (picker != null)
			picker.OnColorChanged.RemoveAllListeners();
		if (go != null)
		{
			// Destroy takes effect at the end of the frame; detaching first takes the panel out of
			// its parent's layout at once.
			go.transform.SetParent(null);
			UnityEngine.Object.Destroy(go);
		}
		go = null;
		picker = null;
	}
}
