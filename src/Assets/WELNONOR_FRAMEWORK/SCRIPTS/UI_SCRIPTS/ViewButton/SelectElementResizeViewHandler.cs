/*
 * Shows one editable row for each size that the given SizeEvaluator.Properties holds, and reports
 * each entered value, in metres and within that size's range, to the callback given with
 * SetResizeData. The properties are stored first and the rows are built once GenerateMainContent
 * has made the content. Later updates only rewrite the field texts when the set of sizes is
 * unchanged; otherwise the rows are rebuilt. CleanContents destroys the rows but keeps the
 * properties and callback for the next build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

// "Resize" section of the selection menu: one row (name and input field, in the user's unit) for each size of the
// selected object or opening. SelectionMenuDelegate3D fills the sizes and says what an entered value does.
[CreateAssetMenu(fileName = "SelectElementResizeViewHandler", menuName = "Select Elements/Resize", order = 102)]
[Serializable] public class SelectElementResizeViewHandler : SelectElementViewHandler
{
	private const float ROW_HEIGHT = 40f;

	[NonSerialized] private SizeEvaluator.Properties _properties;
	[NonSerialized] private Action<SizeEvaluator.SIZE, float> _onValueEntered;
	/// <summary>
	/// One field per size tag; its keys are also what UpdateResizeData compares with to tell
	/// whether the set of sizes changed.
	/// </summary>
	[NonSerialized] private Dictionary<SizeEvaluator.SIZE, InputField> _fields = new Dictionary<SizeEvaluator.SIZE, InputField>();
	[NonSerialized] private RectTransform _content;

	protected override bool hasMainContent
	{
		get { return true; }
	}

	internal void SetResizeData(SizeEvaluator.Properties properties, Action<SizeEvaluator.SIZE, float> onValueEntered)
	{
		_onValueEntered = onValueEntered;
		UpdateResizeData(properties);
	}

	// Shows new sizes in the fields that exist; rebuilds the rows when the set of sizes changed.
	internal void UpdateResizeData(SizeEvaluator.Properties properties)
	{
		_properties = properties;
		// Before the content exists only the properties are kept; GenerateMainContent builds the
		// rows from them.
		if (_content == null)
			return;
		List<SizeEvaluator.Value> values = GetValues(properties);
		// Same count and every tag present means the same set; e.g. fields for width and height,
		// then properties that also hold depth, gives 3 against 2 and a rebuild.
		bool sameRows = values.Count == _fields.Count && values.TrueForAll(v => _fields.ContainsKey(v.tag));
		if (!sameRows)
		{
			BuildRows();
			return;
		}
		foreach (SizeEvaluator.Value v in values)
			_fields[v.tag].SetTextWithoutNotify(FormatValue(v.value));
	}

	protected override RectTransform GenerateMainContent()
	{
		GameObject go = new GameObject("ResizeContent");
		_content = go.AddComponent<RectTransform>();
		VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(15, 15, 10, 10);
		layout.spacing = 5f;
		layout.childControlWidth = true;
		layout.childForceExpandHeight = false;
		BuildRows();
		return _content;
	}

	private void BuildRows()
	{
		// Needs _content, which exists in both calling paths; the old rows and their dictionary
		// entries go first.
		Utils.DestroyChildren(_content.gameObject);
		_fields.Clear();
		foreach (SizeEvaluator.Value v in GetValues(_properties))
		{
			// A local copy of the tag for the listener to capture, so each field reports its own
			// size.
			SizeEvaluator.SIZE tag = v.tag;
			GameObject row = new GameObject(tag.ToString());
			row.AddComponent<RectTransform>().SetParent(_content);
			row.AddComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
			row.AddComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;

			GameObject labelGO = new GameObject("Name");
			labelGO.AddComponent<RectTransform>().SetParent(row.transform);
			Text label = labelGO.AddComponent<Text>();
			label.text = GetLabel(tag);
			ApplyTextTheme.ApplyB1(label);

			GameObject fieldGO = new GameObject("Value");
			fieldGO.AddComponent<RectTransform>().SetParent(row.transform);
			InputField field = fieldGO.AddComponent<InputField>();
			GameObject textGO = new GameObject("Text", typeof(RectTransform));
			textGO.transform.SetParent(fieldGO.transform, false);
			RectTransform textRect = (RectTransform)textGO.transform;
			textRect.anchorMin = Vector2.zero;
			textRect.anchorMax = Vector2.one;
			textRect.offsetMin = Vector2.zero;
			textRect.offsetMax = Vector2.zero;
			field.textComponent = textGO.AddComponent<Text>();
			ApplyTextTheme.ApplyB1(field.textComponent);
			field.SetTextWithoutNotify(FormatValue(v.value));
			field.onEndEdit.AddListener(text => OnFieldEndEdit(tag, text));
			// The indexer overwrites, so a repeated tag keeps only its last field.
			_fields[tag] = field;
		}
	}

	private void OnFieldEndEdit(SizeEvaluator.SIZE tag, string text)
	{
		float shown;
		if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out shown))
		{
			// An unreadable entry re-shows the stored sizes, which puts the field's text back.
			UpdateResizeData(_properties);
			return;
		}
		float metres = UnitConversionController.Instance.GetBaseMeasurement(shown);
		SizeEvaluator.Value v = GetValues(_properties).Find(x => x.tag == tag);
		// Clamped in metres to the size's range, e.g. min 0.5, max 2, entered 3 gives 2; a tag no
		// longer in the properties passes unclamped.
		if (v != null)
			metres = Mathf.Clamp(metres, v.min, v.max);
		// The field keeps the typed text; it changes only when UpdateResizeData is called again.
		if (_onValueEntered != null)
			_onValueEntered(tag, metres);
	}

	private static string FormatValue(float metres)
	{
		UnitConversionController units = UnitConversionController.Instance;
		return units.GetConvertedValue(metres).ToString("F" + units.decimalPlaces, CultureInfo.InvariantCulture);
	}

	private static string GetLabel(SizeEvaluator.SIZE tag)
	{
		switch (tag)
		{
			case SizeEvaluator.SIZE.WIDTH: return "Width";
			case SizeEvaluator.SIZE.HEIGHT: return "Height";
			case SizeEvaluator.SIZE.DEPTH: return "Depth";
			case SizeEvaluator.SIZE.TOPDISTANCE: return "Top";
			case SizeEvaluator.SIZE.BOTTOMDISTANCE: return "Bottom";
			case SizeEvaluator.SIZE.LEFTSIDEDISTANCE: return "Left";
			case SizeEvaluator.SIZE.RIGHTSIDEDISTANCE: return "Right";
			case SizeEvaluator.SIZE.PLASTERDIMENSION: return "Plaster";
		}
		// Sizes without a case are shown by their enum name.
		return tag.ToString();
	}

	private static List<SizeEvaluator.Value> GetValues(SizeEvaluator.Properties p)
	{
		List<SizeEvaluator.Value> values = new List<SizeEvaluator.Value>();
		if (p == null)
			return values;
		// This fixed order sets the order of the rows; null sizes get no row.
		SizeEvaluator.Value[] all = { p.width, p.height, p.depth, p.left, p.right, p.top, p.bottom, p.plasterDimension };
		foreach (SizeEvaluator.Value v in all)
			if (v != null)
				values.Add(v);
		return values;
	}

	public override void CleanContents()
	{
		base.CleanContents();
		if (_content != null)
			Destroy(_content.gameObject);
		_content = null;
		// _properties and _onValueEntered stay, so the next GenerateMainContent rebuilds the same
		// rows.
		_fields.Clear();
	}
}
