/*
 * Applies fonts to UI Text components from names of the form "family+child", such as
 * "Roboto+Bold", which are lowercased and split into a family key and a child key. Families are
 * loaded from Resources under "FontOptions/" and cached in a static dictionary for the rest of the
 * session. A missing or unloadable family, or a missing child, falls back to a built-in family
 * cached under "arial" and its "regular" child. A style request then swaps in the child's bold,
 * italic or bold-italic font when that variant is assigned.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public static class FontHelper {
	/// <summary>
	/// Shared cache of loaded families, keyed by lowercase family key; entries are never removed.
	/// </summary>
	private     static Dictionary<string, FontFamily>           availableFamilies = new Dictionary<string, FontFamily>();

	private     const string                                    OPTION_RES_PATH = "FontOptions";
    private     const char                                      DATA_SPLITTER = '+';
    private     const string                                    DEFAULT_FAMILY_CHILD = "regular";
    private     const string                                    DEFAULT_FAMILY_KEY = "arial";

    /// <summary>
    /// Returns false with both keys null for null, empty or wrongly split names. For example,
    /// "a+b+c" splits into three parts and is rejected.
    /// </summary>
    private static bool HasValidFontName(string fontName, out string familyKey, out string childKey) {
        familyKey = null; childKey = null;

        if (fontName == null || fontName.Length == 0) { return false; }

        // Lowercasing makes lookups case-insensitive for callers, so FontFamily child names and
        // resource file names must be lowercase to be found.
        fontName = fontName.ToLower();
        
        string[]    fontSplitted = fontName.Split(DATA_SPLITTER);
        if (fontSplitted.Length != 2) { return false; }

        familyKey = fontSplitted[0];
        childKey = fontSplitted[1];

        return true;
    }

    /// <summary>
    /// The validity result is ignored on purpose in effect: invalid names leave null keys, which
    /// SafeGetFontFamily and SafeGetFontChild turn into the default family and its "regular" child.
    /// </summary>
    public static void ApplyFont(string fontName, Text textObject) {
        string          familyKey; string childKey;
        HasValidFontName(fontName, out familyKey, out childKey);

        FontFamily      family = SafeGetFontFamily(familyKey);
        FontFamily.FontChild    child = SafeGetFontChild(childKey, family);

        textObject.font = child.Normal;
    }

    /// <summary>
    /// Unlike ApplyFont, an invalid name leaves the Text untouched.
    /// </summary>
    public static void ApplyFontStyle(string fontName, Text textObject, FontStyle style) {
        string          familyKey; string childKey;
        if (HasValidFontName(fontName, out familyKey, out childKey) == false) {
            return;
        }

        FontFamily      family = SafeGetFontFamily(familyKey);

        ApplyFontStyle(SafeGetFontChild(childKey, family), textObject, style);
    }

    private static void ApplyFontStyle(FontFamily.FontChild child, Text textObject, FontStyle fontStyle) {
        if (child == null) {
            Debug.Log("Unable to Apply Style with Null Font Child, Using Arial+Regular");
            child = SafeGetFontFamily("").GetChild(DEFAULT_FAMILY_CHILD);
            return;
        }

        // Normal is assigned first so a style without a dedicated font still shows the base font,
        // with Unity applying the fontStyle to it.
        textObject.fontStyle = fontStyle;
        textObject.font = child.Normal;

        // Unity Object truthiness is used here, so a variant counts only when its Font is assigned
        // and not destroyed.
        if (fontStyle == FontStyle.Bold && child.Bold) {
            textObject.font = child.Bold;
        } else if (fontStyle == FontStyle.Italic && child.Italic) {
			textObject.font = child.Italic;
		} else if (fontStyle == FontStyle.BoldAndItalic && child.BoldItalic) {
			textObject.font = child.BoldItalic;
		}
    }

    private static FontFamily.FontChild SafeGetFontChild(string key, FontFamily fontFamily) {
        // HasChild returns false for a null key, so an unparsed child name also lands on the
        // default child.
        if (fontFamily == null || fontFamily.HasChild(key) == false) {
            return AvailableDefaultFontFamily.GetChild(DEFAULT_FAMILY_CHILD);
        }

        return fontFamily.GetChild(key);
    }

    /// <summary>
    /// Lazily caches FontFamily.Default under "arial". Because that key is shared with
    /// GetFontFamily, whichever of the two fills it first is what both return afterwards.
    /// </summary>
    private static FontFamily AvailableDefaultFontFamily {
        get {
            FontFamily  fontFamily = null;

            if (availableFamilies.ContainsKey(DEFAULT_FAMILY_KEY)) {
                fontFamily = availableFamilies[DEFAULT_FAMILY_KEY];
            } else {
                fontFamily = FontFamily.Default;
                availableFamilies.Add(DEFAULT_FAMILY_KEY, fontFamily);
            }

            return fontFamily;
        }
    }

    private static FontFamily GetFontFamily(string fontKey) {
        FontFamily      fontFamily = null;

        if (availableFamilies.ContainsKey(fontKey)) {
            fontFamily = availableFamilies[fontKey];
        } else {
            // A null result is not cached, so a missing asset is looked up again on every call.
            fontFamily = Resources.Load<FontFamily>("FontOptions/" + fontKey);
            if (fontFamily != null) { availableFamilies.Add(fontKey, fontFamily); }
        }

        return fontFamily;
    }

    private static FontFamily SafeGetFontFamily(string fontKey) {
        if (fontKey == null) {
            return AvailableDefaultFontFamily;
        }

        FontFamily      fontFamily = GetFontFamily(fontKey);
        if (fontFamily == null) {
            return AvailableDefaultFontFamily;
        }

        return fontFamily;
    }
}
