// Stand-in for UnityEngine.Font, FontStyle, CharacterInfo, TextGenerator, TextGenerationSettings, TextAnchor and the
// wrap modes (Unity is not here): no glyphs are rendered. Text is measured with a fixed-width metric: every character
// advances 0.6 × the font size, and a line is 1 × the font size (× lineSpacing) high.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
    }

    public sealed class Font : Object
    {
        internal const float AdvancePerSize = 0.6f;

        public Font() { fontSize = 16; }
        public Font(string name) { this.name = name; fontSize = 16; }

        // Every font name is taken as installed.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(fontname) { fontSize = size }; }

        public int fontSize { get; private set; }
        public bool dynamic { get { return true; } }

        // A dynamic font has every character.
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }

        /// <summary>
        /// Always returns true, even for characters never requested; Unity returns false until
        /// RequestCharactersInTexture has added them.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int s = size > 0 ? size : fontSize;
            info = new CharacterInfo { index = ch, size = size, style = style, advance = Mathf.RoundToInt(AdvancePerSize * s) };
            return true;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    // Preferred sizes in generation pixels (font size × scaleFactor), unwrapped, as Unity's layout asks them.
    public sealed class TextGenerator
    {
        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        static float Scale(TextGenerationSettings s) { return s.scaleFactor > 0f ? s.scaleFactor : 1f; }

        static string[] Lines(string str)
        {
            return (str ?? "").Replace("\r\n", "\n").Split('\n');
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            int longest = 0;
            // Rich-text tags count as characters here even with richText set; Unity measures only
            // the visible text.
            foreach (string line in Lines(str)) longest = Math.Max(longest, line.Length);
            return longest * Font.AdvancePerSize * settings.fontSize * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float spacing = settings.lineSpacing > 0f ? settings.lineSpacing : 1f;
            return Lines(str).Length * settings.fontSize * spacing * Scale(settings);
        }
    }
}
