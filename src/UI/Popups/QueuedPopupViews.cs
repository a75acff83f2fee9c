/*
 * Keeps one popup layer in a static instance and the shown popups in a static list ordered bottom
 * to top. ShowTarget moves a view under the layer, puts it last in both the list and the sibling
 * order, places the background and then calls PopupView.Show. PopupView.Close calls Remove, which
 * drops the view and keeps the background only while popups remain. The list outlives any one
 * layer object and is cleared only when the live instance is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The popup layer: an overlay canvas that holds the popup views as a stack (the last shown on top) over a
// dimming background that blocks clicks to the scene. The scene carries it; it is made on first use otherwise.
public class QueuedPopupViews : MonoBehaviour
{
	/// <summary>
	/// Draws this overlay canvas above overlay canvases with a lower sorting order.
	/// </summary>
	const int SortingOrder = 100;

	public static QueuedPopupViews instance { get; private set; }

	static readonly List<PopupView> stack = new List<PopupView>();

	Image background;
	CanvasGroup canvasGroup;

	public static bool isInitialized { get { return instance != null; } }
	public static bool isPopupEmpty { get { return stack.Count == 0; } }
	public static bool isActive { get { return instance != null && instance.gameObject.activeInHierarchy && stack.Count > 0; } }

	void Awake()
	{
		// Any later layer destroys its own game object, so the first one stays the instance.
		if (instance != null && instance != this)
		{
			Destroy(gameObject);
			return;
		}
		instance = this;
		Canvas canvas = GetComponent<Canvas>();
		if (canvas == null)
			canvas = gameObject.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = SortingOrder;
		if (GetComponent<CanvasScaler>() == null)
			gameObject.AddComponent<CanvasScaler>();
		if (GetComponent<GraphicRaycaster>() == null)
			gameObject.AddComponent<GraphicRaycaster>();
		canvasGroup = GetComponent<CanvasGroup>();
		if (canvasGroup == null)
			canvasGroup = gameObject.AddComponent<CanvasGroup>();

		GameObject bg = new GameObject("Background", typeof(RectTransform));
		bg.transform.SetParent(transform, false);
		RectTransform rt = (RectTransform)bg.transform;
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.offsetMin = rt.offsetMax = Vector2.zero;
		background = bg.AddComponent<Image>();
		background.color = new Color(0f, 0f, 0f, 0.5f);
		bg.SetActive(false);
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
			stack.Clear();
		}
	}

	static QueuedPopupViews Instance
	{
		get
		{
			// AddComponent runs Awake at once on the new active object, which sets instance before
			// it is returned.
			if (instance == null)
				new GameObject("QueuedPopupViews", typeof(RectTransform)).AddComponent<QueuedPopupViews>();
			return instance;
		}
	}

	public static void SetChild(Transform child)
	{
		SetChild(child, -1);
	}

	public static void SetChild(Transform child, int index)
	{
		child.SetParent(Instance.transform, false);
		if (index >= 0)
			child.SetSiblingIndex(index);
	}

	public static void ShowTarget(PopupView view)
	{
		ShowTarget(view, true);
	}

	// Puts the view on top of the stack and shows it; the background (when asked) sits just under it.
	public static void ShowTarget(PopupView view, bool showBackground)
	{
		if (view == null)
			return;
		QueuedPopupViews layer = Instance;
		if (view.transform.parent != layer.transform)
			SetChild(view.transform);
		// Removing first means a view shown twice keeps a single entry and moves to the top.
		stack.Remove(view);
		stack.Add(view);
		layer.gameObject.SetActive(true);
		view.transform.SetAsLastSibling();
		SetBackgroundActive(showBackground);
		view.Show();
	}

	public static PopupView Peak()
	{
		return stack.Count > 0 ? stack[stack.Count - 1] : null;
	}

	public static GameObject GetCurrentPopupView()
	{
		PopupView view = Peak();
		return view != null ? view.gameObject : null;
	}

	public static void CloseCurrent()
	{
		PopupView view = Peak();
		if (view != null)
			view.Close();
	}

	public static void CloseAll()
	{
		// Each Close reaches Remove, which takes the top entry off the list; that is what ends the
		// loop.
		while (stack.Count > 0)
			stack[stack.Count - 1].Close();
	}

	// Called by PopupView.Close.
	internal static void Remove(PopupView view)
	{
		// The instance check avoids the Instance getter building a new layer during teardown.
		if (!stack.Remove(view) || instance == null)
			return;
		// The background stays on only when it was already showing and popups remain.
		SetBackgroundActive(stack.Count > 0 && instance.background.gameObject.activeSelf);
	}

	public static void SetBackgroundActive(bool active)
	{
		QueuedPopupViews layer = Instance;
		layer.background.gameObject.SetActive(active);
		if (active)
		{
			PopupView top = Peak();
			// With no popup the background goes last; SetSiblingIndex first detaches it, so an
			// index past its own slot drops by one. For example, with children [bg, a, b, top],
			// top is at 3, index becomes 2 and the result is [a, b, bg, top].
			int index = top != null ? top.transform.GetSiblingIndex() : layer.transform.childCount;
			if (layer.background.transform.GetSiblingIndex() < index)
				index--;
			layer.background.transform.SetSiblingIndex(Mathf.Max(0, index));
		}
	}

	public static void SetActive(bool active)
	{
		Instance.gameObject.SetActive(active);
	}

	// Lets clicks through the popup layer (false) or back (true).
	public static void ForceEnableClick(bool enable)
	{
		QueuedPopupViews layer = Instance;
		layer.canvasGroup.interactable = enable;
		layer.canvasGroup.blocksRaycasts = enable;
	}
}
