/*
 * Instance finds the scene's menu or makes one from a Resources prefab, or from a hierarchy built
 * in code, and Awake wires its SelectionView to the view handlers loaded from Resources and to the
 * toggle listeners. A selection shows the panel and the opener toggles of a group; an opener
 * toggle or SetAndShowViewHandler hides the current handler before showing the next, so at most
 * one is current. The open, close, apply-to and panel-position delegates come from callers and
 * stay until RemoveAllDelegates. Each LateUpdate moves the panel to the delegate's position and,
 * while the listened resize handler is open, refreshes it when its object's scale changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Selectable = Walkthrough2D.Selectable;

// The selection menu beside a selected object: its opener toggles (one per view handler of the object's selection
// group), the apply-to dropdown and the accordion window of the open view handler (SelectionView draws them).
// 2D (UpdateSelectionAccordion) and 3D (SelectionMenuDelegate3D) set what opening or closing a view handler does.
public class SelectionMenuManager : MonoBehaviour
{
	/// <summary>
	/// Delegates set by callers: run on open or close of a handler, on an apply-to choice, and to
	/// place the panel.
	/// </summary>
	public delegate void ViewHandlerDelegate(SelectElementViewHandler viewHandler);
	public delegate void ApplyToDropDownDelegate(SelectElementViewHandler viewHandler, ApplyTo applyTo);
	public delegate Vector3 PanelPositionDelegate();

	private const string PREFAB_PATH = "UI_v2/SelectionObject/SelectionMenu";
	private const string VIEW_HANDLERS_PATH = "SelectElementData/ViewHandlers";
	/// <summary>
	/// Parallel to APPLY_TO_VALUES: name i labels value i, and options are removed by name.
	/// </summary>
	private static readonly string[] APPLY_TO_NAMES = { "Single", "Room", "Storey", "Building" };
	private static readonly ApplyTo[] APPLY_TO_VALUES = { ApplyTo.SINGLE, ApplyTo.ROOM, ApplyTo.STOREY, ApplyTo.BUILDING };

	private static SelectionMenuManager _instance;

	public static SelectionMenuManager Instance
	{
		get
		{
			// A menu already in the scene is used before a new one is created.
			if (_instance == null)
				_instance = FindObjectOfType<SelectionMenuManager>() ?? Create();
			return _instance;
		}
	}

	private SelectionView _selectionView;
	private CanvasGroup _canvasGroup;
	private ViewHandlerDelegate _openDelegate;
	private ViewHandlerDelegate _closeDelegate;
	private ApplyToDropDownDelegate _applyToDelegate;
	private PanelPositionDelegate _panelPositionDelegate;
	private List<string> _removedApplyToOptions = new List<string>();
	private SelectElementViewHandler _resizeListener;
	private Vector3 _resizeListenerScale;

	public SelectionView selectionView
	{
		get { return _selectionView; }
	}

	public SelectElementViewHandler currentViewHandler { get; private set; }
	public SelectionGroupType currentGroup { get; private set; }
	public Selectable targetSelectable { get; private set; }

	// True while a view handler is closed by its own opener toggle (not by hiding the whole menu).
	public bool InvokeSpecialCloseActions { get; private set; }

	public bool hasGroup
	{
		get { return currentGroup != SelectionGroupType.NONE; }
	}

	private static SelectionMenuManager Create()
	{
		GameObject prefab = Resources.Load<GameObject>(PREFAB_PATH);
		// With no prefab at that path the hierarchy is built in code.
		GameObject go = prefab != null ? Instantiate(prefab) : CreateView();
		go.name = "SelectionMenu";
		// Put under the first canvas found; with none it stays at the scene root.
		Canvas canvas = FindObjectOfType<Canvas>();
		if (canvas != null)
			go.transform.SetParent(canvas.transform, false);
		// The prefab may already carry the component, so it is not added twice.
		return UIHelper.AddOrGet<SelectionMenuManager>(go);
	}

	// The hierarchy SelectionView looks up by name; the opener toggle group is the first child of the first child.
	private static GameObject CreateView()
	{
		GameObject root = NewNode("SelectionMenu", null);
		GameObject panel = NewNode("SelectionObjectPanel", root.transform);
		panel.GetComponent<RectTransform>().pivot = new Vector2(0f, 1f);     // the opener toggles stand right of and below the panel's position
		NewNode("ButtonGroup", panel.transform).AddComponent<ToggleGroup>().allowSwitchOff = true;      // all off until one is pressed
		GameObject dropdownPanel = NewNode("SelectionDropDownPanel", panel.transform);
		// The dropdown shows the chosen option in this label.
		APEXDropdown dropdown = NewNode("SelectionDropdown", dropdownPanel.transform).AddComponent<APEXDropdown>();
		dropdown.captionText = NewNode("Label", dropdown.transform).AddComponent<Text>();

		GameObject window = NewNode("NewSelectionObjectWindow", panel.transform);	// beside the opener toggles (SelectionView.ChangeAnchorPosition)
		window.AddComponent<Image>();
		window.AddComponent<VerticalLayoutGroup>().childForceExpandHeight = false;
		GameObject titlePanel = NewNode("TitlePanel", window.transform);
		NewNode("TxtTitle", titlePanel.transform).AddComponent<Text>();
		GameObject subTitlePanel = NewNode("SubTitlePanel", window.transform);
		NewNode("TxtSubTitle", subTitlePanel.transform).AddComponent<Text>();
		GameObject slideToggle = NewNode("SlideToggle", subTitlePanel.transform);
		slideToggle.AddComponent<Image>();
		NewNode("Handle", slideToggle.transform);
		slideToggle.AddComponent<APEXSlideToggle>();
		NewNode("SelectionAccordionView", window.transform);
		return root;
	}

	private static GameObject NewNode(string name, Transform parent)
	{
		GameObject go = new GameObject(name);
		go.AddComponent<RectTransform>();
		if (parent != null)
			go.transform.SetParent(parent, false);
		return go;
	}

	private void Awake()
	{
		_instance = this;
		_canvasGroup = UIHelper.AddOrGet<CanvasGroup>(gameObject);
		_selectionView = UIHelper.AddOrGet<SelectionView>(gameObject);
		// SelectionView is initialised before it is given handlers and listeners, and
		// ResetApplyToDropDown runs last because it reads the view's dropdown.
		_selectionView.Initialize();
		_selectionView.SetViewHandlerMap(Resources.LoadAll<SelectElementViewHandler>(VIEW_HANDLERS_PATH));
		_selectionView.SetAllOpenerTogglesListener(OnOpenerToggleValueChanged);
		_selectionView.SetAllShowTogglesListener(OnShowToggleValueChanged);
		currentGroup = SelectionGroupType.NONE;
		ResetApplyToDropDown();
	}

	private void OnDestroy()
	{
		// Cleared only when this is the stored instance, so a newer one is kept.
		if (_instance == this)
			_instance = null;
	}

	private void LateUpdate()
	{
		// Done in LateUpdate so the panel follows positions after the frame's updates.
		if (_panelPositionDelegate != null && _selectionView.isSelectionPanelActive)
			_selectionView.SetSelectionPanelPosition(_panelPositionDelegate());

		// The listened resize handler shows the object's new size when it was resized some other way (widget, undo).
		if (_resizeListener != null && _resizeListener == currentViewHandler)
		{
			GameObject go = _resizeListener.GetGameObject();
			// Compared with the scale recorded by AddResizeListener, so only later changes trigger
			// a refresh.
			if (go != null && go.transform.lossyScale != _resizeListenerScale)
			{
				_resizeListenerScale = go.transform.lossyScale;
				SelectionMenuDelegate3D.Instance.UpdateResizeData();
			}
		}
	}

	#region Showing

	public void SetSelectable(Selectable selectable)
	{
		targetSelectable = selectable;
	}

	public void SetGroupAndShowOpenerToggles(SelectionGroupType group)
	{
		// The group decides which opener toggles are shown.
		currentGroup = group;
		_selectionView.SetSelectionPanelActive(true);
		_selectionView.SetGroupOpenerTogglesActive(group, true);
	}

	public SelectElementViewHandler GetSelectElementViewHandlerByName(string name)
	{
		return _selectionView.GetSelectElementViewHandler(name);
	}

	public void SetAndShowViewHandler(string name)
	{
		SelectElementViewHandler viewHandler = GetSelectElementViewHandlerByName(name);
		if (viewHandler == null)
		{
			Debug.LogError("SelectionMenuManager: no view handler named " + name);
			return;
		}
		// The same handler is not hidden; it is shown again, re-running the accordion and the open
		// delegate.
		if (viewHandler != currentViewHandler)
			HideCurrentViewHandler();
		ShowViewHandler(viewHandler);
	}

	private void ShowViewHandler(SelectElementViewHandler viewHandler)
	{
		currentViewHandler = viewHandler;
		_selectionView.EnableAccordion(viewHandler);
		SelectElementApplyToViewHandler applyToHandler = viewHandler as SelectElementApplyToViewHandler;
		// The dropdown panel shows only with an apply-to delegate set and an apply-to handler
		// whose combined type is not NONE.
		_selectionView.SetApplyToDropdownPanelActive(_applyToDelegate != null && applyToHandler != null && applyToHandler.combinedApplyType != ApplyType.NONE);
		if (_openDelegate != null)
			_openDelegate(viewHandler);
	}

	public void ShowSelectionUI(bool flag)
	{
		// Hidden by alpha and raycast blocking, not deactivated, so the menu keeps its state.
		_canvasGroup.alpha = flag ? 1f : 0f;
		_canvasGroup.interactable = flag;
		_canvasGroup.blocksRaycasts = flag;
	}

	#endregion

	#region Hiding

	public void HideViewHandler(SelectElementViewHandler viewHandler)
	{
		if (viewHandler == null)
			return;
		bool wasCurrent = viewHandler == currentViewHandler;
		// Cleared before the close delegate runs, which therefore sees no current handler.
		if (wasCurrent)
			currentViewHandler = null;
		if (_resizeListener == viewHandler)
			_resizeListener = null;
		// Runs before the toggle goes off and the contents are cleaned, so the handler's contents
		// can still be read.
		if (_closeDelegate != null)
			_closeDelegate(viewHandler);
		// If this reports back to OnOpenerToggleValueChanged, the handler is no longer current
		// there, so it is not hidden twice.
		viewHandler.SetOpenerIsOnValue(false);
		// A handler that is not current was not shown in the accordion; it is only switched off
		// and cleaned.
		if (wasCurrent)
			_selectionView.DisableAccordion(false);
		viewHandler.CleanContents();
	}

	public void HideCurrentViewHandler()
	{
		HideViewHandler(currentViewHandler);
	}

	public void HideAll()
	{
		// The open handler is closed, with its close delegate, before the toggles and panel go.
		HideCurrentViewHandler();
		_selectionView.HideOpenerToggles();
		_selectionView.ResetViewSize();
		_selectionView.SetApplyToDropdownPanelActive(false);
		_selectionView.SetSelectionPanelActive(false);
		currentGroup = SelectionGroupType.NONE;
		targetSelectable = null;
	}

	private void OnOpenerToggleValueChanged(SelectElementViewHandler viewHandler, bool isOn)
	{
		if (isOn)
		{
			// Turning on the already open handler's toggle does not reload it.
			if (viewHandler == currentViewHandler)
				return;
			HideCurrentViewHandler();
			ShowViewHandler(viewHandler);
		}
		else if (viewHandler == currentViewHandler)
		{
			// Set only around this hide, so that a close delegate can tell it from HideAll or a
			// switch of handler.
			InvokeSpecialCloseActions = true;
			HideViewHandler(viewHandler);
			InvokeSpecialCloseActions = false;
		}
	}

	#endregion

	#region Delegates

	public void RemoveAllDelegates()
	{
		_openDelegate = null;
		_closeDelegate = null;
		_applyToDelegate = null;
		_panelPositionDelegate = null;
		_resizeListener = null;
		_selectionView.SetAllSelectElementApplyToViewHandlerListeners(null, null, null);
		// Removed options come back, with the dropdown rebuilt from the full list.
		_removedApplyToOptions.Clear();
		ResetApplyToDropDown();
	}

	public void SetPanelPositionDelegate(PanelPositionDelegate positionDelegate)
	{
		_panelPositionDelegate = positionDelegate;
	}

	public void SetAllOpenerToggleOpenDelegate(ViewHandlerDelegate openDelegate)
	{
		_openDelegate = openDelegate;
	}

	public void SetAllOpenerToggleCloseDelegate(ViewHandlerDelegate closeDelegate)
	{
		_closeDelegate = closeDelegate;
	}

	public void SetAllApplyToDropDownsDelegate(ApplyToDropDownDelegate applyToDelegate)
	{
		_applyToDelegate = applyToDelegate;
	}

	public void RemoveOptionFromApplyToDropDown(string option)
	{
		// A name already removed is not added again; the dropdown is rebuilt either way.
		if (!_removedApplyToOptions.Contains(option))
			_removedApplyToOptions.Add(option);
		ResetApplyToDropDown();
	}

	private void ResetApplyToDropDown()
	{
		APEXDropdown dropdown = _selectionView.applyToDropdownSelection;
		if (dropdown == null)
			return;
		List<APEXDropdown.OptionData> options = new List<APEXDropdown.OptionData>();
		for (int i = 0; i < APPLY_TO_NAMES.Length; i++)
		{
			if (_removedApplyToOptions.Contains(APPLY_TO_NAMES[i]))
				continue;
			// Copied into a local so each option's lambda captures its own value; capturing i
			// would give every option the last value.
			ApplyTo applyTo = APPLY_TO_VALUES[i];
			options.Add(new APEXDropdown.OptionData
			{
				text = APPLY_TO_NAMES[i],
				onClick = () =>
				{
					// currentViewHandler is read at click time, not when the options are built.
					if (_applyToDelegate != null)
						_applyToDelegate(currentViewHandler, applyTo);
				}
			});
		}
		// Cleared first so a rebuild does not duplicate options: removing "Room" leaves Single,
		// Storey and Building.
		dropdown.ClearOptions();
		dropdown.AddOptions(options);
	}

	// Cells of the apply-to view handlers apply their asset to the selected object and what the apply-to scope covers.
	public void SetAllApplyToViewHandlersDelegate()
	{
		_selectionView.SetAllSelectElementApplyToViewHandlerListeners(OnGridCellClicked, GetGridCellTint, GetSelectedGridCellId);
	}

	private static void OnGridCellClicked(SelectElementApplyToViewHandler viewHandler, ApplyType applyType, string assetPath)
	{
		if (string.IsNullOrEmpty(assetPath))
			return;
		// With the MATERIAL flag the path is loaded as a material; otherwise, or if it fails to
		// load, the data carries the path itself.
		Material material = ApplyData.ApplyTypeHas(applyType, ApplyType.MATERIAL) ? Resources.Load<Material>(assetPath) : null;	// else a profile
		// A material is applied with the MATERIAL flag taken out of the type.
		ApplyData data = material != null ? new ApplyData(material, applyType & ~ApplyType.MATERIAL) : new ApplyData(applyType, assetPath);
		Skirting skirting = CameraController.self.GetSelectedObjectSpecific(applyType, viewHandler.GetGameObject()) as Skirting;
		// When the selection is a skirting with an object, that object gets the asset instead of
		// the handler's object.
		CameraController.self.ApplyMaterial(data, skirting != null && skirting.skirtingObject != null ? skirting.skirtingObject : viewHandler.GetGameObject());
	}

	// The show toggle of a skirting or cornice item switches it on or off for what the apply-to scope covers.
	private static void OnShowToggleValueChanged(SelectElementViewHandler viewHandler, bool isOn)
	{
		SelectElementApplyToViewHandler applyTo = viewHandler as SelectElementApplyToViewHandler;
		if (viewHandler != Instance.currentViewHandler)		// the items share one toggle: it is the open item's
			return;
		// A handler that is not an apply-to kind gives no skirting, so nothing changes.
		Skirting skirting = applyTo != null ? CameraController.self.GetSelectedObjectSpecific(applyTo.mcApplyType, viewHandler.GetGameObject()) as Skirting : null;
		if (skirting != null)
			CameraController.self.EnableSkirting(new ApplyData(applyTo.mcApplyType | ApplyType.SHOW), skirting, isOn);
	}

	private static Color GetGridCellTint(SelectElementApplyToViewHandler viewHandler, ApplyType applyType)
	{
		Material material = CameraController.self.GetSelectedObjectMaterialSpecific(applyType);
		// White when the selection has no material for that type.
		return material != null ? material.color : Color.white;
	}

	private static string GetSelectedGridCellId(SelectElementApplyToViewHandler viewHandler, ApplyType applyType)
	{
		return CameraController.self.GetSelectedObjectID(new ApplyData(applyType));
	}

	public void AddResizeListener(SelectElementViewHandler viewHandler)
	{
		_resizeListener = viewHandler;
		GameObject go = viewHandler != null ? viewHandler.GetGameObject() : null;
		// The current scale is the baseline for LateUpdate; with no object it is zero.
		_resizeListenerScale = go != null ? go.transform.lossyScale : Vector3.zero;
	}

	#endregion
}
