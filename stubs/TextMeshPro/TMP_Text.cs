// Stand-in for TextMesh Pro's text components (namespace TMPro; the package is not here): TMP_Text, TextMeshPro
// (3D text), TextMeshProUGUI (UI text), TMP_FontAsset and the enums. Nothing is drawn: the text is laid out with a
// fixed-width metric (each character 0.6 x the font's scale wide, each line 1.2 x it high, rich-text tags not
// counted), where the scale is fontSize, times 0.1 for a 3D TextMeshPro that is not orthographic, as TMP does.
// From it come textBounds (placed in the RectTransform's rect by the alignment), preferredWidth/Height,
// isTextOverflowing and auto-sizing (the largest size in [fontSizeMin, fontSizeMax] that fits the rect).
// The layout is redone by ForceMeshUpdate and, as Unity's next render would, whenever a result is read after a
// change.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Horizontal bits (Left 1, Center 2, Right 4, ...) | vertical bits (Top 256, Middle 512, Bottom 1024, ...).
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Strikethrough = 64 }

    // A font asset: its material is what the text is drawn with.
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        const float CharWidth = 0.6f, LineHeight = 1.2f;
        static readonly Regex s_RichTextTags = new Regex(@"<[^<>]*>");
        static TMP_FontAsset s_DefaultFont;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected bool m_enableWordWrapping = true;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isOrthographic;

        // Results of the last layout, and what it was made from.
        bool m_havingLayout;
        string m_layoutKey;
        Bounds m_textBounds;
        bool m_isTextOverflowing;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? string.Empty; }
        }

        public void SetText(string sourceText) { text = sourceText; }

        public TMP_FontAsset font
        {
            get
            {
                if (m_fontAsset == null) m_fontAsset = DefaultFont;
                return m_fontAsset;
            }
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = null;
                UpdateRendererMaterial();
            }
        }

        // The material shared by every text of the font (the font's own one unless another was set).
        public Material fontSharedMaterial
        {
            get
            {
                if (m_sharedMaterial == null)
                {
                    TMP_FontAsset f = font;
                    if (f.material == null)
                    {
                        f.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
                        f.material.name = f.name + " Material";
                    }
                    m_sharedMaterial = f.material;
                }
                return m_sharedMaterial;
            }
            set
            {
                m_sharedMaterial = value;
                UpdateRendererMaterial();
            }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public float fontSizeMin
        {
            get { return m_fontSizeMin; }
            set { m_fontSizeMin = value; }
        }

        public float fontSizeMax
        {
            get { return m_fontSizeMax; }
            set { m_fontSizeMax = value; }
        }

        public bool enableAutoSizing
        {
            get { return m_enableAutoSizing; }
            set { m_enableAutoSizing = value; }
        }

        public bool enableWordWrapping
        {
            get { return m_enableWordWrapping; }
            set { m_enableWordWrapping = value; }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { m_fontStyle = value; }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set { m_textAlignment = value; }
        }

        public TextOverflowModes overflowMode
        {
            get { return m_overflowMode; }
            set { m_overflowMode = value; }
        }

        public bool isOrthographic
        {
            get { return m_isOrthographic; }
            set { m_isOrthographic = value; }
        }

        // The bounds of the laid-out text, in the text object's local space.
        public Bounds textBounds
        {
            get { EnsureLayout(); return m_textBounds; }
        }

        public bool isTextOverflowing
        {
            get { EnsureLayout(); return m_isTextOverflowing; }
        }

        // The width the text needs on one line per paragraph (no wrapping), at fontSizeMax when auto-sizing.
        public float preferredWidth
        {
            get
            {
                float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
                return Measure(VisibleText(), size, float.PositiveInfinity).x;
            }
        }

        // The height the text needs when wrapped to the rect's width, at fontSizeMax when auto-sizing.
        public float preferredHeight
        {
            get
            {
                float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
                return Measure(VisibleText(), size, WrapWidth(TextRect())).y;
            }
        }

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Layout();
        }

        protected override void Awake()
        {
            base.Awake();
            RectTransform rt = rectTransform;
            if (rt != null && rt.sizeDelta == new Vector2(100f, 100f)) rt.sizeDelta = defaultContainerSize;
            UpdateRendererMaterial();
        }

        // The rect size Unity's TMP gives a new text object.
        protected abstract Vector2 defaultContainerSize { get; }

        // TextMeshPro draws through its MeshRenderer, which takes the shared material.
        protected virtual void UpdateRendererMaterial() { }

        static TMP_FontAsset DefaultFont
        {
            get
            {
                if (s_DefaultFont == null)
                {
                    s_DefaultFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    s_DefaultFont.name = "LiberationSans SDF";
                }
                return s_DefaultFont;
            }
        }

        float Scale(float size) { return size * (m_isOrthographic ? 1f : 0.1f); }

        string VisibleText() { return s_RichTextTags.Replace(m_text ?? string.Empty, string.Empty); }

        Rect TextRect()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        float WrapWidth(Rect r) { return m_enableWordWrapping && r.width > 0f ? r.width : float.PositiveInfinity; }

        // Line lengths (in characters) of the text wrapped at maxChars per line (int.MaxValue: no wrapping);
        // wordBroken: a word longer than a line had to be split.
        static List<int> Lines(string s, int maxChars, out bool wordBroken)
        {
            List<int> lines = new List<int>();
            wordBroken = false;
            if (s.Length == 0) return lines;
            foreach (string paragraph in s.Split('\n'))
            {
                int current = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int w = word.Length;
                    if (current > 0 && current + 1 + w <= maxChars) { current += 1 + w; continue; }
                    if (current > 0) { lines.Add(current); current = 0; }
                    while (w > maxChars) { lines.Add(maxChars); w -= maxChars; wordBroken = true; }
                    current = w;
                }
                lines.Add(current);
            }
            return lines;
        }

        // Width and height of the text at a font size, wrapped at a width (infinity: not wrapped); z: line count.
        Vector3 Measure(string s, float size, float wrapWidth)
        {
            bool wordBroken;
            return Measure(s, size, wrapWidth, out wordBroken);
        }

        Vector3 Measure(string s, float size, float wrapWidth, out bool wordBroken)
        {
            float cw = CharWidth * Scale(size);
            int maxChars = float.IsPositiveInfinity(wrapWidth) || cw <= 0f
                ? int.MaxValue : Math.Max(1, (int)Math.Floor(wrapWidth / cw + 1e-4f));
            List<int> lines = Lines(s, maxChars, out wordBroken);
            int longest = 0;
            foreach (int n in lines) longest = Math.Max(longest, n);
            return new Vector3(longest * cw, lines.Count * LineHeight * Scale(size), lines.Count);
        }

        // Auto-sizing, as TMP's: a size fits when the text stays inside the rect without splitting a word.
        bool Fits(string s, float size, Rect r)
        {
            bool wordBroken;
            Vector3 m = Measure(s, size, WrapWidth(r), out wordBroken);
            return !wordBroken && m.x <= r.width + 1e-4f && m.y <= r.height + 1e-4f;
        }

        void EnsureLayout()
        {
            if (!m_havingLayout || m_layoutKey != LayoutKey()) Layout();
        }

        string LayoutKey()
        {
            Rect r = TextRect();
            return string.Join("|", m_text, m_fontSize, m_fontSizeMin, m_fontSizeMax, m_enableAutoSizing,
                m_enableWordWrapping, m_textAlignment, m_overflowMode, m_isOrthographic, r.x, r.y, r.width, r.height);
        }

        void Layout()
        {
            string s = VisibleText();
            Rect r = TextRect();
            if (m_enableAutoSizing)
            {
                float lo = Math.Min(m_fontSizeMin, m_fontSizeMax), hi = m_fontSizeMax;
                if (Fits(s, hi, r)) m_fontSize = hi;
                else if (!Fits(s, lo, r)) m_fontSize = lo;
                else
                {
                    for (int i = 0; i < 40; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        if (Fits(s, mid, r)) lo = mid; else hi = mid;
                    }
                    m_fontSize = lo;
                }
            }

            Vector3 m = Measure(s, m_fontSize, WrapWidth(r));
            m_isTextOverflowing = m.x > r.width + 1e-4f || m.y > r.height + 1e-4f;
            float w = m.x, h = m.y;
            if (m_overflowMode != TextOverflowModes.Overflow && m.z > 0)
            {
                // Ellipsis: what does not fit the rect is cut (an ellipsis ends the last shown line).
                float lineH = LineHeight * Scale(m_fontSize);
                w = Math.Min(w, r.width);
                h = Math.Max(1, Math.Min(m.z, (float)Math.Floor(r.height / lineH + 1e-4f))) * lineH;
            }

            if (m.z == 0) m_textBounds = new Bounds();
            else
            {
                int horizontal = (int)m_textAlignment & 0xFF, vertical = (int)m_textAlignment & 0xFF00;
                float x = horizontal == 2 ? r.center.x : horizontal == 4 ? r.xMax - w * 0.5f : r.xMin + w * 0.5f;
                float y = vertical == 256 ? r.yMax - h * 0.5f : vertical == 1024 ? r.yMin + h * 0.5f : r.center.y;
                m_textBounds = new Bounds(new Vector3(x, y, 0f), new Vector3(w, h, 0f));
            }
            m_havingLayout = true;
            m_layoutKey = LayoutKey();
        }
    }

    // 3D text, drawn by the MeshRenderer beside it.
    [RequireComponent(typeof(MeshRenderer))]
    [DisallowMultipleComponent]
    public class TextMeshPro : TMP_Text
    {
        protected override Vector2 defaultContainerSize => new Vector2(20f, 5f);

        protected override void Awake()
        {
            if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
            base.Awake();
        }

        protected override void UpdateRendererMaterial()
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            if (r != null) r.sharedMaterial = fontSharedMaterial;
        }
    }

    // UI text on a Canvas; always orthographic, as TMP sets it.
    [DisallowMultipleComponent]
    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { m_isOrthographic = true; }

        protected override Vector2 defaultContainerSize => new Vector2(200f, 50f);
    }
}
