/*
 * Builds a scrolling list entirely in code: CreateInstance creates the object tree (root image,
 * masked viewport with the ScrollRect, content with a vertical layout and size fitter, scrollbar,
 * two fade strips, hidden "No results" label) and stores its parts in the serialized fields the
 * other methods use. The option index selects padding and spacing from two parallel arrays.
 * Callers run CheckForNoResults after changing the children. MakeToggleGroup puts a ToggleGroup on
 * the content, and LateUpdate keeps adding newly added child toggles to it each frame.
 */
using UnityEngine;
using UnityEngine.UI;

// A vertical scrolling list: a ScrollRect with a scrollbar whose content lays its children out top to bottom,
// fades at its top and bottom edges, and a "No results" line shown while the list is empty.
// Option 0 is the list of the scene browser, option 1 the compact list of the minimap's floor buttons.
public class VerticalSelection : MonoBehaviour
{
	private const float FADE_HEIGHT = 20f;
	/// <summary>
	/// Parallel to OPTION_PADDING and indexed by option; SetOption clamps against this array's
	/// length alone, so both need the same length.
	/// </summary>
	private static readonly float[] OPTION_SPACING = { 10f, 4f };
	private static readonly int[] OPTION_PADDING = { 10, 2 };

	[SerializeField] private ScrollRect _scrollRect;
	[SerializeField] private RectTransform _contentArea;
	[SerializeField] private VerticalLayoutGroup _layout;
	[SerializeField] private Image _fadeTop, _fadeBottom;
	[SerializeField] private Text _noResults;

	public ScrollRect ScrollRect
	{
		get { return _scrollRect; }
	}

	public RectTransform contentArea
	{
		get { return _contentArea; }
	}

	public static VerticalSelection CreateInstance(Transform parent, int option)
	{
		GameObject go = NewNode("VerticalSelection", parent);
		Stretch(go.GetComponent<RectTransform>());
		go.AddComponent<Image>();
		VerticalSelection selection = go.AddComponent<VerticalSelection>();

		GameObject viewport = NewNode("Viewport", go.transform);
		Stretch(viewport.GetComponent<RectTransform>());
		viewport.AddComponent<RectMask2D>();
		viewport.AddComponent<Image>();

		GameObject content = NewNode("Content", viewport.transform);
		RectTransform contentRect = content.GetComponent<RectTransform>();
		// Anchored to the viewport's top edge with a top pivot, so growth from the size fitter
		// extends downward; a zero sizeDelta matches the viewport's width.
		contentRect.anchorMin = new Vector2(0f, 1f);
		contentRect.anchorMax = Vector2.one;
		contentRect.pivot = new Vector2(0.5f, 1f);
		contentRect.sizeDelta = Vector2.zero;
		selection._layout = content.AddComponent<VerticalLayoutGroup>();
		selection._layout.childControlWidth = true;
		selection._layout.childForceExpandHeight = false;
		// The content takes its layout's preferred height, so it becomes taller than the viewport
		// once children overflow, and the ScrollRect can then scroll.
		content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		GameObject scrollbarGO = NewNode("Scrollbar", go.transform);
		Scrollbar scrollbar = scrollbarGO.AddComponent<Scrollbar>();
		// BottomToTop makes value 1 the top of the list, as SetScrollValue expects.
		scrollbar.direction = Scrollbar.Direction.BottomToTop;

		selection._scrollRect = viewport.AddComponent<ScrollRect>();
		selection._scrollRect.content = contentRect;
		selection._scrollRect.viewport = viewport.GetComponent<RectTransform>();
		selection._scrollRect.horizontal = false;
		selection._scrollRect.vertical = true;
		selection._scrollRect.verticalScrollbar = scrollbar;
		selection._contentArea = contentRect;

		// Added after the viewport, so as later siblings they draw over the list: a strip
		// FADE_HEIGHT tall at the top edge (anchorY 1) and one at the bottom (anchorY 0).
		selection._fadeTop = CreateFade("FadeTop", go.transform, 1f);
		selection._fadeBottom = CreateFade("FadeBottom", go.transform, 0f);

		GameObject noResults = NewNode("NoResults", go.transform);
		Stretch(noResults.GetComponent<RectTransform>());
		selection._noResults = noResults.AddComponent<Text>();
		selection._noResults.text = "No results";
		selection._noResults.alignment = TextAnchor.MiddleCenter;
		ApplyTextTheme.ApplyB1(selection._noResults);
		noResults.SetActive(false);

		selection.SetOption(option);
		return selection;
	}

	private static GameObject NewNode(string name, Transform parent)
	{
		GameObject go = new GameObject(name);
		go.AddComponent<RectTransform>();
		// worldPositionStays false gives the new node local defaults under its parent.
		go.transform.SetParent(parent, false);
		return go;
	}

	private static void Stretch(RectTransform rect)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = Vector2.zero;
		rect.offsetMax = Vector2.zero;
	}

	private static Image CreateFade(string name, Transform parent, float anchorY)
	{
		RectTransform rect = NewNode(name, parent).GetComponent<RectTransform>();
		rect.anchorMin = new Vector2(0f, anchorY);
		rect.anchorMax = new Vector2(1f, anchorY);
		rect.pivot = new Vector2(0.5f, anchorY);
		rect.sizeDelta = new Vector2(0f, FADE_HEIGHT);
		Image image = rect.gameObject.AddComponent<Image>();
		// Clicks pass through the fade strips to the list items beneath.
		image.raycastTarget = false;
		return image;
	}

	// Scroll position: 1 is the top of the list, 0 its bottom.
	public void SetScrollValue(int value)
	{
		_scrollRect.verticalScrollbar.value = Mathf.Clamp01(value);
	}

	public void SetFadeColor(Color color)
	{
		_fadeTop.color = color;
		_fadeBottom.color = color;
	}

	public static void SetFadeState(VerticalSelection selection, bool state)
	{
		if (selection == null)
			return;
		if (selection._fadeTop != null)
			selection._fadeTop.gameObject.SetActive(state);
		if (selection._fadeBottom != null)
			selection._fadeBottom.gameObject.SetActive(state);
	}

	// The toggles in the list switch each other off; with allowSwitchOff none needs to stay on.
	public void MakeToggleGroup(bool allowSwitchOff)
	{
		ToggleGroup group = UIHelper.AddOrGet<ToggleGroup>(_contentArea.gameObject);
		group.allowSwitchOff = allowSwitchOff;
		// Covers all descendants, inactive ones included; LateUpdate later checks only direct
		// children.
		foreach (Toggle toggle in _contentArea.GetComponentsInChildren<Toggle>(true))
			toggle.group = group;
	}

	public void SetOption(int option)
	{
		// Out-of-range options are clamped: option 1 gives padding 2 on every side and spacing 4,
		// option 5 acts as 1 and -1 as 0.
		option = Mathf.Clamp(option, 0, OPTION_SPACING.Length - 1);
		int padding = OPTION_PADDING[option];
		_layout.padding = new RectOffset(padding, padding, padding, padding);
		_layout.spacing = OPTION_SPACING[option];
	}

	public void SetSpacing(float spacing)
	{
		// A later SetOption replaces this spacing.
		_layout.spacing = spacing;
	}

	public void CheckForNoResults()
	{
		bool empty = true;
		// Stops at the first child that is itself active; no children, or only inactive ones,
		// shows the label.
		for (int i = 0; i < _contentArea.childCount && empty; i++)
			empty = !_contentArea.GetChild(i).gameObject.activeSelf;
		_noResults.gameObject.SetActive(empty);
	}

	private void LateUpdate()
	{
		// Toggles added to the list after MakeToggleGroup join its group too.
		ToggleGroup group = _contentArea != null ? _contentArea.GetComponent<ToggleGroup>() : null;
		if (group == null)
			return;
		for (int i = 0; i < _contentArea.childCount; i++)
		{
			Toggle toggle = _contentArea.GetChild(i).GetComponent<Toggle>();
			// Only toggles with no group yet are added, so toggles already in another group keep
			// it.
			if (toggle != null && toggle.group == null)
				toggle.group = group;
		}
	}
}
