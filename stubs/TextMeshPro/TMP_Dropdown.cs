// Stand-in for TMPro.TMP_Dropdown (TextMesh Pro is not here): the options list and the selected value work as
// TMP's do. Setting value clamps it to the options and fires onValueChanged when it changes
// (SetValueWithoutNotify does not); the caption shows the selected option's text. The drop-down list itself is
// not shown.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        /// <summary>
        /// An option here holds only its text, while TMP's OptionData also carries an image (a
        /// Sprite) shown beside the text.
        /// </summary>
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }

            public string text { get { return m_Text; } set { m_Text = value; } }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        protected TMP_Dropdown() { }

        public TMP_Text captionText
        {
            get { return m_CaptionText; }
            set { m_CaptionText = value; RefreshShownValue(); }
        }

        public List<OptionData> options
        {
            get { return m_Options; }
            set { m_Options = value; RefreshShownValue(); }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        public int value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        public void SetValueWithoutNotify(int input) { SetValue(input, false); }

        private void SetValue(int value, bool sendCallback)
        {
            if (value == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(value, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            string shown = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)].text : null;
            if (m_CaptionText != null) m_CaptionText.text = shown ?? string.Empty;
        }

        /// <summary>
        /// This stub takes only a list of strings, while TMP also has AddOptions overloads that
        /// take lists of OptionData and of Sprite.
        /// </summary>
        public void AddOptions(List<string> options)
        {
            foreach (string option in options) m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        protected override void Awake()
        {
            base.Awake();
            RefreshShownValue();
        }
    }
}
