// Stand-in for UnityEngine.UI.InputField (Unity is not here): the text, caret and focus work as Unity's do.
// Setting text fires onValueChanged; ActivateInputField focuses at the next LateUpdate; while focused the
// characters of Input.inputString are typed in ('\b' erases, Enter ends a single-line edit); DeactivateInputField
// ends the edit and fires onEndEdit.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] private LineType m_LineType = LineType.SingleLine;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private int m_CharacterLimit;
        [SerializeField] private bool m_ReadOnly;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] protected string m_Text = string.Empty;

        protected int m_CaretPosition;
        protected int m_CaretSelectPosition;
        private bool m_AllowInput;
        private bool m_ShouldActivateNextUpdate;

        protected InputField() { }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string value, bool sendCallback)
        {
            if (text == value) return;
            if (value == null) value = "";
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;
            if (m_CaretPosition > m_Text.Length) m_CaretPosition = m_Text.Length;
            if (m_CaretSelectPosition > m_Text.Length) m_CaretSelectPosition = m_Text.Length;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public bool isFocused => m_AllowInput;

        // ILayoutElement's preferred height: the text's height, as Unity's input field reports it.
        public float preferredHeight => m_TextComponent != null ? m_TextComponent.preferredHeight : 0f;

        public Text textComponent
        {
            get { return m_TextComponent; }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; }
        }

        // Password and Pin show the text masked with '*', as Unity's label does.
        public ContentType contentType
        {
            get { return m_ContentType; }
            // Unity's setter also fits the field to the chosen content type (IntegerNumber, for
            // example, forces a single line and digit-only validation), while this one only
            // redraws the label.
            set { m_ContentType = value; UpdateLabel(); }
        }

        public LineType lineType
        {
            get { return m_LineType; }
            set { m_LineType = value; }
        }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text, true);
            }
        }

        public bool readOnly
        {
            get { return m_ReadOnly; }
            set { m_ReadOnly = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        private int ClampPos(int pos) { return Mathf.Clamp(pos, 0, m_Text.Length); }

        public int caretPosition
        {
            get { return m_CaretSelectPosition; }
            set
            {
                selectionAnchorPosition = value;
                selectionFocusPosition = value;
            }
        }

        public int selectionAnchorPosition
        {
            get { return m_CaretPosition; }
            set { m_CaretPosition = ClampPos(value); }
        }

        public int selectionFocusPosition
        {
            get { return m_CaretSelectPosition; }
            set { m_CaretSelectPosition = ClampPos(value); }
        }

        public void ForceLabelUpdate() { UpdateLabel(); }

        protected void UpdateLabel()
        {
            bool masked = m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin;
            if (m_TextComponent != null) m_TextComponent.text = masked ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null) m_Text = string.Empty;
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            m_ShouldActivateNextUpdate = true;
        }

        private void ActivateInputFieldInternal()
        {
            if (EventSystem.current == null) return;
            if (EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            m_AllowInput = true;
            // Unity selects everything on focus: typing replaces the whole text.
            m_CaretPosition = m_Text.Length;
            m_CaretSelectPosition = 0;
            UpdateLabel();
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            if (m_TextComponent != null && IsInteractable())
            {
                m_OnEndEdit.Invoke(m_Text);
                m_CaretPosition = m_CaretSelectPosition = 0;
            }
        }

        protected virtual void LateUpdate()
        {
            if (m_ShouldActivateNextUpdate)
            {
                m_ShouldActivateNextUpdate = false;
                if (!isFocused)
                {
                    ActivateInputFieldInternal();
                    return;
                }
            }
            if (!isFocused) return;
            // Only the characters of Input.inputString reach the field. Unity's field reads key
            // events, so arrow keys, Delete, Home/End, Escape and copy/paste, which it handles, do
            // nothing here.
            string typed = Input.inputString;
            if (string.IsNullOrEmpty(typed)) return;
            foreach (char c in typed)
            {
                if (!isFocused) break;
                if (c == '\b') Backspace();
                else if (c == '\n' || c == '\r')
                {
                    if (m_LineType != LineType.MultiLineNewline) DeactivateInputField();
                    else Insert('\n');
                }
                else Insert(c);
            }
        }

        private void DeleteSelection()
        {
            int start = Math.Min(m_CaretPosition, m_CaretSelectPosition);
            int end = Math.Max(m_CaretPosition, m_CaretSelectPosition);
            if (start == end) return;
            m_Text = m_Text.Substring(0, start) + m_Text.Substring(end);
            m_CaretPosition = m_CaretSelectPosition = start;
        }

        /// <summary>
        /// A character goes in as typed whatever contentType is, and there is no onValidateInput
        /// hook. Unity's field filters typed characters by content type; IntegerNumber, for
        /// example, keeps only digits.
        /// </summary>
        private void Insert(char c)
        {
            if (m_ReadOnly) return;
            bool hasSelection = m_CaretPosition != m_CaretSelectPosition;
            if (!hasSelection && m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return;
            DeleteSelection();
            m_Text = m_Text.Insert(m_CaretSelectPosition, c.ToString());
            m_CaretPosition = m_CaretSelectPosition = m_CaretSelectPosition + 1;
            m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        private void Backspace()
        {
            if (m_ReadOnly) return;
            if (m_CaretPosition != m_CaretSelectPosition) DeleteSelection();
            else if (m_CaretSelectPosition > 0)
            {
                m_Text = m_Text.Remove(m_CaretSelectPosition - 1, 1);
                m_CaretPosition = m_CaretSelectPosition = m_CaretSelectPosition - 1;
            }
            else return;
            m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
        }
    }
}
