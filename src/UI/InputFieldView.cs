using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An input field with its placeholder, as a standard or a password field (wrapped by IconFieldView)
/// </summary>
public class InputFieldView : MonoBehaviour
{
    [SerializeField] private InputField inputField;

    public string resultText
    {
        get
        {
            return inputField.text;
        }
    }

    /// <summary>
    /// Set the text; without canInvoke the change listeners are not told
    /// </summary>
    public void SetText(string text, bool canInvoke = true)
    {
        if (canInvoke)
        {
            inputField.text = text;
        }
        else
        {
            inputField.SetTextWithoutNotify(text);
        }
    }

    public void SetTypeAsPassword()
    {
        SetContentType(InputField.ContentType.Password);
    }

    public void SetTypeAsStandard()
    {
        SetContentType(InputField.ContentType.Standard);
    }

    public void SetPlaceHolderText(string text)
    {
        Text placeholder = inputField.placeholder as Text;
        if (placeholder != null)
        {
            placeholder.text = text;
        }
    }

    private void SetContentType(InputField.ContentType type)
    {
        inputField.contentType = type;
        inputField.ForceLabelUpdate();
    }
}
