/*
 * Connects the shared SelectionMenuManager to the selected object in the 3D view. Setup clears the
 * manager and registers this component's callbacks for the panel position, the opener toggles and
 * the apply-to drop-downs; after that the manager calls back into GetPanelPosition, OnToggleOpen,
 * OnToggleClose and OnApplyToChanged. The selection calls pick a group from the object's
 * components and tags, then hand the object to that group's view handlers. Two cached values drive
 * later calls: _objectBBox places the panel, and _resizeViewHandler records which resize handler
 * UpdateResizeData refreshes after a drag. Pickup and drop hide the UI and then restore it, and a
 * drop also recomputes the box and the sizes.
 */
using UnityEngine;

// What the selection menu does in the 3D view: it shows the opener toggles of the selected object's group beside the
// object, fills the "Resize" view handler with the object's or opening's sizes, and hides while the object is dragged.
// In 2D, UpdateSelectionAccordion sets its own delegates; Setup puts back the 3D ones.
public class SelectionMenuDelegate3D : MonoBehaviour
{
	/// <summary>
	/// Lower and upper bounds for each of a placed object's width, height and depth fields in
	/// GetObjectSizes.
	/// </summary>
	private const float MIN_OBJECT_SIZE = 0.01f;
	private const float MAX_OBJECT_SIZE = 50f;
	/// <summary>
	/// Gap between the object's right-most screen point and the panel, scaled by UIHelper.dpiRatio.
	/// </summary>
	private const float PANEL_OFFSET = 20f;

	/// <summary>
	/// Awake sets it to the latest instance. SetResizeObjectData is static and reaches
	/// _resizeViewHandler through it.
	/// </summary>
	public static SelectionMenuDelegate3D Instance { get; private set; }

	/// <summary>
	/// The handler whose sizes UpdateResizeData refreshes. It is null until one is filled, and it
	/// is cleared when that handler closes, on deselect and by Setup.
	/// </summary>
	private SelectElementResizeViewHandler _resizeViewHandler;
	private Bounds _objectBBox;
	/// <summary>
	/// While false, GetPanelPosition falls back to the selection view's fixed panel position.
	/// </summary>
	private bool _hasObjectBBox;
	/// <summary>
	/// Set by a pickup so that OnDropSelectedObject acts only once for each pickup.
	/// </summary>
	private bool _isObjectPickedUp;

	public SelectionView selectionView
	{
		get { return SelectionMenuManager.Instance.selectionView; }
	}

	public bool hasGroup
	{
		get { return SelectionMenuManager.Instance.hasGroup; }
	}

	private void Awake()
	{
		Instance = this;
	}

	private void Start()
	{
		Setup();
	}

	private void OnDestroy()
	{
		// Cleared only while it still points here, so a newer instance set by another Awake is
		// kept.
		if (Instance == this)
			Instance = null;
	}

	public void Setup()
	{
		SelectionMenuManager manager = SelectionMenuManager.Instance;
		manager.HideAll();
		// Removing every delegate first leaves only the ones set below, whatever was registered
		// before.
		manager.RemoveAllDelegates();
		manager.SetPanelPositionDelegate(GetPanelPosition);
		manager.SetAllOpenerToggleOpenDelegate(OnToggleOpen);
		manager.SetAllOpenerToggleCloseDelegate(OnToggleClose);
		manager.SetAllApplyToDropDownsDelegate(OnApplyToChanged);
		manager.SetAllApplyToViewHandlersDelegate();
		// After Setup, UpdateResizeData and OnDropSelectedObject do nothing until a resize handler
		// is filled or an object is picked up.
		_resizeViewHandler = null;
		_isObjectPickedUp = false;
	}

	#region Selection

	public void OnSelectObject()
	{
		// Only the box is updated here; the group and its handlers come from
		// UpdateCurrentGroupAndViewHandlers.
		UpdateObjectBBox();
	}

	public void OnDeselectObject()
	{
		SelectionMenuManager manager = SelectionMenuManager.Instance;
		// The current group's handlers release their selection objects before the menu hides.
		if (manager.hasGroup)
			selectionView.CleanGroupViewHandlersSelectionObjects(manager.currentGroup);
		manager.HideAll();
		_resizeViewHandler = null;
		// With no box, GetPanelPosition returns the default panel position.
		_hasObjectBBox = false;
	}

	public void ForceAssignSelected(GameObject obj)
	{
		SelectionMenuManager.Instance.HideAll();
		// The forced handler is null here, so in 2D mode this call returns early and only HideAll
		// and the box update take effect.
		UpdateCurrentGroupAndViewHandlers(obj, null);
		UpdateObjectBBox();
	}

	// Shows the opener toggles of obj's selection group; forcedViewHandler, if given, is opened at once.
	public void UpdateCurrentGroupAndViewHandlers(GameObject obj, SelectElementViewHandler forcedViewHandler)
	{
		SelectionMenuManager manager = SelectionMenuManager.Instance;
		CameraController cc = CameraController.self;
		// In 2D mode a forced handler is the only way through; without one the call changes
		// nothing.
		if (cc.is2DMode && forcedViewHandler == null)
			return;

		SelectionGroupType group = GetSelectionGroup(obj);
		if (group == SelectionGroupType.NONE)
		{
			manager.HideAll();
			return;
		}

		// Toggles are rebuilt only when the group changes or a handler is forced. Selecting
		// another object of the same group keeps the open handler and only retargets the handlers
		// below.
		if (group != manager.currentGroup || forcedViewHandler != null)
		{
			manager.HideCurrentViewHandler();
			manager.SetGroupAndShowOpenerToggles(group);
		}

		SelectElementViewHandler[] viewHandlers = selectionView.GetViewHandlersFromGroup(group);
		if (viewHandlers != null)
		{
			// One ISelectionObject lookup is shared by every handler of the group; it is null if
			// obj has no such component.
			ISelectionObject selectionObject = obj.GetComponent<ISelectionObject>();
			foreach (SelectElementViewHandler viewHandler in viewHandlers)
			{
				viewHandler.SetMainObject(obj);
				viewHandler.SetISelectionObject(selectionObject);
			}
		}

		// The forced handler gets the object even if it is not in the group's list, and its opener
		// is switched on.
		if (forcedViewHandler != null)
		{
			forcedViewHandler.SetMainObject(obj);
			manager.SetAndShowViewHandler(forcedViewHandler.viewHandlerName);
			forcedViewHandler.SetOpenerIsOnValue(true);
		}
	}

	public void ClearHighlights()
	{
		SelectionMenuManager manager = SelectionMenuManager.Instance;
		if (manager.hasGroup)
			selectionView.HighlightGroupViewHandlers(manager.currentGroup, false);
		// The scene highlighter is cleared even when no group is set.
		CameraController.sceneHighlighter.ClearHighlightedObjects();
	}

	public bool IsCurrentGroupHasSkirting()
	{
		SelectionMenuManager manager = SelectionMenuManager.Instance;
		if (!manager.hasGroup)
			return false;
		SelectElementViewHandler[] viewHandlers = selectionView.GetViewHandlersFromGroup(manager.currentGroup);
		if (viewHandlers == null)
			return false;
		foreach (SelectElementViewHandler viewHandler in viewHandlers)
		{
			SelectElementApplyToViewHandler applyTo = viewHandler as SelectElementApplyToViewHandler;
			// Returns true as soon as one apply-to handler of the group covers skirting or
			// cornice.
			if (applyTo != null && ApplyData.ApplyTypeHasAny(applyTo.combinedApplyType, ApplyType.SKIRTING, ApplyType.CORNICE))
				return true;
		}
		return false;
	}

	/// <summary>
	/// Checks run in order and the first match wins. For example, an object tagged "Window" that
	/// sits under a Door component counts as DOOR. Skirting and Cornice tags give WALL only when no
	/// earlier check matched.
	/// </summary>
	private static SelectionGroupType GetSelectionGroup(GameObject obj)
	{
		if (obj == null)
			return SelectionGroupType.NONE;
		if (obj.GetComponentInParent<Door>() != null || obj.CompareTag("Door"))
			return SelectionGroupType.DOOR;
		if (obj.GetComponentInParent<Window>() != null || obj.CompareTag("Window"))
			return SelectionGroupType.WINDOW;
		if (obj.GetComponentInParent<EmptyOpening>() != null || obj.CompareTag("EmptyOpening"))
			return SelectionGroupType.EMPTY_OPENING;
		if (obj.GetComponentInParent<KitchenBench>() != null)
			return SelectionGroupType.KITCHENBENCH;
		if (obj.GetComponentInParent<Stairs>() != null)
			return SelectionGroupType.STAIRS;
		if (obj.GetComponentInParent<Column>() != null)
			return SelectionGroupType.COLUMN;
		if (obj.GetComponentInParent<Beam>() != null)
			return SelectionGroupType.BEAM;
		// Uses GetComponent rather than GetComponentInParent, so only an object that carries
		// ObjectInfo itself counts as a placed object.
		if (obj.GetComponent<ObjectInfo>() != null)
			return SelectionGroupType.PLACEOBJECT;
		if (obj.CompareTag("Ceiling"))
			return SelectionGroupType.CEILING;
		if (obj.CompareTag("Floor") || obj.CompareTag("FloorMesh"))
			return SelectionGroupType.FLOOR;
		if (obj.GetComponentInParent<Wall>() != null || obj.GetComponent<WallSide>() != null || obj.CompareTag("Skirting") || obj.CompareTag("Cornice"))
			return SelectionGroupType.WALL;
		return SelectionGroupType.NONE;
	}

	#endregion

	#region Dragging

	public void OnPickupSelectedObject()
	{
		_isObjectPickedUp = true;
		SelectionMenuManager.Instance.ShowSelectionUI(false);
	}

	public void OnDropSelectedObject()
	{
		// A drop with no matching pickup is ignored, so the UI is not shown again.
		if (!_isObjectPickedUp)
			return;
		_isObjectPickedUp = false;
		SelectionMenuManager.Instance.ShowSelectionUI(true);
		// After a move, the panel box and the open resize values are read again from the object's
		// new state.
		UpdateObjectBBox();
		UpdateResizeData();
	}

	#endregion

	#region Panel position

	// Bounds of the selected object's renderers; the panel stands beside their top right corner.
	public void UpdateObjectBBox()
	{
		GameObject obj = CameraController.self.selectedObj;
		// Reset first so that a null selection leaves no stale box.
		_hasObjectBBox = false;
		if (obj == null)
			return;
		foreach (Renderer rend in obj.GetComponentsInChildren<Renderer>())
		{
			if (!_hasObjectBBox)
			{
				_objectBBox = rend.bounds;
				_hasObjectBBox = true;
			}
			else
				_objectBBox.Encapsulate(rend.bounds);
		}
		// An object without renderers gets a zero-size box at its position, so the panel still
		// follows it.
		if (!_hasObjectBBox)
		{
			_objectBBox = new Bounds(obj.transform.position, Vector3.zero);
			_hasObjectBBox = true;
		}
	}

	private Vector3 GetPanelPosition()
	{
		CameraController cc = CameraController.self;
		if (!_hasObjectBBox || cc.is2DMode)
			return selectionView.selectionPanelPosition;
		Camera camera = cc.mCamera;
		// The panel's height comes from the screen y of the box centre; only x uses the corners.
		Vector3 screen = camera.WorldToScreenPoint(_objectBBox.center);
		float right = screen.x;     // the right-most of the box's corners on the screen, whichever way it is seen
		Vector3 min = _objectBBox.min, max = _objectBBox.max;
		// The three low bits of i choose min or max on each axis. For example, i = 5 (binary 101)
		// gives (max.x, min.y, max.z), and 0 to 7 cover all eight corners.
		for (int i = 0; i < 8; i++)
			right = Mathf.Max(right, camera.WorldToScreenPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)).x);
		float x = right + PANEL_OFFSET * UIHelper.dpiRatio;
		// Keeps room for twice the opener toggles' width: with Screen.width 1920 and a width of
		// 60, x is at most 1800.
		x = Mathf.Clamp(x, 0f, Screen.width - selectionView.openerTogglesViewSize.x * 2f);
		float y = Mathf.Clamp(screen.y, 0f, Screen.height);
		return new Vector3(x, y, 0f);
	}

	#endregion

	#region Opener toggles

	private void OnToggleOpen(SelectElementViewHandler viewHandler)
	{
		CameraController cc = CameraController.self;
		GameObject obj = cc.selectedObj;
		// The handler is pointed at the current selection first. Delete, Copy and WallHide return
		// straight after their action, so they skip the show toggle and resize setup below.
		if (obj != null)
			viewHandler.SetMainObject(obj);
		viewHandler.HighlightSelectionProperty(true);

		switch (viewHandler.viewHandlerName)
		{
			case "Delete":
				SelectionMenuManager.Instance.HideAll();
				cc.DeleteSelectedObj();
				return;
			case "Copy":
				if (obj != null)
					cc.copyPasteController.Copy(obj);
				// Copy acts at once, so its opener is switched off again.
				viewHandler.SetOpenerIsOnValue(false);
				return;
			case "WallHide":
				Wall wall = obj != null ? obj.GetComponentInParent<Wall>() : null;
				if (wall != null)
					WallHide(wall);
				return;
		}

		SelectElementApplyToViewHandler applyTo = viewHandler as SelectElementApplyToViewHandler;
		if (applyTo != null && applyTo.mcHasShowToggle)		// the show toggle tells whether the selection's skirting is shown
			viewHandler.SetShowToggleIsOnValue(Skirting.IsEnabled(cc.GetSelectedObjectSpecific(applyTo.mcApplyType) as Skirting));

		SelectElementResizeViewHandler resizeViewHandler = viewHandler as SelectElementResizeViewHandler;
		if (resizeViewHandler != null && obj != null)
		{
			// An opening gets the opening's size properties. Any other object needs ObjectInfo;
			// otherwise the handler gets no data.
			Opening opening = CameraController.GetOpening(obj);
			if (opening != null)
				SetOpeningResizeData(opening, resizeViewHandler);
			else
			{
				ObjectInfo info = CameraController.GetObjectInfo(obj);
				if (info != null)
					SetResizeObjectData(info, resizeViewHandler);
			}
		}
	}

	private void OnToggleClose(SelectElementViewHandler viewHandler)
	{
		viewHandler.HighlightSelectionProperty(false);
		// Forgetting the handler stops UpdateResizeData from refreshing a closed panel.
		if (viewHandler == _resizeViewHandler)
			_resizeViewHandler = null;
		// WallHide toggles, so closing it with special close actions enabled calls it a second
		// time and shows the wall again.
		if (viewHandler.viewHandlerName == "WallHide" && SelectionMenuManager.Instance.InvokeSpecialCloseActions)
		{
			GameObject obj = viewHandler.GetMainObject();
			Wall wall = obj != null ? obj.GetComponentInParent<Wall>() : null;
			if (wall != null)
				WallHide(wall);
		}
	}

	private void OnApplyToChanged(SelectElementViewHandler viewHandler, ApplyTo applyTo)
	{
		CameraController.self.SetApplyTo(applyTo);
		SelectElementApplyToViewHandler applyToViewHandler = viewHandler as SelectElementApplyToViewHandler;
		if (applyToViewHandler != null)
			applyToViewHandler.UpdateAllSelected();
	}

	// Hides the wall and its sides so what stands behind it can be seen; hiding again shows them (as U shows all walls).
	public void WallHide(Wall wall)
	{
		if (wall == null)
			return;
		// The flag flips first, and the active state then follows it.
		wall.isWallShown = !wall.isWallShown;
		wall.SetActive(wall.isWallShown);
	}

	#endregion

	#region Resize

	public static void SetResizeObjectData(ObjectInfo info, SelectElementResizeViewHandler viewHandler)
	{
		if (info == null || viewHandler == null)
			return;
		viewHandler.SetMainObject(info.gameObject);
		// Only tracked when an instance exists; otherwise the data is set but UpdateResizeData
		// will not refresh it.
		if (Instance != null)
			Instance._resizeViewHandler = viewHandler;
		// Each edit passes the key's text and the new value to ResizeHandler.UpdateObjectResize
		// for this info.
		viewHandler.SetResizeData(GetObjectSizes(info), (key, value) => ResizeHandler.UpdateObjectResize(info, key.ToString(), value));
	}

	// The "Resize" view handler of the 2D sketch, for the selected opening.
	public void SetResizeViewHandler2D(SelectElementViewHandler viewHandler)
	{
		SelectElementResizeViewHandler resizeViewHandler = viewHandler as SelectElementResizeViewHandler;
		if (resizeViewHandler == null)
			return;
		Opening opening = CameraController.GetOpening(resizeViewHandler.GetGameObject());
		if (opening != null)
			SetOpeningResizeData(opening, resizeViewHandler);
	}

	private void SetOpeningResizeData(Opening opening, SelectElementResizeViewHandler viewHandler)
	{
		_resizeViewHandler = viewHandler;
		// Each value edit runs a complete resize: initialize, start with UndoType.ResizeOpening,
		// update the one key, end.
		viewHandler.SetResizeData(ResizeHandler.SetSizeProperty(opening), (key, value) =>
		{
			ResizeHandler.InitializeOpeningResize(opening);
			ResizeHandler.StartResizeOpening(opening, UndoType.ResizeOpening);
			ResizeHandler.UpdateOpeningResize(opening, key.ToString(), value);
			ResizeHandler.EndResizeOpening(opening);
		});
	}

	// Shows the current sizes of what the open "Resize" view handler resizes.
	public void UpdateResizeData()
	{
		// Refreshes only while the tracked handler is the one currently shown.
		if (_resizeViewHandler == null || SelectionMenuManager.Instance.currentViewHandler != _resizeViewHandler)
			return;
		GameObject obj = _resizeViewHandler.GetGameObject();
		if (obj == null)
			return;
		Opening opening = CameraController.GetOpening(obj);
		if (opening != null)
		{
			_resizeViewHandler.UpdateResizeData(ResizeHandler.SetSizeProperty(opening));
			return;
		}
		ObjectInfo info = CameraController.GetObjectInfo(obj);
		if (info != null)
			_resizeViewHandler.UpdateResizeData(GetObjectSizes(info));
	}

	public bool IsResizePanelOpen()
	{
		return SelectionMenuManager.Instance.currentViewHandler is SelectElementResizeViewHandler;
	}

	/// <summary>
	/// Builds fresh properties from ObjectInfo.dimensions, using x as width, y as height and z as
	/// depth, each bounded by the constants above.
	/// </summary>
	private static SizeEvaluator.Properties GetObjectSizes(ObjectInfo info)
	{
		SizeEvaluator.Properties sizes = new SizeEvaluator.Properties();
		Vector3 dims = info.dimensions;
		sizes.CreateWidth(SizeEvaluator.SIZE.WIDTH, dims.x, MIN_OBJECT_SIZE, MAX_OBJECT_SIZE);
		sizes.CreateHeight(SizeEvaluator.SIZE.HEIGHT, dims.y, MIN_OBJECT_SIZE, MAX_OBJECT_SIZE);
		sizes.CreateDepth(SizeEvaluator.SIZE.DEPTH, dims.z, MIN_OBJECT_SIZE, MAX_OBJECT_SIZE);
		return sizes;
	}

	#endregion
}
