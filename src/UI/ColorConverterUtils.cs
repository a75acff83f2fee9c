using System.Globalization;
using UnityEngine;

/// <summary>
/// Colour parsing of the preference files' hex colours.
/// </summary>
public static class ColorConverterUtils
{
    /// "#RRGGBB", "#RRGGBBAA", "#RGB" (the '#' may be left out); white when it cannot be read
    public static Color HexToColor(string hex)
    {
        if (string.IsNullOrEmpty(hex))
            return Color.white;
        hex = hex.Trim().TrimStart('#');
        if (hex.Length == 3)
            hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
        uint value;
        if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            Debug.LogWarning("ColorConverterUtils.HexToColor: not a colour: " + hex);
            return Color.white;
        }
        if (hex.Length == 6)
            value = (value << 8) | 0xFF;
        return new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}
