/*
 * Holds the editor's shared settings, scene references and runtime state, and in Awake builds the
 * helper components the rest of the class relies on. Awake fills in display defaults, stores this
 * instance in the static self, and attaches the save, load, floor, highlight, 2D, logging and
 * copy-paste controllers to the same GameObject. It then initializes MainSystem, switches off the
 * minimap, sketch and preview controllers, and hides the widgets. Unless command-line parameters
 * were supplied, it then either starts the login path or waits for the load-scene popup. An
 * integer modeStatus selects the current view; the mode flags, w2dController and selected2Dor3DObj
 * all derive from it. Several component references are looked up on first read and cached.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.Events;
using Walkthrough2D;
using Walkthrough2D.Minimap;
using Walkthrough2D.Sketch;
using Walkthrough2D.Preview;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
	private const int cMDLFileVersion = 46;			// Update this when there are breaking changes with the .mdl file
	public const int cAssetVersion = 8;						// Update this when there are breaking changes with the Assets
	private const float minMoveDistance = 0.16f;
	/// <summary>
	/// Nothing is stored: every read calls ServiceUrls.Resolve again and returns whatever that call
	/// gives at that moment.
	/// </summary>
	public static string webSite { get { return ServiceUrls.Resolve("https://configs.example/configs/"); } }
	/// <summary>
	/// Both folder constants end in a slash, so a file name can be appended directly.
	/// </summary>
	private const string sharedAssetsFolder = "AssetsShared/";
	public  const string scenesFolder = "Scenes/";

	public string		sceneFileName = "";
	public string		sceneName = "";

	public ApplyTo mApplyTo = ApplyTo.SINGLE;
	public ApplyTo prevApplyTo;
	public bool prevIncludeLocked = true;
	public List<BaseObject> prevUnlocked;

	public bool isOverrideLockedPopupOpen;

	// Defaults for walls
	public float			outerWallThickness = 0.2f;
	public float			innerWallThickness = 0.1f;
	public float			minNewWallLength3D = 0.6f;
	public float			moveWallSnapDist3D = 0.2f;
	public float			moveHandleSnapDistCM = 0.5f;
	public float			wallSnapDistCM = 0.5f;
	public float			highlightOutline = 3;
	/// <summary>
	/// NonSerialized keeps Unity from saving or restoring these three values, so every instance
	/// starts from the initializers here whatever the scene file holds.
	/// </summary>
	[NonSerialized] public Color			highlightColor = Color.yellow;
	[NonSerialized] public Color			highlightSnapColor = Color.yellow;
	[NonSerialized] public float			highlightEmissionScale = 0.5f;

	public float cameraDampen = 0.5f;
	public float mouseMoveSpeed = 0.3f;
	public float pinchSpeed = 8f;
	public float pinchMaxDist = 1f;
	public float cameraMoveSpeed = 2f;
	public float pixelTurnSpeed = 2f;
	public float maxVelocityChange = 10.0f;
	public float orthoZoomScale = 0.05f;
	public float cameraJumpTime = 1;
	public float uiListSlideTime = 0.4f;
	public float photoEnlargeTime = 0.6f;
	public Color latestColorSelected;
	public float aerialPitch = 70;			// Pitch angle for camera in sketch mode
	private const float defaultAerialPitch = 70f;

	public float		downlightFadeDist = 8;		// Start fading (in metres)
	public float		downlightOffDist = 12;		// All the way off (in metres)
	public float        downlightHideDist = 12;		// Hide completely (in metres)

	public SnapOpening snapOpening = new SnapOpening ();

	[Tooltip("Hide skirting boards narrower than this size in cms")]
	public float skirtingHideCms = 0.05f;			// Skirting soffit of timber doors particularly cause horrible flickering in wireframe mode

	[Tooltip("Hide openings smaller than this size in cms")]
	public float openingHideCms = 0.2f;

	[Tooltip("Hide interior openings on other storeys when smaller than this size in cms")]
	public float openingHideCmsInterior = 0.5f;

	[Tooltip("Hide glass in openings smaller than this size in cms")]
	public float glassHideCms = 0.5f;

	public float openDistance = 2f;
	public float closeDistance = 1.2f;
	public float objectPlacementDist = 3f;

	public static Door door;

	private SkirtingAssetEvaluator _skirtingCache;
	/// <summary>
	/// The evaluator is built on the first read and the same instance is returned afterwards, so
	/// none exists until something asks for it.
	/// </summary>
	public SkirtingAssetEvaluator skirtingPointsEvaluator
	{
		get
		{
			_skirtingCache = _skirtingCache ?? new SkirtingAssetEvaluator();
			return _skirtingCache;
		}
	}

	/// <summary>
	/// These private-set controller references are all assigned during Awake. Most come from
	/// AddComponent on this GameObject; a few come from singletons or factory calls. Read them only
	/// after Awake has run.
	/// </summary>
	public PortalHandler		portalHandler		{get; private set;}
	public CommandLineHandler	commandLineHandler	{get; private set;}

	public SaveSceneController	saveSceneController	{get; private set;}
	public LoadSceneController	loadSceneController	{get; private set;}
	public NewSceneController	newSceneController	{get; private set;}

	// Post-rendering
	public PostRenderController		   postRenderController   { get; private set; }
	public Walkthrough2D.TMPVisibility textMeshHideController { get; private set; }

	// Floors, aka Storeys
	public AddFloorController		addFloorController		{get; private set;}
	public ManageFloorController	manageFloorController	{get; private set;}
	public FloorNameController		floorNameController		{get; private set;}
	public POController				poController			{get; private set;}

	// Activity Log
	public ActionLogger				actionLogger			{get; private set;}
	public AutoSaveController		autoSaveController		{get; private set;}

	// Copy/paste
	public CopyPasteController		copyPasteController		{get; private set;}

	// Object SVGs
	public SVGObjectController 		svgObject				{get; private set;}


	private SceneHighlighter		highlighter 			{ get; set; }
	/// <summary>
	/// Static access goes through self, so it works only after the constructor or Awake has stored
	/// this instance and Awake has added the SceneHighlighter.
	/// </summary>
	public static SceneHighlighter	sceneHighlighter		{ get { return self.highlighter; }}

	// Settings Controller
	public SettingsController		settings				{get; private set;}

	// Minimap
	public MinimapController		minimap					{get; private set;}

	// Sketch mode
	public SketchController			sketch					{get; private set;}

	// Preview
	public PreviewController		preview					{get; private set;}
	/// <summary>
	/// Sketch mode (1) picks sketch and area mode (5) picks MainSystem.area2D. Every other mode
	/// picks preview, including aerial (0) and walkthrough (2); for example, modeStatus 2 returns
	/// preview.
	/// </summary>
	public W2DController			w2dController			{ get { return sketchMode ? (W2DController)sketch : !areaMode ? (W2DController)preview : (W2DController)(MainSystem.area2D);  }}
	/// <summary>
	/// Returns null rather than throwing when the chosen 2D controller is null.
	/// </summary>
	public W2DStructure				w2dStructure			{ get { W2DController controller = w2dController; return controller == null ? null : controller.structure; } }

	public RectVariants				rectVariant				{get; private set;}
	public BayWindowWidget			bayWindowWidget			{get; private set;}
	public OpeningHandler			openingHandler			{get; private set;}
	public ResizeHandler			resizeHandler			{get; private set;}
	public DimensionEditHandler		dimensionEditHandler	{get; private set;}
	public AspectRatioHandler		aspectRationHandler		{get; private set;}
	public DisclaimerController		disclaimerController	{get; private set;}
	public LeicaController			leica					{get; private set;}
	public DampnessHandler			dampnessHandler			{get; private set;}
	/// <summary>
	/// Added as a component in Awake; unlike the handlers above, it is not exposed.
	/// </summary>
	private HotspotHandler			hotSpotHandler;

	[Header("Object Connections")]

	[SerializeField] private VRController		vrRef;
	/// <summary>
	/// HeadHeight and ForwardSpd call vrRef.IsVR() with no null check, so this reference must be
	/// set in the Inspector before those properties are read.
	/// </summary>
	public VRController VR { get { return vrRef ; } }

	public Multiplayer multiplayer;
	public GameObject newCanvas;
	public GameObject draggableUICanvas;
	public Light sunlight;
	public Text debugText;
	public GameObject fpsText;
	public GameObject building;
	public GameObject walkButton;
	public GameObject stopButton;
	public ScaleWidget scaleWidget;
	public GameObject widgetRoot;
	public GameObject moveWallWidget;
	public GameObject startWallWidget;
	public GameObject endWallWidget;
	public GameObject rotationWidget;
	public GameObject markerWidget;
	public GameObject movingRoomsWidget;
	public GameObject movingArrowWidgets;
	public GameObject forwardWidget;
	public GameObject backwardWidget;
	public GameObject turningArrowWidgets;
	public GameObject leftWidget;
	public GameObject rightWidget;
	public GameObject ObjectMenu;
	public GameObject objectView;
	public GameObject objectFolderView;
	public GameObject placeObjectsMenu;

	public Material filledHighlightMaterial;
	public Material hollowHighlightMaterial;
	/// <summary>
	/// Created in Awake as a child GameObject of this camera, not assigned in the Inspector.
	/// </summary>
	[NonSerialized] public HeadCapsule headCapsule;

	[Header("Dimensions")]
	public Camera camDimension;
	public GameObject dimensionsPanel;

	[Header("Prefabs")]
	public GameObject prefabHighlight;
	public GameObject prefabDropdownButton;
	public GameObject prefabMenuItem;
	public GameObject prefabPhotoThumbnail;
	public GameObject prefabIconThumbnail;
	public GameObject prefabFolderThumbnail;
	public GameObject prefabMenuButton;
	public GameObject prefabVListDialog;
	public GameObject prefabVListButton;
	public GameObject prefabVListInput;
	public GameObject prefabObjectButton;
	public GameObject prefabSelectionWindowButton;
	public GameObject prefabSmallColorBox;
	public GameObject prefabDataItem;
	public GameObject prefabDDSelection;
	public GameObject prefabCutGeom;
	public GameObject prefabColorButton;
	public GameObject prefabDimensionLabel;
	public GameObject prefabVoidButton;

    [Header("Thumbnail Creator")]
	public GameObject thumbnailCamera;

	public string SaveDir;
	public string ObjDir;

	[NonSerialized] public bool isDownloadingScene = false;

	GameObject listBrowser;

	[Tooltip("Fake download latency for Objects.ids file")]
	public float objectIdsDownloadLatency = 0.0f;
	[Tooltip("Fake download latency for object thumbnails")]
	public float thumbnailDownloadLatency = 0.0f;
	[Tooltip("Fake download latency for objects")]
	public float objectDownloadLatency = 0.0f;
	[Tooltip("Maximum number of objects to download at one time")]
	public int maxActiveDownloads = 4;
	[NonSerialized] public bool isInLateUpdate = false;
	int currentPhotoIdx;

	public int resWidth = 256;
	public int resHeight = 256;

	public Vector2 screenCaptureAspectRatio;

	[NonSerialized] public bool abortTouch = false;

	public List<AssetDownloadData> downloadQueue = new List<AssetDownloadData>();
	private Vector3? forwardForce;
	private bool needUpdateMovedCamera;
	private Vector3 prevTouchPos = Vector3.zero;
	/// <summary>
	/// -1 matches no real screen size, so the first comparison with the actual width or height will
	/// always register a change.
	/// </summary>
	int prevScreenWidth = -1;
	int prevScreenHeight = -1;

	// Changes per session
	public bool useFailedNewLocking = false;
	public bool recordJointNodesEveryStep = false;
	public bool showWallJoints = false;
	public bool showJointPts = false;
	public bool showJointHeights = false;
	public float showUnusableAreas = 0;
	public bool showWallIds = false;
	public bool showWallLengths = false;
	public bool showThicknessLocks = false;	// Thickness is locked
	public bool showHeightLocks = false;	// Height changes are locked
	public bool showAlreadyBrokenFlags = false;
	public bool showEndOfLockedSpans = false;
	public bool showAllIds = false;
	public bool showSnapShapes = false;
	public bool visualizeSnapping = false;
	public bool showRoomAccessibility = false;
	public bool showRoomLabelBounds = false;
	public bool showRoomExtents = false;

	// Disable auto-cleanup to log resource leaks
	[Header("Debugging")]
	[Tooltip("Enable cleanup now and then using Resources.UnloadUnusedAssets()\nDisable to make resource leaks clearer")]
	public bool enableAutoCleanup = true;
	public bool enableAutoWallThickness = true;
	public bool enableOptimiseJoints = true;
	public bool preventLockBreaking = true;
	public bool enableNewLocking = true;
	public bool fallbackOldLocking = true;

	public int breakWhenSpreadFrom = -1;
	public int breakWhenSpreadTo = -1;
	public int breakWhenChangeJoint = -1;

	public ApexDebugLevel logCollisions = ApexDebugLevel.None;	// Debugging object collisions with roofs & walls
	public bool logUpdates = false;
	public bool logUpdateOverview = false;
	public bool ioLoggingEnabled = false;
	public ApexDebugLevel ioDebugLevel = ApexDebugLevel.None;
	public LogMultiplayer logMultiplayer = LogMultiplayer.OFF;
	public bool logJointOptimise = false;
	public bool wallSketchLoggingEnabled = false;
	public bool wallSplitLoggingEnabled = false;
	public bool wallMergeLoggingEnabled = false;
	public bool jointLoggingEnabled = false;
	public bool jointNodeLoggingEnabled = false;

	public bool logRoomInheritance = false;			// Logging of inheriting ArchRoom properties
	public bool logRoomAccessibility = false;		// Logging of ArchRoom accessibility determination
	public ApexDebugLevel logTriangulation = ApexDebugLevel.None;			// Logging of triangulation searching
	public int minPolygonSizeToLogTriangulation = 5;
	public bool holeLoggingEnabled = false;			// Logging of BaseHole updates
	public bool undoLoggingEnabled = false;	// Logging of  Starting Undo/Redo function
	public float holeToDisplay = -1;		// ID of a specific hole to output in detail

	/// <summary>
	/// Starts true; only code in this class can change it.
	/// </summary>
	public bool isShowingCeilingFixtures { get; private set; } = true;

	[Tooltip("0 or 1 to show half-walls on that side, 2 for both sides, 3 for full wall")]
	public int showHalfWallPolygons = -1;		// 0 or 1 to show half-walls on that side, 2 for both sides, 3 for full wall
	[Tooltip("> 0 to see low-ceiling area, < 0 to see high area (above the absolute value)")]
	public float showLowCeilingHeight = 1f;	// > 0 to see low-ceiling area, < 0 to see high area (above the absolute value)

	public int maxWallMerge = 9999999;			// Maximum number of wall pairs to merge. Use this to limit changes, ie. testing locking

	public float F11MoveWallDist = 1;
	public float F11MoveWallSideways;
	public float ShiftF11SideLength = 2;
	public RiseOrRun ShiftF11RiseOrRun;

	[Tooltip("Limit walls created to debug moving rooms")]
	public int roomMoveWallDropStart;	// Start at this wall
	[Tooltip("Limit walls created to debug moving rooms")]
	public int roomMoveWallDropEnd = 999999;	// End at this wall
	[Tooltip("Maximum number of walls to have their thickness auto-changed")]
	public int maxAutoThicknessWalls = 9999999;	// Maximum number of walls to actually change

	[NonSerialized] public UnityEngine.Vector3 startHitPt = Vector3.zero;
	[NonSerialized] public UnityEngine.Vector3 startHitOffset = Vector3.zero;
	[NonSerialized] public bool isDragAndDroppingObject = false;
	[NonSerialized] public GameObject touchingParent;
	[NonSerialized] public bool touchingCanSitOnParent;
	[NonSerialized] public bool touchingCanSnapToParent;
	[NonSerialized] public GameObject touchingObj;
	UnityEngine.Vector3 touchingObjPixelOffset;
	UnityEngine.Vector3 touching3DOffset;
	[NonSerialized] public UnityEngine.Vector3 touchingNormal;
	[NonSerialized] public GameObject touchingLastGoodParent;
	WallSide touchingLastGoodSnap;
	WallSide touchingLastGoodSnap2;
	WallSide touchingLastGoodSnap3;
	UnityEngine.Vector3 touchingObjLastGoodPos = Vector3.zero;
	UnityEngine.Quaternion touchingObjLastGoodRot = Quaternion.identity;
	UnityEngine.Vector3 touchingObjLastGoodSize = Vector3.one;

	WallJoint movingJoint;

	private PolygonObject currentPolygon = null;
	private PolygonOperation polygonOperation = PolygonOperation.None;
	int currentPolygonIndex = -1;
	bool wantNewWall = false;

	float startAngle = 0;
	float minMoveDistanceSq = 1;			// Larger than this and we consider the mouse to have really moved

	private bool isOverUI = false;
	private bool moveMode = false;

	// We use local variables because GameObject transforms were rounding off
	[NonSerialized] public AnimateVector camPosAnim;
    AnimateVector camRotAnim;
    public bool hasMoved { get; private set; } = false;

	[NonSerialized] public string currentFolder = null;
	string currentMaterialFolder = null;
	string currentProfileFolder = null;
	string currentDoorStyleFolder = null;
	SideBarType currentSideBarType = SideBarType.NONE;
	float cameraStartAngle;
	Vector3 strafeVector = Vector3.zero;

	[NonSerialized] public Camera cam;
	GameObject currentDoorSelected = null;
	GameObject previousDoorSelected = null;
	Opening prevDraggedOpening;
	Opening prevOpeningSelected = null;
	ObjectInfo prevObjectInfoSelected = null;
	
	Vector3 moveDirection = Vector3.zero;

	private float snapCamAngle = 30;
	public bool createdNewItem = false;
	private float lookTimer = 0;
	private bool isAutoForward = false;
	public GameObject selected2DObj;
	[NonSerialized] public bool multiSelectMode = false;
	[NonSerialized] public Material selectedMaterial;
    [NonSerialized] public bool isObjectColliding = false;
    [NonSerialized] public bool tooManyWallSideCollisions = false;
    [NonSerialized] public WallSide wallSideCollision1;
    [NonSerialized] public WallSide wallSideCollision2;
    [NonSerialized] public WallSide wallSideCollision3;
    [NonSerialized] public List<ObjectInfo> objectCollisions = new List<ObjectInfo>();

    public GameObject selectedObj { get; private set; }
    /// <summary>
    /// Any 2D mode (sketch, preview or area) returns selected2DObj. Preview counts as 2D here even
    /// when is2DPreview is false, so modeStatus 4 always yields the 2D selection.
    /// </summary>
    public GameObject selected2Dor3DObj { get { return is2DMode ? selected2DObj : selectedObj; } }
    /// <summary>
    /// This list has no initializer, so it is null until some code in this class assigns it.
    /// </summary>
    public List<GameObject> selectedObjs { get; private set; }

    // Cannot escape walls, close objects, etc.
    [NonSerialized] public Storey currentStorey = null;
    [NonSerialized] public ArchRoom currentRoom = null;
    [NonSerialized] public ArchRoom previousRoom = null;
	public ArchRoom _selectedRoom { get; private set; } = null;
	Wall currentWall = null;
	Renderer widgetRenderer;
	bool isFpsActive = false;
	bool isLookedAt = false;
	private bool onDeselect;
	public bool isPlacingObject { get; private set; } = false;
    public bool isMovingExistingObject { get; private set; } = false;
    private GameObject currentOpenDoor;
	private Animator currentMenuAnimator;
	public bool isObjectOutOfBounds { get; private set; } = false;
	/// <summary>
	/// Awake calls ClearObjectOutOfBounds, so every session starts with the flag false.
	/// </summary>
	public void SetObjectOutOfBounds () { isObjectOutOfBounds = true; }
	public void ClearObjectOutOfBounds () { isObjectOutOfBounds = false; }
	BottomUIController _bottomUIController;
	/// <summary>
	/// Filled in Awake by FindObjectOfType, so it is null if the scene has no BottomUIController.
	/// </summary>
	public BottomUIController bottomUIController { get { return _bottomUIController; } }
	[NonSerialized] public Toolbar toolbar;
	public bool isNewTouch = false;
	float mouseWheelCameraDistance;
	float mouseWheelCameraDistanceOffset = 0;
	Vector3 cameraStoreyPosition;
	public UnityEngine.RaycastHit attachObjectToMouseHit { get; private set; }
	bool isDoubleClick = false;
	bool doubleClicked = false;
	float clickTime = 0;
	float doubleClickDuration = 0.25f;

	public bool isFinishLoadinObjectIDs { get; private set; } = false;

	public OnScreenKeyboard onScreenKeyboard;

	public bool hasViewChanged = false;

	public Dictionary<string, TransformMeta> imageReference = null;

	public bool isAutoSave;
	private int collisionPauseFrameCount;
	private StandingAtCallback _onStandingAtFinished;
	private bool _isStandingAt;
	private float isStillLookedAtTimer;
	internal float dimensionVisiblityThreshold;

	public UnityEngine.GameObject pastedObject { get; set; } = null;
	[NonSerialized] public UnityEngine.Vector3 touchPosition;
	private byte[] copiedObject;

	Transform _transform;
	Rigidbody _rigidbody;
	UnityEngine.UI.GraphicRaycaster _newCanvasGr;
	UnityEngine.UI.GraphicRaycaster _draggableCanvasGr;

	public Camera mCamera {
		get { return cam; }
	}

	public Transform transform {
		// Hides Component.transform and caches the result on first read. The ?? test is a plain C#
		// null check, so it does not use Unity's destroyed-object equality.
		get { return _transform ?? (_transform = base.transform); }
	}

	public bool isDragAndDroppingPlaceObject {
		// True only while an object is being placed and is also being dragged.
		get { return isPlacingObject && isDragAndDroppingObject; }
	}

	public bool isTapDroppingPlaceObject {
		// Narrows the drag case to a touched object that exists but is inactive.
		get { return isDragAndDroppingPlaceObject && touchingObj != null && !touchingObj.activeSelf; }
	}

	/// <summary>
	/// Both start at -1, so no mode flag below is true until modeStatus is first assigned.
	/// </summary>
	private int _previousModeStatus = -1;
	private int _modeStatus = -1;

	public int modeStatus {
		get { return _modeStatus; }
		// Room accessibility is requested only when the value changes, but the previous value and
		// the mode menu are updated on every assignment. For example, setting 0 then 1 requests
		// once and leaves previous 0, current 1. Setting 1 again makes no request and leaves
		// previous 1.
		set {
			if (value != _modeStatus)
				ArchRoom.RequestAccessibleRooms();

			_previousModeStatus = _modeStatus;
			_modeStatus = value;
			if (Toolbar.modeMenu != null)
				Toolbar.modeMenu.OnModeUpdate(value);
		}
	}

	/// <summary>
	/// Mode numbering: 0 aerial, 1 sketch, 2 walkthrough, 3 VR, 4 preview, 5 area. Each flag tests
	/// one value, so at most one is true at a time.
	/// </summary>
	public bool aerialMode       { get { return modeStatus == 0; } }
	public bool sketchMode       { get { return modeStatus == 1; } }
	public bool walkThroughMode  { get { return modeStatus == 2; } }
	public bool vrMode			 { get { return modeStatus == 3; } }
	public bool previewMode      { get { return modeStatus == 4; } }

	public bool areaMode	     { get { return modeStatus == 5; } }

	public bool isWalking        { get { return walkThroughMode || vrMode; } }

	public bool is2DMode         { get { return sketchMode || previewMode || areaMode; } }
	public bool is3DPreviewMode  { get { return previewMode && !is2DPreview; } }
	/// <summary>
	/// Preview is 3D only when is2DPreview is false; any other mode is 3D when it is not a 2D mode.
	/// Sketch gives false, walkthrough gives true, and preview right after Awake gives false
	/// because Awake sets is2DPreview true.
	/// </summary>
	public bool has3D            { get { return previewMode ? !is2DPreview : !is2DMode; } }

	public Rigidbody rigidbody {
		// A missing Rigidbody gives null, which is not cached, so each later read calls
		// GetComponent again.
		get { return _rigidbody ?? (_rigidbody = GetComponent<Rigidbody>()); }
	}

	public bool          hasStorey { get { return currentStorey != null; } }  // Can we create Walls? Cannot in Aerial view when no storeys exist

	public float HeadHeight
	{
		get
		{
			// Returns 0 whenever the VR head-height setting is null, even outside VR and even if
			// the default head height is set.
			if (settings.vrHeadHeight == null) { return 0f; }
			if (!vrRef.IsVR()) { return settings.defaultHeadHeight.FloatValue; }
			else { return settings.vrHeadHeight.FloatValue; }
		}
	}

	public float ForwardSpd
	{
		get
		{
			// Unlike HeadHeight, there is no guard for a null setting here.
			if (!vrRef.IsVR()) { return settings.walkSpdForward.FloatValue; }
			else { return settings.vrWalkSpeedForward.FloatValue; }
		}
	}

	/// <summary>
	/// Converts centimetres to inches (× 0.39370078), then to pixels (× dpi), then divides by
	/// WorldToPixel at the given depth. For example, 2 cm at 100 dpi with WorldToPixel 50 gives 2 ×
	/// 0.3937 × 100 / 50 ≈ 1.575.
	/// </summary>
	public float ScreenCMToWorld(float cm, float distanceFromCam = 5)
	{
		Camera c = GetCamera();
		float units = 1 / ScalarConversion.WorldToPixel (c, distanceFromCam);
		
		return cm * 0.39370078f * UIHelper.dpi * units;
	}

	/// <summary>
	/// In 3D, depth is the point's offset along the camera's forward axis, not its straight-line
	/// distance. A camera at the origin facing +Z and a point at (3, 0, 4) give depth 4, not 5, and
	/// a point behind the camera gives a negative depth. 2D modes always use depth 1.
	/// </summary>
	public float ScreenCMToWorld (float cm, UnityEngine.Vector3 inPlaneThroughPt)
	{
		UnityEngine.Transform camTrans = GetCameraTransform ();
		float camDist = 1;
		if (!is2DMode) {
			camDist = Vector3.Dot (inPlaneThroughPt - camTrans.position, camTrans.forward);
		}

		return ScreenCMToWorld (cm, camDist);
	}

	public float w3dScaleFactor = 1;
	/// <summary>
	/// The first active source wins, in this order: preview (also while capturing, even if
	/// disabled), then sketch, then minimap, then area2D. If none is active, the 3D factor is
	/// returned.
	/// </summary>
	public float w2dScaleFactor { get {
		float scale_factor = w3dScaleFactor;
		if (preview.isActiveAndEnabled || preview.isCapturePreview)
		{
			scale_factor = preview.scaleFactor;
		} else if (sketch.isActiveAndEnabled) {
			scale_factor = sketch.scaleFactor;
		} else if (minimap.isActiveAndEnabled) {
			scale_factor = minimap.scaleFactor;
		}
		else if (MainSystem.area2D.isActiveAndEnabled)
		{
			scale_factor = MainSystem.area2D.scaleFactor;
		}
		return scale_factor; 
	}}

	public UnityEngine.UI.GraphicRaycaster newCanvasGr {
		// Looked up on first read and cached, so newCanvas must be assigned before the first read.
		get { return _newCanvasGr ?? (_newCanvasGr = newCanvas.GetComponent<UnityEngine.UI.GraphicRaycaster>()); }
	}

	public UnityEngine.UI.GraphicRaycaster draggableCanvasGr {
		get { return _draggableCanvasGr ?? (_draggableCanvasGr = draggableUICanvas.GetComponent<UnityEngine.UI.GraphicRaycaster>()); }
	}

	// During walkthrough Aerial mode, project the preview floorplan. 
	// Send true to render and capture, false to stop rendering.
	public bool is2DPreview { get; set; } = false;
	/// <summary>
	/// Awake overwrites these initial values: is2DPreview and both measurement flags become true,
	/// and showNotes becomes true.
	/// </summary>
	public bool showMetricMeasurement { get; set; }
	public bool showImperialMeasurement { get; set; }
	public bool showDisclaimerText { get; set; } = false;
	public string disclaimerText { get; set; } = null;
	public bool showFirstLogo { get; set; } = false;
	public bool showSecondLogo { get; set; } = false;
	public bool showThirdLogo { get; set; } = false;
	public bool showWatermark { get; set; } = false;
	public bool show2DColour { get; set; } = false;
	public bool showNotes { get; set; }
	public bool exportFile { get; set; } = false;
	public bool saveAttributeSettings { get; set; } = false;
	private List<FloorView> views { get; set; } = new List<FloorView>();
	/// <summary>
	/// Returns the same list instance, not a copy, so callers adding or removing views change this
	/// controller's list.
	/// </summary>
	public List<FloorView> Views
	{
		get { return views; }
	}

	#region Preview Scene Capture Settings
	[Header("Preview Scene Capture Settings")]
	public bool baseOnWidth = true;
	public string originalSceneFileName = "";
	public Vector3 prevPosition = Vector3.zero;
	public Vector3 prevRotation = Vector3.zero;
	#endregion

	/// <summary>
	/// Setting self in the constructor makes the static accessors usable even before Awake; Awake
	/// assigns it again.
	/// </summary>
	CameraController () { self = this; }
	void Awake()
	{
		UnityLayer.Init ();
		is2DPreview = true;
		showMetricMeasurement = true;
		showImperialMeasurement = true;
		showDisclaimerText = false;
		disclaimerText = null;
		exportFile = false;
		InitImageReferences ();
		showFirstLogo = false;
		showSecondLogo = false;
		showThirdLogo = false;
		showWatermark = false;
		saveAttributeSettings = false;
		show2DColour = false;
		showNotes = true;
		isFinishLoadinObjectIDs = false;
		// Caps rendering at 30 frames per second for the whole application.
		Application.targetFrameRate = 30;

		self = this;

		// The scene must contain an OnScreenKeyboard; otherwise the Show call on the next line
		// throws.
		onScreenKeyboard = GameObject.FindObjectOfType<OnScreenKeyboard>();
		onScreenKeyboard.Show (false);
		gameObject.AddComponent<InputSimulate> ();

		portalHandler = PortalHandler.instance;
		commandLineHandler = CommandLineHandler.instance;
		if (!commandLineHandler.hasCommanLineParameter)		// Only parse if not provided by browser
			commandLineHandler.ParseArguments();
		bayWindowWidget = BayWindowWidget.instance;

		hotSpotHandler = gameObject.AddComponent<HotspotHandler>();
		headCapsule = new GameObject("HeadCapsule").AddComponent<HeadCapsule>();	// the head's collider, kept upright under the camera
		headCapsule.transform.SetParent(transform, false);
		// Positions the head collider from this GameObject's CapsuleCollider, after it has been
		// parented with local coordinates kept.
		headCapsule.UpdatePosition(GetComponent<CapsuleCollider>());
		openingHandler = gameObject.AddComponent<OpeningHandler> ();
		resizeHandler = gameObject.AddComponent<ResizeHandler> ();
		dimensionEditHandler = gameObject.AddComponent<DimensionEditHandler> ();

		dampnessHandler = gameObject.AddComponent<DampnessHandler> ();

		aspectRationHandler = AspectRatioHandler.CreateCanvas ();

		disclaimerController = DisclaimerController.CreateInstance();

		settings = gameObject.AddComponent<SettingsController>();

		// The prefab is loaded from Resources, instantiated, and then only its RectVariants child
		// is moved under newCanvas. Passing false keeps local values, and the scale is reset to
		// one afterwards.
		GameObject rectVariantCanvasObj = GameObject.Instantiate(Resources.Load<GameObject>("UI/RectVariantCanvas"));
		rectVariant = rectVariantCanvasObj.GetComponentInChildren<RectVariants> ();
		rectVariant.transform.SetParent (newCanvas.transform, false);
		rectVariant.transform.localScale = Vector3.one;

		RectTransform rect1 = rectVariant.transform as RectTransform;
		// Stretching the anchors on all sides and zeroing both offsets makes the rect fill its
		// parent canvas.
		UIHelper.ChangeAnchor (rect1, UIAnchor.ALLSTRETCH, Vector2.one * 0.5f);
		rect1.offsetMax = rect1.offsetMin = Vector3.zero;		// Use all the screen

		// The variant panel starts hidden.
		rectVariant.gameObject.SetActive (false);

		LoadDevSettings ();

		saveSceneController = gameObject.AddComponent<SaveSceneController>();
		loadSceneController = gameObject.AddComponent<LoadSceneController>();
		newSceneController = gameObject.AddComponent<NewSceneController>();
		textMeshHideController = gameObject.AddComponent<Walkthrough2D.TMPVisibility>();

		postRenderController = gameObject.AddComponent<PostRenderController>();

		addFloorController = gameObject.AddComponent<AddFloorController>();
		manageFloorController = gameObject.AddComponent<ManageFloorController>();
		floorNameController = gameObject.AddComponent<FloorNameController>();
		poController = gameObject.AddComponent<POController>();

		// Once this line runs, the static sceneHighlighter resolves to a real component.
		highlighter = gameObject.AddComponent<SceneHighlighter>();

		minimap = gameObject.AddComponent<MinimapController>();
		sketch = gameObject.AddComponent<SketchController>();
		preview = gameObject.AddComponent<PreviewController>();

		actionLogger = gameObject.AddComponent<ActionLogger>();
		autoSaveController = gameObject.AddComponent<AutoSaveController>();

		copyPasteController = gameObject.AddComponent<CopyPasteController>();

		svgObject = gameObject.AddComponent<SVGObjectController>();

		// MainSystem is initialized only after every controller above exists on this GameObject.
		MainSystem.Initialize();
		// AddComponent left these three controllers enabled. Disabling them here means
		// w2dScaleFactor falls through to other sources until a mode enables one.
		minimap.enabled = sketch.enabled = preview.enabled = false;

		leica = gameObject.AddComponent<LeicaController> ();

		// Adds the menu delegate only when one is not already attached, so it never appears twice.
		if (GetComponent<SelectionMenuDelegate3D>() == null)
		{
			gameObject.AddComponent<SelectionMenuDelegate3D>();
		}

		bool openInitialScenePopup = MainSystem.isOpenInitialScenePopup;

		PopupUtility.Initialize();
		LoadingUtility.Initialize(newCanvas.transform);
		LoadingUtility.Hide();

		#region
		// When command-line parameters are present, neither the login path nor the initial scene
		// popup runs.
		if (!commandLineHandler.hasCommanLineParameter)
		{
			if (MainSystem.isStartupLogin)	// Check for latest DB version first
			{
				// TryStartupLogin runs only when the CheckDBVersion coroutine invokes the
				// callback, not during Awake.
				StartCoroutine
				(
					CheckDBVersion
					(
						() => 
						{
							MainSystem.login.TryStartupLogin();
						}
					)
				);
			}
			else if (openInitialScenePopup)
			{
				// The load-scene blocker is created on the main canvas, and BrowseToLoadScene runs
				// once onLoadSceneReady fires.
				LoadSceneController.CreateBlocker(newCanvas.GetComponent<Canvas>(), false);
				loadSceneController.onLoadSceneReady += BrowseToLoadScene;
			}
		}
		#endregion

		NotificationController.viewer.SetPositionOnParent(newCanvas.transform);

		// Movement and out-of-bounds state are reset before the UI is set up.
		hasMoved = false;
		ClearObjectOutOfBounds();
		// Navigation widgets, walk and stop buttons, and the thumbnail camera all start hidden;
		// the FPS text follows isFpsActive, which is false by default.
		movingArrowWidgets.SetActive(false);
		turningArrowWidgets.SetActive(false);
		walkButton.SetActive(false);
		stopButton.SetActive(false);
		fpsText.SetActive(isFpsActive);
		thumbnailCamera.SetActive(false);
		// The scene must contain a BottomUIController; otherwise the event subscription two lines
		// below throws.
		_bottomUIController = FindObjectOfType<BottomUIController>();
		toolbar = FindObjectOfType<Toolbar>();
		// WallToggleView_OnChangeView stays subscribed to this view's OnChangeView event from here
		// on.
		_bottomUIController.WallToggleView.OnChangeView += WallToggleView_OnChangeView;
		dimensionsPanel.SetActive(false);

		// The footsteps marker and line textures are set up last, after the canvases and widgets
		// are in place.
		InitializeFootstepsMarker();
		InitializeLineTexture();
		InitializeArrowLineTexture();
	}
}
