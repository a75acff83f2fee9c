/*
 * Parses an area's hatch setting. The text is split at spaces, commas, semicolons or colons. The
 * first token is the pattern, with "None" when the text is empty or null. A second token that
 * parses replaces the pattern's default angle, and a third positive token replaces the 20 cm size.
 * For example, "Horizontal 0 15" gives angle 0 and size 15, while "Diagonal" gives angle 45 and
 * size 20. GetMaterialId turns the pattern into a material name.
 */
using System.Globalization;

namespace Walkthrough2D.AreaModule
{
    /// <summary>
    /// Hatch pattern of an area type, read from its "FillShading" setting: "&lt;pattern&gt; [angle] [cmSize]",
    /// e.g. "None", "Diagonal", "Horizontal 0 15".
    /// </summary>
    public class FillShading
    {
        public const string NONE = "None";
        const float DEFAULT_CM_SIZE = 20f;
        const string MATERIAL_PREFIX = "AreaFill";

        public string pattern { get; private set; }
        public float angle;
        public float cmSize;

        public FillShading(string fillName)
        {
            string[] parts = (fillName ?? string.Empty).Split(new[] { ' ', ',', ';', ':' }, System.StringSplitOptions.RemoveEmptyEntries);

            pattern = parts.Length > 0 ? parts[0] : NONE;
            angle = DefaultAngle(pattern);
            cmSize = DEFAULT_CM_SIZE;

            float value;
            if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                angle = value;
            // A size of zero, a negative size or an unparsable size keeps 20.
            if (parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0f)
                cmSize = value;
        }

        public string GetMaterialId()
        {
            // "none" in any case gives "AreaFill", and "Diagonal" gives "AreaFill_Diagonal". The
            // pattern's own case is kept in the id.
            return IsNone ? MATERIAL_PREFIX : MATERIAL_PREFIX + "_" + pattern;
        }

        bool IsNone
        {
            get { return string.Equals(pattern, NONE, System.StringComparison.OrdinalIgnoreCase); }
        }

        static float DefaultAngle(string pattern)
        {
            // Matching ignores case. Patterns not listed here, such as Horizontal, default to 0
            // degrees.
            switch (pattern.ToLowerInvariant())
            {
                case "vertical": return 90f;
                case "diagonal": return 45f;
                case "backdiagonal": return 135f;
                case "cross": return 45f;
                default: return 0f;
            }
        }
    }
}
