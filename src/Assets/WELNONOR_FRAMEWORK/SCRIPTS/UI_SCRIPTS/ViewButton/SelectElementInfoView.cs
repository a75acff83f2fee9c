/*
 * Builds a GameObject with one Text child stretched over it and inset by PADDING on every side,
 * showing the given text in the B1 theme style. Destroy detaches and destroys it.
 */
using UnityEngine;
using UnityEngine.UI;

// Information section of a selection-menu view handler: a text block.
public class SelectElementInfoView
{
	public struct InfoData
	{
		public string text;
	}

	private const float PADDING = 15f;

	public GameObject go { get; private set; }

	public static SelectElementInfoView Create(InfoData data)
	{
		SelectElementInfoView view = new SelectElementInfoView();
		view.go = new GameObject("SelectElementInfoView");
		RectTransform rect = view.go.AddComponent<RectTransform>();

		GameObject textGO = new GameObject("TxtInfo");
		RectTransform textRect = textGO.AddComponent<RectTransform>();
		textRect.SetParent(rect);
		textRect.anchorMin = Vector2.zero;
		textRect.anchorMax = Vector2.one;
		textRect.offsetMin = new Vector2(PADDING, PADDING);
		textRect.offsetMax = new Vector2(-PADDING, -PADDING);
		Text text = textGO.AddComponent<Text>();
		// Null text is shown as empty.
		text.text = data.text ?? string.Empty;
		ApplyTextTheme.ApplyB1(text);
		return view;
	}

	public void Destroy()
	{
		if (go != null)
		{
			// Detaching first removes the view from its parent at once, before the deferred
			// Destroy.
			go.transform.SetParent(null);
			Object.Destroy(go);
		}
		go = null;
	}
}
