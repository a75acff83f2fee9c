/*
 * Builds a selection-menu section of labelled length rows, held in a list that callers fill with
 * AddRow, update with SetRowValue and empty with ClearRows. The rows' objects are made lazily:
 * GenerateMainContent builds every listed row, and after that AddRow builds each new one at once.
 * An edited field is parsed, turned into metres and handed to the row's callback. CleanContents
 * destroys the objects but keeps the row data, so the next GenerateMainContent shows the same rows
 * with their last values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

// Selection-menu section whose rows are given at run time by its delegates handler (e.g. the wall's heights and
// thickness for "WallResize"): each row shows a length in the user's unit and hands an entered value back in metres.
[CreateAssetMenu(fileName = "SelectElementFreeViewHandler", menuName = "Select Elements/Free", order = 103)]
[Serializable] public class SelectElementFreeViewHandler : SelectElementViewHandler
{
	internal const string THICKNESS_ROW = "Thickness";
	private const float ROW_HEIGHT = 40f;

	/// <summary>
	/// Holds a row's data (value in metres, callback) together with its UI objects; field and icon
	/// stay null until BuildRow runs and are reset by CleanContents.
	/// </summary>
	private class Row
	{
		public string key, label;
		public float metres;
		public Action<float> onEntered;
		public InputField field;
		public Image icon;
	}

	[NonSerialized] private List<Row> _rows;
	[NonSerialized] private RectTransform _content;

	private List<Row> rows
	{
		// The non-serialized field has no initializer, so the list is created on first use.
		get { return _rows ?? (_rows = new List<Row>()); }
	}

	protected override bool hasMainContent
	{
		get { return true; }
	}

	internal void AddRow(string key, string label, float metres, Action<float> onEntered)
	{
		Row row = new Row { key = key, label = label, metres = metres, onEntered = onEntered };
		rows.Add(row);
		// Without content yet, the row waits in the list for GenerateMainContent.
		if (_content != null)
			BuildRow(row);
	}

	internal void SetRowValue(string key, float metres)
	{
		// Find gives the first row with that key, so with duplicate keys only the first is
		// updated; an unknown key does nothing.
		Row row = rows.Find(r => r.key == key);
		if (row == null)
			return;
		row.metres = metres;
		if (row.field != null)
			row.field.SetTextWithoutNotify(FormatValue(metres));
	}

	internal void ClearRows()
	{
		rows.Clear();
		if (_content != null)
			Utils.DestroyChildren(_content.gameObject);
	}

	// The thickness row follows the selected wall: its value, and its icon turned to the side of the wall the camera is on.
	public void UpdateWallThicknessIcons(Wall wall)
	{
		if (wall == null)
			return;
		SetRowValue(THICKNESS_ROW, wall.thickness);
		Row row = rows.Find(r => r.key == THICKNESS_ROW);
		if (row == null || row.icon == null)
			return;
		Vector3 camPos = CameraController.self.GetCameraTransform().position;
		Vector3 mid = wall.midpoint;
		int side = wall.WhichSideIsPointOn(camPos, mid);
		// Side 0 keeps the sprite as drawn; any other side mirrors it horizontally through an x
		// scale of -1.
		row.icon.rectTransform.localScale = new Vector3(side == 0 ? 1f : -1f, 1f, 1f);
	}

	protected override RectTransform GenerateMainContent()
	{
		GameObject go = new GameObject("FreeContent");
		_content = go.AddComponent<RectTransform>();
		VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(15, 15, 10, 10);
		layout.spacing = 5f;
		layout.childControlWidth = true;
		layout.childForceExpandHeight = false;
		foreach (Row row in rows)
			BuildRow(row);
		return _content;
	}

	private void BuildRow(Row row)
	{
		GameObject rowGO = new GameObject(row.key);
		rowGO.AddComponent<RectTransform>().SetParent(_content);
		rowGO.AddComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
		rowGO.AddComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;

		// Only the thickness row gets an icon, the one UpdateWallThicknessIcons turns.
		if (row.key == THICKNESS_ROW)
		{
			GameObject iconGO = new GameObject("Icon");
			iconGO.AddComponent<RectTransform>().SetParent(rowGO.transform);
			row.icon = iconGO.AddComponent<Image>();
			row.icon.sprite = UITheme.FindSprite("wall_thickness");
		}

		GameObject labelGO = new GameObject("Name");
		labelGO.AddComponent<RectTransform>().SetParent(rowGO.transform);
		Text label = labelGO.AddComponent<Text>();
		label.text = row.label;
		ApplyTextTheme.ApplyB1(label);

		GameObject fieldGO = new GameObject("Value");
		fieldGO.AddComponent<RectTransform>().SetParent(rowGO.transform);
		row.field = fieldGO.AddComponent<InputField>();
		GameObject valueTextGO = new GameObject("Text", typeof(RectTransform));
		// Anchors 0..1 with zero offsets stretch the text over the whole field.
		valueTextGO.transform.SetParent(fieldGO.transform, false);
		RectTransform valueTextRect = (RectTransform)valueTextGO.transform;
		valueTextRect.anchorMin = Vector2.zero;
		valueTextRect.anchorMax = Vector2.one;
		valueTextRect.offsetMin = Vector2.zero;
		valueTextRect.offsetMax = Vector2.zero;
		row.field.textComponent = valueTextGO.AddComponent<Text>();
		ApplyTextTheme.ApplyB1(row.field.textComponent);
		row.field.SetTextWithoutNotify(FormatValue(row.metres));
		row.field.onEndEdit.AddListener(text =>
		{
			float shown;
			// Text that does not parse with the invariant culture (e.g. "1,5") puts back the row's
			// last value and calls nothing.
			if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out shown))
			{
				row.field.SetTextWithoutNotify(FormatValue(row.metres));
				return;
			}
			// The typed number is in the user's unit; it is stored in metres on the row, so a
			// rebuild shows what was entered, and it is passed on without clamping.
			row.metres = UnitConversionController.Instance.GetBaseMeasurement(shown);
			if (row.onEntered != null)
				row.onEntered(row.metres);
		});
	}

	private static string FormatValue(float metres)
	{
		UnitConversionController units = UnitConversionController.Instance;
		// For example, with decimalPlaces 2 the format is "F2", so a converted value of 1.5 shows
		// as "1.50".
		return units.GetConvertedValue(metres).ToString("F" + units.decimalPlaces, CultureInfo.InvariantCulture);
	}

	public override void CleanContents()
	{
		base.CleanContents();
		if (_content != null)
			Destroy(_content.gameObject);
		_content = null;
		// Dropping the object references keeps SetRowValue and UpdateWallThicknessIcons from
		// touching destroyed objects while the rows wait for a rebuild.
		foreach (Row row in rows)
		{
			row.field = null;
			row.icon = null;
		}
	}
}
