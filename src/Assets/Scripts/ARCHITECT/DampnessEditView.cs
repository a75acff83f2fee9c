/*
 * Builds the dampness edit panel entirely in code: a 300-wide panel with two labelled input rows
 * above a row of three buttons. Every piece is placed from the panel's top-left corner by Place.
 * CreateInstance returns the panel inactive, so the caller positions, fills and shows it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Edit panel of a dampness reading, shown beside its marker: the reading and its time stamp, with Save, Clear
/// and Delete buttons (DampnessHandler fills the fields and listens to the buttons).
/// </summary>
public class DampnessEditView : MonoBehaviour
{
    private const float WIDTH = 300f;
    private const float ROW_HEIGHT = 44f;
    private const float MARGIN = 10f;

    public RectTransform rect;
    public APEXInputField readingInputField;
    public APEXInputField timeStampInputField;
    public APEXButton saveBtn;
    public APEXButton clearBtn;
    public APEXButton deleteBtn;

    public static DampnessEditView CreateInstance()
    {
        GameObject go = new GameObject("DampnessEditView");
        RectTransform rect = go.AddComponent<RectTransform>();
        DampnessEditView view = go.AddComponent<DampnessEditView>();
        view.rect = rect;
        view.rect.pivot = new Vector2(0f, 1f);
        // Height is three rows plus a margin above each and one below the last: 3 × 44 + 4 × 10 =
        // 172.
        view.rect.sizeDelta = new Vector2(WIDTH, 3 * ROW_HEIGHT + 4 * MARGIN);
        go.AddComponent<Image>().color = UITheme.btn_bg_normal_color.color;

        view.readingInputField = AddField(view.rect, "Reading", 0);
        view.timeStampInputField = AddField(view.rect, "Time", 1);

        // Three buttons share the width with four margins: (300 − 40) / 3 ≈ 86.67 each.
        float buttonWidth = (WIDTH - 4 * MARGIN) / 3f;
        view.saveBtn = AddButton(view.rect, "Save", 0, buttonWidth);
        view.clearBtn = AddButton(view.rect, "Clear", 1, buttonWidth);
        view.deleteBtn = AddButton(view.rect, "Delete", 2, buttonWidth);
        view.deleteBtn.BindSelectableWarning();

        go.SetActive(false);
        return view;
    }

    private static float RowY(int row)
    {
        // Rows go downward from the top edge, hence the negative y: row 0 at −10, row 1 at −64,
        // row 2 at −118, whose bottom at −162 leaves the last 10 of the 172 height.
        return -(MARGIN + row * (ROW_HEIGHT + MARGIN));
    }

    private static APEXInputField AddField(RectTransform parent, string label, int row)
    {
        Text labelText = NewText(label + "Label", parent, new Vector2(MARGIN, RowY(row)), new Vector2(90f, ROW_HEIGHT));
        labelText.text = label;
        labelText.alignment = TextAnchor.MiddleLeft;

        APEXInputField field = APEXInputField.CreateThemedInstance();
        field.name = label + "InputField";
        // The label covers x 10 to 100, and the field starts at 100 and is 300 − 100 − 10 = 190
        // wide, ending one margin short of the right edge.
        Place(field.GetComponent<RectTransform>(), parent, new Vector2(100f, RowY(row)), new Vector2(WIDTH - 100f - MARGIN, ROW_HEIGHT));
        return field;
    }

    private static APEXButton AddButton(RectTransform parent, string label, int column, float width)
    {
        GameObject go = new GameObject(label + "Button");
        RectTransform buttonRect = go.AddComponent<RectTransform>();
        // Button columns start at x 10, 106.67 and 203.33, each one margin after the previous
        // button.
        Place(buttonRect, parent, new Vector2(MARGIN + column * (width + MARGIN), RowY(2)), new Vector2(width, ROW_HEIGHT));
        APEXButton button = go.AddComponent<APEXButton>();
        button.targetGraphic = go.AddComponent<Image>();
        // The caption sits at the button's own top-left with the button's full size, so it covers
        // the whole button.
        Text text = NewText("Text", buttonRect, Vector2.zero, new Vector2(width, ROW_HEIGHT));
        text.text = label;
        button.ApplyButtonColor();
        APEXButton.AttachTextContent(button, button.textColorBlk, text);
        return button;
    }

    private static Text NewText(string name, RectTransform parent, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name);
        Place(go.AddComponent<RectTransform>(), parent, position, size);
        Text text = go.AddComponent<Text>();
        ApplyTextTheme.ApplyArialH3(text);
        text.color = UITheme.text_color.color;
        text.alignment = TextAnchor.MiddleCenter;
        return text;
    }

    // Top-left anchored placement inside the panel
    private static void Place(RectTransform child, RectTransform parent, Vector2 position, Vector2 size)
    {
        child.SetParent(parent, false);
        // With anchors and pivot both at the top-left, anchoredPosition is the offset from the
        // panel's top-left corner to the child's top-left corner; parenting with
        // worldPositionStays false keeps these local values, and the scale is reset to one.
        child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
        child.pivot = new Vector2(0f, 1f);
        child.sizeDelta = size;
        child.anchoredPosition = position;
        child.localScale = Vector3.one;
    }
}
