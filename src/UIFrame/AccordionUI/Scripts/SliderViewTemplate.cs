/*
 * Builds slider views and the view-data nodes that configure them. The static helpers add children
 * to a view node under the keys below. Create instantiates the template and fills the label, side
 * texts and side pictures, finding each by child name. It forces whole numbers for INT variables
 * or when a division entry is present, and adds KeyboardType to the value field when asked. Slider
 * and field then go to SliderViewInstance.Bind, which reads the range and unit.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AccordionUI
{
	// Draws a numeric setting as a slider. Its view data node holds the range and the look: unit, side texts,
	// side pictures and the number of divisions.
	public class SliderViewTemplate : ItemViewTemplate
	{
		/// <summary>
		/// SliderViewInstance.ShowRange reads the range, bounds and unit under these same keys.
		/// </summary>
		internal const string RangeKey = "float_range", MinKey = "min", MaxKey = "max", UnitKey = "unit";
		const string DivisionKey = "division";
		const string LeftTextKey = "left_text", RightTextKey = "right_text", LeftPhotoKey = "left_photo", RightPhotoKey = "right_photo";

		public static DataNode CreateViewData(float min, float max)
		{
			// The bounds are nested under a float_range child, which is where ShowRange looks for
			// them.
			DataNode node = DataNode.Create("SliderViewData"), range = DataNode.Create(RangeKey);
			node.AddChild(range);
			range.AddChild(FloatNode.CreateFloatNode(MinKey, min));
			range.AddChild(FloatNode.CreateFloatNode(MaxKey, max));
			return node;
		}

		public static void SetViewWithUnit(DataNode viewData, string unit)
		{
			viewData.AddChild(StringNode.CreateStringNode(UnitKey, unit));
		}

		public static void SetViewsWithSideTexts(DataNode viewData, string left, string right)
		{
			viewData.AddChild(StringNode.CreateStringNode(LeftTextKey, left));
			viewData.AddChild(StringNode.CreateStringNode(RightTextKey, right));
		}

		public static void SetViewWithSidePhoto(DataNode viewData, Sprite left, Sprite right)
		{
			viewData.AddChild(SpriteNode.CreateSpriteNode(LeftPhotoKey, left));
			viewData.AddChild(SpriteNode.CreateSpriteNode(RightPhotoKey, right));
		}

		public static void SetViewWithDivision(DataNode viewData, int division)
		{
			// Create checks only that this entry exists, which makes the slider whole-number; the
			// count itself is not read here.
			viewData.AddChild(IntNode.CreateIntNode(DivisionKey, division));
		}

		public override bool IsValidTemplate()
		{
			return template != null && template.GetComponentInChildren<Slider>(true) != null;
		}

		public override ViewInstance Create(VariableViewData data)
		{
			GameObject view = Object.Instantiate(template);
			view.SetActive(true);
			SliderViewInstance instance = ViewInstance.Create<SliderViewInstance>(view, data);
			Slider slider = view.GetComponentInChildren<Slider>(true);
			DataNode node = data.viewNode;

			Text label = view.transform.FindObject<Text>("Name");
			if (label != null)
				label.text = data.shownName;
			if (node != null)
			{
				if (node.HasChild<IntNode>(DivisionKey))
					slider.wholeNumbers = true;
				SetText(view, "LeftText", node, LeftTextKey);
				SetText(view, "RightText", node, RightTextKey);
				SetPhoto(view, "LeftIcon", node, LeftPhotoKey);
				SetPhoto(view, "RightIcon", node, RightPhotoKey);
			}
			// An INT variable always gets a whole-number slider, whatever its view data holds.
			if (data.varData.type == VAR_TYPE.INT)
				slider.wholeNumbers = true;

			InputField valueField = view.GetComponentInChildren<InputField>(true);
			// This uses the same keyboard_type entry and component as InputFieldTemplate, applied
			// to the slider's value field.
			if (valueField != null && node != null && node.HasChild<IntNode>(InputFieldTemplate.KeyboardTypeKey))
				valueField.gameObject.AddComponent<InputFieldTemplate.KeyboardType>().type = (TouchScreenKeyboardType)node.FindChild<IntNode>(InputFieldTemplate.KeyboardTypeKey).IntValue;
			// Bind comes last, so the label and wholeNumbers are set before its first UpdateView.
			instance.Bind(slider, valueField);
			return instance;
		}

		static void SetText(GameObject view, string name, DataNode node, string key)
		{
			Text text = view.transform.FindObject<Text>(name);
			if (text == null)
				return;
			// The text object is shown only when its entry exists, so an unused side label stays
			// hidden. A template without a child of that name is skipped.
			bool has = node.HasChild<StringNode>(key);
			text.gameObject.SetActive(has);
			if (has)
				text.text = node.FindChild<StringNode>(key).StrValue;
		}

		static void SetPhoto(GameObject view, string name, DataNode node, string key)
		{
			Image image = view.transform.FindObject<Image>(name);
			if (image == null)
				return;
			// Works like SetText, but for a sprite entry and an Image.
			bool has = node.HasChild<SpriteNode>(key);
			image.gameObject.SetActive(has);
			if (has)
				image.sprite = node.FindChild<SpriteNode>(key).sprite;
		}
	}
}
