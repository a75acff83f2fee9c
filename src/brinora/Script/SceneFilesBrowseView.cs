/*
 * Runs a Unity scene-file browser panel. It builds one row per `SceneOptionData` from a prefab
 * into a lazily created `VerticalSelection`, and offers sort and group dropdowns whose options
 * write static fields and raise change events. `Init` wires the dropdowns, header theme and close
 * button. `ShowOptions` rebuilds every row from `viewedScenes`. Deleting a row slides it away,
 * then shifts the visible rows below it up. `OnDeleteComplete` then raises `onDeleteFinished`, and
 * `Purge` destroys the deferred objects and re-enables layout. The sort order is read from
 * PlayerPrefs in `Awake` and written back in `OnDestroy`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SceneFilesBrowseView : MonoBehaviour
{
	private const float fileBrowserSpacing = 2;

	public SearchBarView searchBar;

	/// <summary>
	/// Static, so every instance of the view shares one sort order and one group order for the
	/// whole run.
	/// </summary>
	private static SceneSortOrder sortOrder;
	public static SceneGroupOrder groupOrder;

	public SceneSortOrder SortOrder
	{
		get { return sortOrder; }
		set
		{
			sortOrder = value;
			onSortChanged?.Invoke(sortOrder);
		}
	}

	private APEXDropdown sortDropdown;
	private APEXDropdown groupDropdown;

	public event System.Action<SceneSortOrder> onSortChanged;

	public SceneGroupOrder GroupOrder
	{
		get { return groupOrder; }
		set
		{
			groupOrder = value;
			onGroupChanged?.Invoke(groupOrder);
		}
	}

	public event System.Action<SceneGroupOrder> onGroupChanged;

	public void Awake()
	{
		// Falls back to the current static value when nothing is saved, and goes through the
		// property so any `onSortChanged` subscriber already attached is notified.
		SortOrder = (SceneSortOrder)PlayerPrefs.GetInt("SceneSortOrder", (int)sortOrder);
	}

	public void Init(string title, Text headerText, APEXDropdown _sortDropdown, APEXDropdown _groupDropdown, APEXButton closeButton)
	{
		var sortDropdownOptions = new List<APEXDropdown.OptionData>()
		{
			CreateSortOption(SceneSortOrder.Recent),
			CreateSortOption(SceneSortOrder.Name)
		};

		var groupDropdownOption = new List<APEXDropdown.OptionData>()
		{
			CreateGroupOption(SceneGroupOrder.AllSaveFiles),
			CreateGroupOption(SceneGroupOrder.ManualSave),
			CreateGroupOption(SceneGroupOrder.AutoSave)
		};

		sortDropdown = _sortDropdown;
		sortDropdown.ClearOptions();
		sortDropdown.AddOptions(sortDropdownOptions);
		// The dropdown index is the enum's integer value, so it selects the right entry only while
		// the option lists are built in the enum's declaration order.
		sortDropdown.value = (int)sortOrder;
		sortDropdown.itemText.fontSize = 20;

		groupDropdown = _groupDropdown;
		groupDropdown.ClearOptions();
		groupDropdown.AddOptions(groupDropdownOption);
		groupDropdown.value = (int)groupOrder;
		groupDropdown.itemText.fontSize = 20;

		var topImage = headerText.GetComponentInParent<Image>();
		topImage.color = UITheme.modal_top_bg.color;

		ApplyButtonTheme.ApplyButtonColor(closeButton);
		BindCloseIconColor(closeButton);

		closeButton.ForceStateUpdate(APEXSelectState.Normal);

		headerText.text = title;
		headerText.color = UITheme.modal_top_text.color;
		ApplyTextTheme.ApplyH1(headerText);

		// Rows are destroyed before the popup closes, so the next open starts from an empty list.
		closeButton.onClick.AddListener(delegate { ClearOptions(); QueuedPopupViews.CloseCurrent(); });

		// When the popup finishes closing, `OnCloseClean` purges rows still waiting from a delete
		// animation; `OnDestroy` removes this handler again.
		var expandPopup = GetComponentInParent<ExpandPopup>();
		if (expandPopup != null)
		{
			expandPopup.onFinishClose += OnCloseClean;
		}
	}

	private void OnDestroy()
	{
		PlayerPrefs.SetInt("SceneSortOrder", (int)sortOrder);

		ClearOptions();
		var expandPopup = GetComponentInParent<ExpandPopup>();
		if (expandPopup != null)
		{
			expandPopup.onFinishClose -= OnCloseClean;
		}

		onPrimaryClicked = null;
		onSortChanged = null;

		onPrimaryClicked = null;

		onDeleteClicked = null;
		onDeleteFinished = null;
	}

	private static void BindCloseIconColor(APEXButton targetCloseButton)
	{
		var defaultColor = targetCloseButton.colors;
		APEXButton.AttachIconContent(targetCloseButton, defaultColor, targetCloseButton.transform.GetChild(0).GetComponent<Graphic>());
	}

	private APEXDropdown.OptionData CreateSortOption(SceneSortOrder order)
	{
		return new APEXDropdown.OptionData()
		{
			text = order.ToString(),
			onClick = delegate () { SortOrder = order; }
		};
	}

	private APEXDropdown.OptionData CreateGroupOption(SceneGroupOrder order)
	{
		// Every value other than `AllSaveFiles` and `ManualSave` falls through to the "Auto Save"
		// label.
		if (order == SceneGroupOrder.AllSaveFiles)
		{
			return new APEXDropdown.OptionData()
			{
				text = "All",
				onClick = delegate () { GroupOrder = order; }
			};
		}
		else if (order == SceneGroupOrder.ManualSave)
		{
			return new APEXDropdown.OptionData()
			{
				text = "Manual Save",
				onClick = delegate () { GroupOrder = order; }
			};
		}
		else
		{
			return new APEXDropdown.OptionData()
			{
				text = "Auto Save",
				onClick = delegate () { GroupOrder = order; }
			};
		}
	}

	public List<SceneOptionData> viewedScenes = new List<SceneOptionData>();

	public class SceneFileView
	{
		internal Text mainText;
		internal Text subText;

		internal APEXButton deleteButton;
		internal APEXButton primaryButton;

		internal GameObject gameObject;
		internal SceneOptionData data;

		internal RectTransform mainFrameRT;
		internal RectTransform redFrameRT;

		internal RectTransform closeLine1;
		internal RectTransform closeLine2;

		internal RectTransform icon;
		internal Image imgIcon;

		/// <summary>
		/// Slides the row out and the red frame in, and returns the total time. With 0.15 s per
		/// tween, `redDelay` is 0.0525 s, so the close lines rotate from 0.0525 to 0.2025 s. The
		/// red frame starts at 0.15 + (0.15 - 0.0975) = 0.2025 s and ends at 0.3525 s, which equals
		/// the returned value.
		/// </summary>
		internal float DeleteAnimation()
		{
			const float mainSlideDuration = 0.15f;
			const float closeLineRotDuration = 0.15f;
			const float redSlideDuration = 0.15f;

			const float redSlideBeforeMain = 0.35f;
			const float redDelay = mainSlideDuration * redSlideBeforeMain;

			redFrameRT.gameObject.SetActive(true);
			SetFrames(true);

			// Tweens created while the default is swapped pick up `InOutQuad`; the previous
			// default is restored right after, so other tweens are unaffected.
			Ease currentEaseType = DOTween.defaultEaseType;
			DOTween.defaultEaseType = Ease.InOutQuad;

			var newPos = mainFrameRT.localPosition;
			// Moving by 1.1 times the width pushes the main frame fully past the row's left edge.
			newPos.x -= mainFrameRT.sizeDelta.x * 1.1f;

			mainFrameRT.DOLocalMove(newPos, mainSlideDuration);

			var deg = new Vector3(0, 0, 45);
			closeLine1.DOLocalRotate(deg, closeLineRotDuration).SetDelay(redDelay);
			closeLine2.DOLocalRotate(-deg, closeLineRotDuration).SetDelay(redDelay);

			redFrameRT.DOLocalMove(newPos, redSlideDuration).SetDelay(mainSlideDuration + (closeLineRotDuration - (mainSlideDuration - redDelay)));

			DOTween.defaultEaseType = currentEaseType;

			return mainSlideDuration + redSlideDuration + closeLineRotDuration - (mainSlideDuration - redDelay);
		}

		internal Tweener LocalMoveUpAnimation(Vector3 newPos, float dur, float delay)
		{
			return gameObject.transform.DOLocalMove(newPos, dur).SetDelay(delay).SetEase(Ease.InOutQuad);
		}

		/// <summary>
		/// Puts the frames back into stretch layout and straightens the close lines, so the prefab
		/// is ready for reuse after an animation.
		/// </summary>
		internal void Reset()
		{
			var rectT = gameObject.GetComponent<RectTransform>();
			redFrameRT.sizeDelta = mainFrameRT.sizeDelta = rectT.sizeDelta;
			closeLine1.localRotation = closeLine2.localRotation = Quaternion.identity;
			SetFrames(false);
		}

		/// <summary>
		/// For animation, both frames get centred anchors and an explicit size, so `localPosition`
		/// moves them as a whole. Otherwise stretch anchors with zero offsets make them fill the
		/// row.
		/// </summary>
		private void SetFrames(bool forAnimation)
		{
			Vector2 mainMin = forAnimation ? new Vector2(0.5f, 0.5f) : new Vector2(0, 0);
			Vector2 mainMax = forAnimation ? mainMin : new Vector2(1, 1);
			mainFrameRT.anchorMin = redFrameRT.anchorMin = mainMin;
			mainFrameRT.anchorMax = redFrameRT.anchorMax = mainMax;

			if (forAnimation)
			{
				var rectT = gameObject.GetComponent<RectTransform>();
				mainFrameRT.sizeDelta = redFrameRT.sizeDelta = rectT.sizeDelta;
			}
			else
			{
				redFrameRT.offsetMax = redFrameRT.offsetMin = mainFrameRT.offsetMax = mainFrameRT.offsetMin = Vector2.zero;
			}
		}

		internal void Destroy()
		{
			deleteButton.onClick.RemoveAllListeners();
			primaryButton.onClick.RemoveAllListeners();
			UnityEngine.Object.Destroy(gameObject);
		}
	}

	private List<SceneFileView> views = new List<SceneFileView>();
	/// <summary>
	/// Created on first access under this transform; every later call returns the same instance.
	/// </summary>
	public VerticalSelection verticalSelection
	{
		get
		{
			if (m_verticalSelection == null)
			{
				m_verticalSelection = VerticalSelection.CreateInstance(transform, 0);
				m_verticalSelection.SetSpacing(fileBrowserSpacing);
			}
			return m_verticalSelection;
		}
	}

	public List<SceneFileView> Views { get { return views; } }

	[SerializeField]
	private GameObject loadSceneView;
	private VerticalSelection m_verticalSelection;

	/// <summary>
	/// Returns the first child whose GameObject name matches exactly, and throws if none does, so a
	/// prefab missing a named part fails when the row is built.
	/// </summary>
	static T GetFromName<T>(T[] items, string target) where T : MonoBehaviour
	{
		foreach (var item in items)
		{
			if (item.name == target)
				return item;
		}
		throw new System.Exception("Invalid Target: " + target);
	}

	SceneFileView CreateSceneFile(SceneOptionData option)
	{
		SceneFileView output = new SceneFileView();

		var view = UnityEngine.Object.Instantiate(loadSceneView, verticalSelection.contentArea);
		view.transform.localScale = Vector3.one;

		view.transform.Find("MainFrameButton/OutlineImage").GetComponent<Image>().Bind_Get_MAIN_Miscellaneous();

		output.gameObject = view;
		output.mainFrameRT = view.transform.Find("MainFrameButton").GetComponent<RectTransform>();
		output.redFrameRT = view.transform.Find("RedFrameImage").GetComponent<RectTransform>();
		output.closeLine1 = output.redFrameRT.Find("CloseLineImage1").GetComponent<RectTransform>();
		output.closeLine2 = output.redFrameRT.Find("CloseLineImage2").GetComponent<RectTransform>();

		var allButtons = view.GetComponentsInChildren<APEXButton>();
		output.deleteButton = GetFromName(allButtons, "Delete");
		output.deleteButton.RemoveNavigationMode();
		output.primaryButton = GetFromName(allButtons, "MainFrameButton");
		output.primaryButton.RemoveNavigationMode();

		var allTexts = view.GetComponentsInChildren<Text>();
		output.mainText = GetFromName(allTexts, "MainName");
		// An empty name keeps whatever text the prefab already shows.
		output.mainText.text = option.mainName.Length > 0 ? option.mainName : output.mainText.text;
		output.icon = output.mainFrameRT.transform.Find("Icon").GetComponent<RectTransform>();
		output.imgIcon = output.icon.GetComponentInChildren<Image>();

		output.data = option;

		ShowIcon(output, true);
		// A downloaded scene gets a green icon, otherwise the inactive colour.
		SetIcon(output, option.isDownloaded, UITheme.updated.sprite);
		ShowDeleteButton(output, true);

		// Applies the stretch layout before the row is first shown.
		output.Reset();

		return output;
	}

	void ShowDeleteButton(SceneFileView view, bool show)
	{
		view.deleteButton.gameObject.SetActive(show);
	}

	void ShowIcon(SceneFileView view, bool show)
	{
		var mainNameRT = view.mainText.GetComponent<RectTransform>();
		view.icon.gameObject.SetActive(show);
		var offsetMin = mainNameRT.offsetMin;
		// Showing the icon doubles the name's left inset to make room, e.g. 20 becomes 40; hiding
		// leaves the inset as it is.
		var newMin = offsetMin.x * 2;
		offsetMin.x = show ? newMin : offsetMin.x;
		mainNameRT.offsetMin = offsetMin;
	}

	/// <summary>
	/// A null state means neutral and uses the text colour; true is green and false is the inactive
	/// colour.
	/// </summary>
	void SetIcon(SceneFileView view, bool? isActive, Sprite iconSprite)
	{
		view.imgIcon.sprite = iconSprite;
		view.imgIcon.color = isActive != null
			? isActive == true
				? Color.green
				: UITheme.inactive_color.color
			: UITheme.text_color.color;
	}

	void CreateNewScene()
	{
		// This entry has no reference and no delete button, and it gets its own click handler
		// instead of `ApplyCallbacks`, so `onPrimaryClicked` never fires for it.
		var data = SceneOptionData.Create("Create New", string.Empty, new DateTime(0), null);
		var view = CreateSceneFile(data);
		view.primaryButton.onClick.AddListener(CameraController.self.newSceneController.OnNewSceneClicked);
		SetIcon(view, null, UITheme.icon_add.sprite);

		ShowDeleteButton(view, false);
		views.Add(view);
	}

	void ApplyCallbacks(SceneFileView view)
	{
		view.primaryButton.onClick.AddListener(delegate
		{
			onPrimaryClicked?.Invoke(view);
		});
		view.deleteButton.onClick.AddListener(delegate
		{
			onDeleteClicked?.Invoke(view);
		});
	}

	public event System.Action<SceneFileView> onPrimaryClicked;
	public event System.Action<SceneFileView> onDeleteClicked;
	public event System.Action<SceneOptionData> onDeleteFinished;

	List<GameObject> _objectsToDelete = new List<GameObject>();

	/// <summary>
	/// The null check skips rows whose GameObject Unity has already destroyed, such as one handed
	/// to `_objectsToDelete`.
	/// </summary>
	public void ClearOptions()
	{
		for (int i = 0; i < views.Count; i++)
		{
			var view = views[i];
			if (view.gameObject != null)
			{
				view.Destroy();
			}
		}
		views.Clear();
	}

	public void ShowOptions()
	{
		ClearOptions();
		if (viewedScenes != null)
		{
			// The "Create New" row is added first, so it sits above the saved scenes.
			if (LoadSceneController.onInit)
			{
				CreateNewScene();
			}

			for (int count = 0; count < viewedScenes.Count; count++)
			{
				var viewedScene = viewedScenes[count];
				var view = CreateSceneFile(viewedScene);
				ApplyCallbacks(view);
				views.Add(view);
			}
		}

		verticalSelection.CheckForNoResults();

		// Waits a frame so layout has sized the content; a vertical scrollbar value of 1 is the
		// top.
		Utils.CallMethodNextFrame(delegate ()
		{
			verticalSelection.ScrollRect.verticalScrollbar.value = 1;
		});
	}

	/// <summary>
	/// Turned off while rows tween, because an active layout group and fitter would snap the rows
	/// back into place.
	/// </summary>
	public void EnableLayoutControl(bool flag)
	{
		var layout = verticalSelection.ScrollRect.content.GetComponent<LayoutGroup>();
		var fitter = verticalSelection.ScrollRect.content.GetComponent<ContentSizeFitter>();
		layout.enabled = fitter.enabled = flag;
	}

	public void OnOpen()
	{
		if (sortDropdown != null)
		{
			sortDropdown.value = (int)sortOrder;
		}

		searchBar.UpdateSearchPattern();
	}

	/// <summary>
	/// Destroys rows held back for their delete animation and hands positioning back to the layout
	/// components.
	/// </summary>
	public void Purge()
	{
		if (_objectsToDelete.Count == 0)
			return;

		for (int count = 0; count < _objectsToDelete.Count; count++)
		{
			var go = _objectsToDelete[count];
			UnityEngine.Object.Destroy(go);
		}
		_objectsToDelete.Clear();

		EnableLayoutControl(true);
	}

	public void OnCloseClean()
	{
		searchBar.CloseInputHolder(true);
		Purge();
	}

	public void OnDeleteComplete(SceneOptionData data)
	{
		if (data != null)
			onDeleteFinished?.Invoke(data);
		Purge();
	}

	internal void CallTweenCallbackWithDelay(TweenCallback callback, float delay = 0)
	{
		StopCoroutine(CallTweenCallbackWithDelayCoroutine(callback, delay));
		StartCoroutine(CallTweenCallbackWithDelayCoroutine(callback, delay));
	}

	/// <summary>
	/// Waits `delay` seconds of scaled time, then invokes the callback if it is not null.
	/// </summary>
	IEnumerator CallTweenCallbackWithDelayCoroutine(TweenCallback callback, float delay = 0)
	{
		yield return new WaitForSeconds(delay);
		callback?.Invoke();
	}

	/// <summary>
	/// The row leaves `views` before its sibling index is read. The sibling at index i+1 is
	/// therefore `views[i]`, and the loop starts at the row just below the deleted one. Each row
	/// moves to the previous row's old position, staggered by 0.025 s. For example, with a delay of
	/// 0.3525 s, the first row starts at 0.3775 s and the next at 0.4025 s.
	/// </summary>
	public void StartDeleteAnimation(SceneFileView fileView, SceneOptionData data)
	{
		_objectsToDelete.Add(fileView.gameObject);
		EnableLayoutControl(false);
		views.Remove(fileView);

		var delay = fileView.DeleteAnimation();
		var currentIndex = fileView.gameObject.transform.GetSiblingIndex();

		var scroll = verticalSelection.ScrollRect;
		var height = verticalSelection.ScrollRect.GetComponent<RectTransform>().rect.height;
		var pos = scroll.content.anchoredPosition.y;
		// The viewport height plus the scroll offset gives the visible bottom. Rows more than 50
		// units past it stop the loop and are left to the layout group after `Purge`.
		var bottomOfScreen = height + pos;
		var buffer = 50;

		int count = views.Count;
		// When the deleted row was last, nothing moves, and completion waits only for the row's
		// own animation.
		if (currentIndex >= count)
		{
			CallTweenCallbackWithDelay(delegate { OnDeleteComplete(data); }, delay);
			return;
		}

		const float duration = 0.15f;
		const float interval = 0.025f;
		Tweener t = null;

		for (int i = currentIndex; i < count; i++)
		{
			var view = views[i];
			if (Mathf.Abs(view.gameObject.transform.localPosition.y) > bottomOfScreen + buffer)
			{
				break;
			}
			var prevVector = i == currentIndex ? fileView.gameObject.transform.localPosition : views[i - 1].gameObject.transform.localPosition;
			t = view.LocalMoveUpAnimation(prevVector, duration, interval * (i - currentIndex + 1) + delay);
		}

		// Completion is tied to the last row's tween, which starts last. If the first row was
		// already off screen, a timed callback is used instead.
		if (t != null)
			t.OnComplete(delegate { OnDeleteComplete(data); });
		else
			CallTweenCallbackWithDelay(delegate { OnDeleteComplete(data); }, delay);
	}

	public class SceneOptionData
	{
		public string mainName;
		public string subName;

		public DateTime date;

		public object reference;

		public bool isAutoSave;
		public string originalSceneFile;
		public bool isDownloaded;

		/// <summary>
		/// The private constructor forces callers through `Create`, which turns null names into
		/// empty strings.
		/// </summary>
		private SceneOptionData() { }

		public static SceneOptionData Create(string main, string sub, DateTime _date, object reference, bool isAutoSave = false, string originalSceneFile = "", bool isDownloaded = true)
		{
			return new SceneOptionData() {
				mainName = main ?? "",
				subName = sub ?? "",
				date = _date,
				reference = reference,
				isAutoSave = isAutoSave,
				originalSceneFile = originalSceneFile,
				isDownloaded = isDownloaded
			};
		}

		/// <summary>
		/// Makes a field-by-field copy; `reference` points to the same object as in the source.
		/// </summary>
		public static SceneOptionData Create(SceneOptionData data)
		{
			return Create(data.mainName, data.subName, data.date, data.reference,data.isAutoSave,data.originalSceneFile, data.isDownloaded);
		}

		/// <summary>
		/// True when the pattern matches either the main name or the sub name.
		/// </summary>
		public bool Matches(string searchPattern)
		{
			if (SceneFileHelper.MatchesSearchPattern(mainName, searchPattern))
				return true;
			if (SceneFileHelper.MatchesSearchPattern(subName, searchPattern))
				return true;

			return false;
		}
	}
}
