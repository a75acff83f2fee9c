/*
 * Applies theme text tokens from UITheme to UI Text and TMP_Text. Each public method picks a token
 * and passes it to Apply, which sets size and style and keeps the font, or to ApplyArial, which
 * also swaps in an OS Arial font. Null targets are ignored throughout.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Text styles of the theme: headings (H1–H3), body (B1, B2) and the Arial variants used on plans.
public static class ApplyTextTheme
{
	/// <summary>
	/// Created on the first Arial call at that call's token size and reused by every later call,
	/// which set their size only through fontSize.
	/// </summary>
	static Font arial;

	static void Apply(Text text, UITheme.TextToken token)
	{
		if (text == null)
			return;
		text.fontSize = token.size;
		text.fontStyle = token.style;
	}

	static void ApplyArial(Text text, UITheme.TextToken token, bool bold)
	{
		if (text == null)
			return;
		text.font = arial ?? (arial = Font.CreateDynamicFontFromOSFont("Arial", token.size));
		text.fontSize = token.size;
		text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
	}

	public static void ApplyH1(this Text text) { Apply(text, UITheme.text_h1); }
	public static void ApplyH2(this Text text) { Apply(text, UITheme.text_h2); }
	public static void ApplyH3(this Text text) { Apply(text, UITheme.text_h3); }
	public static void ApplyB1(this Text text) { Apply(text, UITheme.text_b1); }
	public static void ApplyB2(this Text text) { Apply(text, UITheme.text_b2); }

	public static void ApplyTextColor(this Text text)
	{
		if (text != null)
			text.color = UITheme.text_color.color;
	}

	public static void ApplyArialH1(Text text, bool bold = false) { ApplyArial(text, UITheme.text_h1, bold); }
	public static void ApplyArialH2(Text text, bool bold) { ApplyArial(text, UITheme.text_h2, bold); }
	public static void ApplyArialH3(Text text, bool bold = false) { ApplyArial(text, UITheme.text_h3, bold); }

	/// <summary>
	/// Sets only the H2 size and the bold or normal style; the TMP font asset is left unchanged.
	/// </summary>
	public static void ApplyArialH2(TMP_Text text, bool bold)
	{
		if (text == null)
			return;
		text.fontSize = UITheme.text_h2.size;
		text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
	}
}
