using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Draggable Handle with middle input field
/// </summary>
public class DraggableInputField
{

    private APEXInputField _editInputField;
    private FlexibleDraggableObject _draggableButton;
    public RectTransform draggableRectParent;
    private Text _inputText;

    public Transform draggableTransform;
    public RectTransform draggableInputFieldRect;

    public APEXInputField editInputField
    {
        get
        {
            return _editInputField;
        }
    }

    public FlexibleDraggableObject draggableButton
    {
        get
        {
            return _draggableButton;
        }
    }

    public Text inputText
    {
        get
        {
            return _inputText;
        }
    }

    

    public void CreateDraggableInputField()
    {
        GameObject swipableOption = GameObject.Instantiate(Resources.Load<GameObject>("UI/DraggableInputField"));
        draggableTransform = swipableOption.transform;
        Utils.SetRecursiveLayer(swipableOption.transform, UnityLayer.Preview);

        _editInputField = swipableOption.GetComponentInChildren<APEXInputField>();
        _draggableButton = UIHelper.FindObject<FlexibleDraggableObject>(draggableTransform, "DraggableButton");
        draggableRectParent = UIHelper.FindObject<RectTransform>(draggableTransform, "DraggableButtonParent");
        draggableInputFieldRect = _editInputField.transform as RectTransform;

        var inputFieldTransform = _editInputField.gameObject; //The content of our draggable element
        swipableOption.transform.SetParent(CameraController.self.newCanvas.transform);
        swipableOption.transform.localScale = Vector3.one;
        swipableOption.transform.SetAsFirstSibling();

        Text t = _editInputField.inputField.textComponent;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        t.alignment = TextAnchor.MiddleCenter;

        ApplyTextTheme.ApplyArialH2(t, false);
        _inputText = t;

        //Background color needs to be applied too
        ApplyButtonTheme.ApplyInputFieldColor(_editInputField.GetComponent<EInputField>());
        _editInputField.GetComponent<EInputField>().onValueChanged.AddListener(UpdateSizeDelta);
        _editInputField.GetComponent<EInputField>().characterLimit = maxLength;
    }

    /// <summary>
    /// Update the size of the Rect transform by the text size and
    /// add some margin buffer
    /// </summary>
    /// <param name="valueText"></param>
    private void UpdateSizeDelta(string valueText)
    {
        var inputField = editInputField;
        RectTransform thisTransform = editInputField.transform as RectTransform;

        //SCALED TO FIT?
        Text t = editInputField.inputField.textComponent;
        var rawText = t.text;

        var testString = new TextGenerator();
        TextGenerationSettings settings = t.GetGenerationSettings(new Vector2(float.MaxValue, float.MaxValue));
        settings.generateOutOfBounds = true;
        float marginBuffer = 30;
        float height = thisTransform.sizeDelta.y;

        //https://answers.unity.com/questions/810294/getting-the-total-width-of-a-ui-text-element.html
        float width = Mathf.Max(t.preferredWidth, CalculateTextWidth(t, inputField.inputField.text)) + marginBuffer;

        thisTransform.sizeDelta = new Vector2(width, height);

        RectTransform rectTransform = inputField.GetComponent<RectTransform>();
        draggableRectParent.sizeDelta = new Vector2(rectTransform.sizeDelta.x, 100); //Height is the same?
    }

    /// <summary>
    /// There is some lag when calculating the full text width, for some reason the last character would be cut off from rect
    /// width, this is what we apply as extra buffer.
    /// </summary>
    /// <param name="textComponent"></param>
    /// <param name="textValue"></param>
    /// <returns></returns>
    private float CalculateTextWidth(Text textComponent, string textValue)
    {
        int fontSize = textComponent.fontSize;
        FontStyle style = textComponent.fontStyle;
        Font _font = textComponent.font;

        _font.RequestCharactersInTexture(textValue, fontSize, style);

        float strLength = 0;
        CharacterInfo characterInfo;
        for (int i = 0, count = textValue.Length; i < count; i++)
        {
            _font.GetCharacterInfo(textValue[i], out characterInfo, fontSize, style);
            strLength += characterInfo.advance;
        }

        return strLength;
    }

    /// <summary>
    /// Character limit is 200 so that any data does not exceed 
    /// the text size
    /// </summary>
    private int maxLength = 200;
}
