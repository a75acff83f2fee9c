// Stand-in for TMPro.TMP_InputField (TextMesh Pro is not here): the field's text, its events and its focus work
// as TMP's do. Setting text fires onValueChanged (SetTextWithoutNotify does not) and shows it in textComponent;
// ActivateInputField (a click, or the field selected) focuses the field and selects its text; while focused the
// characters of Input.inputString are typed in ('\b' erases, Enter ends the edit); DeactivateInputField ends the edit
// and fires onEndEdit.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Holds an editable string, focused by a left click or by selection, that takes the characters
    /// of Input.inputString each LateUpdate until Enter, deselection or disabling ends the edit;
    /// each change goes through SetText, which drops null characters, trims to the limit, fires
    /// onValueChanged unless told not to, and mirrors the text into the label and placeholder.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected int m_CharacterLimit;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();

        private bool m_AllowInput;
        private bool m_AllSelected;

        protected TMP_InputField() { }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string value, bool sendCallback)
        {
            if (value == null) value = string.Empty;
            value = value.Replace("\0", string.Empty);
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (value == m_Text) return;
            m_Text = value;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        public TMP_Text textComponent
        {
            get { return m_TextComponent; }
            set { m_TextComponent = value; UpdateLabel(); }
        }

        public Graphic placeholder
        {
            get { return m_Placeholder; }
            set { m_Placeholder = value; UpdateLabel(); }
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

        public bool isFocused => m_AllowInput;

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !IsActive() || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            if (!m_AllowInput) m_AllSelected = true;
            m_AllowInput = true;
            UpdateLabel();
        }

        protected virtual void LateUpdate()
        {
            if (!isFocused || string.IsNullOrEmpty(Input.inputString)) return;
            foreach (char c in Input.inputString)
            {
                if (!isFocused) break;
                if (c == '\n' || c == '\r') { DeactivateInputField(); continue; }
                // This stub keeps no caret: typing and '\b' always act on the end of the text, or
                // replace all of it just after focusing, unlike TMP, which edits at the caret.
                string typed = m_AllSelected ? "" : m_Text;
                m_AllSelected = false;
                if (c == '\b') typed = typed.Length > 0 ? typed.Substring(0, typed.Length - 1) : typed;
                else if (m_CharacterLimit <= 0 || typed.Length < m_CharacterLimit) typed += c;
                SetText(typed, true);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            UpdateLabel();
            if (m_TextComponent != null && IsInteractable()) m_OnEndEdit.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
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
    }
}
