using UnityEngine;
using UnityEngine.UI;

// UI Text that can shorten its text with an ellipsis to fit a rectangle.
public class TextExtension : Text
{
	const string Ellipsis = "...";

	public void SetText(string value, RectTransform bounds)
	{
		text = value;
		if (bounds == null || string.IsNullOrEmpty(value))
			return;
		// Width in pixels, the unit the text generator measures in.
		float width = bounds.rect.width * pixelsPerUnit;
		TextGenerationSettings settings = GetGenerationSettings(bounds.rect.size);
		if (width <= 0f || cachedTextGenerator.GetPreferredWidth(value, settings) <= width)
			return;
		int length = value.Length;
		// Drops one character at a time from the end; at zero only "..." remains, even if that
		// does not fit.
		while (length > 0 && cachedTextGenerator.GetPreferredWidth(value.Substring(0, length) + Ellipsis, settings) > width)
			length--;
		text = value.Substring(0, length) + Ellipsis;
	}
}
