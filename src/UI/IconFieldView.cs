/*
 * Wraps an InputFieldView: setting text and reading the result both pass straight through to that
 * field. The event handler starts as a shared do-nothing handler.
 */
using UnityEngine;
using UnityEngine.UI;

public class IconFieldView : MonoBehaviour
{
    public InputFieldView field;
    [SerializeField] private Image iconLabel;
    public static readonly IFieldViewEvent NULL_EVENT = new DefaultEvent();
    private IFieldViewEvent fieldEvent = IconFieldView.NULL_EVENT;

    public void SetFieldText(string text, bool canInvoke= true)
    {
        field.SetText(text,canInvoke);
    }

    public string resultText
    {
        get
        {
            return field.resultText;
        }
    }
    /// <summary>
    /// Every callback is empty, so calls through this default handler have no effect.
    /// </summary>
    private class DefaultEvent : IFieldViewEvent
    {
        void IFieldViewEvent.OnChange(string text)
        {
        }

        void IFieldViewEvent.OnFinishChange(string text)
        {
        }

        void IFieldViewEvent.OnTextSelection(int start, int end, string text)
        {
        }
    }
}
