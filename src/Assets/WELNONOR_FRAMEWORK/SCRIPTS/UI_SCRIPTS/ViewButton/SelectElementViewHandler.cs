/*
 * A ScriptableObject that describes one selectable section of the selection accordion, configured
 * through plain fields that are also kept as spreadsheet strings. It builds the section's UI
 * contents and the matching header/height data. For room-type preference content, GenerateContents
 * and GenerateContentViewData produce entries in the same order. That order is a Recent grid
 * followed by one grid per profile room type, or otherwise main content, sub content 1, colour
 * picker and information, each only when enabled. It also holds the opener and show toggles and
 * forwards their changes to OnToggleValueChanged callbacks. It keeps the current selection object
 * for highlight and select calls. CleanContents tears down what generation created.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

using CalvoNex;

[CreateAssetMenu(fileName = "SelectElementViewHandler", menuName = "Select Elements/Base", order = 100)]
[Serializable] public class SelectElementViewHandler : ScriptableObject, IApexSerializable
{
	public Dictionary<object, string> objectAssetPathMap
	{
		get;
		set;
	}

	public void OnDeserializeFinished()
	{
	}

	#region BASE VALUES

	/// <summary>
	/// Header of the information section in GenerateContentViewData.
	/// </summary>
	public const string Information_Header_Title = "Information";

	[Header("BASE START -- Google Spreadsheet Fields")]
//	//view handler name
	public string viewHandlerName;
//	//tags - internal tags
	public string[] tags;
//	//groups - group to use
	public SelectionGroupType[] groups;
//	//header - title
	public string title;
//	//description - subtitle
	public string subTitle;
//	//opened - default bool if the accordion is opened by default
	public bool isAccordionInitiallyOpened;
//	//openner toggle - default bool if the OPENER is opened by default
	public bool isOpenerAvailable;
	////connected handlers
	public string[] connectedViewHandlerNames;
	public bool overrideMaxSectionHeight;
	public float accordionWidth;
	/// <summary>
	/// Height given to each generated section; the colour picker section gets 100 more.
	/// </summary>
	public float sectionHeight;

	public string mcHeaderTitle;
	public string sc1HeaderTitle;
	public bool mcHasShowToggle;
	public bool hasInformation;
	public bool hasColourPicker;
	public PreferenceContentType preferenceContentType;

	/// <summary>
	/// Cell size, spacing and padding for grids built with GenerateGrid; padding x, y, z and w
	/// become left, right, top and bottom.
	/// </summary>
	public Vector2 mcCellSize;
	public Vector2 mcCellSpacing;
	public Vector4 mcPadding;
	public Vector2 sc1CellSize;
	public Vector2 sc1CellSpacing;
	public Vector4 sc1Padding;

	//apexToggle(opener switch)
	public Vector2 openerToggleSize;
	public string openerToggleIconName;
	public int openerToggleSiblingIndex;

	[Header("Google Spreadsheet Fields To Parse - Ignore these")]
	public string gdocsTags;
	public string gdocsGroups;
	public string gdocsConnectedViewHandlers;
	public string gdocsMcCellSize;
	public string gdocsMcCellSpacing;
	public string gdocsMcPadding;
	public string gdocsSc1CellSize;
	public string gdocsSc1CellSpacing;
	public string gdocsSc1Padding;
	public string gdocsOpenerToggleSize;

	#endregion
	protected static Vector2 Default_Pivot = new Vector2(0.5f, 0.5f);

	#region SHOW TOGGLE
	[NonSerialized]private APEXSlideToggle _showToggleReference;
	/// <summary>
	/// Receives the handler that raised the change and the new on/off state.
	/// </summary>
	public delegate void OnToggleValueChanged(SelectElementViewHandler viewHandler, bool flag);
	private OnToggleValueChanged _onShowToggleValuechangedRef;
	#endregion

	#region APEXTOGGLE
	[NonSerialized]private APEXToggle _openerToggle;
	private GameObject _mainObject;
	#endregion

	#region Deployed Contents
	private AccordionUI.SectionViewData[] _sectionViewDataArray;
	/// <summary>
	/// Slots indexed by GridType; CleanContents destroys any grid stored here.
	/// </summary>
	private SelectElementGrid[] _deployedContents;

	protected enum GridType
	{
		Main = 0,
		SubContent1 = 1,
	}
	#endregion

	#region Info
	private SelectElementInfoView _infoView;
	#endregion

	#region Colour Picker
	private SelectElementColourPickerView _colourPickerView;
	#endregion

	#region Preference Content View
	private RectTransform[] _preferenceContentView;
	#endregion

	#region Saved values
	private ISelectionObject _currentSelectionObject;
	#endregion
	#region EmptyGridPool

	/// <summary>
	/// Created lazily and static, so all instances and subclasses share one pool of empty grid
	/// objects.
	/// </summary>
	protected static GameObjectSimPool emptyGridPool
	{
		get
		{
			return _emptyGridPool ?? (_emptyGridPool = new GameObjectSimPool(OnNewEmptyGrid, OnRecycleEmptyGrid, null, "SelectElementViewHandler - Empty Grid Pool"));
		}
	}
	private static GameObject OnNewEmptyGrid()
	{
		GameObject go = new GameObject("Empty Grid");
		go.AddComponent<RectTransform>();
		return go;
	}
	/// <summary>
	/// A recycled grid gets its scale reset to one before reuse.
	/// </summary>
	private static void OnRecycleEmptyGrid(GameObject go)
	{
		go.GetComponent<RectTransform>().localScale = Vector3.one;
	}

	private static GameObjectSimPool _emptyGridPool;
	#endregion
	#region Properties
	public APEXSlideToggle showToggleReference
	{
		get { return _showToggleReference; }
	}
	public APEXToggle openerToggle
	{
		get { return _openerToggle; }
	}
	public void SetMainObject( GameObject go )
	{
		_mainObject = go;
	}
	// Used for checking which section to decide
	// On content auto selection.
	public GameObject GetMainObject()
	{
		return _mainObject;
	}
	public GameObject GetGameObject()
	{
		// Prefers the selection object's GameObject and falls back to the object set with
		// SetMainObject.
		return GetCurrentSelectionObjectGO() ?? GetMainObject();
	}
	public bool IsGameObjectEqual( SelectElementViewHandler otherViewHandler)
	{
		if (otherViewHandler == null)
		{
			return false;
		}

		// Two handlers with no object at all also compare equal, since both sides are null.
		return GetGameObject() == otherViewHandler.GetGameObject();
	}

	protected bool hasMcHeaderTitle
	{
		// "N/A" or an empty title means the section does not exist.
		get { return mcHeaderTitle != "N/A" && !string.IsNullOrEmpty(mcHeaderTitle);}
	}

	protected bool hasSc1HeaderTitle
	{
		get { return sc1HeaderTitle != "N/A" && !string.IsNullOrEmpty(sc1HeaderTitle); }
	}

	/// <summary>
	/// Subclasses may override these to decide content presence by other means than the header
	/// titles.
	/// </summary>
	protected virtual bool hasMainContent
	{
		get { return hasMcHeaderTitle; }
	}

	protected virtual bool hasSubContent1
	{
		get { return hasSc1HeaderTitle; }
	}

	public bool hasContent
	{
		get { return hasMainContent || hasSubContent1; }
	}

	protected AccordionUI.SectionViewData[] sectionViewDataArray
	{
		get
		{
			return _sectionViewDataArray;
		}
		set
		{
			_sectionViewDataArray = value;
		}
	}
	protected SelectElementGrid[] deployedContents
	{
		get
		{
			// Allocated lazily with two slots, one per GridType value.
			if (_deployedContents == null || _deployedContents.Length == 0)
			{
				int arraySize = 2 ;
				_deployedContents = new SelectElementGrid[arraySize];
			}

			return _deployedContents;
		}
	}

	public RectTransform[] preferenceContentView
	{
		get
		{
			// Stays null until GenerateContents has built preference content for this handler.
			if (_preferenceContentView == null)
			{
				Debug.LogError("Handler did not create a preference view.");
				return null;
			}
			return _preferenceContentView;
		}
	}
	#endregion

	/// <summary>
	/// Main, sub content and info fall back to an empty grid when their generator returns null, so
	/// the content count still matches the headers from GenerateContentViewData.
	/// </summary>
	public virtual RectTransform[] GenerateContents()
	{
		List<RectTransform> content = new List<RectTransform>();

		if (preferenceContentType != PreferenceContentType.NONE )
		{
			// The result is stored so OnRoomTypeOpen can wire its buttons and
			// CleanPreferenceContentView can destroy them.
			return _preferenceContentView = CreatePreferenceContent();
		}

		if (hasMainContent)
		{
			content.Add(GenerateMainContent() ?? CreateEmptyGrid("Empty Grid"));
		}

		if (hasSubContent1)
		{
			content.Add(GenerateSubContent1() ?? CreateEmptyGrid("Empty Grid"));
		}
		if (hasColourPicker )
		{
			content.Add(GenerateColourPicker());
		}
		if (hasInformation)
		{
			content.Add(GenerateInfoContent() ?? CreateEmptyGrid("Empty Grid"));
		}

		return content.ToArray();
	}

	/// <summary>
	/// The first element is the Recent grid, matching the "Recent" header that
	/// CreatePreferenceContentViewData always puts first. Only ROOM_TYPE produces grids.
	/// </summary>
	private RectTransform[] CreatePreferenceContent()
	{
		UserPreference userPref = MainSystem.userPrefs;

		List<RectTransform> content = new List<RectTransform>();
		if (preferenceContentType == PreferenceContentType.ROOM_TYPE)
		{
			int recentRoomNameCount = SelectRoomTypeDelegatesHandler.recentRoomNameList.Count;

			if( recentRoomNameCount > 0 )
			{
				// Sorting a copy keeps the shared recent list in its recency order while the view
				// shows names alphabetically.
				string[] recentRoomArr = new List<string>( SelectRoomTypeDelegatesHandler.recentRoomNameList ).ToArray();

				System.Array.Sort( recentRoomArr );

				content.Add( CreateButtonSelection( recentRoomArr, CreateEmptyGrid("Empty Grid") ) );
			}
			else
			{
				// With no recent names, a hidden grid holding one blank button still fills index 0
				// so later grids line up with their headers.
				string[] neutralStringArr = new string[1] { "" };
				RectTransform rt = CreateButtonSelection( neutralStringArr, CreateEmptyGrid( "Empty Grid" ) );
				rt.gameObject.SetActive( false );
				content.Add( rt );
			}

			foreach (RoomType roomType in userPref.roomTypes)
			{
				content.Add(CreateButtonSelection(roomType.roomNames, CreateEmptyGrid("Empty Grid")));
			}
		}
		return content.ToArray();
	}

	/// <summary>
	/// Loads the button prefab from Resources and adds one button per name to the given grid under
	/// a vertical layout. The layout has 15 pixels of left padding and leaves child sizes to the
	/// buttons.
	/// </summary>
	private RectTransform CreateButtonSelection( string[] roomNames, RectTransform rectTransform )
	{
		GameObject buttonPrefab = Resources.Load<GameObject>( "UI/SelectView Button" );

		VerticalLayoutGroup vlg = rectTransform.gameObject.AddComponent<VerticalLayoutGroup>();
		if ( vlg != null )
		{
			vlg.padding.left = 15;
			vlg.childControlHeight = false;
			vlg.childControlWidth = false;
		}

		foreach (string name in roomNames)
		{
			Button button = UnityEngine.Object.Instantiate( buttonPrefab ).GetComponent<Button>();
			button.transform.SetParent(rectTransform);
			// Both the object name and the visible label carry the room name.
			button.name = name;
			button.transform.GetComponentInChildren<TextMeshProUGUI>().text = name;
		}

		return rectTransform;
	}

	public virtual AccordionUI.SectionViewData[] GenerateContentViewData()
	{
		List<AccordionUI.SectionViewData> contentData = new List<AccordionUI.SectionViewData>();

		if (preferenceContentType != PreferenceContentType.NONE)
		{
			return CreatePreferenceContentViewData();
		}

		if (hasMainContent)
		{
			contentData.Add(new AccordionUI.SectionViewData(mcHeaderTitle, sectionHeight));
		}

		if (hasSubContent1)
		{
			contentData.Add(new AccordionUI.SectionViewData(sc1HeaderTitle, sectionHeight));
		}

		if (hasColourPicker)
		{
			contentData.Add(new AccordionUI.SectionViewData("Colour", sectionHeight + 100));
		}

		if (hasInformation)
		{
			contentData.Add(new AccordionUI.SectionViewData(Information_Header_Title, sectionHeight));
		}

		_sectionViewDataArray = contentData.ToArray();

		return _sectionViewDataArray;
	}

	/// <summary>
	/// Builds one header per grid of CreatePreferenceContent, each sized from its number of names.
	/// </summary>
	private AccordionUI.SectionViewData[] CreatePreferenceContentViewData()
	{
		UserPreference userPref = MainSystem.userPrefs;
		List<AccordionUI.SectionViewData> sectionViewDataList = new List<AccordionUI.SectionViewData>();

		List<string> roomNames = SelectRoomTypeDelegatesHandler.recentRoomNameList;
		float height = GetApproximateTargetHeight (roomNames);
		sectionViewDataList.Add(new AccordionUI.SectionViewData("Recent", height ));
		foreach (RoomType roomType in userPref.roomTypes)
		{
			float h = GetApproximateTargetHeight (roomType.roomNames);
			sectionViewDataList.Add(new AccordionUI.SectionViewData(roomType.name, h ));
		}

		_sectionViewDataArray = sectionViewDataList.ToArray();

		return _sectionViewDataArray;
	}

	/// <summary>
	/// Returns 30 per entry, with a minimum of 30. For example, four recent names give 120, and an
	/// empty or null list gives 30.
	/// </summary>
	private float GetApproximateTargetHeight (System.Collections.ICollection list)
	{
		if (list == null || list.Count == 0) {
			return 30f;
		}
		return 30f * list.Count;
	}

	internal RectTransform CreateEmptyGrid(string name = "Empty Grid")
	{
		// Takes a pooled GameObject carrying a RectTransform.
		return emptyGridPool.Create().GetComponent<RectTransform>();
	}

	protected SelectElementGrid GenerateGrid(Vector2 cellSize, Vector2 cellSpacing, Vector4 padding)
	{
		SelectElementGrid grid = SelectElementGrid.CreateGrid();
		grid.transform.localScale = Vector3.one;
		GridLayoutGroup layout = grid.layout;
		layout.cellSize = cellSize;
		layout.spacing = cellSpacing;
		// RectOffset takes left, right, top, bottom, so the Vector4 components map in that order.
		layout.padding = new RectOffset( (int)padding.x, (int)padding.y, (int)padding.z, (int)padding.w );
		layout.startCorner = GridLayoutGroup.Corner.UpperLeft;
		layout.startAxis = GridLayoutGroup.Axis.Horizontal;
		layout.childAlignment = TextAnchor.UpperLeft;

		return grid ;
	}

	public void UpdateAllViewData()
	{
		// update first main content
		if ( hasMcHeaderTitle )
		{
			OnUpdateMainContentViewData();
		}

		// update conditionally the sub content
		// NOTE: Call this after updating main
		if ( hasSubContent1 )
		{
			OnUpdateSubContent1ViewData();
		}

		// Update info
		if( hasInformation )
		{
			OnUpdateInformationViewData();
		}
	}
	protected virtual void OnUpdateMainContentViewData()
	{

	}
	protected virtual void OnUpdateSubContent1ViewData()
	{

	}

	protected virtual void OnUpdateInformationViewData()
	{

	}

	protected virtual RectTransform GenerateMainContent()
	{
		return null;
	}

	protected virtual RectTransform GenerateSubContent1()
	{
		return null;
	}

	/// <summary>
	/// Only one info view per handler exists until CleanContents resets it. A second call logs an
	/// error and returns null, which GenerateContents replaces with an empty grid.
	/// </summary>
	protected virtual RectTransform GenerateInfoContent( SelectElementInfoView.InfoData data = new SelectElementInfoView.InfoData() )
	{
		if (_infoView != null)
		{
			Debug.LogError("Unable to Generate Info, Info Leak Detected");
			return null;
		}
		_infoView = SelectElementInfoView.Create(data);
		RectTransform result = _infoView.go.transform as RectTransform;
		result.localScale = Vector3.one;
		return result;
	}

	protected virtual RectTransform GenerateColourPicker()
	{
		if (_colourPickerView != null)
		{
			Debug.LogError("Unable to generate colour picker, Info leak detected.");
			return null;
		}

		_colourPickerView = SelectElementColourPickerView.Create ();
		RectTransform result = _colourPickerView.go.transform as RectTransform;
		// Colour changes in the picker are sent straight to
		// CameraController.self.ChangeColorOfSelectedObject.
		_colourPickerView.picker.OnColorChanged.AddListener (CameraController.self.ChangeColorOfSelectedObject);
		result.localScale = Vector3.one;
		return result;
	}

	#region Framework
	#region ADD LISTENERS / ASSIGN VALUES
	/// <summary>
	/// Before switching to the new toggle, the old toggle's listeners are removed so it no longer
	/// calls back into this handler. The new toggle's icon content must be an Image, because it is
	/// resized and given the sprite named by openerToggleIconName.
	/// </summary>
	public void SetOpenerToggle( APEXToggle toggle, ColorBlock iconContent = default(ColorBlock), OnToggleValueChanged onValueChangedListener = null )
	{
		if (_openerToggle != null )
		{
			SetOpenerToggleListener();
		}

		_openerToggle = toggle;

		if (_openerToggle == null)
		{
			return;
		}
		ApplyButtonTheme.ApplyDefaultToggleColor(_openerToggle);
		_openerToggle.AttachIconContent(iconContent);
		// resize
		Image img = _openerToggle.iconContent as Image;
		img.rectTransform.sizeDelta = openerToggleSize;
		// apply icon sprite
		img.sprite = UITheme.FindSprite( openerToggleIconName );

		SetOpenerToggleListener ( onValueChangedListener );
	}

	public void SetOpenerToggleListener( OnToggleValueChanged listener = null)
	{
		// Needs a non-null _openerToggle; every listener is removed first, so at most the one
		// wrapper added here remains.
		_openerToggle.onValueChanged.RemoveAllListeners();
		if (listener != null)
		{
			_openerToggle.onValueChanged.AddListener(( flag ) =>
				{
					if (listener != null)
					{
						listener(this,flag);
					}
				});
		}
	}
	/// <summary>
	/// HARDCODED WORKAROUND SOLUTION FOR SCALE
	/// </summary>
	public static void HideShowIn3D()
	{
		// Looks up the handler registered as "ShowIn3D" in the selection view and hides its opener
		// toggle.
		SelectionMenuManager.Instance.selectionView.GetSelectElementViewHandler("ShowIn3D").SetOpenerToggleActive(false);
	}
	public void SetOpenerToggleActive( bool flag )
	{
		if (_openerToggle == null)
		{
			return;
		}
		// The toggle is shown only when the flag is true and isOpenerAvailable is set. Showing it
		// also makes it interactable, while hiding leaves interactable unchanged.
		_openerToggle.gameObject.SetActive( flag && isOpenerAvailable );
		if (flag == true)
		{
			SetOpenerToggleEnable (flag);
		}
	}
	public void SetOpenerToggleEnable( bool flag )
	{
		if (_openerToggle == null)
		{
			return;
		}

		_openerToggle.interactable = flag;
	}

	public void SetOpenerIsOnValue( bool flag )
	{
		if (_openerToggle == null)
		{
			return;
		}

		_openerToggle.SetValue(flag);
	}

	public void SetShowToggleIsOnValue( bool flag )
	{
		if (_showToggleReference == null)
		{
			return;
		}

		// True is cast to direction 1 and false to 0. dispatchListener:false keeps the change from
		// reaching onChangeDirection.
		_showToggleReference.SetDirection(  (APEXSlideToggle.Direction)(flag==true?1:0) ,dispatchListener:false );
	}

	public void SetOpenerToggleToLastSiblingIndex()
	{
		if (_openerToggle == null)
		{
			return;
		}

		_openerToggle.transform.SetAsLastSibling();
	}

	/// <summary>
	/// Handlers with mcHasShowToggle false log a note and keep no reference. Otherwise the old
	/// toggle is disconnected before the new one is stored and wired.
	/// </summary>
	public void SetShowToggle(APEXSlideToggle toggle, OnToggleValueChanged listener = null)
	{
		if (mcHasShowToggle == false)
		{
			Debug.Log("NOTE: This " + this + " does not require show toggle.");
			return;
		}

		if (_showToggleReference != null)
		{
			SetShowToggleListener();
		}

		_showToggleReference = toggle;

		SetShowToggleListener(listener);
	}

	public void SetShowToggleListener(OnToggleValueChanged listener = null)
	{
		if ( mcHasShowToggle == false )
		{
			return ;
		}

		// Unsubscribing before subscribing keeps OnShowToggleChangeDirection attached at most
		// once. A null listener leaves the toggle disconnected.
		_onShowToggleValuechangedRef = null;
		_showToggleReference.onChangeDirection -= OnShowToggleChangeDirection;

		if( listener != null )
		{
			_onShowToggleValuechangedRef = listener;
			_showToggleReference.onChangeDirection += OnShowToggleChangeDirection;
		}
	}

	private void OnShowToggleChangeDirection(APEXSlideToggle.Direction direction)
	{
		if (_onShowToggleValuechangedRef != null)
		{
			// The callback receives true only when the slide toggle moved to RIGHT.
			_onShowToggleValuechangedRef(this, direction == APEXSlideToggle.Direction.RIGHT);
		}
	}

	public bool HasTag(string tag)
	{
		// Exact, case-sensitive comparison against each entry of tags.
		int len = tags.Length;
		for (int x = 0; x < len; ++x)
		{
			if (tags[x] == tag)
			{
				return true;
			}
		}
		return false;
	}
	#endregion
	/// <summary>
	/// Preference buttons are destroyed first, then the empty grid pool is cleaned. After that the
	/// info and colour picker views are destroyed and cleared so they can be generated again.
	/// Deployed grids go last, and the section data is dropped.
	/// </summary>
	public virtual void CleanContents()
	{
		CleanPreferenceContentView();

		emptyGridPool.Clean();

		if (_infoView != null)
		{
			_infoView.Destroy();
		}

		if (_colourPickerView != null)
		{
			_colourPickerView.Destroy();
		}

		_infoView = null;
		_colourPickerView = null;

		for (int x = 0, len = deployedContents.Length; x < len; ++x)
		{
			if (deployedContents[x] != null)
			{
				deployedContents[x].DestroyGrid();
				deployedContents[x] = null;
			}
		}

		_sectionViewDataArray = null;
	}
	// HANdled by each controllers
	public virtual void Clean()
	{
	}

	private void CleanPreferenceContentView()
	{
		if (_preferenceContentView == null)
			return;

		foreach ( RectTransform content in _preferenceContentView )
		{
			if ( content != null)
			{
				//Might not be ideal, since only one child is present
				foreach(Button btn in content.GetComponentsInChildren<Button>(true))
				{
					// Object.Destroy is deferred to the end of the frame. The true argument above
					// also collects inactive buttons, such as the hidden Recent placeholder; the
					// grids themselves are not destroyed here.
					Destroy( btn.gameObject );
				}
			}
		}
	}

	/// <summary>
	/// Returns null when no names are configured. Otherwise it returns the handlers found in the
	/// map, skipping unknown names, so the list may be empty.
	/// </summary>
	public List<SelectElementViewHandler> GetConnectedViewHandlers( Dictionary<string, SelectElementViewHandler> viewHandlerMap )
	{
		if (connectedViewHandlerNames == null || connectedViewHandlerNames.Length == 0)
		{
			return null;
		}

		int len = connectedViewHandlerNames.Length;
		List<SelectElementViewHandler> result = new List<SelectElementViewHandler> ();
		for (int x = 0; x < len; ++x)
		{
			string key = connectedViewHandlerNames[x];

			if (viewHandlerMap.ContainsKey(key))
			{
				result.Add(viewHandlerMap[key]);
			}
		}

		return result;
	}

	/// <summary>
	/// Calling both setters without a listener clears the opener wrapper and detaches the show
	/// toggle callback.
	/// </summary>
	public virtual void RemoveAllListeners()
	{
		SetOpenerToggleListener();
		SetShowToggleListener();
	}

	public void SetISelectionObject( ISelectionObject value )
	{
		_currentSelectionObject = value;
	}
	public ISelectionObject GetCurrentSelectionObject()
	{
		return _currentSelectionObject;
	}
	public GameObject GetCurrentSelectionObjectGO()
	{
		return _currentSelectionObject!=null? _currentSelectionObject.selectionObjectGO: null;
	}
	public bool IsSelectionObjectGOEqual( SelectElementViewHandler otherViewHandler )
	{
		// False whenever either handler has no selection object, so two empty handlers never count
		// as equal here, unlike IsGameObjectEqual.
		if (_currentSelectionObject == null || otherViewHandler == null || otherViewHandler.GetCurrentSelectionObjectGO() == null)
		{
			return false;
		}

		return _currentSelectionObject.selectionObjectGO == otherViewHandler.GetCurrentSelectionObjectGO();
	}
	public void HighlightSelectionProperty( bool flag )
	{
		if (_currentSelectionObject != null)
		{
			_currentSelectionObject.Highlight(this,flag);
		}
	}
	public void SelectSelectionProperty( bool flag )
	{
		if (_currentSelectionObject != null)
		{
			_currentSelectionObject.Select(this,flag);
		}
	}
	/// <summary>
	/// Highlights or unhighlights the selection object of each connected handler found in the map;
	/// handlers without one are skipped inside HighlightSelectionProperty.
	/// </summary>
	public void HighlightConnectedViewHandlers( Dictionary<string, SelectElementViewHandler> viewHandlerMap, bool flag )
	{
		List<SelectElementViewHandler> ls = GetConnectedViewHandlers( viewHandlerMap );

		if (ls == null || ls.Count == 0)
		{
			return;
		}

		for (int x = 0, len = ls.Count; x < len; ++x)
		{
			ls[x].HighlightSelectionProperty(flag);
		}

	}
	#endregion
}
