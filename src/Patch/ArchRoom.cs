/*
 * Models one room polygon of a storey and builds everything derived from it. That covers its ring
 * of wall sides and wall vecs, the floor, ceiling and roof meshes, downlights, label and
 * dimension-line state, and save and load. Rooms sit in a per-storey doubly linked list and in a
 * parent/child tree of islands that UpdateRoomTree rebuilds. Edits do not rebuild at once: each
 * Request method sets a RoomFlags bit and queues the room in a static pending list, and the static
 * UpdateAll and PerformAll passes drain those lists later. CreateGeometry drives CreateFill, which
 * turns outlines and holes into meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Walkthrough2D;
using AreaModule = Walkthrough2D.AreaModule;
using UnityEngine.EventSystems;
using APEX;
using System.Collections;

public class ArchRoom : BaseObject, IDampnessHandler {
    /// <summary>
    /// Dirty flag for UpdateAccessibleRooms. RequestAccessibleRooms sets it and the walk-mode
    /// reachability pass clears it when it runs.
    /// </summary>
    private static bool needAccessibleRooms = false;
    /// <summary>
    /// Rooms reached by the last UpdateAccessibleRooms pass, in breadth-first order. The camera's
    /// current room comes first, at depth 0.
    /// </summary>
    public static List<ArchRoom> accessibleRooms = new List<ArchRoom>();

    /// <summary>
    /// Work queues for the static update passes. A room is added only while its matching RoomFlags
    /// bit is clear, and the bit is set on entry, so each room appears at most once per pass. The
    /// bit is cleared when the room is processed, or for the whole queue when a pass throws.
    /// </summary>
    static List<ArchRoom> pendingGeometry = new List<ArchRoom>();
    static List<ArchRoom> pendingSkirting = new List<ArchRoom>();
    static List<ArchRoom> pendingDeletionTest = new List<ArchRoom>();
    static List<ArchRoom> pendingLights = new List<ArchRoom>();
    /// <summary>
    /// Set by the parameterless CheckDuplicateRoomNames(). UpdateAllGeometry runs
    /// ChangeDuplicateRoomNames after it drains the geometry queue.
    /// </summary>
    private static bool checkDuplicateRoomNames = false;

    /// <summary>
    /// Number of sides a room must have, with no diagonal side among them, for IsIrregularRoom to
    /// return false.
    /// </summary>
    const int sidesOfRegularRooms = 4;
    /// <summary>
    /// IsSignificant compares area plus eps against this threshold.
    /// </summary>
    public static float minSignificantRoomArea;
    /// <summary>
    /// Appended to the room name to name the ceiling and roof child objects and their meshes.
    /// </summary>
    private const string ceilingSuffix = "_Ceiling";
    private const string roofSuffix = "_Roof";
    /// <summary>
    /// UpdateName adds this prefix to exterior room names and strips it from interior ones, so the
    /// name always shows which kind the loop is.
    /// </summary>
    public const string exteriorPrefix = "Ext.";
    /// <summary>
    /// User-placed holes in this room's floor and ceiling. CreateFill cuts each one out of the fill
    /// and builds a vertical lining mesh on the hole object. Floor holes also move with
    /// floorHeightOffset.
    /// </summary>
    [HideInInspector]
    public List<HoleObject> customFloorHoles;
    public List<HoleObject> customCeilingHoles;

    public RoomReference view2D;

    /// <summary>
    /// Copy of the floor outline built in CreateFill before any holes are added, with its renderer
    /// kept off. IsMeshExisting reads this copy instead of floorObj while the floor is hidden.
    /// </summary>
    public GameObject cachedRoomFloor;
    private Mesh cachedMesh;
    public MeshFilter cachedMeshFilter;

    AreaModule.AreaMesh _floorAreaMesh;
    ProceduralView lowCeilingView2D;
    AreaMeshView roomRegionView2D;
    /// <summary>
    /// Created on first read: adds or fetches the AreaMesh on this object, binds it to this room's
    /// floor and to its scene element, then caches it for later reads.
    /// </summary>
    public AreaModule.AreaMesh floorAreaMesh =>
        _floorAreaMesh ?? (_floorAreaMesh = AreaModule.AreaMesh.AddOrGet(gameObject)
            .SetDependency(new AreaModule.FloorAreaMesh { room = this })
            .SetSceneElement(SceneTrackers.GetRoom(this)));

    /// <summary>
    /// Looked up in the area-group controller on every read rather than cached here.
    /// </summary>
    public AreaModule.AreaMesh unusableAreaMesh => MainSystem.areaGroups.GetOrAddUnusableSpace(this);
    public void SetLowCeilingView2D(ProceduralView view) => this.lowCeilingView2D = view;
    public bool Has2DView() => lowCeilingView2D != null;
    public void RefreshLowCeiling2D() => lowCeilingView2D.refresher.Refresh();

    public void SetRoomRegionView2D(AreaMeshView view) => this.roomRegionView2D = view;
    public bool Has2DRegionView() => roomRegionView2D != null;
    public void RefreshRegionView2D() => roomRegionView2D.proceduralView.refresher.Refresh();
    public void ShowRegionView2D(bool state) => roomRegionView2D.Show(state);

    AreaModule.AreaMesh _ceilingAreaMesh;
    /// <summary>
    /// Creates the ceiling object on demand before binding an AreaMesh to it. Exterior rooms get no
    /// ceiling object, so for them the value stays null and creation is retried on each read.
    /// </summary>
    public AreaModule.AreaMesh ceilingAreamesh {
        get {
            if (_ceilingAreaMesh == null) {
                CreateCeilingObject();
                if (ceilingObj != null) {
                    var floorMesh = AreaModule.AreaMesh.AddOrGet(ceilingObj);
                    if (floorMesh != null) {
                        _ceilingAreaMesh =
                            floorMesh.SetDependency(new AreaModule.LowHeadHeightAreaMesh { room = this });
                    }
                }
            }
            return _ceilingAreaMesh;
        }
    }

    /// <summary>
    /// Bits stored in lockMask. A set material bit stops UpdateMaterialsFromRoomType from
    /// overwriting that surface's material.
    /// </summary>
    [Flags]
    public enum LockMask {
        None = 0,
        FloorMaterial = 1,
        CeilingMaterial = 2,
        PreviewColor = 4
    }

    /// <summary>
    /// Indexes materialRefs; Count sizes the array. Default (-1) lies outside GetMaterialRef's
    /// range and, in CopyMaterialFrom, means "the same slot as the target".
    /// </summary>
    public enum MaterialIndex {
        Floor = 0,
        Ceiling = 1,
        Count = 2,

        Default = -1
    }
    public RoomType roomType;
    /// <summary>
    /// True only in preview mode and only for a room whose type asks to hide icons; a room without
    /// a type never hides them.
    /// </summary>
    public bool canHidePreviewObjects => roomType != null && CameraController.self.previewMode && roomType.shouldHideIcons;
    public GameObject floorObj, ceilingObj, roofObj;
    public MaterialReference[] materialRefs;
    public int accessibleDepth;
    public WallVec _firstWallVec;
    /// <summary>
    /// Entry point into the ring of wall vecs. Setting it also resets firstSide to that vec's wall
    /// side, or to null, so the two entry points stay on the same ring.
    /// </summary>
    public WallVec firstWallVec {
        get { return _firstWallVec; }
        set {
            _firstWallVec = value;
            if (_firstWallVec == null)
                firstSide = null;
            else
                firstSide = _firstWallVec.wallSide;
        }
    }
    public WallSide firstSide;                  // any side (polygon can have sides for only interior or only exterior)
    public Color roomColor = Color.white;
    public Color voidRoomColor;
    /// <summary>
    /// Colour taken from the room type, or white without a type, by UpdateMaterialsFromRoomType. It
    /// is saved separately from the user's roomColor.
    /// </summary>
    public Color jsonRoomColor;

    public float[] photoAspectRatios;
    [HideInInspector]
    public ArchRoom copiedFrom;

    public List<BuildingRegion> regions = new List<BuildingRegion>();
    /// <summary>
    /// Defaults used until ApplyRoomTypePreferences copies the room type's wall thickness and
    /// height. Both values are written to file.
    /// </summary>
    public float preferredWallThickness = 0.05f;
    public float preferredWallHeight = 2.4f;

    public List<DampnessObject> dampnessList;
    /// <summary>
    /// Name of the room type last applied. A different type resets openedRoomSettings.
    /// </summary>
    private string previewsRoomType;

    /// <summary>
    /// Accessors over bits of the private flags field. UpdateRoughOutline recomputes isInterior
    /// whenever the joint outline changes.
    /// </summary>
    public bool isInterior {
        get { return HasBit(RoomFlags.IsInterior); }
        set { SetBitTo(RoomFlags.IsInterior, value); }
    }
    public bool isOutdoor {
        get { return HasBit(RoomFlags.IsOutdoor); }
        set { SetBitTo(RoomFlags.IsOutdoor, value); }
    }

    /// <summary>
    /// Indoor means an interior loop that its room type has not marked as outdoor.
    /// </summary>
    public bool isIndoor { get { return isInterior && !isOutdoor; } }

    public bool isUnclosed {
        get { return HasBit(RoomFlags.IsUnclosed); }
        set { SetBitTo(RoomFlags.IsUnclosed, value); }
    }
    public bool isToggleRoomName { get; set; }
    public bool isToggleDimension { get; set; }
    public bool openedRoomSettings { get; set; }
    /// <summary>
    /// Alias for the GameObject name. Every write also asks the toolbar to refresh its room list
    /// and renames the room in SceneTrackers, even when the value is unchanged.
    /// </summary>
    public string roomName {
        get { return name; }
        set {
            name = value;
            Toolbar.NeedRoomUpdate();
            SceneTrackers.Rename(this);
        }
    }

    public string loweredRoomName => roomName.ToLower();

    /// <summary>
    /// Set once by TryInitializeLabelSize and cleared by each floor rebuild in CreateFill, so the
    /// first label size reported after a rebuild is the one kept.
    /// </summary>
    public Vector3? labelRectSize { get; private set; }

    /// <summary>
    /// False while area holds the rough joint-polygon area from UpdateRoughOutline. grossArea and
    /// the floor pass of CreateFill replace it with the exact outline area and set this flag.
    /// </summary>
    bool isAreaExact = false;
    public float area = 0f, netArea;
    /// <summary>
    /// When the cached area is rough, recomputes it from the outline that runs into floor openings.
    /// The y component of the directed-area vector is the signed horizontal area.
    /// </summary>
    public float grossArea {
        get {
            if (!isAreaExact) {
                Vector3[] pts = GetOutline(OutlineType.IntoFloorOpenings).ToArray();
                Vector3 directedArea = Utils.GetDirectedArea(pts);
                area = directedArea.y;
                isAreaExact = true;
            }
            return area;
        }
    }

    /// <summary>
    /// Stair openings cut into this floor, rebuilt on each visible floor pass of CreateFill.
    /// </summary>
    public List<DownStairHoles> floorHoles { get; private set; } = new List<DownStairHoles>();

    /// <summary>
    /// Links in the storey's room list (nextRoom, prevRoom) and in the island tree (parent, first
    /// and last child, next and prev sibling). Root rooms use nextChild and prevChild as siblings
    /// in the storey's root list.
    /// </summary>
    public ArchRoom nextRoom { get; private set; }
    public ArchRoom prevRoom { get; private set; }
    public Storey storey { get; private set; }
    public ArchRoom parentRoom { get; private set; }
    public ArchRoom firstChild { get; private set; }
    public ArchRoom lastChild { get; private set; }
    public ArchRoom nextChild { get; private set; }
    public ArchRoom prevChild { get; private set; }

    private float _floorHeightOffset;
    /// <summary>
    /// Changes within eps are ignored. The new value is stored before the interior check, so an
    /// exterior room keeps it with no side effects. An interior room marks each wall and its
    /// skirting dirty, queues geometry and lighting, shifts floor objects and the marker widget,
    /// and refreshes stair holes from below. Example: going from 0 to 0.15 raises every floor
    /// object by 0.15.
    /// </summary>
    public float floorHeightOffset {
        get { return _floorHeightOffset; }
        set {
            if (Utils.AlmostEqual(value, _floorHeightOffset, eps)) { return; }
            float diff = value - _floorHeightOffset;
            _floorHeightOffset = value;
            if (!isInterior) { return; }
            WallSide side = null;
            while ((side = ForEachWallSide(side)) != null) {
                side.wall.NeedUpdate();
                WallVec wallVec = side.GetWallVec();
                if (wallVec != null)
                    wallVec.NeedSkirting(false);
            }
            RequestGeometryUpdate(true);
            Vector3 offset = new Vector3(0f, diff, 0f);
            // Only the difference is applied, so objects keep their height above the floor.
            OffsetObjectsInRoom(offset);
            if (gameObject == CameraController.self.selectedObj && CameraController.self.markerWidget.activeSelf) {
                CameraController.self.markerWidget.transform.localPosition += offset;
            }
            UpdateHolesFromBelow();
        }
    }

    /// <summary>
    /// Outline through the wall joints, with curved walls sampled, built by UpdateRoughOutline.
    /// UpdateRoomTree uses it with roughMin and roughMax to nest rooms before exact geometry
    /// exists.
    /// </summary>
    Vector2[] roughOutline;
    Vector2 roughMin, roughMax;
    float _metricWidth;
    /// <summary>
    /// Filled by GetRoomDimension at the end of CreateGeometry. metricDimension copies these values
    /// while the measurement is not manually edited.
    /// </summary>
    public float metricWidth {
        get { return _metricWidth; }
        set { this._metricWidth = value; }
    }
    float _metricHeight;
    public float metricHeight {
        get { return _metricHeight; }
        set { this._metricHeight = value; }
    }
    public List<Downlight> downlights = new List<Downlight>();

    /// <summary>
    /// Outline caches. A null array, or min and max still at their initial extremes, means "not yet
    /// computed". CreateGeometry clears them before rebuilding the fills so the getters recompute
    /// from the current walls.
    /// </summary>
    Vector2[] _outlineIgnoreOpenings, _outlineIntoOpenings;
    Vector2 _outlineMin = new Vector2 { x = float.MaxValue, y = float.MaxValue },
    _outlineMax = new Vector2 { x = float.MinValue, y = float.MinValue };
    /// <summary>
    /// Raw ceiling triangulation written by CreateFill(true, true) and read by
    /// CreateLowCeilingPolygons.
    /// </summary>
    Vector3[] areaCalcCeilingVerts;
    int[] areaCalcCeilingTris;
    /// <summary>
    /// 2D copy of the outline that keeps to the wall faces across openings, computed on first read.
    /// </summary>
    public Vector2[] outlineIgnoreOpenings {
        get {
            if (_outlineIgnoreOpenings == null) {
                _outlineIgnoreOpenings = Utils.To2D(GetOutline(OutlineType.IgnoreOpenings).ToArray());
            }
            return _outlineIgnoreOpenings;
        }
    }
    /// <summary>
    /// 2D copy of the outline that runs into floor openings. IsPointInRoom and the bounding box use
    /// this outline.
    /// </summary>
    public Vector2[] outlineIntoOpenings {
        get {
            if (_outlineIntoOpenings == null) {
                _outlineIntoOpenings = Utils.To2D(GetOutline(OutlineType.IntoFloorOpenings).ToArray());
            }
            return _outlineIntoOpenings;
        }
    }
    /// <summary>
    /// An x still at float.MaxValue, as set by the field initialiser, triggers a recompute;
    /// outlineMax uses float.MinValue in the same way.
    /// </summary>
    public Vector2 outlineMin {
        get {
            if (_outlineMin.x == float.MaxValue) {
                UpdateMinMax();
            }
            return _outlineMin;
        }
    }
    public Vector2 outlineMax {
        get {
            if (_outlineMax.x == float.MinValue) {
                UpdateMinMax();
            }
            return _outlineMax;
        }
    }

    /// <summary>
    /// Resets the box and stretches it over every point of outlineIntoOpenings. An empty or null
    /// outline leaves the box at its reset value.
    /// </summary>
    void UpdateMinMax() {
        Utils.InitMinMax(out _outlineMin, out _outlineMax);
        Vector2[] outline = outlineIntoOpenings;
        if (outline != null) {
            for (int i = 0; i < outline.Length; i++) {
                Utils.StretchBBox(ref _outlineMin, ref _outlineMax, outline[i]);
            }
        }
    }

    /// <summary>
    /// Floor polygons with their holes, produced by CreateFill(false, true) with degeneracies
    /// fixed, kept for area calculation.
    /// </summary>
    public List<LinkedList<PolygonPt>> areaCalcFloorPolygon { get; private set; }
    
    /// <summary>
    /// Registers the room with SceneTrackers; OnDestroy reverses it.
    /// </summary>
    private void Awake() {
        SceneTrackers.CreateRoom(this);
    }

    private void Start() {
        // Subscribes to every pointer-down event. ApplyButtonClicked ignores these events unless
        // CreateApplyButton has cleared entered.
        CustomEventSystem.onPointerDown += ApplyButtonClicked;
    }

    /// <summary>
    /// Reverses the registrations made in Awake and Start and unlinks the room from its storey list
    /// and island tree. Removing its dampness markers also destroys their objects.
    /// </summary>
    void OnDestroy() {
        CustomEventSystem.onPointerDown -= ApplyButtonClicked;
        SceneTrackers.DestroyRoom(this);
        MainSystem.areaGroups.RemoveUnusableSpace(this);
        RemoveAllDampness();
        RemoveFromList();
    }

    /// <summary>
    /// The apply button is shown only below 2D zoom 20; at 20 or above it is hidden again every
    /// frame.
    /// </summary>
    private void Update() {
        if (applyIgnoreButton) {
            if (CameraController.self.w2dStructure.zoomPanState.currentZoom >= 20f) {
                applyIgnoreButton.SetActive(false);
                return;
            }
            applyIgnoreButton.SetActive(true);
        }
    }

    /// <summary>
    /// Must run before any material call. It allocates the two material references, appends the
    /// room to the storey list when a storey is given, and applies type-based or default materials.
    /// </summary>
    public void InitNewRoom(Storey _storey) {
        materialRefs = MaterialReference.CreateArray((int)MaterialIndex.Count);
        if (_storey != null)
            AddToList(_storey);
        UpdateMaterialsFromRoomType();
    }

    /// <summary>
    /// Returns false and does nothing when the name is unchanged. The undo record is added at most
    /// once per undo action, guarded by the AddedToUndo bit. Type preferences are re-applied unless
    /// the caller opts out, as ChangeDuplicateRoomNames does.
    /// </summary>
    public bool SetRoomName(string _name, bool undoable, bool applyRoomTypePreferences = true) {
        if (_name == roomName)
            return false;
        if (undoable && !HasBit(BaseFlags.AddedToUndo))
            UndoAction.Add(UndoType.ChangeRoomName, gameObject);

        roomName = _name;
        Refresh2D();

        if (applyRoomTypePreferences)
            ApplyRoomTypePreferences();
        return true;
    }

    /// <summary>
    /// Only the first label is refreshed, and only in 2D mode.
    /// </summary>
    public void Refresh2D() {
        if (labels.Count > 0 && CameraController.self.is2DMode)
            labels[0].roomLabel.Refresh();
    }

    /// <summary>
    /// Stores where the user left the label and its z rotation. A label that belongs to another
    /// room is rejected with an error.
    /// </summary>
    public void RecordLabelPlacement(PlaceableRoomLabel label) {
        if (label.room3D != this) {
            Utils.LogError("RecordLabelPlacement: label doesn't match room");
            return;
        }
        SetLabelPlacement(label, label.parent.position, true);
        roomLabelAngle = label.parent.localEulerAngles.z;
    }

    /// <summary>
    /// Inverse of SetLabelPlacement: turns the stored local placement back into a world position
    /// through the label's virtual storey.
    /// </summary>
    public Vector3 GetLabelPosition(PlaceableRoomLabel label) {
        Vector3 position = roomLabelPlacement;
        position = label.virtualStorey.TransformPoint(position);
        return position;
    }

    /// <summary>
    /// Converts the label parent's world position into the virtual storey's local space and stores
    /// it, so the placement survives storey moves.
    /// </summary>
    public void SetLabelPlacement(PlaceableRoomLabel label, Vector2 position, bool undoable = true) {
        if (label.room3D != this) {
            Utils.LogError("SetLabelPlacement: label doesn't match room");
            return;
        }
        Vector2 localPosition = label.virtualStorey.InverseTransformPoint(label.parent.position);
        SetLabelPlacement(localPosition, undoable);
    }

    /// <summary>
    /// Marks the label as user-positioned, so Write saves the placement and Read restores it.
    /// </summary>
    public void SetLabelPlacement(Vector2 position, bool undoable = true) {
        if (undoable && !HasBit(BaseFlags.AddedToUndo)) {
            UndoAction.Add(UndoType.MoveLabel, gameObject);
        }
        hasUserPositionedLabel = true;
        roomLabelPlacement = position;
        Refresh2D();
    }

    public void SetLabelAngle(float angle, bool undoable = true) {
        if (undoable && !HasBit(BaseFlags.AddedToUndo)) {
            UndoAction.Add(UndoType.RotateLabel, gameObject);
        }
        roomLabelAngle = angle;
        Refresh2D();
    }

    /// <summary>
    /// Runs once per labelRectSize reset. Unless the user has resized the label, the scale is half
    /// the smaller label side divided by a 1.5 base, clamped to a minimum of 0.1 and a maximum of
    /// half that ratio. Example: a 6 by 4 size gives a half-minimum of 2 and a ratio of 1.333, so
    /// roomLabelScale becomes 0.667; a ratio of 0.05 gives 0.1.
    /// </summary>
    public void TryInitializeLabelSize(Vector3 labelSize) {
        if (labelRectSize.HasValue) { return; }
        labelRectSize = labelSize;
        if (isUserResized) { return; }

        float halfMinSize = Mathf.Min(labelSize.x, labelSize.y) * 0.5f;
        float baseSize = 1.5f;
        float scale = halfMinSize / baseSize;
        roomLabelScale = Mathf.Clamp(scale, 0.1f, scale / 2f);
    }

    /// <summary>
    /// Stops TryInitializeLabelSize from overwriting the scale. The flag is saved with the room.
    /// </summary>
    public void SetAsUserResized() {
        isUserResized = true;
    }

    public void SetLabelScale(float scale, bool undoable = true) {
        if (undoable && !HasBit(BaseFlags.AddedToUndo)) {
            UndoAction.Add(UndoType.ResizeLabel, gameObject);
        }
        roomLabelScale = scale;
        Refresh2D();
    }

    /// <summary>
    /// Popup shown after a label resize. "Selected" leaves the change on this room only. "Same
    /// Size" passes originalScale, so only rooms at exactly that scale follow. "All" passes 0, so
    /// every room follows. Closing the popup restores originalScale on this room with undo.
    /// </summary>
    public void ApplyResizeToOtherLabels(float originalScale, float newScalse) {
        PopupUtility.PopupParameters parameters = PopupUtility.CreateParameters();
        parameters.headerTitle = "Resizing room label";
        parameters.description = "Apply resized room label to...";
        parameters.btn1Str = "Selected";
        parameters.btn2Str = "Same Size";
        parameters.btn3Str = "All";
        parameters.button1Color = PopupUtility.PopupParameters.ButtonColor.Blue;
        parameters.button2Color = PopupUtility.PopupParameters.ButtonColor.Blue;
        parameters.button3Color = PopupUtility.PopupParameters.ButtonColor.Blue;
        parameters.btn1Method = () => {
            QueuedPopupViews.CloseAll();
        };
        parameters.btn2Method = () => {
            ApplyScaleToOtherLabels(newScalse, originalScale);
            QueuedPopupViews.CloseAll();
        };
        parameters.btn3Method = () => {
            ApplyScaleToOtherLabels(newScalse, 0f);
            QueuedPopupViews.CloseAll();
        };
        parameters.btnCloseMethod = () => {
            SetLabelScale(originalScale, true);
            QueuedPopupViews.CloseAll();
        };
        PopupUtility.Show(parameters, false);
    }

    /// <summary>
    /// An originalScale of 0 means "every room"; any other value is matched with exact float
    /// equality. Matching rooms, this one included, get the new scale with undo and are marked
    /// user-resized.
    /// </summary>
    public void ApplyScaleToOtherLabels(float newScalse, float originalScale = 0f) {
        ArchRoom room = null;
        while ((room = CameraController.self.ForEachRoom(room, false)) != null) {
            if (originalScale != 0f && room.roomLabelScale == originalScale) {
                room.SetLabelScale(newScalse, true);
                room.SetAsUserResized();
            } else if (originalScale == 0f) {
                room.SetLabelScale(newScalse, true);
                room.SetAsUserResized();
            }
        }
    }

    /// <summary>
    /// Returns true at the first visible label whose selectable counts as selected. When a
    /// structure is in hand, that means being in its selectedObjects; otherwise it means the
    /// selectable's own selected flag.
    /// </summary>
    public bool IsLabelSelected(W2DStructure structure = null) {
        if (structure != null) {
            structure = CameraController.self.w2dStructure;
        }
        for (int i = 0; i < labels.Count; i++) {
            RoomLabelBase label = labels[i];
            if (label.isVisible && label.entity.cached.selectable != null) {
                if (structure != null) {
                    if (structure.selectedObjects.Contains(label.entity.cached.selectable)) {
                        return true;
                    }
                } else if (label.entity.cached.selectable.select.isSelected) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Adds each visible label's selectable to the camera's 2D structure selection, skipping any
    /// already present. The return value is always false.
    /// </summary>
    public bool SelectAllLabels(W2DStructure structure) {
        structure = CameraController.self.w2dStructure;
        for (int i = 0; i < labels.Count; i++) {
            RoomLabelBase label = labels[i];
            if (label.isVisible) {
                Walkthrough2D.Selectable selectable = label.entity.cached.selectable;
                if (!structure.selectedObjects.Contains(selectable)) {
                    structure.selectedObjects.Add(selectable);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Places four arrow sprites, one at each end of the horizontal and vertical dimension lines.
    /// Start points follow the same rule as GetRoomDimension, using the saved positions of the
    /// RoomReference's room when they still lie inside this room. The hPts and vPts fields are
    /// overwritten.
    /// </summary>
    public void CreateDimensionArrows(W2DStructure structure, Transform parent) {
        if (!isInterior) { return; }

        RoomReference roomRef = RoomReferenceExtension.GetRoomReferenceOfRoom(structure, this);
        float arrowOffset = -0.08f;
        Vector3 position = Vector3.zero;
        Quaternion rotation = Quaternion.identity;
        Vector3 startPt = GetValidStartPtOfDimensions();
        ArchRoom refRoom = roomRef.archRoom;
        Vector3 hStart = refRoom.hasLastSavedPoints && IsPointInRoom(refRoom.hLineLastSavedPos) ? refRoom.hLineLastSavedPos : startPt;
        Vector3 vStart = refRoom.hasLastSavedPoints && IsPointInRoom(refRoom.vLineLastSavedPos) ? refRoom.vLineLastSavedPos : startPt;
        GetDimensionLineEndPoints(out hPts, hStart, Vector3.right);
        GetDimensionLineEndPoints(out vPts, vStart, Vector3.forward);
        for (int lineIndex = 0; lineIndex <= 1; lineIndex++) {
            for (int endIndex = 0; endIndex <= 1; endIndex++) {
                PositionAndRotationOfArrows(arrowOffset, out position, out rotation, hPts, vPts, lineIndex, endIndex);
                GameObject arrow = new GameObject("Arrow");
                arrow.transform.SetParent(parent);
                arrow.transform.localPosition = position;
                arrow.transform.rotation = rotation;
                arrow.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Images/Arrow");
                arrow.GetComponent<SpriteRenderer>().color = MainSystem.userPrefs.defaultWallLineColour;
            }
        }
    }

    /// <summary>
    /// i picks the line (0 horizontal, 1 vertical) and j picks the end. Each arrow is lifted 1 in y
    /// and nudged along its line. Example with f = -0.08: the horizontal arrows sit at hPts[0] +
    /// (0.08, 1, 0) and hPts[1] + (-0.08, 1, 0). The vertical ones are shifted by 0.08 in z the
    /// same way.
    /// </summary>
    private static void PositionAndRotationOfArrows(float f, out Vector3 pos, out Quaternion rot, List<Vector3> hPts, List<Vector3> vPts, int i, int j) {
        if (i == 0) {
            pos = j == 0 ? hPts[j] - new Vector3(f, -1f, 0f) : hPts[j] + new Vector3(f, 1f, 0f);
            rot = j == 0 ? Quaternion.Euler(90f, 0f, -90f) : Quaternion.Euler(90f, 0f, 90f);
            return;
        }
        pos = j == 0 ? vPts[j] - new Vector3(0f, -1f, f) : vPts[j] + new Vector3(0f, 1f, f);
        rot = j == 0 ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.Euler(90f, 0f, 180f);
    }

    /// <summary>
    /// Unions lastValidBounds of the visible labels. When none is visible it returns false with
    /// default bounds, and the debug box is still drawn if enabled.
    /// </summary>
    public bool GetLocalLabelBounds(out Bounds bounds) {
        bounds = default(Bounds);
        bool found = false;
        for (int i = 0; i < labels.Count; i++) {
            RoomLabelBase label = labels[i];
            if (label.isVisible) {
                Bounds labelBounds = label.lastValidBounds;
                if (!found) {
                    bounds = labelBounds;
                    found = true;
                } else {
                    bounds.Encapsulate(labelBounds);
                }
            }
        }
        if (CameraController.self.showRoomLabelBounds) {
            Utils.DebugDrawBounds(bounds, Color.red, 0f, null, 0f, false);
        }
        return found;
    }
    
    /// <summary>
    /// Label state that Write saves and Read restores. Scale starts at 1 in the constructor.
    /// </summary>
    public bool hasUserPositionedLabel { get; private set; }
    public Vector2 roomLabelPlacement { get; private set; }
    public float roomLabelAngle { get; private set; }
    public bool isUserResized { get; private set; }
    public float roomLabelScale { get; private set; }

    /// <summary>
    /// netArea at the time dimensions were last applied. If netArea later differs from a nonzero
    /// value, the dimension getters drop the manual-edit flag.
    /// </summary>
    public float lastRoomArea { get; set; }

    /// <summary>
    /// Dimension-line start points. ApplyButtonClicked copies the last-known-good points into the
    /// last-saved ones; the saved points are written to file and shifted by MovingRoom in
    /// GetRoomDimension.
    /// </summary>
    public Vector3 hLineLastKnownGoodPos { get; set; }
    public Vector3 vLineLastKnownGoodPos { get; set; }
    public bool hasLastKnownGoodPoints { get; set; }

    public Vector3 hLineLastSavedPos { get; set; }
    public Vector3 vLineLastSavedPos { get; set; }
    public bool hasLastSavedPoints { get; set; }

    /// <summary>
    /// A manual edit survives only while netArea still equals lastRoomArea, or while lastRoomArea
    /// is 0. Otherwise feet and inches are recomputed from GetRoomDimension and cached. The setter
    /// marks the measurement manual and derives the metric dimension from the feet and inches.
    /// </summary>
    public ImperialDimension imperialDimension
    {
        get
        {
            if (lastRoomArea != netArea && isMeasurementManuallyEdited && lastRoomArea != 0)
            {
                isMeasurementManuallyEdited = false;
            }
            if (!isMeasurementManuallyEdited || _imperialDimension == null)
            {
                // export with measurements in imperial
                ImperialDimension dimension = new ImperialDimension();
                float width, height;
                GetRoomDimension(out width, out height);
                MeasurementConversionUtils.MeterToFeetInches(width, out dimension.w_feet, out dimension.w_inches);
                MeasurementConversionUtils.MeterToFeetInches(height, out dimension.h_feet, out dimension.h_inches);
                dimension.Validate();
                return _imperialDimension = dimension;
            }
            _imperialDimension.Validate();
            return _imperialDimension;
        }
        set
        {
            isMeasurementManuallyEdited = true;
            _imperialDimension = value;
            float width = MeasurementConversionUtils.FeetInchesToMeter(value.w_feet, value.w_inches);
            float height = MeasurementConversionUtils.FeetInchesToMeter(value.h_feet, value.h_inches);

            _metricDimension = new MetricDimension { width = width, height = height };
        }
    }

    /// <summary>
    /// Same manual-edit rule as imperialDimension. When the value is not manual, the cached object
    /// is updated in place from metricWidth and metricHeight, which CreateGeometry fills. Setting
    /// it marks the measurement manual and derives the imperial dimension.
    /// </summary>
    public MetricDimension metricDimension
    {
        get
        {
            if (lastRoomArea != netArea && isMeasurementManuallyEdited && lastRoomArea != 0)
            {
                isMeasurementManuallyEdited = false;
            }
            if(!isMeasurementManuallyEdited || _metricDimension == null)
            {
                //export with measurements in metric
                _metricDimension = _metricDimension ?? new MetricDimension();
                if (_metricDimension.width != metricWidth)
                    _metricDimension.width = metricWidth;
                if (_metricDimension.height != metricHeight)
                    _metricDimension.height = metricHeight;
            }
            return _metricDimension;
        }
        set
        {
            isMeasurementManuallyEdited = true;
            _metricDimension = value;
            ImperialDimension dimension = new ImperialDimension();
            MeasurementConversionUtils.MeterToFeetInches(value.width, out dimension.w_feet, out dimension.w_inches);
            MeasurementConversionUtils.MeterToFeetInches(value.height, out dimension.h_feet, out dimension.h_inches);

            _imperialDimension = dimension;
        }
    }

    #region ImperialMetricMeasurement
    public bool isMeasurementManuallyEdited;

    /// <summary>
    /// Tolerance in world units for the outline, area, height and point tests across the class.
    /// </summary>
    const float eps = 0.001f;

    /// <summary>
    /// End points of the horizontal and vertical dimension lines, two points each, replaced by
    /// every GetDimensionLineEndPoints call that targets them.
    /// </summary>
    private List<Vector3> hPts = new List<Vector3>();
    private List<Vector3> vPts = new List<Vector3>();

    private ImperialDimension _imperialDimension;

    private MetricDimension _metricDimension;
    #endregion

    public bool isLabelInsideBuilding;
    private Walkthrough2D.Sketch.LabelMoveWidget labelMoveWidget;

    public List<Walkthrough2D.RoomLabelBase> labels = new List<Walkthrough2D.RoomLabelBase>();

    // Used for displaying the dimension of the room whilst in preview mode
    private GameObject applyIgnoreButton;
    /// <summary>
    /// True while the apply button is idle. CreateApplyButton clears it and ApplyButtonClicked sets
    /// it, so one pointer-down applies the dimensions once.
    /// </summary>
    bool entered = true;

    /// <summary>
    /// Lengths of the two dimension lines, recomputed before the apply step uses them.
    /// </summary>
    private float hLength, vLength;

    /// <summary>
    /// Starts every list and tree link at null with flags clear, a label scale of 1, both 2D
    /// toggles on and empty hole and dampness lists.
    /// </summary>
    private ArchRoom() {
        storey = null;
        nextRoom = null;
        prevRoom = null;

        parentRoom = null;
        firstChild = null;
        lastChild = null;
        nextChild = null;
        prevChild = null;

        flags = 0;

        Utils.InitMinMax(out roughMin, out roughMax);

        ceilingObj = null;
        roofObj = null;

        _firstWallVec = null;
        firstSide = null;

        isToggleRoomName = true;
        isToggleDimension = true;
        isMeasurementManuallyEdited = false;

        hasUserPositionedLabel = false;
        roomLabelPlacement = Vector2.zero;
        roomLabelAngle = 0;
        roomLabelScale = 1;

        isAreaExact = false;
        area = 0;

        customFloorHoles = new List<HoleObject>();
        customCeilingHoles = new List<HoleObject>();
        floorHoles = new List<DownStairHoles>();

        roomColor = Color.white;

        dampnessList = new List<DampnessObject>();

        isUserResized = false;
    }

	/// <summary>
	/// For each child object of the storey below that yields a stair ceiling hole, tests the hole's
	/// centre against this room. When the centre lies inside, the room of the storey below found at
	/// that centre gets a geometry update queued.
	/// </summary>
	public void UpdateHolesFromBelow() {
        if (!isInterior || storey == null) {
            return;
        }
        Storey storeyBelow = storey.nextBelow;
        if (storeyBelow == null) {
            return;
        }
        foreach (Transform child in storeyBelow.transform) {
            GameObject childGO = child.gameObject;
            Vector3[] holePoly = storeyBelow.GetCeilingHoleForStairs(childGO, 0);
            if (holePoly == null) {
                continue;
            }
            Vector3 centre = Utils.GetCentre(ref holePoly);
            if (IsPointInRoom(centre)) {
                ArchRoom roomAbove = storeyBelow.FindRoom(centre, true, false);
                if (roomAbove != null) {
                    roomAbove.RequestGeometryUpdate();
                }
            }
        }
    }

	/// <summary>
	/// Walks backwards so null or destroyed entries can be removed in place while the renderers of
	/// the remaining lights are toggled. Without a ceiling object nothing is touched.
	/// </summary>
	public void ShowDownlights(bool show) {
        if (ceilingObj == null) {
            return;
        }
        for (int i = downlights.Count - 1; i >= 0; i--) {
            Downlight downlight = downlights[i];
            if (downlight == null || downlight.gameObject == null) {
                downlights.RemoveAt(i);
                if (downlight != null
                   ) {
                    downlight.RemoveFromOnList();
                }
            } else {
                downlight.ToggleMeshRenderer(show);
            }
        }
    }

    /// <summary>
    /// Toggles the renderer and collider of every direct child tagged "Cornice", so hidden cornices
    /// also stop blocking raycasts.
    /// </summary>
    public void ShowCornices(bool show) {
        foreach (Transform child in transform) {
            if (child.CompareTag("Cornice")) {
                MeshRenderer meshRenderer = child.GetComponent<MeshRenderer>();
                MeshCollider meshCollider = child.GetComponent<MeshCollider>();
                if (meshRenderer != null) {
                    meshRenderer.enabled = show;
                }
                if (meshCollider != null) {
                    meshCollider.enabled = show;
                }
            }
        }
    }

    /// <summary>
    /// RoomFlags values are used as bit masks on the private flags int; the helpers below set,
    /// clear and test them.
    /// </summary>
    public bool HasBit(RoomFlags bit) {
        return Utils.HasBit(flags, (int)bit);
    }

    public void ClearBit(RoomFlags bit) {
        Utils.ClearBits(ref flags, (int)bit);
    }

    public void SetBit(RoomFlags bit) {
        Utils.SetBits(ref flags, (int)bit);
    }

    public void SetBitTo(RoomFlags bit, bool on) {
        Utils.SetBitsTo(ref flags, (int)bit, on);
    }

    int flags;

    /// <summary>
    /// Out-of-range indexes, including Default, return null instead of throwing.
    /// </summary>
    public MaterialReference GetMaterialRef(MaterialIndex materialIndex) {
        int index = (int)materialIndex;
        if (index < 0 || index >= materialRefs.Length) { return null; }

        return materialRefs[index];
    }

    /// <summary>
    /// The floor material goes on floorObj; the ceiling material goes on ceilingObj only if it
    /// exists. Both use material slot 0.
    /// </summary>
    public void ApplyMaterial(MaterialIndex index) {
        MaterialReference matRef = GetMaterialRef(index);
        if (matRef != null) {
            int subIndex = 0;
            if (index == MaterialIndex.Floor) {
                matRef.ApplyMaterial(floorObj, subIndex++);
            } else if (ceilingObj != null) {
                matRef.ApplyMaterial(ceilingObj, subIndex++);
            }
        }
    }

    public void ApplyAllMaterials() {
        for (int i = 0; i < (int)MaterialIndex.Count; i++) {
            ApplyMaterial((MaterialIndex)i);
        }
    }

    /// <summary>
    /// A Default fromIndex copies the same slot. The target slot is applied to its object
    /// immediately.
    /// </summary>
    public void CopyMaterialFrom(MaterialIndex toIndex, ArchRoom fromRoom, MaterialIndex fromIndex = MaterialIndex.Default) {
        if (fromIndex == MaterialIndex.Default) {
            fromIndex = toIndex;
        }

        GetMaterialRef(toIndex).Set(fromRoom.GetMaterialRef(fromIndex), null);

        ApplyMaterial(toIndex);
    }

    public void CopyAllMaterialsFrom(ArchRoom fromRoom) {
        for (int i = 0; i < materialRefs.Length; i++) {
            CopyMaterialFrom((MaterialIndex)i, fromRoom);
        }
    }

    /// <summary>
    /// Only material applies are lockable. A Ceiling component on the sub-object maps to the
    /// ceiling bit and anything else to the floor bit. Other apply types give None, which
    /// HasLockBit treats as unlocked and SetLockBit ignores.
    /// </summary>
    private LockMask GetLockBit(BaseObject subObj, ApplyType applyType) {
        Ceiling ceiling = subObj as Ceiling;
        if (applyType == ApplyType.MATERIAL) {
            if (ceiling != null) {
                return LockMask.CeilingMaterial;
            } else {
                return LockMask.FloorMaterial;
            }
        } else {
            return LockMask.None;
        }
    }

    public bool HasLockBit(LockMask lockBit) {
        if (lockBit == LockMask.None) { return false; }

        return Utils.HasBit((int)lockMask, (int)lockBit);
    }

    public override bool HasLockBit(BaseObject subObj, ApplyType applyType) {
        LockMask lockBit = GetLockBit(subObj, applyType);
        return HasLockBit(lockBit);
    }

    public void SetLockBit(LockMask lockBit) {
        lockMask = (LockMask)Utils.SetBits((int)lockMask, (int)lockBit);
    }

    public override void SetLockBit(BaseObject subObj, ApplyType applyType) {
        LockMask lockBit = GetLockBit(subObj, applyType);
        if (lockBit == LockMask.None) { return; }

        SetLockBit(lockBit);
    }

    public LockMask lockMask;

    /// <summary>
    /// Appends the room to the tail of the storey's doubly linked room list, setting firstRoom when
    /// the list was empty.
    /// </summary>
    public void AddToList(Storey _storey) {
        storey = _storey;
        nextRoom = null;
        prevRoom = storey.lastRoom;
        if (storey.lastRoom != null)
            storey.lastRoom.nextRoom = this;
        else
            storey.firstRoom = this;
        storey.lastRoom = this;
    }

    /// <summary>
    /// Unlinks the room from the island tree first, while storey is still set, then from the room
    /// list by patching its neighbours or the storey's first and last pointers.
    /// </summary>
    private void RemoveFromList() {
        CameraController.self.ClearRoomReferences(this);
        if (storey != null) {
            RemoveFromTree();
            if (storey.firstRoom == this) {
                storey.firstRoom = nextRoom;
            } else {
                prevRoom.nextRoom = nextRoom;
            }
            if (storey.lastRoom == this) {
                storey.lastRoom = prevRoom;
            } else {
                nextRoom.prevRoom = prevRoom;
            }
            nextRoom = prevRoom = null;
            storey = null;
        }
    }

    /// <summary>
    /// Appends the room to this room's child list and queues this room's geometry, because each
    /// child is cut as a hole into the parent's fills.
    /// </summary>
    private void AddChildRoom(ArchRoom room) {
        if (room == null) { return; }

        room.parentRoom = this;

        room.nextChild = null;
        room.prevChild = lastChild;
        if (lastChild != null) {
            lastChild.nextChild = room;
        } else {
            firstChild = room;
        }
        lastChild = room;
        RequestGeometryUpdate();
    }

    /// <summary>
    /// Acts only when the room is actually in a sibling list, meaning it is the first sibling or
    /// has a previous one. It patches the neighbours or the first and last pointers, then detaches
    /// the room.
    /// </summary>
    private void RemoveFromTree() {
        if (storey != null) {
            ArchRoom first, last;
            GetFirstAndLastSibling(out first, out last);

            if (first == this || prevChild != null) {

                if (first == this) {
                    first = nextChild;
                } else if (prevChild != null) {
                    prevChild.nextChild = nextChild;
                }
                if (last == this) {
                    last = prevChild;
                } else if (nextChild != null) {
                    nextChild.prevChild = prevChild;
                }
                SetFirstAndLastSibling(first, last);

                nextChild = prevChild = null;
                parentRoom = null;
            }
        }
    }

    /// <summary>
    /// Siblings live in the parent's child list, or in the storey's root list for a room without a
    /// parent.
    /// </summary>
    private void GetFirstAndLastSibling(out ArchRoom first, out ArchRoom last) {
        if (parentRoom != null) {
            first = parentRoom.firstChild;
            last = parentRoom.lastChild;
        } else if (storey != null) {
            first = storey.firstRootRoom;
            last = storey.lastRootRoom;
        } else {
            first = last = null;
        }
    }

    private void SetFirstAndLastSibling(ArchRoom first, ArchRoom last) {
        if (parentRoom != null) {
            parentRoom.firstChild = first;
            parentRoom.lastChild = last;
        } else if (storey != null) {
            storey.firstRootRoom = first;
            storey.lastRootRoom = last;
        }
    }


    #region TestingMethods

    /// <summary>
    /// Diagnostic dump. It walks the side ring, flags sides owned by another room and broken
    /// next/prev links, and scans every wall for sides that name this room but were not reached. It
    /// then walks the wall-vec ring the same way.
    /// </summary>
    public void Log() {
        int numSides = NumSides(false);
        Utils.Log("Room " + name + ": " + numSides + " sides, " + (isInterior ? "interior" : "exterior") + ", " + (IsIsland() ? "ISLAND, " : "") +
                  (isUnclosed ? "unclosed" : "closed") + ", area " + area + ", netArea " + netArea + ", floorOffset " + floorHeightOffset);
        Material floorMat = Utils.GetObjectMaterial(floorObj, false);
        if (floorMat == null || floorMat.mainTexture == null)
            Utils.Log(" Texture null");
        else
            Utils.Log(" Texture " + floorMat.mainTexture.name);
        string str;
        List<WallSide> sides = new List<WallSide>();
        int index = -1;
        WallSide side = null;
        while ((side = ForEachWallSide(side)) != null) {
            index++;
            if (side == null) {
                Utils.Log(" " + index + ": null");
                break;
            }
            sides.Add(side);
            str = " " + index + ": len " + side.Length().ToString("f1");
            str += ", " + side.description;
            if (side.room != this)
                str += ", BELONGS TO ANOTHER ROOM: " + (side.room != null ? side.room.name : "null");
            Utils.Log(str);
            if (side.nextInRoom == null) {
                Utils.Log(" BAD LIST: reached null");
                break;
            } else if (side.nextInRoom.prevInRoom != side) {
                Utils.Log(" BAD LIST: next = " + side.nextInRoom.description);
                Utils.Log("   ----->: next.prev = " + (side.nextInRoom.prevInRoom == null ? "null" : side.nextInRoom.prevInRoom.description));
                break;
            }
        }
        Wall wall = null;
        while ((wall = CameraController.self.ForEachWall(wall)) != null) {
            side = null;
            while ((side = wall.ForEachWallSide(side)) != null) {
                if (side.room == this && !sides.Contains(side)) {
                    str = " MISSING: len " + side.Length().ToString("f1");
                    str += ", " + side.Name();
                    if (side.isCap) str += ", cap";
                    if (side.IsCurved()) str += ", curved";
                    if (side.discard || side.discardLater) str += ", DISCARD";
                    Utils.Log(str);
                }
            }
        }
        if (firstWallVec != null) {
            Utils.Log(" WallVecs:");
            WallVec wallVec = firstWallVec;
            do {
                str = " " + wallVec.Name() + ", room <" + (wallVec.room != null ? wallVec.room.name : "null") + "> <" +
                    (wallVec.room != null ? wallVec.room.roomName : "null") + "> " + (wallVec.room != null ? wallVec.room.area : -1);
                if (wallVec.room != this)
                    str += ", BELONGS TO ANOTHER ROOM ";
                Utils.Log(str);
                if (wallVec.nextInRoom == null) {
                    Utils.Log(" BAD LIST: reached null");
                    return;
                } else if (wallVec.nextInRoom.prevInRoom != wallVec) {
                    Utils.Log(" BAD LIST: next = " + wallVec.nextInRoom.description);
                    Utils.Log("   ----->: next.prev = " + (wallVec.nextInRoom.prevInRoom == null ? "null" : wallVec.nextInRoom.prevInRoom.description));
                    return;
                }
                wallVec = wallVec.nextInRoom;
            } while (wallVec != firstWallVec);
        }
    }

    /// <summary>
    /// Optionally refreshes wall-joint data first, so room pointers are current, then logs every
    /// room, the room list and the island tree of each storey from the top down.
    /// </summary>
    public static void LogAllRooms(string title = "", bool fixRoomPointers = true) {
        Utils.Log("\nAll rooms: " + title);
        if (fixRoomPointers)
            WallJoint.UpdateAll();
        for (Storey _storey = Storey.highest; _storey != null; _storey = _storey.nextBelow) {
            Utils.Log("\n==== Storey: " + _storey.name + " ====");
            for (ArchRoom room = _storey.firstRoom; room != null; room = room.nextRoom) {
                room.Log();
            }
            LogBriefRoomList("", _storey);
            LogRoomTree("", _storey);
        }
    }

    /// <summary>
    /// One-line summary: kind, area, flags in hex, accessible depth when set, and floor texture. It
    /// then lists each wall vec's start joint index, with "?" for none and a trailing "x" when the
    /// vec belongs to another room, and stops at a broken link.
    /// </summary>
    public string description {
        get {
            string str = name.Replace("\n", "\\") + ": " + (isIndoor ? "indoor" : (isOutdoor ? "outdoor" : "exterior")) + (IsIsland() ? ", island" : "") + ", area " + area.ToString("f2") + ", 0x" + flags.ToString("x") + ":";
            if (accessibleDepth < int.MaxValue) {
                str += ", depth " + accessibleDepth;
            }
            Material floorMat = Utils.GetObjectMaterial(floorObj, false);
            if (floorMat == null || floorMat.mainTexture == null) {
                str += " <NoTexture>";
            } else {
                str += " <" + floorMat.mainTexture.name + ">";
            }
            if (firstWallVec == null) {
                str += " no sides";
            } else {
                WallVec wallVec = firstWallVec;
                do {
                    WallJoint joint = wallVec.startJoint;
                    str += " " + (joint == null ? "?" : joint.index.ToString());
                    if (wallVec.room != this)
                        str += "x";
                    if (wallVec.nextInRoom == null) {
                        str += ", null; "; break;
                    } else if (wallVec.nextInRoom.prevInRoom != wallVec) {
                        str += ", BAD LIST; "; break;
                    }
                    str += ",";
                    wallVec = wallVec.nextInRoom;
                } while (wallVec != firstWallVec);
                str += " " + firstWallVec.Name();
            }
            if (storey == null) {
                str += ", NULL STOREY!";
            }
            return str;
        }
    }

    public void LogBriefInfo(string prefix = "") {
        Utils.Log(prefix + "Room " + description);
    }

    /// <summary>
    /// Logs each room and checks that the first/last pointers and the next/prev links of the storey
    /// room list agree.
    /// </summary>
    public static void LogBriefRoomList(string title = "", Storey _storey = null) {
        if (_storey == null) {
            _storey = CameraController.self.currentStorey;
        }
        Utils.Log("Room list for storey " + _storey.name + ": " + title);
        for (ArchRoom room = _storey.firstRoom; room != null; room = room.nextRoom) {
            room.LogBriefInfo("  ");
            if ((room == _storey.firstRoom) != (room.prevRoom == null)) {
                Utils.Log("   ERROR: Bad first/prev pointers");
            }
            if ((room == _storey.lastRoom) != (room.nextRoom == null)) {
                Utils.Log("   ERROR: Bad last/next pointers");
            }
            if (room.nextRoom != null) {
                if (room.nextRoom.prevRoom != room) {
                    Utils.Log("   ERROR: Bad nextRoom.prevRoom pointer");
                }
            }
            if (room.prevRoom != null) {
                if (room.prevRoom.nextRoom != room) {
                    Utils.Log("   ERROR: Bad prevChild.nextChild pointer");
                }
            }
        }
    }

    /// <summary>
    /// Recursively logs the island tree, checking sibling links at each level.
    /// </summary>
    public void LogRoomSubTree(string indent = "") {
        LogBriefInfo(indent);
        ArchRoom prevSibling, nextSibling;
        GetFirstAndLastSibling(out prevSibling, out nextSibling);
        if ((this == prevSibling) != (prevChild == null)) {
            Utils.Log(indent + "ERROR: Bad first/prev pointers");
        }
        if ((this == nextSibling) != (nextChild == null)) {
            Utils.Log(indent + "ERROR: Bad last/next pointers");
        }
        if (nextChild != null) {
            if (nextChild.prevChild != this) {
                Utils.Log(indent + "ERROR: Bad nextChild.prevChild pointer");
            }
        }
        if (prevChild != null) {
            if (prevChild.nextChild != this) {
                Utils.Log(indent + "ERROR: Bad prevChild.nextChild pointer");
            }
        }
        indent += "  ";
        for (ArchRoom room = firstChild; room != null; room = room.nextChild) {
            room.LogRoomSubTree(indent);
        }
    }

    public static void LogRoomTree(string title = "", Storey _storey = null) {
        if (_storey == null) {
            _storey = CameraController.self.currentStorey;
        }
        Utils.Log("Room tree for storey " + _storey.name + ": " + title);
        for (ArchRoom room = _storey.firstRootRoom; room != null; room = room.nextChild) {
            room.LogRoomSubTree("  ");
        }
    }

    /// <summary>
    /// Checks that every side reached through a room's ring names that room as its owner.
    /// </summary>
    public static bool RoomsMatchSides() {
        ArchRoom room = null;
        while ((room = CameraController.self.ForEachRoom(room, true)) != null) {
            WallSide side = null;
            while ((side = room.ForEachWallSide(side)) != null) {
                if (side.room != room) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Largest room width over all rooms, rounded up, or 10 when no width is positive. Example:
    /// widths of 4.2 and 7.3 give 8.
    /// </summary>
    public static int RoomsMaxDimension() {
        float max = 0;
        ArchRoom room = null;
        while ((room = CameraController.self.ForEachRoom(room, true)) != null) {
            float width, height;
            room.GetRoomDimension(out width, out height);
            if (width > max) {
                max = width;
            }
        }
        if (max <= 0) {
            max = 10;
        }
        return (int)Math.Ceiling(max);
    }
    #endregion

    /// <summary>
    /// Counts sides by following NextInRoom until it wraps to firstSide or hits null. A room
    /// without sides gives 0 and logs an error when warn is set.
    /// </summary>
    public int NumSides(bool warn = true) {
        if (firstSide == null) {
            if (warn) {
                Utils.LogError("Room has no sides: " + description);
            }
            return 0;
        }
        WallSide side = firstSide;
        int numSides = 0;
        do {
            numSides++;
            side = side.NextInRoom();
        } while (side != firstSide && side != null);
        return numSides;
    }

    public float GetMaxHeight() {
        float height = 0;
        WallSide side = null;
        while ((side = ForEachWallSide(side)) != null) {
            if (side.wall != null && side.wall.internalHeight > height) {
                height = side.wall.internalHeight;
            }
        }
        return height;
    }

    // Loops over all the WallVecs in the room
    public WallVec ForEachWallVec(WallVec wallVec, bool includeIslandRooms = false) {
        // Pass null to start and the previous result to continue; null ends the walk. A next vec
        // whose prev link does not point back also ends it. With includeIslandRooms, a start vec
        // owned by another room yields an empty walk.
        if (wallVec == null)
        {
            if (includeIslandRooms && firstWallVec.room != this) { return null; }
            return firstWallVec;
        }
        WallVec nextWallVec = wallVec.nextInRoom;
        if (nextWallVec != null && nextWallVec.prevInRoom != wallVec) {
            return null;
        }

        // With islands, the end of a ring is judged against the ring the current vec belongs to,
        // so each island ring ends at its own first vec.
        ArchRoom wallVecRoom = wallVec.room;
        if (wallVecRoom == null || !includeIslandRooms) {
            wallVecRoom = this;
        }

        // end of sides for this room?
        if (nextWallVec != wallVecRoom.firstWallVec) {
            return nextWallVec;
        }

        // include side of nested islands
        if (includeIslandRooms && isInterior) {
            // This room's ring hands over to its first child, and a child's ring hands over to
            // that child's next sibling. Example: room R with islands A and B yields R's vecs,
            // then A's, then B's, then null.
            if (wallVec.room != null) {
                ArchRoom rootRoom;
                if (wallVec.room == this) {
                    rootRoom = wallVec.room.firstChild;
                } else {
                    rootRoom = wallVec.room.nextChild;
                }
                if (rootRoom != null
                   && rootRoom.firstWallVec != null && rootRoom.firstWallVec.room == rootRoom) {
                    return rootRoom.firstWallVec;
                }
            }
        }

        // finished
        return null;
    }

    // put all the WallVecs for a room in an array
    public List<WallVec> GetAllWallVecs() {
        List<WallVec> wallVecArray = new List<WallVec>();
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null) {
            wallVecArray.Add(wallVec);
        }
        return wallVecArray;
    }

    // Loops over all the WallSides in the room
    public WallSide ForEachWallSide(WallSide side) {
        // Same start and continue protocol as ForEachWallVec. The walk ends on wrapping back to
        // firstSide or on a null next side.
        if (side == null) {
            return firstSide;
        }
        side = side.NextInRoom();
        if (side == firstSide) {
            return null;
        }
        return side;
    }

    // loop over all openings in the room, setting the relevant side, which may be null for some kinds of loops
    public Opening ForEachOpening(Opening opening, ref WallSide side) {
        // Continues within the current side's wall by the opening's list index, then moves to
        // later sides and returns the first opening of the next side that has any. side must be
        // the side returned by the previous call whenever opening is non-null.
        if (opening != null) {
            int index = side.wall.openings.IndexOf(opening) + 1;
            if (index < side.wall.openings.Count) {
                opening = side.wall.openings[index];
                return opening;
            }
        }
        while ((side = ForEachWallSide(side)) != null) {
            if (side.wall.openings.Count > 0) {
                return side.wall.openings[0];
            }
        }
        return null;
    }

    /// <summary>
    /// Skirting and cornice walks first return each side's profile. Once the sides run out, they
    /// continue through ForEachObject and return profiles owned by objects. Other types walk
    /// openings instead: door arches match doors, while sills, aprons and other arches match
    /// windows. The profile for this side's index is returned, and bench tops yield null.
    /// </summary>
    public Skirting ForEachSkirting(Skirting skirt, ProfileType type, ref WallSide side) {
        if (type == ProfileType.SKIRTING || type == ProfileType.CORNICE) {
            if (skirt == null || side != null) {
                side = ForEachWallSide(side);
                if (side != null) {
                    if (type == ProfileType.SKIRTING)
                        return side.skirting;
                    else
                        return side.cornice;
                }
            }
            ObjectInfo objInfo = skirt.objectInfo;
            while ((objInfo = ForEachObject(objInfo, false)) != null) {
                skirt = objInfo.GetSkirting(type == ProfileType.CORNICE);
                if (skirt != null && skirt.objectInfo != null) {
                    return skirt;
                }
            }
        } else if (type != ProfileType.BENCH_TOP) {
            // sideIndex selects which face of the opening the profile belongs to, matching the
            // side the walk stopped on.
            int sideIndex;
            Opening opening = null;
            if (skirt != null) {
                opening = skirt.opening;
            }
            while ((opening = ForEachOpening(opening, ref side)) != null) {
                if (type == ProfileType.DOOR_ARCH) {
                    if (opening.isDoor)
                        break;
                } else {
                    if (opening.isWindow)
                        break;
                }
            }
            if (opening != null) {
                sideIndex = side.GetSideIndex();
                if (type == ProfileType.SILL)
                    return opening.sill[sideIndex];
                else if (type == ProfileType.APRON)
                    return opening.apron[sideIndex];
                else
                    return opening.arch[sideIndex];
            }
        }
        return null;
    }

    // add the side to the list of sides belonging to this room
    public void AppendWallSide(WallSide side) {
        // An empty room starts a one-element ring whose next points back to itself; later sides
        // are inserted through the first side.
        if (firstSide == null) {
            if (side.nextInRoom != null || side.prevInRoom != null)
                Utils.LogError("AppendWallSide: no room expected for WallSide " + side.name);
            firstSide = side;
            side.room = this;
            side.nextInRoom = side;
        } else {
            firstSide.InsertSideToRoom(side);
        }
    }

    /// <summary>
    /// Joins each side's outline in ring order, with bay outlines injected. With withHeight, an
    /// extra end vertex is added where a side's end ceiling height differs from the next side's
    /// start height by more than eps, so the outline keeps the step.
    /// </summary>
    public List<Vector3> GetOutline(OutlineType type = OutlineType.IgnoreOpenings, bool withHeight = false) {
        List<Vector3> outline = new List<Vector3>();
        int numSides = NumSides();
        WallSide side = firstSide;
        for (int i = 0; i < numSides; i++) {
            WallSide nextSide = side.nextInRoom;
            bool addEndVertex = false;
            if (withHeight && nextSide != null && !Utils.AlmostEqual(side.endCeilingHeight, nextSide.startCeilingHeight, eps)) {
                addEndVertex = true;
            }
            List<Vector3> sideOutline = side.GetOutline(type, addEndVertex, false, withHeight);
            sideOutline = MainSystem.bayOutlineInject.IncludeBayOutline(sideOutline, side, withHeight);
            outline.AddRange(sideOutline);
            side = nextSide;
        }
        return outline;
    }

    /// <summary>
    /// Tests the point in 2D against the floor mesh's triangles rather than the outline, so holes
    /// cut into the floor count as outside.
    /// </summary>
    public bool IsPointInFlatMesh(Vector3 pt) {
        Mesh mesh = Utils.GetObjectMesh(floorObj);
        if (Utils.PtInFlatMesh(Utils.To2D(pt), mesh, ArchRoom.eps)) { return true; }
        return false;
    }

    /// <summary>
    /// Starts at the outline's centre of mass, which is trusted only for convex rooms without
    /// islands. Otherwise, if the floor mesh has a triangle and the centre misses it, the floor
    /// bounds' centre is tried, then any point on the mesh. The result takes the floor bounds'
    /// centre height.
    /// </summary>
    public Vector3 GetPtInRoom() {
        Bounds floorBounds = Utils.GetObjectBounds(floorObj);
        Vector2[] outline2D = outlineIgnoreOpenings;
        Vector2 com = Utils.GetCentreOfMass(outline2D);
        Vector3 pt = Utils.To3D(com, 0);
        if (!Utils.IsConvex(outline2D) || firstChild != null) {
            Mesh mesh = Utils.GetObjectMesh(floorObj);
            if (mesh != null && mesh.triangles.Length >= 3) {
                if (!Utils.PtInFlatMesh(com, mesh, ArchRoom.eps)) {
                    if (Utils.PtInFlatMesh(Utils.To2D(floorBounds.center), mesh, ArchRoom.eps)) {
                        return floorBounds.center;
                    } else {
                        pt = Utils.GetPtInFlatMesh(mesh);
                    }
                }
            }
        }
        pt.y = floorBounds.center.y;
        return pt;
    }

    /// <summary>
    /// Linear walk of this room's own ring, without island rings.
    /// </summary>
    public bool HasWallVec(WallVec wallVec) {
        if (wallVec == null) return false;
        WallVec tmp = null;
        while ((tmp = ForEachWallVec(tmp)) != null) {
            if (tmp == wallVec) {
                return true;
            }
        }
        return false;
    }

    public bool HasWallSide(WallSide wallSide) {
        if (wallSide == null) return false;
        WallSide tmp = null;
        while ((tmp = ForEachWallSide(tmp)) != null) {
            if (tmp == wallSide) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Destroys the roof and ceiling objects but keeps floorObj, only emptying its mesh, so the
    /// room can be rebuilt later.
    /// </summary>
    public void DeleteGeometry() {
        if (roofObj != null) {
            Utils.DestroyObject(roofObj, true, true);
            roofObj = null;
        }
        if (ceilingObj != null) {
            Utils.DestroyObject(ceilingObj, true, true);
            ceilingObj = null;
        }

        Utils.DestroyMeshes(floorObj, false);
        Utils.SetObjectMesh(floorObj, null);
    }

    /// <summary>
    /// The order matters: regions are cleared and links removed while the storey is still valid,
    /// meshes are freed, and only then are the floor and room objects destroyed after detaching
    /// from the parent.
    /// </summary>
    public void DeleteRoom() {
        ClearRegions();
        RemoveFromList();
        DeleteGeometry();
        Utils.DestroyObject(floorObj);
        transform.parent = null;
        Utils.DestroyObject(gameObject);
    }

    /// <summary>
    /// A room is valid while at least one vec in its ring still names it as owner; null is invalid.
    /// </summary>
    public static bool IsValid(ArchRoom room) {
        if (room == null) { return false; }

        WallVec wallVec = null;
        while ((wallVec = room.ForEachWallVec(wallVec)) != null) {
            if (wallVec.room == room) { return true; }
        }
        return false;
    }

    public void RequestDeletionTest() {
        if (!HasBit(RoomFlags.NeedDeletionTest)) {
            SetBit(RoomFlags.NeedDeletionTest);
            pendingDeletionTest.Add(this);
        }
    }

    /// <summary>
    /// Deletes each queued room that IsValid rejects. If a test throws, the remaining rooms' flags
    /// are cleared so they can be queued again; the queue is emptied either way.
    /// </summary>
    public static void PerformAllDeletionTests() {
        if (pendingDeletionTest.Count == 0) { return; }

        try {
            Utils.LogUpdateOverview("ArchRoom.PerformAllDeletionTests: " + pendingDeletionTest.Count + " rooms");
            for (int i = 0; i < pendingDeletionTest.Count; i++) {
                ArchRoom room = pendingDeletionTest[i];
                if (room == null) { continue; }

                Utils.LogUpdate(" ArchRoom.PerformAllDeletionTests: " + room.description);
                room.ClearBit(RoomFlags.NeedDeletionTest);
                if (!IsValid(room)) {
                    Utils.LogUpdateOverview("  Yes, delete room: " + room.description);
                    room.DeleteRoom();
                }
            }
            Utils.LogUpdate(" ArchRoom.PerformAllDeletionTests done");

        } catch (Exception e) {
            Utils.LogError("ArchRoom.PerformAllDeletionTests: " + e);
            for (int i = 0; i < pendingDeletionTest.Count; i++) {
                if (pendingDeletionTest[i] != null) {
                    pendingDeletionTest[i].ClearBit(RoomFlags.NeedDeletionTest);
                }
            }
        }
        
        pendingDeletionTest.Clear();
    }

    /// <summary>
    /// Runs only when the prefix disagrees with isInterior: an interior "Ext.Hall" becomes "Hall"
    /// and an exterior "Hall" becomes "Ext.Hall".
    /// </summary>
    public void UpdateName() {
        if (isInterior == name.StartsWith(exteriorPrefix)) {
            if (isInterior) {
                name = name.Substring(exteriorPrefix.Length);
            } else {
                name = exteriorPrefix + name;
            }
        }
    }

    /// <summary>
    /// NeedSkirting() queues the skirting and NeedSkirting(true) queues the cornice on each vec of
    /// the room's own ring.
    /// </summary>
    public void RequestSkirtingUpdate(bool doSkirting, bool doCornice) {
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null) {
            if (doSkirting)
                wallVec.NeedSkirting();
            if (doCornice)
                wallVec.NeedSkirting(true);
        }
    }

    public bool IsFloorHidden() {
        return HasBit(RoomFlags.HideFloor);
    }

    /// <summary>
    /// Uses the signed area, so only loops whose area is positive count as visible.
    /// </summary>
    public bool IsVisiblePolygon() {
        return area > 0;
    }

    public bool WasFloorHidden() {
        return HasBit(RoomFlags.PrevHideFloor);
    }

    public bool IsCeilingHidden() {
        return HasBit(RoomFlags.HideCeiling);
    }

    public bool WasCeilingHidden() {
        return HasBit(RoomFlags.PrevHideCeiling);
    }

    /// <summary>
    /// Keeps the cached floor invisible and re-attaches cachedMesh to its filter. It runs before
    /// floor visibility changes and after the cache is rebuilt.
    /// </summary>
    public void CachedFloor() {
        if (cachedRoomFloor != null) {
            if (cachedRoomFloor.GetComponent<MeshRenderer>() != null) {
                cachedRoomFloor.GetComponent<Renderer>().enabled = false;
            }
            if (cachedMesh != null) {
                cachedMeshFilter = cachedRoomFloor.GetComponent<MeshFilter>();
                cachedMeshFilter.mesh = cachedMesh;
            }
        }
    }

    /// <summary>
    /// No-op when the state is unchanged. Undo is recorded when the change is undoable or an undo
    /// action is already open. The area tracker hears only about undoable edits. Geometry, skirting
    /// and every wall are then queued, and UpdateAllGeometry passes the change to overlapping rooms
    /// below.
    /// </summary>
    public void ShowFloor(bool show, bool undoable = true) {
        CachedFloor();
        bool hide = !show;
        if (hide == (IsFloorHidden() == true)) { return; }
        if (undoable || UndoAction.isOpen) {
            if (!HasBit(BaseFlags.AddedToUndo)) {
                UndoAction.Add(UndoType.ChangeRoom, gameObject);
            }
        }

        SetBitTo(RoomFlags.HideFloor, hide);
        if (undoable) {
            MainSystem.recentUpdatedArea.TryAddRoom(this);
        }
        
        RequestGeometryUpdate();
        RequestSkirtingUpdate(true, false);
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null)
        {
            wallVec.wall.NeedUpdate();
        }
    }

    /// <summary>
    /// Mirrors ShowFloor for the ceiling, queuing cornices instead of skirting and without the area
    /// tracker. Overlapping rooms above are updated by UpdateAllGeometry.
    /// </summary>
    public void ShowCeiling(bool show, bool undoable = true) {
        bool hide = !show;
        if (hide == (IsCeilingHidden() == true)) { return; }
        if (undoable || UndoAction.isOpen) {
            if (!HasBit(BaseFlags.AddedToUndo)) {
                UndoAction.Add(UndoType.ChangeRoom, gameObject);
            }
        }

        SetBitTo(RoomFlags.HideCeiling, hide);

        RequestGeometryUpdate();
        RequestSkirtingUpdate(false, true);
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec)) != null) {
            wallVec.wall.NeedUpdate();
        }
    }

    /// <summary>
    /// An island is any room with an enclosing interior room above it in the tree.
    /// </summary>
    public bool IsIsland() {
        return GetParentInteriorRoom() != null;
    }

    /// <summary>
    /// Example tree: exterior E holds interior A, A holds exterior loop X, and X holds interior B.
    /// B returns X's parent A; X returns its own parent A; A returns E's parent, null, so A is not
    /// an island.
    /// </summary>
    public ArchRoom GetParentInteriorRoom() {
        ArchRoom parent;
        ArchRoom islandRoom = this;
        if (isInterior) {
            parent = islandRoom.parentRoom;
            if (parent == null) {
                // no internal parent room for an interior room means we are the top one
                return null;
            }
        } else {
            parent = islandRoom;
        }
        return parent.parentRoom;
    }

    /// <summary>
    /// A cheap bounding-box test rejects most pairs before the polygon intersection test.
    /// </summary>
    public bool Overlaps(ArchRoom room) {
        if (!Utils.BBoxesOverlap(outlineMin, outlineMax, room.outlineMin, room.outlineMax)) {
            return false;
        }
        return Utils.PolygonsIntersect(outlineIgnoreOpenings, room.outlineIgnoreOpenings, eps);
    }

    /// <summary>
    /// Rebuilds the rough outline from joint start points, sampling curved walls, and stops at a
    /// broken link. isInterior becomes true only when the walk closes back on firstWallVec and the
    /// signed area exceeds eps. area is marked rough so that grossArea recomputes it.
    /// </summary>
    public void UpdateRoughOutline() {
        string str = "  RoughOutline:";
        List<Vector3> pts = new List<Vector3>();
        WallVec wallVec = firstWallVec;
        while (wallVec != null) {
            if (wallVec.startJoint != null) {
                pts.Add(wallVec.startPt);
            }
            if (wallVec.IsCurved() && wallVec.endJoint != null) {
                wallVec.curve.GetOutline(pts, IncludeEnds.None, 0, 0, 0, 1, 0, 0, 8f);
            }
            str += " " + (wallVec.startJoint == null ? "?" : wallVec.startJoint.index.ToString()) + ",";
            WallVec nextWallVec = wallVec.nextInRoom;
            if (nextWallVec == null || nextWallVec.prevInRoom != wallVec) {
                break;
            }
            wallVec = nextWallVec;
            if (wallVec == firstWallVec) {
                break;
            }
        }
        roughOutline = new Vector2[pts.Count];
        for (int i = 0; i < pts.Count; i++) {
            roughOutline[i] = Utils.To2D(pts[i]);
        }
        Utils.GetBBox(out roughMin, out roughMax, roughOutline);

        area = Utils.GetSignedArea(roughOutline);
        isAreaExact = false;

        bool wasInterior = isInterior;
        isInterior = false;
        if (wallVec == firstWallVec && area > eps) {
            isInterior = true;
        }
        UpdateName();
        Utils.LogUpdate(str + " isInterior " + isInterior);

        // Second walk. Vec materials are refreshed when the room's interior state flipped or a
        // vec's own interior state changed, except in the frame an undo ran. Every vec gets its
        // skirting queued, and exterior rooms lose their cornice.
        wallVec = firstWallVec;
        while (wallVec != null) {
            if (!UndoAction.didUndoThisFrame) {
                if (wallVec.HasBit(WallVecFlags.ChangedInterior) && wallVec.HasBit(WallVecFlags.WasInterior) != isInterior ||
                    isInterior != wasInterior) {

                    wallVec.UpdateMaterialsFromRoomType(false);
                }
            }
            wallVec.ClearBit(WallVecFlags.ChangedInterior);
            wallVec.NeedSkirting();
            if (!isInterior) {
                wallVec.cornice.EnableSkirting(false, UndoAction.isOpen);
            }
            WallVec nextWallVec = wallVec.nextInRoom;
            if (nextWallVec == null || nextWallVec.prevInRoom != wallVec) {
                break;
            }
            wallVec = nextWallVec;
            if (wallVec == firstWallVec) {
                break;
            }
        }
    }

    /// <summary>
    /// Rebuilds a storey's island tree. First every room becomes a root sibling in list order, with
    /// Done cleared. With one exterior loop, every other room becomes its child. Otherwise each
    /// exterior loop claims the interior rooms it reaches across wall vecs, and exterior loops are
    /// then nested into islands that contain them.
    /// </summary>
    public static void UpdateRoomTree(Storey _storey) {
        if (_storey == null) {
            return;
        }

        List<ArchRoom> exteriorRooms = new List<ArchRoom>();
        _storey.firstRootRoom = _storey.firstRoom;
        _storey.lastRootRoom = _storey.lastRoom;
        ArchRoom room;
        ArchRoom prevRoom = null;
        for (room = _storey.firstRoom; room != null; room = room.nextRoom) {
            if (!room.isInterior) {
                exteriorRooms.Add(room);
            }
            room.ClearBit(RoomFlags.Done);
            room.parentRoom = null;
            room.firstChild = null;
            room.lastChild = null;
            room.nextChild = null;
            room.prevChild = null;
            if (prevRoom != null) {
                prevRoom.nextChild = room;
                room.prevChild = prevRoom;
            }
            prevRoom = room;
        }

        // A single exterior loop must enclose every room of the storey, so no containment tests
        // are needed.
        if (exteriorRooms.Count == 1) {
            ArchRoom exteriorRoom = exteriorRooms[0];
            for (room = _storey.firstRoom; room != null; room = room.nextRoom) {
                if (room != exteriorRoom) {
                    room.RemoveFromTree();
                    exteriorRoom.AddChildRoom(room);
                }
            }
            return;
        }
        
        // Breadth-first flood over roomsToCheck. Done stops a room from being claimed by two
        // exterior loops or visited twice.
        List<ArchRoom> roomsToCheck = new List<ArchRoom>();
        for (int i = 0; i < exteriorRooms.Count; i++) {
            ArchRoom exteriorRoom = exteriorRooms[i];
            roomsToCheck.Clear();

            roomsToCheck.Add(exteriorRoom);
            exteriorRoom.SetBit(RoomFlags.Done);
            
            for (int j = 0; j < roomsToCheck.Count; j++) {
                room = roomsToCheck[j];
                WallVec wallVec = null;
                while ((wallVec = room.ForEachWallVec(wallVec)) != null) {
                    WallVec otherWay = wallVec.otherWay;
                    ArchRoom otherRoom = otherWay.room;
                    if (otherWay.isInterior && otherRoom != null && !otherRoom.HasBit(RoomFlags.Done)) {
                        otherRoom.RemoveFromTree();
                        exteriorRoom.AddChildRoom(otherRoom);
                        roomsToCheck.Add(otherRoom);
                        otherRoom.SetBit(RoomFlags.Done);
                    }
                }
            }
        }

        // Sorting by signed area puts the most negative exterior loop first. Each later loop is
        // tested against earlier ones, nearest first, and placed under the first island of a
        // parent whose box and polygon contain its first point. Example: areas of -200 and -12
        // sort to -200, -12, so the -12 loop is tested against the islands of the -200 loop.
        exteriorRooms.Sort((ArchRoom a, ArchRoom b) => { return a.area.CompareTo(b.area); });
        for (int i = 1; i < exteriorRooms.Count; i++) {
            ArchRoom child = exteriorRooms[i];

            for (int j = i - 1; j >= 0; j--) {
                ArchRoom parent = exteriorRooms[j];
                if (Utils.BBoxContains(parent.roughMin, parent.roughMax, child.roughMin, child.roughMax)) {
                    ArchRoom island;
                    for (island = parent.firstChild; island != null; island = island.nextChild) {
                        if (-child.area > island.area) { continue; } // interior vertex order is opposite to exterior
                        if (!Utils.BBoxContains(island.roughMin, island.roughMax, child.roughMin, child.roughMax)) {
                            continue;
                        }
                        InOutEnum inOut = Utils.PtInPolygon(Utils.To2D(child.firstWallVec.startPt), island.roughOutline, 0);
                        if (inOut == InOutEnum.OUT) {
                            continue;
                        }
                        child.RemoveFromTree();
                        island.AddChildRoom(child);
                        break;
                    }
                    if (island != null) {
                        break;
                    }
                }
            }
        }
        
        // Vec materials depend on which kind of room owns each side, so they are refreshed after
        // nesting.
        for (room = _storey.firstRoom; room != null; room = room.nextRoom) {
            WallVec wallVec = null;
            while ((wallVec = room.ForEachWallVec(wallVec)) != null) {
                wallVec.UpdateMaterialsFromRoomType(false);
            }
        }
    }

    /// <summary>
    /// Builds the floor and ceiling for the current ring. By default a room without a first wall is
    /// deleted. A stale firstSide is replaced by the first vec that has a wall side, and fewer than
    /// two sides aborts. Exterior rooms only have their geometry removed. At the end, dimensions
    /// are measured, 2D views are told to refresh and a region is assigned if none exists.
    /// </summary>
    public void CreateGeometry(bool deleteIfNoWallVecs = true) {
        ClearBit(RoomFlags.NeedGeometry);
        if (firstWallVec == null || firstWallVec.wall == null) {
            if (deleteIfNoWallVecs) {
                DeleteRoom();
            }
            return;
        }
        if (firstSide == null || firstSide.wall == null) {
            WallVec wallVec = null;
            while ((wallVec = ForEachWallVec(wallVec)) != null) {
                if (wallVec.wallSide != null) {
                    firstSide = wallVec.wallSide;
                    break;
                }
            }
            if (firstSide == null) {
                return;
            }
        }
        if (NumSides() <= 1) {
            return;
        }

        // The outline caches must be cleared before the fills, which read them through
        // GetOutline-based getters and hole tests.
        _outlineIntoOpenings = null;
        _outlineIgnoreOpenings = null;
        Utils.InitMinMax(out _outlineMin, out _outlineMax);

        if (!isInterior) {
            DeleteGeometry();
            return;
        }
        // create floor and ceiling objects
        CreateFill(false);
        CreateFill(true);

        if (!isUnclosed) {
            // copy skirting and cornices for shorter walls in a polygon from adjacent, longer walls

            bool foundConfiguredVec = false;
            WallSide side = null;
            WallSide firstEmptyRoomSide = null;

            while ((side = ForEachWallSide(side)) != null) {
                WallVec wallVec = side.GetWallVec();
                if (wallVec != null && !wallVec.HasLockBit(WallVec.LockMask.AllSkirting)) {
                    foundConfiguredVec = true;
                } else {
                    if (firstEmptyRoomSide == null) {
                        firstEmptyRoomSide = side;
                    }
                }
            }

            // Starting at the first side whose vec is missing or fully locked means lastWallVec is
            // normally set before an unlocked vec needs it. Each unlocked vec copies from its next
            // vec if that one has the AllSkirting lock, otherwise from the previous vec. A locked
            // next vec is still passed over for the previous one when the previous vec is parallel
            // and the next is not.
            if (foundConfiguredVec) {
                WallVec lastWallVec = null;

                WallVec found;
                WallSide endSide = firstEmptyRoomSide ?? firstSide;
                side = endSide;
                do {
                    WallVec wallVec = side.GetWallVec();
                    if (wallVec != null) {
                        if (!wallVec.HasLockBit(WallVec.LockMask.AllSkirting)) {
                            if (lastWallVec == null) {
                                // invalid state - fallthrough
                            } else {
                                found = wallVec.nextInRoom;
                                if (!found.HasLockBit(WallVec.LockMask.AllSkirting)) {
                                    found = lastWallVec;
                                } else if (!wallVec.IsParallel(found) && wallVec.IsParallel(lastWallVec)) {
                                    found = lastWallVec;
                                }
                                if (wallVec.skirting != null) {
                                    wallVec.skirting.InheritFrom(found.skirting, true);
                                }
                                if (wallVec.cornice != null) {
                                    wallVec.cornice.InheritFrom(found.cornice, true);
                                }
                            }
                        }
                        lastWallVec = wallVec;
                    }
                    side = side.NextInRoom();
                } while (side != null && side != endSide);
            }
        }
        // Refreshes metricWidth and metricHeight, which metricDimension copies while not manually
        // edited.
        GetRoomDimension(out _metricWidth, out _metricHeight);
        CameraController.self.InformFor2DRefresh(floorObj);
        CameraController.self.InformFor2DRefresh(gameObject);
        CameraController.self.InformNewRoom(this);
        if (GetRegions().Count == 0)
            RegionController.TryAddCurrentRoom(this);
    }

    /// <summary>
    /// Queues the room at most once per pass through NeedGeometry. Lighting is queued too unless
    /// the caller says not to, because downlights sit on the ceiling mesh.
    /// </summary>
    public void RequestGeometryUpdate(bool updateLightingToo = true) {
        if (!HasBit(RoomFlags.NeedGeometry)) {
            SetBit(RoomFlags.NeedGeometry);
            pendingGeometry.Add(this);
        }
        if (updateLightingToo) {
            RequestLightUpdate();
        }
    }

    /// <summary>
    /// Runs in two passes. The backward pass queues overlapping interior rooms below or above when
    /// this floor or ceiling is hidden, was hidden, or has custom holes; rooms added there land
    /// beyond the backward loop's start and are not rescanned. The PrevHide bits record the state,
    /// so un-hiding still notifies neighbours once. The forward pass then rebuilds every queued
    /// room, including rooms added meanwhile.
    /// </summary>
    public static void UpdateAllGeometry() {
        if (pendingGeometry.Count == 0) {
            return;
        }

        try {
            for (int i = pendingGeometry.Count - 1; i >= 0; i--) {
                ArchRoom room = pendingGeometry[i];
                if (room == null) { continue; }

                if (room.IsFloorHidden() || room.WasFloorHidden() || room.customFloorHoles.Count > 0) {
                    Storey storeyBelow = room.storey.nextBelow;
                    ArchRoom roomBelow = null;
                    if (storeyBelow != null) {
                        while ((roomBelow = storeyBelow.ForEachInteriorRoom(roomBelow)) != null) {
                            if (!roomBelow.HasBit(RoomFlags.NeedGeometry) && roomBelow.Overlaps(room)) {
                                roomBelow.RequestGeometryUpdate();
                            }
                        }
                    }
                    room.SetBitTo(RoomFlags.PrevHideFloor, room.IsFloorHidden());
                }
                if (room.IsCeilingHidden() || room.WasCeilingHidden() || room.customCeilingHoles.Count > 0) {
                    Storey storeyAbove = room.storey.nextAbove;
                    ArchRoom roomAbove = null;
                    if (storeyAbove != null) {
                        while ((roomAbove = storeyAbove.ForEachInteriorRoom(roomAbove)) != null) {
                            if (!roomAbove.HasBit(RoomFlags.NeedGeometry) && roomAbove.Overlaps(room)) {
                                roomAbove.RequestGeometryUpdate();
                            }
                        }
                    }
                    room.SetBitTo(RoomFlags.PrevHideCeiling, room.IsCeilingHidden());
                }
            }

            Utils.LogUpdateOverview("ArchRoom.UpdateAllGeometry: " + pendingGeometry.Count + " rooms");
            for (int i = 0; i < pendingGeometry.Count; i++) {
                ArchRoom room = pendingGeometry[i];
                if (room == null) { continue; }

                room.ClearBit(RoomFlags.NeedGeometry);
                if (room.storey == null) {
                    continue;
                }
                Utils.LogUpdate(" ArchRoom.UpdateAllGeometry: update " + room.description);
                room.CreateGeometry();
            }
            Utils.LogUpdate(" ArchRoom.UpdateAllGeometry done");

        } catch (Exception e) {
            Utils.LogError("ArchRoom.UpdateAllGeometry: " + e);
            for (int i = 0; i < pendingGeometry.Count; i++) {
                if (pendingGeometry[i] != null) {
                    pendingGeometry[i].ClearBit(RoomFlags.NeedGeometry);
                }
            }
        }
        pendingGeometry.Clear();
        if (checkDuplicateRoomNames) {
            ChangeDuplicateRoomNames();
        }
    }

    /// <summary>
    /// Queues the room at most once per lighting pass, using the NeedLightUpdate bit.
    /// </summary>
    public void RequestLightUpdate() {
        if (!HasBit(RoomFlags.NeedLightUpdate)) {
            SetBit(RoomFlags.NeedLightUpdate);
            pendingLights.Add(this);
        }
    }

    /// <summary>
    /// Returns early without 3D, so queued rooms stay flagged and queued until a pass runs with 3D.
    /// </summary>
    public static void UpdateAllLighting() {
        if (pendingLights.Count == 0 || !CameraController.self.has3D) {
            return;
        }

        try {
            Utils.LogUpdateOverview("ArchRoom.UpdateAllLighting: " + pendingLights.Count + " rooms");
            for (int i = 0; i < pendingLights.Count; i++) {
                ArchRoom room = pendingLights[i];
                if (room == null || room.storey == null) { continue; }

                Utils.LogUpdate(" ArchRoom.UpdateAllLighting: update " + room.description);
                room.CreateLights();
            }
            Utils.LogUpdate(" ArchRoom.UpdateAllLighting done");

        } catch (Exception e) {
            Utils.LogError("ArchRoom.UpdateAllLighting: " + e);
            for (int i = 0; i < pendingLights.Count; i++) {
                if (pendingLights[i] != null) {
                    pendingLights[i].ClearBit(RoomFlags.NeedLightUpdate);
                }
            }
        }
        pendingLights.Clear();
    }

    /// <summary>
    /// Only interior rooms get a ceiling object. It is linked back to this room and given the
    /// ceiling material at once.
    /// </summary>
    private void CreateCeilingObject() {
        if (ceilingObj == null && isInterior) {
            ceilingObj = Multiplayer.Instantiate(ReadIFC.self.ceilingPrefab, name + ceilingSuffix, transform,-1);
            ceilingObj.GetComponent<Ceiling>().room = this;
            ApplyMaterial(MaterialIndex.Ceiling);
        }
    }

    /// <summary>
    /// Builds one fill: the floor when doCeiling is false, or the ceiling plus the inverted roof
    /// when it is true. doAreaFillCache computes the fill without touching visible meshes or stair
    /// records and stores the polygons for area work. The outer outline becomes the first polygon,
    /// and islands, holes from the storey above or below, custom holes and stair openings are
    /// inserted before triangulation.
    /// </summary>
    public void CreateFill(bool doCeiling, bool doAreaFillCache = false) {
        GameObject fillObj;
        if (doCeiling) {
            if (ceilingObj == null) {
                CreateCeilingObject();
            }
            fillObj = ceilingObj;
        } else {
            //if we are caching the area it is going to be destroyed afterwards
            fillObj = floorObj;
            if (!doAreaFillCache) {
                floorHoles.Clear();
                labelRectSize = null;
            }
        }
        // Exterior rooms, rooms with no storey and hidden fills only have their meshes emptied.
        // Exterior rooms also reset floorHeightOffset, which the setter stores without side
        // effects because they are not interior.
        if (!isInterior || storey == null || doCeiling && IsCeilingHidden() || !doCeiling && IsFloorHidden()) {
            if (!isInterior) {
                floorHeightOffset = 0;
            }
            Mesh mesh = Utils.GetObjectMesh(fillObj);
            if (mesh != null) {
                mesh.Clear();
                Utils.SetObjectMesh(fillObj, mesh);
            }
            if (doCeiling) {
                DestroyLights();
                if (roofObj != null) {
                    fillObj = roofObj;
                    mesh = Utils.GetObjectMesh(fillObj);
                    if (mesh != null) {
                        mesh.Clear();
                        Utils.SetObjectMesh(fillObj, mesh);
                    }
                }
            } else {
                netArea = 0f;
            }
            //if the cached floor mesh hasn't been deleted and is hide, just clear, it's too late already for deletion.
            if (cachedMesh != null && cachedMesh.vertexCount > 0) {
                cachedMesh.Clear();
                Utils.SetObjectMesh(cachedRoomFloor, cachedMesh);
            }
            return;
        }
        float roomHeight = 0;
        if (doCeiling) {
            roomHeight = GetMaxHeight();
        }
        // The floor follows the outline into door openings, while the ceiling and the area cache
        // keep to the wall faces. withHeight is passed only for ceilings, so ceiling vertices
        // carry their heights.
        OutlineType outlineType = OutlineType.IntoFloorOpenings;
        if (doCeiling | doAreaFillCache) {
            outlineType = OutlineType.IgnoreOpenings;
        }
        Vector3[] outline = GetOutline(outlineType, doCeiling).ToArray();
        Vector3[] fillOutline = outline;
        int i;
        int n = outline.Length;
        bool coplanar = true;
        List<LinkedList<PolygonPt>> polygons = new List<LinkedList<PolygonPt>>();
        LinkedList<PolygonPt> polygon = new LinkedList<PolygonPt>();
        for (i = 0; i < n; i++) {
            LinkedListNode<PolygonPt> node = PolygonPt.NewNode(outline[i]);
            polygon.AddLast(node);
        }
        polygons.Add(polygon);

        // The cache is built from the outer outline alone, before any holes are inserted, and is
        // then hidden by CachedFloor.
        Mesh netGizmoMesh = null;
        if (!doCeiling || IsFloorHidden()) {
            if (cachedRoomFloor == null) {
                cachedRoomFloor = new GameObject("CacheFloor");
                cachedRoomFloor.transform.SetParent(transform, false);
                cachedRoomFloor.gameObject.tag = "FloorMesh";
                cachedRoomFloor.gameObject.layer = UnityLayer.Architectural;
                cachedRoomFloor.SetActive(true);
                cachedRoomFloor.AddComponent<MeshRenderer>();
            }

            cachedMesh = Utils.GetObjectAddMesh(cachedRoomFloor);
            cachedMesh = Utils.CreatePolygons(polygons, true, gameObject, cachedMesh);
            CachedFloor();
        }
        // A sloped ceiling is split into pieces first. Each side's wall outline is then added as a
        // separate polygon, passing the side index only when the neighbouring room is interior
        // with a visible ceiling and -1 otherwise.
        if (doCeiling) {
            coplanar = Utils.AlmostCoplanar(ref outline);
            if (!coplanar) {
                CleverCeilingSplit(polygons);
            }
            if (!doAreaFillCache) {
                WallSide side = null;
                while ((side = ForEachWallSide(side)) != null) {
                    ArchRoom neighRoom = side.neighRoom;
                    int neighSideIndex = -1;
                    if (neighRoom != null && neighRoom.isInterior && !neighRoom.IsCeilingHidden()) {
                        neighSideIndex = side.GetSideIndex();
                    }
                    polygon = Utils.ToPolygonPtLinkedList(side.wall.GetOutline(false, true, neighSideIndex));
                    polygons.Add(polygon);
                }
            }
        } else {
            if (!doAreaFillCache) {
                // Flattening every point to y 0 makes the directed area purely horizontal, so area
                // becomes the exact gross area.
                for (i = 0; i < n; i++) {
                    outline[i].y = roomHeight;
                    // Get the area of the floor
                }
                Vector3 directedArea = Utils.GetDirectedArea(outline);
                area = directedArea.y;
                isAreaExact = true;
            }
        }

        // Each island child's outline becomes a hole, using the same outline type and height mode
        // as this fill.
        ArchRoom nestedRoom = firstChild;
        while (nestedRoom != null) {
            Vector3[] childOutline = nestedRoom.GetOutline(outlineType, doCeiling).ToArray();
            Utils.InsertHole(polygons, Utils.ToPolygonPtArray(childOutline), true, false, coplanar);
            nestedRoom = nestedRoom.nextChild;
        }

        // A hidden floor in a room above opens that room's whole outline in this ceiling;
        // otherwise only its custom floor holes are cut. Rooms below do the same for this floor,
        // using their hidden ceilings or custom ceiling holes.
        Storey storeyBelow;
        if (doCeiling) {
            Storey storeyAbove = storey.nextAbove;
            ArchRoom roomAbove = null;
            if (storeyAbove != null) {
                while ((roomAbove = storeyAbove.ForEachInteriorRoom(roomAbove)) != null) {
                    if (roomAbove.IsFloorHidden()) {
                        outline = Utils.To3D(roomAbove.outlineIntoOpenings, 0);
                        Utils.InsertHole(polygons, Utils.ToPolygonPtArray(outline), true, false, coplanar);
                    } else {
                        for (i = 0; i < roomAbove.customFloorHoles.Count; i++) {
                            outline = roomAbove.customFloorHoles[i].GetOutline(null);
                            Utils.InsertHole(polygons, Utils.ToPolygonPtArray(outline), true, false, coplanar);
                        }
                    }
                }
            }
        } else {
            storeyBelow = storey.nextBelow;
            ArchRoom roomBelow = null;

            if (storeyBelow != null) {
                while ((roomBelow = storeyBelow.ForEachInteriorRoom(roomBelow)) != null) {
                    if (roomBelow.IsCeilingHidden()) {
                        outline = Utils.To3D(roomBelow.outlineIgnoreOpenings, 0);
                        Utils.InsertHole(polygons, Utils.ToPolygonPtArray(outline), true, false, coplanar);
                    } else {
                        for (i = 0; i < roomBelow.customCeilingHoles.Count; i++) {
                            outline = roomBelow.customCeilingHoles[i].GetOutline(null);
                            Utils.InsertHole(polygons, Utils.ToPolygonPtArray(outline), true, false, coplanar);
                        }
                    }
                }
            }
        }

        bool hasMeshHole = false;
        List<HoleObject> customHoles = customFloorHoles;
        if (doCeiling) {
            customHoles = customCeilingHoles;
        }
        // Each custom hole is cut and given a vertical lining; belowYs holds, per outline point,
        // the height the lining reaches. For a ceiling, that height is the hole's height over the
        // next storey's floor, and points inside the polygons are moved to the ceiling height
        // there. For a floor, it is the ceiling of the storey below under that point, or minus
        // ceilingToFloor when none, relative to the hole.
        for (i = 0; i < customHoles.Count; i++) {
            HoleObject hole = customHoles[i];
            if (hole == null) { continue; }

            List<int> ySourceIndices = new List<int>();
            outline = hole.GetOutline(ySourceIndices);
            Utils.InsertHole(polygons, Utils.ToPolygonPtArray(outline), true, false, coplanar);

            float holeHeight = 0;
            if (doCeiling) {
                holeHeight = (hole.transform.localPosition.y) - storey.FindNextStoreyFloorHeight(ref outline);
                storeyBelow = storey.nextAbove;
            } else {
                storeyBelow = storey.nextBelow;
            }
            ArchRoom roomBelow = null;
            float roomBelowHeight;
            Vector3 normal;
            Mesh ceilingMesh = null;
            float[] belowYs = new float[outline.Length];
            for (int j = 0; j < outline.Length; j++) {
                if (doCeiling) {
                    if (Utils.PtInPolygonListXZ(outline[j], polygons, out roomBelowHeight, out normal, eps)) {
                        outline[j] = Utils.SetY(outline[j], roomBelowHeight);
                        if (ySourceIndices[j] >= 0) {
                            hole.SetFrontStoreyOffset(ySourceIndices[j], outline[j]);
                        }
                    }
                } else {
                    holeHeight = -ReadIFC.self.ceilingToFloor;
                    if (storeyBelow != null) {
                        // The room below is looked up again only when the point leaves the last
                        // room found, which saves a search per vertex.
                        if (roomBelow == null || !roomBelow.IsPointInRoom(outline[j])) {
                            roomBelow = storeyBelow.FindRoom(outline[j], true, false);
                            if (roomBelow != null) {
                                ceilingMesh = Utils.GetObjectMesh(roomBelow.ceilingObj);
                            } else {
                                ceilingMesh = null;
                            }
                        }
                        if (ceilingMesh != null && Utils.PtInMeshXZ(outline[j], ceilingMesh, out roomBelowHeight, out normal, eps)) {
                            holeHeight = roomBelowHeight - ReadIFC.self.ceilingToFloor - storeyBelow.ceilingHeight;
                        }
                    }
                    holeHeight -= hole.transform.localPosition.y;
                }
                belowYs[j] = holeHeight;
            }

            // Points are first converted to the hole's local space. Each outline edge becomes one
            // quad of four vertices and two triangles, so a four-point hole gives 16 vertices and
            // 24 indices.
            int verticesCount = outline.Length * 4;
            int trianglesCount = outline.Length * 6;
            Vector3[] holeMeshVertices = new Vector3[verticesCount];
            int[] trianglesCache = new int[trianglesCount];
            int verIdx = 0;
            int triIdx = 0;
            for (int j = 0; j < outline.Length; j++) {
                outline[j] = hole.ToLocalPt(outline[j]);
            }
            for (int j = 0; j < outline.Length; j++) {
                int jNext = Utils.IncMod(j, outline.Length);

                holeMeshVertices[verIdx] = outline[j]; // outer face bottom vertex
                holeMeshVertices[verIdx + 1] = outline[jNext]; // inner face bottom vertex
                holeMeshVertices[verIdx + 2] = Utils.SetY(outline[jNext], belowYs[jNext]); // inner face top vertex
                holeMeshVertices[verIdx + 3] = Utils.SetY(outline[j], belowYs[j]); // outer face top vertex

                trianglesCache[triIdx] = verIdx;
                trianglesCache[triIdx + 1] = verIdx + 2;
                trianglesCache[triIdx + 2] = verIdx + 1;

                trianglesCache[triIdx + 3] = verIdx;
                trianglesCache[triIdx + 4] = verIdx + 3;
                trianglesCache[triIdx + 5] = verIdx + 2;

                verIdx += 4;
                triIdx += 6;
            }

            Mesh holeMesh = Utils.GetObjectMesh(hole.gameObject);
            if (holeMesh == null) {
                holeMesh = new Mesh();
            }
            holeMesh.Clear();
            holeMesh.vertices = holeMeshVertices;
            holeMesh.triangles = trianglesCache;
            Utils.AddUVCoords(holeMesh);
            Utils.SetObjectMesh(hole.gameObject, holeMesh);
        }

        // Stair holes come from stairs on this storey for the ceiling and on the storey below for
        // the floor. Snapped stairs are handled once per connected group through connectedShapes.
        storeyBelow = storey;
        if (!doCeiling && storeyBelow != null) {
            storeyBelow = storeyBelow.nextBelow;
        }
        if (storeyBelow != null && !doAreaFillCache) {
            Vector3[] ceilingHole = null;
            Utils.debugHoleIndex = 0;
            CameraController _cc = CameraController.self;
            List<SnapShape> connectedShapes = new List<SnapShape>();

            for (ObjectInfo objInfo = storeyBelow.firstObject; objInfo != null; objInfo = objInfo.nextInStorey) {
                GameObject holeObj = objInfo.gameObject;
                Stairs stairs = CameraController.GetStairs(holeObj);
                if (stairs == null) {
                    continue;
                }
                SnapShape snap = stairs.GetSnapShape();
                if (snap == null || connectedShapes.Contains(snap)) {
                    continue;
                }

                int oldIndex = connectedShapes.Count;
                snap.GetAllConnected(connectedShapes);
                
                // Only dealing with the connected stairs - new ones
                for (int j = oldIndex; j < connectedShapes.Count; j++) {
                    stairs = connectedShapes[j].GetStairs();
                    if (stairs == null) { continue; }
                    holeObj = stairs.gameObject;
                    ceilingHole = storeyBelow.GetCeilingHoleForStairs(holeObj, roomHeight);
                    if (ceilingHole == null) { continue; }
                    float[] fullHoleYSource = null;

                    // Ceiling stair holes carry the next storey's floor offset as their height and
                    // mark the mesh as holed. Only floor holes that were actually inserted are
                    // recorded as DownStairHoles on the stairs and in floorHoles.
                    if (doCeiling) {
                        float portalOffset = storeyBelow.FindNextStoreyFloorHeight(ref ceilingHole);
                        fullHoleYSource = new float[] { portalOffset };
                        hasMeshHole = true;
                    }
                    if (!Utils.InsertHole(polygons, Utils.ToPolygonPtArray(ceilingHole, fullHoleYSource), true, false, coplanar)
                        || doCeiling) {
                        continue;
                    }

                    Vector3[] holePoints = new Vector3[ceilingHole.Length];
                    ceilingHole.CopyTo(holePoints, 0);
                    DownStairHoles dsh = new DownStairHoles(holeObj.transform, this, holePoints, stairs);
                    stairs.ceilingHole = dsh;
                    floorHoles.Add(dsh);
                }
            }
        }

        // Polygons with fewer than three points, left by cuts or tiny holes, are dropped before
        // triangulation.
        for (i = polygons.Count - 1; i >= 0; i--) {
            if (polygons[i].Count < 3) {
                polygons.RemoveAt(i);
            }
        }

        if (doCeiling) {
            if (doAreaFillCache) {
                Utils.CreatePolygons(out areaCalcCeilingVerts, out areaCalcCeilingTris, polygons, true, !coplanar, 0, false);
            } else {
                // Horizontal means coplanar with every outline y within eps of the first. For
                // example, 2.4, 2.4 and 2.4005 pass, while 2.4 and 2.7 do not.
                bool isHorizontal = coplanar;
                if (coplanar && fillOutline.Length > 0) {
                    roomHeight = fillOutline[0].y;
                    for (i = 1; i < fillOutline.Length; i++) {
                        if (!Utils.AlmostEqual(fillOutline[i].y, roomHeight, eps)) {
                            isHorizontal = false;
                            break;
                        }
                    }
                }
                SetBitTo(RoomFlags.IsCeilingHorizontal, isHorizontal);
                string name = this.name + ArchRoom.ceilingSuffix;
                Mesh visibleMesh = Utils.GetObjectMesh(fillObj);
                visibleMesh = Utils.CreatePolygons(polygons, true, gameObject, visibleMesh, true, !coplanar, 0, hasMeshHole);
                if (visibleMesh != null) {
                    visibleMesh.name = name;
                    Utils.SetObjectMesh(fillObj, visibleMesh);
                }

                // The roof is the visible ceiling mesh turned over. It is created once and gets
                // its shadow mode immediately.
                name = this.name + roofSuffix;
                if (roofObj == null) {
                    roofObj = Multiplayer.Instantiate(ReadIFC.self.roofPrefab, name, transform,-1 );
                    UpdateAerialOrWalkthroughMode();
                }
                if (visibleMesh != null) {
                    Mesh hiddenMesh = Utils.GetObjectMesh(roofObj);
                    if (hiddenMesh == null) {
                        hiddenMesh = new Mesh();
                    }
                    Utils.InvertMesh(hiddenMesh, visibleMesh);
                    hiddenMesh.name = name;
                    Utils.SetObjectMesh(roofObj, hiddenMesh);
                }
                // One-shot step: ceiling-mounted objects over the new mesh are snapped to the mesh
                // height at their position, then the bit is cleared.
                if (HasBit(RoomFlags.FixCeilingObjectHeights)) {
                    ClearBit(RoomFlags.FixCeilingObjectHeights);
                    ObjectInfo objInfo = null;
                    while ((objInfo = ForEachObject(objInfo, false)) != null) {
                        if (CameraController.IsOnCeiling(objInfo.gameObject)) {
                            Vector3 pt = objInfo.transform.localPosition;
                            if (Utils.PtInMeshXZ(pt, visibleMesh, out var height, out _, eps)) {
                                pt.y = height;
                                objInfo.transform.localPosition = pt;
                            }
                        }
                    }
                }
            }
        } else {
            if (doAreaFillCache) {
                areaCalcFloorPolygon = new List<LinkedList<PolygonPt>>(polygons);
                for (int polygonIndex = 0; polygonIndex < areaCalcFloorPolygon.Count; polygonIndex++) {
                    var pts = Utils.ToVecArray(areaCalcFloorPolygon[polygonIndex]).ToList();
                    Utils.FixDegeneraciesXZ(ref pts);
                    areaCalcFloorPolygon[polygonIndex] = Utils.ToPolygonPtLinkedList(pts);
                }
            } else {
                // The floor object is placed at floorHeightOffset. netArea comes from the
                // triangulated mesh, so it excludes holes, while area covers the full outline.
                ApplyMaterial(MaterialIndex.Floor);
                Vector3 floorPos = floorObj.transform.localPosition;
                floorPos.y = floorHeightOffset;
                floorObj.transform.localPosition = floorPos;
                netGizmoMesh = Utils.GetObjectMesh(fillObj);
                netGizmoMesh = Utils.CreatePolygons(polygons, true, gameObject, netGizmoMesh, false, !coplanar, 0, hasMeshHole);
                if (netGizmoMesh != null) {
                    netGizmoMesh.name = name;
                    Utils.SetObjectMesh(fillObj, netGizmoMesh);
                    netArea = Utils.GetFlatMeshArea(netGizmoMesh);
                }
            }
        }
    }

    /// <summary>
    /// Returns the parts of the ceiling below height, or above it when wantAreaAbove, as polygons.
    /// It rebuilds an uncut ceiling triangulation with CreateFill(true, true) and clips each
    /// triangle at height. Returns null when the room has no ceiling, sides or storey, or when the
    /// triangulation is empty.
    /// </summary>
    public List<List<Vector3>> CreateLowCeilingPolygons(float height, bool includeBays = false, bool wantAreaAbove = false, bool outlineOnly = true) {
        if (ceilingObj == null || !isInterior || firstSide == null || storey == null) {
            return null;
        }
        float heightFlip = (wantAreaAbove) ? -1 : 1;
        float epsRoomCeiling = height - ArchRoom.eps;
        List<List<Vector3>> subCeilingPolygons = new List<List<Vector3>>();

        CreateFill(true, true);
        int[] cachedCeilingTriangles = areaCalcCeilingTris;
        if (cachedCeilingTriangles == null || cachedCeilingTriangles.Length == 0) {
            return null;
        }
        Vector3[] cachedCeilingVertices = areaCalcCeilingVerts;
        
        Vector3[] cachedTriangles = new Vector3[3];
        bool[] triVertBelow = new bool[3];
        for (int t = 0; t < cachedCeilingTriangles.Length; t += 3) {
            cachedTriangles[0] = cachedCeilingVertices[cachedCeilingTriangles[t + 0]];
            cachedTriangles[1] = cachedCeilingVertices[cachedCeilingTriangles[t + 1]];
            cachedTriangles[2] = cachedCeilingVertices[cachedCeilingTriangles[t + 2]];

            int vertBelowCount = 0;
            int firstVertBelow = -1;
            // A vertex exactly at height does not count as below in normal mode, because of the
            // eps shift, but counts in wantAreaAbove mode, where heightFlip reverses the test.
            for (int v = 0; v < 3; v++) {
                // check signs of difference of height and cached nodes
                triVertBelow[v] = ((cachedTriangles[v].y - epsRoomCeiling) * heightFlip) < 0;
                if (triVertBelow[v]) {
                    vertBelowCount++;
                    if (firstVertBelow < 0) {
                        firstVertBelow = v;
                    }
                }
            }
            if (vertBelowCount == 0) {
                continue;
            }
            List<Vector3> subCeilingPolygon = new List<Vector3>();
            // With one vertex inside, the piece is a triangle from that vertex to the two edge
            // crossings; with two inside, it is a quad. Crossings are interpolated at height in an
            // order that keeps the triangle's winding. Example: y values 2.0, 2.6 and 2.6 at
            // height 2.4 keep vertex 0, with crossings on edges 2-0 and 0-1.
            if (vertBelowCount == 3) {
                subCeilingPolygon.Add(cachedTriangles[0]);
                subCeilingPolygon.Add(cachedTriangles[1]);
                subCeilingPolygon.Add(cachedTriangles[2]);
            } else {
                Vector3[] newVert = new Vector3[2];
                int newVertCount = 0;
                for (int v = 0; v < 3; v++) {
                    int next = (firstVertBelow + v) % 3;
                    int prev = Utils.DecMod3(next);
                    
                    if (triVertBelow[prev] != triVertBelow[next]) {
                        float ratio = Utils.Ratio(height, cachedTriangles[prev].y, cachedTriangles[next].y);
                        newVert[newVertCount++] = Utils.Interp(cachedTriangles[prev], cachedTriangles[next], ratio);
                    }
                }

                int ceilingVertex = firstVertBelow;
                if (vertBelowCount == 1) {
                    subCeilingPolygon.Add(newVert[0]);
                    subCeilingPolygon.Add(cachedTriangles[ceilingVertex]);
                    subCeilingPolygon.Add(newVert[1]);
                } else {
                    // When the inside pair is vertex 2 and vertex 0 rather than the first vertex
                    // and its successor, the start steps back one and the crossings swap. The
                    // order stays crossing, inside, inside, crossing.
                    int next = Utils.IncMod3(ceilingVertex);
                    if (!triVertBelow[next]) {
                        next = ceilingVertex;
                        ceilingVertex = Utils.DecMod3(next);
                        Utils.Swap(ref newVert[0], ref newVert[1]);
                    }
                    subCeilingPolygon.Add(newVert[0]);
                    subCeilingPolygon.Add(cachedTriangles[ceilingVertex]);
                    subCeilingPolygon.Add(cachedTriangles[next]);
                    subCeilingPolygon.Add(newVert[1]);
                }
            }
            // Drops points within eps of their successor, so a vertex lying on the cut plane does
            // not leave a zero-length edge.
            for (int v = 0; v < subCeilingPolygon.Count;) {
                int next = Utils.IncMod(v, subCeilingPolygon.Count);
                if (Utils.AlmostEqual(subCeilingPolygon[v], subCeilingPolygon[next], ArchRoom.eps)) {
                    subCeilingPolygon.RemoveAt(v);
                } else {
                    v++;
                }
            }
            if (subCeilingPolygon.Count >= 3) {
                // The above-area polygons are reversed so their winding is flipped relative to
                // below-area ones.
                if (wantAreaAbove) {
                    subCeilingPolygon.Reverse();
                }
                subCeilingPolygons.Add(subCeilingPolygon);
            }
        }
        // Bays that have a floor but no ceiling, and whose opening height passes the same test,
        // add a polygon built from each area panel's inner start and end points.
        if (includeBays) {
            var perimeterSides = new FindPerimeterSides(this);
            Wall[] walls = 	perimeterSides.SearchWalls();
            var bayAreaPolygon = new List<Vector3>();
            foreach (var wall in walls)
            {
                foreach(Opening opening in wall.openings)
                {
                    if (!opening.HasBayCeiling && opening.HasBayFloor)
                    {
                        if(((opening.Height()-epsRoomCeiling) * heightFlip) < 0)
                        {
                            bayAreaPolygon = new List<Vector3>();
                            
                            foreach (var panel in opening.bay.areaPanel)
                            {
                                bayAreaPolygon.Add(panel.internalSide.startPt);
                                bayAreaPolygon.Add(panel.internalSide.endPt);
                            }
                            if (wantAreaAbove)
                            {
                                
                                bayAreaPolygon.Reverse();
                            }
                                
                            subCeilingPolygons.Add(bayAreaPolygon);
                        }
                    }
                }
            }
            
        }
        if (outlineOnly) {
            subCeilingPolygons = Triangulator.Untriangulate(subCeilingPolygons);
        }
        return subCeilingPolygons;
    }

    public bool HasFloorToStandOn() {
        Mesh floorMesh = Utils.GetObjectMesh(floorObj);
        return floorMesh != null && floorMesh.vertexCount >= 3;
    }

    /// <summary>
    /// While walking on the top storey the roof renders and casts shadows; otherwise it only casts
    /// shadows. In aerial mode the head capsule ignores collisions with the ceiling.
    /// </summary>
    public void UpdateAerialOrWalkthroughMode() {
        CameraController cc = CameraController.self;
        if (roofObj != null) {
            if (cc.isWalking && (storey.nextAbove == null)) {
                roofObj.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            } else {
                roofObj.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
        }
        if (ceilingObj != null) {
            Physics.IgnoreCollision(cc.headCapsule.GetComponent<Collider>(), ceilingObj.GetComponent<Collider>(), cc.aerialMode);
        }
    }

    /// <summary>
    /// Splits sloped ceiling polygons in three passes over polygons of more than three points. The
    /// first cuts from each vertex in a direction roughly perpendicular to its adjacent edges. The
    /// second cuts away the lower of two vertically stacked points. The third makes repeated cuts
    /// from the highest vertex of each piece that is still not planar.
    /// </summary>
    private void CleverCeilingSplit(List<LinkedList<PolygonPt>> polygons) {
        int n = polygons.Count;
        LinkedList<PolygonPt> lList;

        LinkedListNode<PolygonPt> v0, v1, v2, vStart, onPolygon, otherNode, next;
        for (int i = 0; i < polygons.Count; i++) {
            lList = polygons[i];
            if (lList.Count <= 3) {
                continue;
            }

            vStart = lList.First;
            v1 = Utils.GetPrevCyclic(vStart, lList);
            // v0, v1 and vStart are the previous, current and next vertex. Edges with no
            // horizontal length give no direction and are skipped.
            do {
                v0 = v1;
                v1 = vStart;
                vStart = Utils.GetNextCyclic(v1, lList);

                if (Utils.AlmostEqualXZ(v0.Value.pt, v1.Value.pt)) {
                    continue;
                }

                List<Vector3> checkDirection = new List<Vector3>();
                List<Vector3> parrallelTo = new List<Vector3>();

                // Search directions are perpendicular to the incoming edge and, unless it is
                // parallel, to the outgoing edge.
                if (!Utils.AlmostEqualXZ(v0.Value.pt, v1.Value.pt)) {
                    Vector3 inDirection = v1.Value.pt - v0.Value.pt;
                    inDirection.y = 0;
                    inDirection.Normalize();
                    parrallelTo.Add(inDirection);
                    checkDirection.Add(Utils.Clock90(inDirection));
                }
                if (!Utils.AlmostEqualXZ(v1.Value.pt, vStart.Value.pt)) {
                    Vector3 outDirection = vStart.Value.pt - v1.Value.pt;
                    outDirection.y = 0;
                    outDirection.Normalize();
                    if (parrallelTo.Count == 0 || !Utils.AlmostParallel(outDirection, parrallelTo[0])) {
                        parrallelTo.Add(outDirection);
                        checkDirection.Add(Utils.Clock90(outDirection));
                    }
                }
                for (int dirIndex = 0; dirIndex < checkDirection.Count; dirIndex++) {
                    // dot is a candidate vertex's offset from v1 along the edge direction, in
                    // world units. Candidates must be less than 0.101 off the perpendicular
                    // through v1 and form a valid diagonal. The smallest offset wins, and the
                    // search stops early below eps.
                    float closestDot = 0.101f;
                    otherNode = null;
                    for (onPolygon = lList.First; onPolygon != null; onPolygon = onPolygon.Next) {
                        if (onPolygon == v1 || onPolygon == v0 || onPolygon == vStart) {
                            continue;
                        }
                        // onPolygon is guaranteed not null
                        v2 = Utils.GetNextCyclic(onPolygon, lList);
                        if (Utils.AlmostEqualXZ(v2.Value.pt, onPolygon.Value.pt)) {
                            continue;
                        }
                        Vector3 checkAgainst = onPolygon.Value.pt - v1.Value.pt;
                        float dot = Mathf.Abs(Vector3.Dot(checkAgainst, parrallelTo[dirIndex]));
                        if (dot >= closestDot) {
                            continue;
                        }
                        if (!Utils.IsValidDiagonal(lList, v1, onPolygon)) {
                            continue;
                        }
                        closestDot = dot;
                        otherNode = onPolygon;
                        if (dot < ArchRoom.eps) {
                            break;
                        }
                    }
                    if (otherNode == null) {
                        continue;
                    }
                    // next and blocker pick a neighbour that shares XZ with v1's neighbour, or
                    // with otherNode's neighbour, along the cut direction. Extra cuts are made to
                    // or from them before the main v1 to otherNode cut.
                    Vector3 dir = vStart.Value.pt - v1.Value.pt;
                    dir.y = 0;
                    if (Utils.AlmostEqualXZ(vStart.Value.pt, v1.Value.pt)) {
                        vStart = v1;
                    }
                    next = null;
                    if (vStart == v1 || Utils.AlmostParallel(dir, checkDirection[dirIndex])) {
                        next = Utils.GetNextCyclic(vStart, lList);
                        if (!Utils.AlmostEqualXZ(vStart.Value.pt, next.Value.pt)) {
                            next = null;
                        }
                    }

                    LinkedListNode<PolygonPt> pathForbidden = Utils.GetPrevCyclic(otherNode, lList);
                    Vector3 blockFiller = pathForbidden.Value.pt - otherNode.Value.pt;
                    blockFiller.y = 0;
                    if (Utils.AlmostEqualXZ(pathForbidden.Value.pt, otherNode.Value.pt)) {
                        pathForbidden = otherNode;
                    }
                    LinkedListNode<PolygonPt> blocker = null;
                    if (pathForbidden == otherNode || Utils.AlmostParallel(blockFiller, checkDirection[dirIndex])) {
                        blocker = Utils.GetPrevCyclic(pathForbidden, lList);
                        if (!Utils.AlmostEqualXZ(pathForbidden.Value.pt, blocker.Value.pt)) {
                            blocker = null;
                        }
                    }
                    if (blocker != null) {
						if (next != null) {
							Utils.CutAlongDiagonal(polygons, lList, next, blocker);
						} else {
							Utils.CutAlongDiagonal(polygons, lList, v1, blocker);
						}

						if (pathForbidden != otherNode) {
                            Utils.CutAlongDiagonal(polygons, lList, blocker, otherNode);
                        }
                    }
                    if (next != null) {
                        Utils.CutAlongDiagonal(polygons, lList, next, otherNode);
                        if (vStart != v1) {
                            Utils.CutAlongDiagonal(polygons, lList, v1, next);
                        }
                    }
                    Utils.CutAlongDiagonal(polygons, lList, v1, otherNode);

                    // After the main cut the same checks run on the opposite neighbours of v1 and
                    // otherNode, adding further cuts. Iteration then resumes after v1, or after
                    // its paired vertex.
                    vStart = Utils.GetPrevCyclic(v1, lList);
                    dir = vStart.Value.pt - v1.Value.pt;
                    dir.y = 0;
                    next = null;
                    if (Utils.AlmostParallel(dir, checkDirection[dirIndex])) {
                        next = Utils.GetPrevCyclic(vStart, lList);
                        if (!Utils.AlmostEqualXZ(vStart.Value.pt, next.Value.pt)) {
                            next = null;
                        }
                    }

                    pathForbidden = Utils.GetNextCyclic(otherNode, lList);
                    blockFiller = pathForbidden.Value.pt - otherNode.Value.pt;
                    blockFiller.y = 0;
                    blocker = null;
                    if (Utils.AlmostParallel(blockFiller, checkDirection[dirIndex])) {
                        blocker = Utils.GetNextCyclic(pathForbidden, lList);
                        if (!Utils.AlmostEqualXZ(pathForbidden.Value.pt, blocker.Value.pt)) {
                            blocker = null;
                        }
                    }

                    if (next != null) {
                        Utils.CutAlongDiagonal(polygons, lList, next, v1);
						Utils.CutAlongDiagonal(polygons, lList, next, otherNode);
                    }
                    if (blocker != null) {
						Utils.CutAlongDiagonal(polygons, lList, otherNode, blocker);

						if (next != null) {
							Utils.CutAlongDiagonal(polygons, lList, next, blocker);
						} else {
							Utils.CutAlongDiagonal(polygons, lList, v1, blocker);
						}
					}

					if (next != null) {
						v1 = next;
					}
					vStart = Utils.GetNextCyclic(v1, lList);
                }
            } while (vStart != lList.First);
        }

        // Consecutive vertices that share XZ form a vertical step. The lower one is cut off by a
        // diagonal between its neighbours.
        for (int i = 0; i < polygons.Count; i++) {
            lList = polygons[i];
            if (lList.Count <= 3) {
                continue;
            }

            vStart = lList.First;
            v1 = Utils.GetPrevCyclic(vStart, lList);
            do {
                v0 = v1;
                v1 = vStart;
                vStart = Utils.GetNextCyclic(v1, lList);

                if (Utils.AlmostEqualXZ(v1.Value.pt, vStart.Value.pt)) {
                    otherNode = v1;
                    if (v1.Value.y > vStart.Value.y) {
                        otherNode = vStart;
                    }
                    v1 = Utils.GetPrevCyclic(otherNode, lList);
                    vStart = Utils.GetNextCyclic(otherNode, lList);
                    Utils.CutAlongDiagonal(polygons, lList, v1, vStart);
                    continue;
                }
            } while (vStart != lList.First);
        }
        // take points as close to the highest point as possible
        for (int i = 0; i < polygons.Count; i++) {
            lList = polygons[i];
            if (lList.Count <= 3) {
                continue;
            }
            Vector3[] outline = Utils.ToVecArray(lList);
            if (Utils.AlmostCoplanar(ref outline)) {
                continue;
            }
            // Coplanar pieces are skipped. For the others, vertices are sorted by SqrGradient of
            // their offset from the highest vertex, and the first valid diagonal from the top is
            // chosen.
            float maxHeight = float.MinValue;
            LinkedListNode<PolygonPt> toppestPoint = null;
            v0 = lList.First;
            while (v0 != null) {
                if (v0.Value.y > maxHeight) {
                    maxHeight = v0.Value.y;
                    toppestPoint = v0;
                }
                v0 = v0.Next;
            }
            if (toppestPoint == null) {
                continue;
            }
            LinkedListNode<PolygonPt>[] verticesSorted = new LinkedListNode<PolygonPt>[lList.Count - 1];
            int sortIndex = 0;
            v0 = lList.First;
            while (v0 != null) {
                if (v0 != toppestPoint) {
                    verticesSorted[sortIndex++] = v0;
                }
                v0 = v0.Next;
            }
            Vector3 toppestPointVec = toppestPoint.Value.pt;
            Array.Sort(verticesSorted, delegate(LinkedListNode<PolygonPt> a, LinkedListNode<PolygonPt> b) {
                return Utils.SqrGradient(toppestPointVec - a.Value.pt)
                .CompareTo(
                    Utils.SqrGradient(toppestPointVec - b.Value.pt));
            });
            bool foundSplit = false;
            for (sortIndex = 0; sortIndex < verticesSorted.Length; sortIndex++) {
                if (Utils.IsValidDiagonal(lList, toppestPoint, verticesSorted[sortIndex])) {
                    foundSplit = true;
                    break;
                }
            }
            v0 = Utils.GetPrevCyclic(toppestPoint, lList);
            v1 = Utils.GetNextCyclic(toppestPoint, lList);

            // If the chord between the top vertex's neighbours crosses that diagonal at a greater
            // height and is itself a valid diagonal, the chord is cut instead, trimming the top
            // vertex off as a triangle.
            if (foundSplit) {
                Vector3 newCut = verticesSorted[sortIndex].Value.pt;
                Vector3 refCut1 = v0.Value.pt;
                Vector3 refCut2 = v1.Value.pt;
                if (Utils.IsectRaysXZ(out var toppestIsecPt, toppestPointVec, (newCut - toppestPointVec).normalized, refCut1, (refCut2 - refCut1).normalized)) {
                    float lerp = Utils.RatioXZ(toppestIsecPt, toppestPointVec, newCut);
                    float toppestHeight = Utils.Interp(toppestPointVec.y, newCut.y, lerp);
                    lerp = Utils.RatioXZ(toppestIsecPt, refCut1, refCut2);
                    float sideHeight = Utils.Interp(refCut1.y, refCut2.y, lerp);
                    if (sideHeight > toppestHeight && Utils.IsValidDiagonal(lList, v0, v1)) {
                        foundSplit = false;
                    }
                }
            }
            if (foundSplit) {
                Utils.CutAlongDiagonal(polygons, lList, toppestPoint, verticesSorted[sortIndex]);
            } else {
                Utils.CutAlongDiagonal(polygons, lList, v0, v1);
            }
            // -1 instead of decrement because the polygon will have shrunk due to CutAlongDiagonal
            i--;
        }
    }

    /// <summary>
    /// Destroys downlights from the end of the list down to firstIndex, keeping earlier ones for
    /// reuse. Nothing happens without a ceiling object.
    /// </summary>
    public void DestroyLights(int firstIndex = 0) {
        if (ceilingObj == null) {
            return;
        }
        for (int i = downlights.Count - 1; i >= firstIndex; i--) {
            Downlight downlight = downlights[i];
            if (downlight != null) {
                downlights.Remove(downlight);
                downlight.RemoveFromOnList();
                downlight.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(downlight.gameObject);
            }
        }
    }

    /// <summary>
    /// Reuses the given downlight, or creates and registers a new one. It then parents the light to
    /// the ceiling, places it at pt, aims it along norm and sets its on/off state for the storey.
    /// </summary>
    private void CreateDownlight(ReadIFC readIFC, Vector3 pt, Vector3 norm, Downlight downlight = null) {
        string lightName = "Downlight";
        GameObject lightObj;
        if (downlight == null) {
            lightObj = readIFC.CreateGameObject(ReadIFC.GeometryType.DOWNLIGHT, lightName, null, null);
            downlight = lightObj.GetComponent<Downlight>();
            downlights.Add(downlight);
        } else {
            lightObj = downlight.gameObject;
            lightObj.name = lightName;
        }
        Transform lightTransform = lightObj.transform;
        Transform ceilingTransform = ceilingObj.transform;
        if (lightTransform.parent != ceilingTransform) {
            lightTransform.SetParent(ceilingTransform, false);
        }
        lightTransform.localPosition = pt;
        lightTransform.LookAt(lightTransform.position + norm);
        downlight.UpdateOnOff(storey);
    }

    /// <summary>
    /// Lays a grid over the ceiling mesh's bounding box. Example: width 5.0, depth 3.0 and spacing
    /// 1.2 give 4 by 2 cells of 1.25 by 1.5, with lights at x offsets 0.625, 1.875, 3.125 and 4.375
    /// and z offsets 0.75 and 2.25. Only grid points over the mesh get a light, and existing lights
    /// are reused in order.
    /// </summary>
    private void CreateLights() {
        ClearBit(RoomFlags.NeedLightUpdate);
        if (!isInterior) {
            return;
        }
        Mesh ceilingMesh = Utils.GetObjectMesh(ceilingObj);
        if (ceilingMesh == null) {
            DestroyLights();
            return;
        }
        ReadIFC readIFC = ReadIFC.self;
        Downlight downlight = null;
        int lightIndex = -1;
        Vector3 min, max;
        Utils.GetBBox(out min, out max, ceilingMesh.vertices);
        float width = max.x - min.x;
        Vector3 normal;
        float depth = max.z - min.z;
        int numX = Mathf.FloorToInt((width + eps) / readIFC.downlightSpacing);
        int numZ = Mathf.FloorToInt((depth + eps) / readIFC.downlightSpacing);
        if (numX <= 0) {
            numX = 1;
        }
        if (numZ <= 0) {
            numZ = 1;
        }
        float spacingX = width / numX;
        float spacingZ = depth / numZ;
        float height = GetMaxHeight();
        Vector3 pt = Vector3.zero;
        int numLights = 0;
        for (int z = 0; z < numZ; z++) {
            pt.z = min.z + spacingZ / 2f + spacingZ * z;
            for (int x = 0; x < numX; x++) {
                pt.x = min.x + spacingX / 2f + spacingX * x;
                if (Utils.PtInMeshXZ(pt, ceilingMesh, out height, out normal, eps)) {
                    if (++lightIndex < downlights.Count) {
                        downlight = downlights[lightIndex];
                    } else {
                        downlight = null;
                    }
                    CreateDownlight(readIFC, new Vector3(pt.x, height, pt.z), normal, downlight);
                    numLights++;
                }
            }
        }
        // When no grid point hits the mesh, a single light goes at a point in the room, or on the
        // mesh if that point misses it.
        if (numLights == 0 && ceilingMesh != null && ceilingMesh.vertexCount >= 3) {
            Vector3 centre = GetPtInRoom();
            if (!Utils.PtInMeshXZ(centre, ceilingMesh, out height, out normal, eps)) {
                centre = Utils.GetPtInFlatMesh(ceilingMesh, out normal);
                height = centre.y;
            }
            centre.y = height;
            if (++lightIndex < downlights.Count) {
                downlight = downlights[lightIndex];
            } else {
                downlight = null;
            }
            CreateDownlight(readIFC, centre, normal, downlight);
        }
        // Lights beyond the last one placed are destroyed. lightIndex is -1 when none was placed,
        // which destroys them all.
        DestroyLights(lightIndex + 1);
        if (!CameraController.self.ShouldShowCeilingFixtures(null)) {
            ShowDownlights(false);
        }
    }

    public static void RequestAccessibleRooms() {
        needAccessibleRooms = true;
    }

    /// <summary>
    /// Breadth-first walk from the camera's current room, only while walking. Each room reached
    /// through a passable wall gets its parent's depth plus one. The walk stops at the first room
    /// of depth 2, so rooms at depths 0, 1 and 2 are listed but depth-2 rooms are not expanded.
    /// </summary>
    public static void UpdateAccessibleRooms() {
        int maxDepth = 2;
        if (!needAccessibleRooms) {
            return;
        }
        needAccessibleRooms = false;
        Utils.LogUpdateOverview("ArchRoom.UpdateAccessibleRooms");
        CameraController cc = CameraController.self;
        ArchRoom room = null;
        while ((room = cc.ForEachRoom(room, false)) != null) {
            room.accessibleDepth = int.MaxValue;
        }
        accessibleRooms.Clear();
        ArchRoom current = cc.currentRoom;
        if (current != null && cc.isWalking) {
            current.accessibleDepth = 0;
            accessibleRooms.Add(current);
            for (int i = 0; i < accessibleRooms.Count; i++) {
                current = accessibleRooms[i];
                if (current.accessibleDepth >= maxDepth) {
                    break;
                }
                WallVec wallVec = null;
                while ((wallVec = current.ForEachWallVec(wallVec)) != null) {
                    Wall wall = wallVec.wall;
                    // A wall counts as passable when it has any opening or does not reach the
                    // ceiling.
                    if (wall.openings.Count != 0 || !wall.reachesCeiling) {
                        room = wallVec.otherWay.apparentRoom;
                        if (room != null && room.isInterior && room.accessibleDepth == int.MaxValue) {
                            accessibleRooms.Add(room);
                            room.accessibleDepth = current.accessibleDepth + 1;
                        }
                    }
                }
            }
        }
        cc.OnMoved();
    }

    /// <summary>
    /// Seeds the reached list with every root room of every storey, then floods through traversable
    /// walls, including island rings, and through stair connections, setting IsAccessible on each
    /// room reached. It counts rooms without the bit whose type alerts, or that have no type, and
    /// that have a floor. One example name goes into the alert.
    /// </summary>
    public static bool CheckInaccessibleRooms(List<string> alerts) {
        List<ArchRoom> reachedRooms = new List<ArchRoom>();
        CameraController cc = CameraController.self;
        if (cc.logRoomAccessibility) {
            Utils.Log("WarnAboutInaccessibleRooms:");
        }
        List<RoomPair> stairConnections = FindStairConnections();
        ArchRoom room = null;
        while ((room = cc.ForEachRoom(room, false)) != null) {
            room.ClearBit(RoomFlags.IsAccessible);
        }
        for (Storey _storey = Storey.lowest; _storey != null; _storey = _storey.nextAbove) {
            for (room = _storey.firstRootRoom; room != null; room = room.nextChild) {
                reachedRooms.Add(room);
            }
        }
        for (int i = 0; i < reachedRooms.Count; i++) {
            room = reachedRooms[i];
            WallVec wallVec = null;
            while ((wallVec = room.ForEachWallVec(wallVec, true)) != null) {
                if (wallVec.wall.CanTraverse()) {
                    ArchRoom otherRoom = wallVec.otherWay.apparentRoom;
                    if (otherRoom != null && otherRoom.isInterior && !reachedRooms.Contains(otherRoom)) {
                        if (cc.logRoomAccessibility) {
                            Utils.Log(" Accessible: " + otherRoom.name + " from " + room.name);
                        }
                        reachedRooms.Add(otherRoom);
                        otherRoom.SetBit(RoomFlags.IsAccessible);
                    }
                }
            }
            for (int j = 0; j < stairConnections.Count; j++) {
                ArchRoom otherRoom = stairConnections[j].FindPartner(room);
                if (otherRoom != null && !reachedRooms.Contains(otherRoom)) {
                    if (cc.logRoomAccessibility) {
                        Utils.Log(" Accessible: " + otherRoom.name + " via stairs from " + room.name);
                    }
                    reachedRooms.Add(otherRoom);
                    otherRoom.SetBit(RoomFlags.IsAccessible);
                }
            }
        }
        if (cc.logRoomAccessibility) {
            Utils.Log(reachedRooms.Count + " accessible rooms");
        }
        ArchRoom example = null;
        int numInaccessible = 0;
        int numRooms = 0;
        room = null;
        while ((room = cc.ForEachRoom(room, false)) != null) {
            numRooms++;
            if (!room.HasBit(RoomFlags.IsAccessible)) {
                if (room.roomType == null || room.roomType.inaccessibleRoomAlert) {
                    if (room.HasFloorToStandOn()) {
                        numInaccessible++;
                        if (example == null) {
                            example = room;
                        }
                        if (cc.logRoomAccessibility) {
                            Utils.Log(" Inaccessible: " + room.description);
                        }
                    }
                }
            }
        }
        if (cc.logRoomAccessibility) {
            Utils.Log(numInaccessible + " inaccessible out of " + numRooms);
        }
        if (example != null) {
            string alert = numInaccessible + " ";
            if (numInaccessible == 1) {
                alert += "room is inaccessible: ";
            } else {
                alert += "rooms are inaccessible, eg ";
            }
            alert += example.name;
            alerts.Add(alert);
        }
        return numInaccessible > 0;
    }

    /// <summary>
    /// For each stair on a storey that has one above and whose stair reports a top room, gathers
    /// the connected stairs breadth-first through snap junctions. Each connected stair with a
    /// bottom room pairs that bottom room with the first stair's top room.
    /// </summary>
    public static List<RoomPair> FindStairConnections() {
        List<RoomPair> pairs = new List<RoomPair>();
        CameraController cc = CameraController.self;
        List<Stairs> connectedStairs = new List<Stairs>();
        for (Storey _storey = Storey.lowest; _storey != null; _storey = _storey.nextAbove) {
            if (_storey.nextAbove == null) {
                continue;
            }
            for (ObjectInfo objInfo = _storey.firstObject; objInfo != null; objInfo = objInfo.nextInStorey) {
                Stairs stairs = objInfo.GetStairs();
                if (stairs == null) {
                    continue;
                }
                ArchRoom topRoom = stairs.GetTopRoom();
                if (topRoom == null) {
                    continue;
                }
                connectedStairs.Add(stairs);
                for (int i = 0; i < connectedStairs.Count; i++) {
                    stairs = connectedStairs[i];
                    ArchRoom bottomRoom = stairs.GetBottomRoom();
                    if (bottomRoom != null) {
                        if (cc.logRoomAccessibility) {
                            if (pairs.Count == 0) {
                                Utils.Log("FindStairConnections:");
                            }
                            Utils.Log(" Stairs: " + bottomRoom.name + " to " + topRoom.name);
                        }
                        pairs.Add(new RoomPair(bottomRoom, topRoom));
                    }
                    SnapShape snapShape = stairs.GetSnapShape();
                    int shapeIndex = -1;
                    int socketIndex = -1;
                    SnapSocket socket;
                    while ((socket = snapShape.ForEachSocket(ref shapeIndex, ref socketIndex)) != null) {
                        if (socket.junction != null && socket.junction.sockets != null) {
                            for (int j = 0; j < socket.junction.sockets.Count; j++) {
                                SnapSocket otherSocket = socket.junction.sockets[j];
                                if (otherSocket != socket && otherSocket != null && otherSocket.IsValid()) {
                                    Stairs otherStairs = otherSocket.snapShape.GetStairs();
                                    if (otherStairs != null && !connectedStairs.Contains(otherStairs)) {
                                        connectedStairs.Add(otherStairs);
                                    }
                                }
                            }
                        }
                    }
                }
                connectedStairs.Clear();
            }
        }
        return pairs;
    }

    /// <summary>
    /// Checks significant rooms that have a floor and whose type asks for it. A room passes if any
    /// of its walls facing a non-indoor side holds a window; otherwise it is counted and may serve
    /// as the example.
    /// </summary>
    public static bool CheckMissingExteriorWindows(List<string> alerts) {
        CameraController cc = CameraController.self;
        ArchRoom example = null;
        int count = 0;
        ArchRoom room = null;
        while ((room = cc.ForEachRoom(room, false)) != null) {
            if (room.IsSignificant() && room.HasFloorToStandOn() && room.roomType != null && room.roomType.missingExteriorWindowAlert) {
                bool hasWindow = false;
                WallVec wallVec = null;
                while (!hasWindow && (wallVec = room.ForEachWallVec(wallVec)) != null) {
                    if (!wallVec.otherWay.isIndoor) {
                        Wall wall = wallVec.wall;
                        for (int i = 0; i < wall.openings.Count; i++) {
                            if (wall.openings[i].isWindow) {
                                hasWindow = true;
                                break;
                            }
                        }
                    }
                }
                if (!hasWindow) {
                    count++;
                    if (example == null) {
                        example = room;
                    }
                }
            }
        }
        if (example != null) {
            string alert = count + " ";
            if (count == 1) {
                alert += "room is missing an exterior window: ";
            } else {
                alert += "rooms are missing an exterior window, eg ";
            }
            alert += example.name;
            alerts.Add(alert);
        }
        return count > 0;
    }

    /// <summary>
    /// Counts every room that shares its name case by case, removing later duplicates so each one
    /// is counted once. Example: three rooms named "Hall" give two matches plus one for the first,
    /// so count is 3.
    /// </summary>
    internal static bool CheckDuplicateRoomNames(List<string> alerts) {
        List<ArchRoom> rooms = new List<ArchRoom>();
        ArchRoom room = null;
        ArchRoom example = null;
        while ((room = CameraController.self.ForEachRoom(room, false)) != null) {
            rooms.Add(room);
        }
        int count = 0;
        for (int i = 0; i < rooms.Count; i++) {
            bool found = false;
            for (int j = i + 1; j < rooms.Count; j++) {
                if (Utils.StrSame(rooms[i].roomName, rooms[j].roomName)) {
                    count++;
                    found = true;
                    if (example == null) {
                        example = rooms[i];
                    }
                    rooms.RemoveAt(j--);
                }
            }
            if (found) {
                count++;
            }
        }
        if (example != null) {
            alerts.Add(count + " rooms have a duplicate name, eg " + example.name);
        }
        return count > 0;
    }

    /// <summary>
    /// Example: with a threshold of 1.0, an area of 0.9995 becomes 1.0005 after adding eps, so the
    /// room is significant.
    /// </summary>
    public bool IsSignificant() {
        return area + eps >= minSignificantRoomArea;
    }

    /// <summary>
    /// On the current storey a hidden ceiling still casts shadows, through ShadowsOnly; custom
    /// ceiling holes follow the same mode.
    /// </summary>
    public void UpdateCeilingVisibility() {
        if (!isInterior) {
            return;
        }
        if (ceilingObj == null) {
            CreateCeilingObject();
            if (ceilingObj == null) {
                return;
            }
        }
        bool showCeiling = true;
        if (storey == CameraController.self.currentStorey) {
            showCeiling = CameraController.self.ShouldShowCeiling();
        }
        UnityEngine.Rendering.ShadowCastingMode mode;
        if (showCeiling) {
            mode = UnityEngine.Rendering.ShadowCastingMode.On;
        } else {
            mode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        }
        ceilingObj.GetComponent<MeshRenderer>().shadowCastingMode = mode;
        for (int i = 0; i < customCeilingHoles.Count; i++) {
            customCeilingHoles[i].GetComponent<MeshRenderer>().shadowCastingMode = mode;
        }
    }

    /// <summary>
    /// Walks the storey's object list from the object after objInfo. Objects parented to a wall
    /// side belong to the side's room. Other objects are considered only at top level, unless
    /// includeChildObjects is set, and belong here when their centre is inside or their snapped
    /// wall's room is this one.
    /// </summary>
    public ObjectInfo ForEachObject(ObjectInfo objInfo, bool includeChildObjects) {
        if (objInfo == null) {
            objInfo = storey.firstObject;
        } else {
            objInfo = objInfo.nextInStorey;
        }
        for (; objInfo != null; objInfo = objInfo.nextInStorey) {
            Transform parent = objInfo.transform.parent;
            WallSide side = parent.GetComponent<WallSide>();
            ObjectInfo parentInfo = parent.GetComponent<ObjectInfo>();
            if (side != null) {
                if (side.room == this) {
                    return objInfo;
                }
            } else if (parentInfo == null || includeChildObjects) {
                if (IsPointInRoom(objInfo.GetCentre())) {
                    return objInfo;
                }
                if (objInfo.snappedWall != null && objInfo.snappedWall.room == this) {
                    return objInfo;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Same ring walk as ForEachWallVec without islands, collected into a set.
    /// </summary>
    public HashSet<WallVec> GetPerimeterWallVec() {
        WallVec wallVec = firstWallVec;
        HashSet<WallVec> perimeter = new HashSet<WallVec>();
        while (wallVec != null) {
            perimeter.Add(wallVec);
            WallVec nextWallVec = wallVec.nextInRoom;
            if (nextWallVec == null || nextWallVec.prevInRoom != wallVec) {
                break;
            }
            wallVec = nextWallVec;
            if (wallVec == firstWallVec) {
                break;
            }
        }
        return perimeter;
    }

    /// <summary>
    /// Interior rooms only. Floor-resting objects move by offset, and stairs and columns recompute
    /// their heights. Custom floor holes and dampness markers labelled "F" move too, while ceiling
    /// objects stay put.
    /// </summary>
    public void OffsetObjectsInRoom(Vector3 offset) {
        if (!isInterior) {
            return;
        }
        ObjectInfo objInfo = null;
        while ((objInfo = ForEachObject(objInfo, false)) != null) {
            if (!CameraController.IsOnCeiling(objInfo.gameObject)) {
                objInfo.transform.localPosition += offset;
                Stairs stairs = objInfo.GetStairs();
                if (stairs != null) {
                    stairs.RequestUpdateHeights();
                }
                Column column = objInfo.GetColumn();
                if (column != null) {
                    column.RequestUpdateHeight();
                }
            }
        }
        if (customFloorHoles != null) {
            for (int i = 0; i < customFloorHoles.Count; i++) {
                customFloorHoles[i].OffsetHeight(offset.y);
            }
        }
        if (dampnessList.Count > 0) {
            for (int i = 0; i < dampnessList.Count; i++) {
                string labelText = dampnessList[i].typeLabel.text;
                if (labelText != null && labelText.Equals("F")) {
                    dampnessList[i].transform.position += offset;
                }
            }
        }
    }

    /// <summary>
    /// Strips trailing digits only when they are preceded by spaces. Example: "Bedroom 12" becomes
    /// "Bedroom", while "Room2" and "12" stay unchanged, because index 0 is never removed.
    /// </summary>
    public string GetBaseName() {
        string baseName = roomName;
        int i = baseName.Length - 1;
        for (; i > 0; i--) {
            if (!char.IsDigit(baseName[i])) {
                break;
            }
        }
        if (i > 0 && baseName[i] == ' ') {
            while (i > 0 && baseName[i] == ' ') {
                i--;
            }
            if (i > 0) {
                baseName = baseName.Substring(0, i + 1);
            }
        }
        return baseName;
    }

    /// <summary>
    /// Defers the duplicate-name fix to the end of the next UpdateAllGeometry.
    /// </summary>
    public static void CheckDuplicateRoomNames() {
        checkDuplicateRoomNames = true;
    }

    /// <summary>
    /// Cleans every name, then sorts by base name, storey index and full name, and numbers each run
    /// of equal base names. Example: "Kitchen", "Kitchen 2" and "Bedroom" become "Bedroom",
    /// "Kitchen 1" and "Kitchen 2". A lone room loses any old number.
    /// </summary>
    private static void ChangeDuplicateRoomNames() {
        // While a room is moving, the flag stays set, so the next geometry pass retries.
        if (MovingRoom.IsMoving()) {
            return;
        }
        checkDuplicateRoomNames = false;
        List<ArchRoom> rooms = new List<ArchRoom>();
        ArchRoom room = null;
        bool changed = false;
        while ((room = CameraController.self.ForEachRoom(room, false)) != null) {
            if (room.SetRoomName(FixInvalidRoomName(room.roomName), true, false)) {
                changed = true;
            }
            rooms.Add(room);
        }
        rooms.Sort((ArchRoom a, ArchRoom b) => {
            string baseNameA = a.GetBaseName();
            string baseNameB = b.GetBaseName();
            int result = string.Compare(baseNameA, baseNameB, StringComparison.OrdinalIgnoreCase);
            if (result != 0) {
                return result;
            }
            if (a.storey != null && b.storey != null) {
                result = a.storey.index.CompareTo(b.storey.index);
                if (result != 0) {
                    return result;
                }
            }
            return string.Compare(a.roomName, b.roomName, StringComparison.OrdinalIgnoreCase);
        });
        ArchRoom lastRoom = null;
        string lastBaseName = "";
        int number = 1;
        for (int i = 0; i < rooms.Count; i++) {
            room = rooms[i];
            string baseName = room.GetBaseName();
            if (Utils.StrSame(baseName, lastBaseName)) {
                if (number == 1 && lastRoom.SetRoomName(lastBaseName + " " + number, true, false)) {
                    changed = true;
                }
                number++;
                if (room.SetRoomName(baseName + " " + number, true, false)) {
                    changed = true;
                }
            } else {
                if (number == 1 && lastRoom != null && lastRoom.SetRoomName(lastBaseName, true, false)) {
                    changed = true;
                }
                number = 1;
            }
            lastRoom = room;
            lastBaseName = baseName;
        }
        if (number == 1 && lastRoom != null && lastRoom.SetRoomName(lastBaseName, true, false)) {
            changed = true;
        }
        if (changed) {
            Toolbar.roomMenu.OnRoomUpdate(CameraController.self.currentRoom);
        }
    }

    /// <summary>
    /// True only when the door's opening sits on this room's side of the wall, checked against both
    /// of the opening's faces.
    /// </summary>
    public bool IsDoorInRoom(Door door) {
        int numSides = NumSides();
        WallSide side = firstSide;
        for (int i = 0; i < numSides && side != null; side = side.nextInRoom, i++) {
            Wall wall = side.wall;
            for (int j = 0; j < wall.openings.Count; j++) {
                Opening opening = wall.openings[j];
                if (opening.door != null && opening.door == door) {
                    if (opening.GetWallSide(0) == side || opening.GetWallSide(1) == side) {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Collects doors on every wall bounding the room without checking which face they open on; a
    /// door can appear once per side of its wall.
    /// </summary>
    public List<Door> GetAllDoorsInRoom() {
        List<Door> doors = new List<Door>();
        int numSides = NumSides();
        WallSide side = firstSide;
        for (int i = 0; i < numSides && side != null; side = side.nextInRoom, i++) {
            Wall wall = side.wall;
            for (int j = 0; j < wall.openings.Count; j++) {
                Door door = wall.openings[j].door;
                if (door != null) {
                    doors.Add(door);
                }
            }
        }
        return doors;
    }

    /// <summary>
    /// Collects windows the same way as GetAllDoorsInRoom, with no face check.
    /// </summary>
    public List<Window> GetAllWindowsInRoom() {
        List<Window> windows = new List<Window>();
        int numSides = NumSides();
        WallSide side = firstSide;
        for (int i = 0; i < numSides && side != null; side = side.nextInRoom, i++) {
            Wall wall = side.wall;
            for (int j = 0; j < wall.openings.Count; j++) {
                Window window = wall.openings[j].window;
                if (window != null) {
                    windows.Add(window);
                }
            }
        }
        return windows;
    }

    /// <summary>
    /// True only when the window's opening sits on this room's side of the wall.
    /// </summary>
    public bool IsWindowInRoom(Window window) {
        int numSides = NumSides();
        WallSide side = firstSide;
        for (int i = 0; i < numSides && side != null; side = side.nextInRoom, i++) {
            Wall wall = side.wall;
            for (int j = 0; j < wall.openings.Count; j++) {
                Opening opening = wall.openings[j];
                if (opening.window != null && opening.window == window) {
                    if (opening.GetWallSide(0) == side || opening.GetWallSide(1) == side) {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs a bounding-box test, then the outline test; points on the edge count as inside. A point
    /// strictly inside an island child is excluded.
    /// </summary>
    public bool IsPointInRoom(Vector3 point) {
        Vector2 pt = Utils.To2D(point);
        if (!Utils.PtInBBox(pt, outlineMin, outlineMax, eps)) {
            return false;
        }
        if (Utils.PtInPolygon(pt, outlineIntoOpenings, eps) == InOutEnum.OUT) {
            return false;
        }
        for (ArchRoom child = firstChild; child != null; child = child.nextChild) {
            if (Utils.PtInPolygon(pt, child.outlineIntoOpenings, eps) == InOutEnum.IN) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Strictly longest side; on ties the first side in ring order wins, and null means the room
    /// has no sides.
    /// </summary>
    public WallSide GetLongestWallSideInRoom() {
        float maxLength = 0f;
        WallSide longest = null;
        WallSide side = null;
        while ((side = ForEachWallSide(side)) != null) {
            if (side.Length() > maxLength) {
                maxLength = side.Length();
                longest = side;
            }
        }
        return longest;
    }

    /// <summary>
    /// Takes the longest parallel collinear run of walls as height and the longest run across it as
    /// width, swapping the two when the first run lies along x.
    /// </summary>
    public void GetRoomDimensionOld(out float width, out float height) {
        width = 0f;
        height = 0f;
        List<WallSide> parallelWalls = ParallelCollinearWalls();
        if (parallelWalls == null) {
            return;
        }
        height = TotalLenghtofWalls(parallelWalls);
        List<WallSide> perpendicularWalls = PerpendicularCollinearWalls(parallelWalls[0].GetWallVec());
        if (perpendicularWalls == null) {
            return;
        }
        width = TotalLenghtofWalls(perpendicularWalls);
        if (Utils.AlmostParallel(Vector3.right, parallelWalls[0].dir, eps)) {
            Utils.Swap(ref width, ref height);
        }
    }

    /// <summary>
    /// Shifts the saved points once after a room move. It then measures the horizontal and vertical
    /// lines through their start points. Example: a horizontal line of 6 longer than a vertical one
    /// of 4 moves the vertical line along the horizontal line to where it spans further, and the
    /// horizontal line is kept.
    /// </summary>
    public void GetRoomDimension(out float width, out float height) {
        if (!isInterior) {
            width = 0f;
            height = 0f;
            return;
        }
        if (MovingRoom.roomHasMoved) {
            vLineLastSavedPos += MovingRoom.movingOffset;
            hLineLastSavedPos += MovingRoom.movingOffset;
            vLineLastKnownGoodPos += MovingRoom.movingOffset;
            hLineLastKnownGoodPos += MovingRoom.movingOffset;
            MovingRoom.roomHasMoved = false;
        }
        Vector3 startPt = GetValidStartPtOfDimensions();
        Vector3 hStart = hasLastSavedPoints && IsPointInRoom(hLineLastSavedPos) ? hLineLastSavedPos : startPt;
        Vector3 vStart = hasLastSavedPoints && IsPointInRoom(vLineLastSavedPos) ? vLineLastSavedPos : startPt;
        GetDimensionLineEndPoints(out hPts, hStart, Vector3.right);
        GetDimensionLineEndPoints(out vPts, vStart, Vector3.forward);
        hLength = (hPts[1] - hPts[0]).magnitude;
        vLength = (vPts[1] - vPts[0]).magnitude;
        if (hLength > vLength) {
            vStart = GetLongestPerpendicularIsectPt(hPts, vStart, Vector3.forward);
            GetDimensionLineEndPoints(out vPts, vStart, Vector3.forward);
        } else {
            hStart = GetLongestPerpendicularIsectPt(vPts, hStart, Vector3.right);
            GetDimensionLineEndPoints(out hPts, hStart, Vector3.right);
        }
        width = (hPts[1] - hPts[0]).magnitude;
        height = (vPts[1] - vPts[0]).magnitude;
    }

    /// <summary>
    /// Arms the apply step by clearing entered, and parents the button to the selection menu.
    /// Toggle buttons there are hidden a frame later, after the menu has settled.
    /// </summary>
    public void CreateApplyButton() {
        entered = false;
        applyIgnoreButton = Instantiate(Resources.Load("UI/ApplyButton", typeof(GameObject))) as GameObject;
        SelectionMenuManager selectionMenuManager = SelectionMenuManager.Instance;
        applyIgnoreButton.transform.SetParent(selectionMenuManager.transform.GetChild(0).GetChild(0));
        Utils.CallMethodNextFrame(() => {
            HideOtherButtons(selectionMenuManager.transform.GetChild(0).GetChild(0));
        });
    }

    private void HideOtherButtons(Transform parent) {
        foreach (Transform child in parent) {
            if (child.GetComponent<APEXToggle>() != null) {
                child.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Runs on any pointer-down once armed. It saves the last-known-good line positions,
    /// re-measures both lines and writes new metric values to metric labels whose stored text
    /// differs. Each change is recorded for undo and marked manual.
    /// </summary>
    private void ApplyButtonClicked() {
        if (entered) {
            return;
        }
        entered = true;
        hLineLastSavedPos = hLineLastKnownGoodPos;
        vLineLastSavedPos = vLineLastKnownGoodPos;
        hasLastSavedPoints = true;
        Vector3 startPt = GetValidStartPtOfDimensions();
        Vector3 hStart = hasLastSavedPoints && IsPointInRoom(hLineLastSavedPos) ? hLineLastSavedPos : startPt;
        Vector3 vStart = hasLastSavedPoints && IsPointInRoom(vLineLastSavedPos) ? vLineLastSavedPos : startPt;
        GetDimensionLineEndPoints(out hPts, hStart, Vector3.right);
        GetDimensionLineEndPoints(out vPts, vStart, Vector3.forward);
        hLength = (hPts[1] - hPts[0]).magnitude;
        vLength = (vPts[1] - vPts[0]).magnitude;
        for (int i = 0; i < labels.Count; i++) {
            RoomLabelBase label = labels[i];
            if (label is MetricLabel) {
                if (hLength == 0f) {
                    hLength = label.room.metricDimension.width;
                }
                if (vLength == 0f) {
                    vLength = label.room.metricDimension.height;
                }
                // A zero length falls back to the stored dimension first. Example: 3.456 by 2.1
                // formats as "3.46m x 2.10m" before both texts are parsed and compared.
                string dimensionText = string.Format("{0:0.00m} x {1:0.00m}", hLength, vLength);
                MetricDimension newDimension = MetricDimension.Parse(dimensionText);
                MetricDimension storedDimension = MetricDimension.Parse(label.GetStoredText());
                if (!string.IsNullOrEmpty(dimensionText) && !storedDimension.Equals(newDimension)) {
                    UndoAction.Add(UndoType.ChangeRoomName, label.room.gameObject);
                    label.room.metricDimension = newDimension;
                }
            }
        }
        Utils.Notify(" Updated dimensions and \narrows in Preview Mode", -1f);
        lastRoomArea = netArea;
        hLineLastSavedPos = hLineLastKnownGoodPos;
        vLineLastSavedPos = vLineLastKnownGoodPos;
        hasLastSavedPoints = true;
        CameraController.self.w2dController.StartCoroutineFromMono(Remove(0.1f));
    }

    /// <summary>
    /// Disarms the apply step and destroys the button after the delay, provided the button still
    /// exists.
    /// </summary>
    public IEnumerator Remove(float f) {
        yield return new WaitForSeconds(f);
        if (applyIgnoreButton) {
            entered = false;
            Utils.DestroyObject(applyIgnoreButton, true, false);
        }
    }

    /// <summary>
    /// Picks the side whose clamped nearest point is closest to pt, using squared distances.
    /// </summary>
    public WallSide FindNearestWallSide(Vector3 pt) {
        float sqrDist;
        float minSqrDist = float.MaxValue;
        WallSide side = null;
        WallSide nearest = null;
        while ((side = ForEachWallSide(side)) != null) {
            sqrDist = (side.GetNearestPtClamped(pt) - pt).sqrMagnitude;
            if (sqrDist < minSqrDist) {
                minSqrDist = sqrDist;
                nearest = side;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Steps 1 unit at a time along the reference line from its first point while the test point
    /// stays in the room. The test point is taken whenever the perpendicular line through it is
    /// longer than the one measured at the previous step. The caller's list is not changed, because
    /// refPts is only rebound locally.
    /// </summary>
    public Vector3 GetLongestPerpendicularIsectPt(List<Vector3> refPts, Vector3 isectPt, Vector3 lineDirection) {
        if (!isInterior) {
            return Vector3.zero;
        }
        Vector3 refDir = refPts[1] - refPts[0];
        if (Utils.AlmostZero(refDir, eps)) {
            refDir = Vector3.right;
        }
        Vector3 stepDir = refDir.normalized;
        Vector3 testPt = refPts[0];
        float stepSize = 1f;
        GetDimensionLineEndPoints(out refPts, isectPt, lineDirection);
        float lastLength = (refPts[1] - refPts[0]).magnitude;
        do {
            if ((refPts[1] - refPts[0]).magnitude > lastLength) {
                isectPt = testPt;
            }
            testPt += stepSize * stepDir;
            refDir = refPts[1] - refPts[0];
            lastLength = refDir.magnitude;
            GetDimensionLineEndPoints(out refPts, testPt, lineDirection);
        } while (IsPointInRoom(testPt));
        return isectPt;
    }

    /// <summary>
    /// Intersects the longest side with the longer of its neighbours, then moves 2 units from that
    /// corner toward a point in the room. The moved corner is used if it lies on the floor mesh;
    /// otherwise the point in the room is used.
    /// </summary>
    public Vector3 GetValidStartPtOfDimensions() {
        float insetDistance = 2f;
        Vector3 cornerPt;
        WallSide longestSide = GetLongestWallSideInRoom();
        if (longestSide == null) {
            return Vector3.zero;
        }
        WallSide neighbourSide = longestSide.nextInRoom;
        if (neighbourSide.Length() < longestSide.prevInRoom.Length()) {
            neighbourSide = longestSide.prevInRoom;
        }
        Vector3 ptInRoom = GetPtInRoom();
        if (longestSide.GetIntersectionPt(out cornerPt, WhichEnd.Start, neighbourSide, null, MayExtend.Both, 0f, 0f)) {
            Vector3 dir = ptInRoom - cornerPt;
            dir.Normalize();
            cornerPt += dir * insetDistance;
            if (IsPointInFlatMesh(cornerPt)) {
                return cornerPt;
            }
        }
        return ptInRoom;
    }

    /// <summary>
    /// Extends a line through pt in the given direction to the room outline, with island outlines
    /// as holes. For the two axis directions, one end's cross coordinate is copied to the other, so
    /// the line is exactly horizontal or vertical.
    /// </summary>
    public void GetDimensionLineEndPoints(out List<Vector3> isecPts, Vector3 pt, Vector3 direction) {
        if (!isInterior) {
            isecPts = new List<Vector3>();
            return;
        }
        List<Vector2[]> holes = new List<Vector2[]>();
        for (ArchRoom child = firstChild; child != null; child = child.nextChild) {
            holes.Add(child.outlineIgnoreOpenings);
        }
        Vector2 start, end;
        Utils.GetExtentsInPolygon(out start, out end, Utils.To2D(pt), Utils.To2D(direction), outlineIgnoreOpenings, holes, eps);
        if (direction == Vector3.right) {
            start.y = end.y;
        }
        if (direction == Vector3.forward) {
            start.x = end.x;
        }
        isecPts = new List<Vector3> { Utils.To3D(start, 0f), Utils.To3D(end, 0f) };
    }

    /// <summary>
    /// Uses the wall vecs of firstSide's room and returns the longest collinear run, or null when
    /// there is no first side or owner.
    /// </summary>
    public List<WallSide> ParallelCollinearWalls() {
        if (firstSide == null || firstSide.room == null) {
            return null;
        }
        List<WallVec> wallVecs = firstSide.room.GetAllWallVecs();
        return CollinearWalls(wallVecs);
    }

    /// <summary>
    /// Keeps only the vecs not parallel to wallVec within eps, then returns the longest collinear
    /// run among them.
    /// </summary>
    public List<WallSide> PerpendicularCollinearWalls(WallVec wallVec) {
        if (firstSide == null) {
            return null;
        }
        List<WallVec> allWallVecs = firstSide.room.GetAllWallVecs();
        List<WallVec> perpendicular = new List<WallVec>();
        foreach (WallVec other in allWallVecs) {
            if (wallVec != null && other != null && !Utils.AlmostParallel(other.dir, wallVec.dir, eps)) {
                perpendicular.Add(other);
            }
        }
        return CollinearWalls(perpendicular);
    }

    /// <summary>
    /// For each start side, follows ParallelNextInRoom until it wraps or ends, summing the side
    /// lengths, and keeps a copy of the longest run. A strictly greater length is needed to replace
    /// the current best.
    /// </summary>
    private List<WallSide> CollinearWalls(List<WallVec> walls) {
        List<WallSide> longestRun = null;
        List<WallSide> run = new List<WallSide>();
        float longestLength = 0f;
        for (int i = 0; i < walls.Count; i++) {
            run.Clear();
            WallSide startSide = walls[i].wallSide;
            if (startSide == null) {
                continue;
            }
            WallSide side = startSide;
            do {
                run.Add(side);
                side = side.ParallelNextInRoom(true);
            } while (side != null && side != startSide);
            float length = TotalLenghtofWalls(run);
            if (length > longestLength) {
                longestRun = new List<WallSide>(run);
                longestLength = length;
            }
        }
        return longestRun;
    }

    private float TotalLenghtofWalls(List<WallSide> walls) {
        float total = 0f;
        foreach (WallSide side in walls) {
            total += side.Length();
        }
        return total;
    }

    /// <summary>
    /// While the floor is hidden, the cached floor copy is checked instead of floorObj.
    /// </summary>
    public bool IsMeshExisting(out Mesh mesh) {
        MeshFilter meshFilter;
        if (IsFloorHidden()) {
            meshFilter = cachedRoomFloor.GetComponent<MeshFilter>();
        } else {
            meshFilter = floorObj.GetComponent<MeshFilter>();
        }
        mesh = meshFilter.sharedMesh;
        return mesh != null;
    }

    /// <summary>
    /// A triangle counts as irregular; a four-sided room without diagonal sides does not. A room
    /// without sides returns false.
    /// </summary>
    public bool IsIrregularRoom() {
        int numSides = 0;
        WallSide side = firstSide;
        bool hasDiagonal = false;
        do {
            if (side == null) {
                return false;
            }
            if (side.IsDiagonal()) {
                hasDiagonal = true;
            }
            numSides++;
            side = side.NextInRoom();
        } while (side != null && side != firstSide);
        return numSides != sidesOfRegularRooms || hasDiagonal;
    }

    /// <summary>
    /// Sets the thickness of every unlocked wall around the room.
    /// </summary>
    public void SetThicknessOfWalls(float thickness) {
        WallSide side = null;
        while ((side = ForEachWallSide(side)) != null) {
            if (!side.wall.isThicknessLocked) {
                side.wall.SetThickness(thickness, AnchorSide.Auto, false, false, null, true, 0f);
            }
        }
    }

    /// <summary>
    /// A name that is empty or contains "exterior" in any case becomes "Room"; any other name is
    /// trimmed.
    /// </summary>
    public static string FixInvalidRoomName(string roomName) {
        string lowered = roomName.ToLower();
        if (string.IsNullOrEmpty(roomName) || lowered.Contains("exterior")) {
            return "Room";
        }
        return roomName.Trim();
    }

    /// <summary>
    /// Copies names, type, offsets, areas, colours, regions, materials and area groups.
    /// floorHeightOffset is set before isInterior, so its setter acts on this room's current
    /// interior state. Reading ceilingAreamesh may create ceiling objects on either room.
    /// </summary>
    public void InheritFrom(ArchRoom fromRoom) {
        if (fromRoom == null) {
            return;
        }
        name = fromRoom.name;
        roomName = fromRoom.roomName;
        floorHeightOffset = fromRoom.floorHeightOffset;
        roomType = fromRoom.roomType;
        isAreaExact = false;
        area = fromRoom.area;
        netArea = fromRoom.netArea;
        isInterior = fromRoom.isInterior;
        jsonRoomColor = fromRoom.jsonRoomColor;
        roomColor = fromRoom.roomColor;
        InheritRegionsFrom(fromRoom);
        CopyAllMaterialsFrom(fromRoom);
        if (fromRoom.floorAreaMesh != null && floorAreaMesh != null) {
            floorAreaMesh.InheritGroups(fromRoom.floorAreaMesh);
        }
        if (fromRoom.ceilingAreamesh != null && ceilingAreamesh != null) {
            ceilingAreamesh.InheritGroups(fromRoom.ceilingAreamesh);
        }
    }

    /// <summary>
    /// Adds or removes this room's floor mesh and related meshes in selectingGroup. toggle flips
    /// the current membership; otherwise nothing happens when the state already matches. Unless
    /// inBackground is set, the 2D elements and the sidebar totals of affected groups are
    /// refreshed.
    /// </summary>
    public void SelectRelatedAreas(AreaModule.AreaGroup selectingGroup, bool doSelect = false, bool toggle = false, bool inBackground = false) {
        AreaModule.Area2DElements elements = MainSystem.area2D.structure.elements;
        if (elements == null && !inBackground) {
            return;
        }
        AreaModule.AreaMesh floorMesh = floorAreaMesh;
        bool isIncluded = selectingGroup.IncludesMesh(floorMesh);
        if (toggle) {
            doSelect = !isIncluded;
        } else if (doSelect == isIncluded) {
            return;
        }
        AreaModule.RoomRelatedObjects relatedObjects = new AreaModule.RoomRelatedObjects(this);
        relatedObjects.Populate(false);
        IEnumerable<AreaModule.AreaMesh> relatedMeshes = relatedObjects.all;
        selectingGroup.AddToGroup(floorMesh);
        var sideSelections = AreaModule.ExplicitSideSelections.GetResult(this, relatedMeshes);
        AreaModule.AreaGroupController groupController = MainSystem.areaGroups;
        groupController.AddOrRemoveMesh(floorMesh, doSelect, selectingGroup);
        HashSet<AreaModule.AreaGroup> affectedGroups = AreaModule.SelectionResolver.ResolveMeshGroups(relatedMeshes, sideSelections);
        if (!inBackground) {
            bool isContained = false;
            foreach (AreaModule.AreaMesh mesh in relatedMeshes) {
                isContained = mesh.IsContainedInGroup(selectingGroup);
                elements.OnClickArea(mesh, isContained, selectingGroup, false);
            }
            isContained = floorMesh.IsContainedInGroup(selectingGroup);
            elements.OnClickArea(floorMesh, isContained, selectingGroup, true);
            foreach (AreaModule.AreaGroup group in affectedGroups) {
                MainSystem.area2D.sideBar.FindGroupView(group).SetArea(group.totalArea, "m²");
            }
            if (!groupController.hasActiveLayers) {
                MainSystem.area2D.sideBar.RemoveTick();
            }
        }
    }

    /// <summary>
    /// Does nothing when SetRoomType declines. Otherwise it applies the type's ceiling visibility,
    /// wall preferences, materials and outdoor flag, and resets openedRoomSettings when the type
    /// changes. Area groups named by types that list this exact room name replace the floor mesh's
    /// assigned groups.
    /// </summary>
    public void ApplyRoomTypePreferences() {
        if (!SetRoomType()) {
            return;
        }
        if (roomType != null) {
            ShowCeiling(roomType.hasCeiling, true);
            preferredWallThickness = roomType.wallThickness;
            preferredWallHeight = roomType.wallHeight;
            isOutdoor = roomType.isOutdoor;
            if (previewsRoomType != roomType.name) {
                openedRoomSettings = false;
                previewsRoomType = roomType.name;
            }
        }
        ApplyWallPreferences();
        UpdateMaterialsFromRoomType();
        AreaModule.AreaGroup[] relatedGroups = FindRelatedAreaGroup(roomName);
        if (relatedGroups.Length != 0) {
            floorAreaMesh.RemoveAllAssignedGroups();
            foreach (AreaModule.AreaGroup group in relatedGroups) {
                SelectRelatedAreas(group, true, false, true);
            }
        }
    }

    /// <summary>
    /// Picks the type with the longest name match, keeping the earlier type on ties. With no match,
    /// roomType becomes null and the method still returns true. It returns false only for exterior
    /// rooms or when no types are configured.
    /// </summary>
    public bool SetRoomType() {
        if (!isInterior) {
            return false;
        }
        RoomType[] roomTypes = MainSystem.userPrefs.roomTypes;
        if (roomTypes == null) {
            return false;
        }
        int bestIndex = -1;
        int bestLength = 0;
        for (int i = 0; i < roomTypes.Length; i++) {
            int matchLength = roomTypes[i].GetRoomNameMatchLength(roomName);
            if (matchLength > bestLength) {
                bestIndex = i;
                bestLength = matchLength;
            }
        }
        roomType = null;
        if (bestIndex >= 0) {
            roomType = roomTypes[bestIndex];
        }
        return true;
    }

    /// <summary>
    /// Locked materials are left alone. Without a type, user defaults are used, and an empty
    /// material id falls back to the basic default material.
    /// </summary>
    public void UpdateMaterialsFromRoomType() {
        jsonRoomColor = roomType != null ? roomType.roomColor : Color.white;
        MaterialReference matRef = GetMaterialRef(MaterialIndex.Floor);
        string materialId;
        Color materialColor;
        if (matRef != null && !HasLockBit(LockMask.FloorMaterial)) {
            if (roomType != null) {
                materialId = roomType.floorMaterial;
                materialColor = roomType.floorMaterialColor;
            } else {
                materialId = MainSystem.userPrefs.defaultFloorMaterial;
                materialColor = MainSystem.userPrefs.defaultFloorMaterialColor;
            }
            if (string.IsNullOrEmpty(materialId)) {
                materialId = BasicMaterial.GetDefault().id;
            }
            matRef.Set(materialId, (Color32)materialColor, null);
            ApplyMaterial(MaterialIndex.Floor);
        }
        matRef = GetMaterialRef(MaterialIndex.Ceiling);
        if (matRef != null && !HasLockBit(LockMask.CeilingMaterial)) {
            if (roomType != null) {
                materialId = roomType.ceilingMaterial;
                materialColor = roomType.ceilingMaterialColor;
            } else {
                materialId = MainSystem.userPrefs.defaultCeilingMaterial;
                materialColor = MainSystem.userPrefs.defaultCeilingMaterialColor;
            }
            if (string.IsNullOrEmpty(materialId)) {
                materialId = BasicMaterial.GetDefault().id;
            }
            matRef.Set(materialId, (Color32)materialColor, null);
            ApplyMaterial(MaterialIndex.Ceiling);
        }
    }

    /// <summary>
    /// Matches room names exactly and case-sensitively. Area names that find no group are dropped
    /// from the result.
    /// </summary>
    private AreaModule.AreaGroup[] FindRelatedAreaGroup(string roomName) {
        RoomType[] roomTypes = MainSystem.userPrefs.roomTypes;
        HashSet<RoomType> matchingTypes = new HashSet<RoomType>();
        foreach (RoomType type in roomTypes) {
            foreach (string typeRoomName in type.roomNames) {
                if (typeRoomName == roomName) {
                    matchingTypes.Add(type);
                    break;
                }
            }
        }
        HashSet<AreaModule.AreaGroup> groups = new HashSet<AreaModule.AreaGroup>();
        foreach (RoomType type in matchingTypes) {
            foreach (string areaName in type.areaNames) {
                AreaModule.AreaGroup group = MainSystem.areaGroups.FindGroup(areaName);
                groups.Add(group);
            }
        }
        CollectionExtensions.RemoveNull(groups);
        return CollectionExtensions.ToArray(groups);
    }

    /// <summary>
    /// Covers island walls too. An unlocked wall whose thickness differs from its preferred
    /// thickness gets its interior/exterior recomputed; an unlocked height is set to the preferred
    /// height.
    /// </summary>
    public void ApplyWallPreferences() {
        if (!isInterior) {
            return;
        }
        WallVec wallVec = null;
        while ((wallVec = ForEachWallVec(wallVec, true)) != null) {
            if (!wallVec.wall.isThicknessLocked && !Utils.AlmostEqual(wallVec.wall.GetPreferredThickness(), wallVec.wall.thickness, eps)) {
                wallVec.NeedInteriorExterior();
            }
            if (!wallVec.wall.isHeightLocked) {
                wallVec.wall.SetInternalHeight(wallVec.wall.GetPreferredHeight(), false, false);
            }
            wallVec.UpdateMaterialsFromRoomType(false);
        }
    }

    /// <summary>
    /// Only interior rooms with a first wall are written. The room is referenced by that wall and
    /// side index, and the field order must match Read. A shallow write stops before holes and
    /// dampness.
    /// </summary>
    public void Write(ApexFormat io, short ioFlags = ApexFormat.isCreating, bool deep = true) {
        if (!isInterior) {
            return;
        }
        if (firstWallVec == null || firstWallVec.wall == null) {
            return;
        }
        io.WriteObjectHeader(Token.Room, ioFlags, gameObject);
        io.WriteObjectRef(firstWallVec.wall.gameObject);
        io.WriteByte((byte)firstWallVec.sideIndex);
        io.WriteString(roomType == null ? null : roomType.name);
        io.WriteInt((int)lockMask);
        io.WriteBool(isOutdoor);
        io.WriteFloat(preferredWallThickness);
        io.WriteFloat(preferredWallHeight);
        io.WriteBool(isToggleRoomName);
        io.WriteBool(isToggleDimension);
        io.WriteColor(roomColor);
        io.WriteColor(jsonRoomColor);
        io.WriteBool(IsFloorHidden());
        io.WriteBool(IsCeilingHidden());
        io.WriteFloat(floorHeightOffset);
        io.WriteFloatArray(photoAspectRatios);
        io.Write(ref materialRefs);
        io.WriteBool(isMeasurementManuallyEdited);
        io.WriteFloat(metricDimension.width);
        io.WriteFloat(metricDimension.height);
        io.WriteBool(hasUserPositionedLabel);
        io.WriteVector2(roomLabelPlacement, true);
        io.WriteFloat(roomLabelAngle);
        io.WriteFloat(roomLabelScale);
        io.WriteBool(isUserResized);
        AreaModule.AreaMesh.WriteGroupIDs(io, floorAreaMesh);
        AreaModule.AreaMesh.WriteGroupIDs(io, ceilingAreamesh);
        AreaModule.AreaMesh.WriteGroupIDs(io, unusableAreaMesh);
        io.WriteVector3(hLineLastSavedPos, true);
        io.WriteVector3(vLineLastSavedPos, true);
        io.WriteBool(hasLastSavedPoints);
        io.WriteObjectId(ceilingObj, ApexStreamer.DataType.ObjectId);
        io.WriteBool(openedRoomSettings);
        BuildingRegion.WriteRegions(io, this);
        // With deep false, holes and dampness markers are left out of the written record.
        if (!deep) {
            return;
        }
        HoleObject.WriteHoles(io, customFloorHoles, ioFlags);
        HoleObject.WriteHoles(io, customCeilingHoles, ioFlags);
        foreach (DampnessObject dampness in dampnessList) {
            dampness.Write(io, ioFlags);
        }
    }

    /// <summary>
    /// Finds the existing room through the wall reference and side index rather than creating one;
    /// null means no such room. Later fields are read only for file versions that wrote them, and
    /// each missing field keeps its current value.
    /// </summary>
    public static GameObject Read(ApexFormat io, short ioFlags = ApexFormat.isCreating) {
        WallJoint.UpdateAll();
        WallVec.CheckChangedConnections();
        ioFlags = (short)Utils.ClearBits(ioFlags, ApexFormat.creationMask);
        ioFlags = (short)Utils.SetBits(ioFlags, ApexFormat.isCreating);
        string readName;
        int netId;
        io.ReadObjectHeader(ioFlags, out readName, out netId);
        if (Utils.HasBit(ioFlags, ApexFormat.isDeleting)) {
            io.skipNextGroup = true;
        }
        GameObject wallObj;
        io.ReadObjectRef(out wallObj, "Find room's wall reference", null, false);
        if (wallObj == null) {
            return null;
        }
        int sideIndex = io.ReadByte("sideIdx");
        Wall wall = wallObj.GetComponent<Wall>();
        if (wall == null || sideIndex < 0 || sideIndex > 1) {
            return null;
        }
        WallVec wallVec = wall.wallVecs[sideIndex];
        if (wallVec == null) {
            return null;
        }
        ArchRoom room = wallVec.room;
        if (room == null) {
            return null;
        }
        Multiplayer.SetNetId(room.gameObject, netId);
        room.isInterior = true;
        room.roomName = readName;
        // Files before version 44 lack the type name, so the type is recomputed from the room
        // name.
        if (io.version >= 44) {
            string roomTypeName = io.ReadString("roomType");
            room.roomType = null;
            if (!string.IsNullOrEmpty(roomTypeName)) {
                room.roomType = RoomType.Find(roomTypeName);
            }
        } else {
            room.SetRoomType();
        }
        if (io.version >= 18) {
            room.lockMask = (LockMask)io.ReadInt("LockMask");
        }
        if (io.version >= 27) {
            room.isOutdoor = io.ReadBool("isOutdoor");
            room.preferredWallThickness = io.ReadFloat("preferredWallThickness");
            room.preferredWallHeight = io.ReadFloat("preferredWallHeight");
        }
        room.isToggleRoomName = io.ReadBool("isToggleRoomName");
        room.isToggleDimension = io.ReadBool("isToggleDimension");
        if (io.version >= 19) {
            room.roomColor = io.ReadColor();
        }
        if (io.version >= 33) {
            room.jsonRoomColor = io.ReadColor();
        }
        if (io.version >= 15) {
            // undoable false keeps loading out of the area tracker; an already open undo action
            // still records it.
            room.ShowFloor(!io.ReadBool("isFloorHidden"), false);
            room.ShowCeiling(!io.ReadBool("isCeilingHidden"), false);
        }
        room.floorHeightOffset = io.ReadFloat("floorHeightOffset");
        room.photoAspectRatios = io.ReadFloatArray("photoAspectRatios");
        io.Read(ref room.materialRefs, false);
        room.ApplyAllMaterials();
        if (io.version >= 8) {
            bool manuallyEdited = io.ReadBool("isMeasurementManuallyEdited");
            float width = io.ReadFloat("metricDimension.width");
            float height = io.ReadFloat("metricDimension.height");
            MetricDimension dimension = new MetricDimension { width = width, height = height };
            // The setter marks the measurement manual, so the saved flag is restored right after
            // it.
            room.metricDimension = dimension;
            room.isMeasurementManuallyEdited = manuallyEdited;
        }
        if (io.version >= 10) {
            bool userPositioned = io.ReadBool("hasUserPositionedLabel");
            Vector2 placement = io.ReadVector2("roomLabelPlacement", true);
            // The placement is read even when unused, to keep the stream aligned.
            if (userPositioned) {
                room.SetLabelPlacement(placement, false);
            }
        }
        if (io.version >= 17) {
            room.SetLabelAngle(io.ReadFloat("roomLabelAngle"), false);
            room.SetLabelScale(io.ReadFloat("roomLabelScale"), false);
        }
        if (io.CanLoad(AppVersion.ROOM_SCALE_RETAIN) && io.ReadBool("isUserResized")) {
            room.SetAsUserResized();
        }
        if (AREA_VERSIONS.CanLoadV1(io.version)) {
            MainSystem.areaGroups.RequestFloorAssign(room.floorAreaMesh, AreaModule.AreaMesh.ReadGroupIDs(io));
        }
        if (AREA_VERSIONS.CanLoadV1_1(io.version)) {
            MainSystem.areaGroups.RequestCeilingAssign(room, AreaModule.AreaMesh.ReadGroupIDs(io));
        }
        if (io.CanLoad(29)) {
            MainSystem.areaGroups.RequestUnusableSpace(room, AreaModule.AreaMesh.ReadGroupIDs(io));
        }
        if (io.version >= 32) {
            room.hLineLastSavedPos = io.ReadVector3("hLineLastSavedPos", true, true);
            room.vLineLastSavedPos = io.ReadVector3("vLineLastSavedPos", true, true);
            room.hasLastSavedPoints = io.ReadBool("hasLastSavedPoints");
            room.hLineLastKnownGoodPos = room.hLineLastSavedPos;
            room.vLineLastKnownGoodPos = room.vLineLastSavedPos;
            room.hasLastKnownGoodPoints = room.hasLastSavedPoints;
        }
        // The ceiling object must exist before its saved object id can be attached to it.
        room.CreateCeilingObject();
        if (io.version >= 38) {
            io.ReadObjectId(room.ceilingObj);
        }
        if (io.version >= 41) {
            room.openedRoomSettings = io.ReadBool("openedRoomSettings");
        }
        if (io.version >= 45) {
            BuildingRegion.ReadRegions(io, room);
        }
        return room.gameObject;
    }

    /// <summary>
    /// Draws the low-ceiling outlines at the given height for inspection.
    /// </summary>
    public void DebugDrawLowCeiling(float height, bool wantAreaAbove = false) {
        List<List<Vector3>> polygons = CreateLowCeilingPolygons(height, false, wantAreaAbove, true);
        if (polygons == null) {
            return;
        }
        for (int i = 0; i < polygons.Count; i++) {
            Utils.DebugDrawPoly(polygons[i].ToArray(), new Color(0.17f, 0.57f, 1f), 0f, null, false);
        }
    }

    /// <summary>
    /// Labels each accessible room with its breadth-first depth.
    /// </summary>
    public static void ShowAccessibleDepths() {
        if (CameraController.self.currentStorey == null) {
            return;
        }
        for (int i = 0; i < accessibleRooms.Count; i++) {
            ArchRoom room = accessibleRooms[i];
            Utils.DebugDrawText(room.GetPtInRoom(), "Depth " + room.accessibleDepth, Color.magenta, 0f, null);
        }
    }

    /// <summary>
    /// Casts the mouse ray onto the y = 0 plane and draws the extents through that point in the
    /// selected or hovered room, along both axes and both diagonals.
    /// </summary>
    public static void ShowMouseExtents() {
        CameraController cc = CameraController.self;
        if (cc.currentStorey == null) {
            return;
        }
        Ray ray = cc.GetCamera().ScreenPointToRay(Input.mousePosition);
        Plane groundPlane = new Plane(Vector3.up, Vector3.zero);
        float distance;
        if (!groundPlane.Raycast(ray, out distance)) {
            return;
        }
        Vector3 mousePt = ray.GetPoint(distance);
        ArchRoom room = cc.GetSelectedRoom(null, true);
        if (room == null) {
            room = cc.currentStorey.FindRoom(mousePt, false, false);
        }
        if (room == null) {
            return;
        }
        Utils.DebugDrawCube(mousePt, null, 0f, null, 0.05f, false);
        Vector2[] directions = {
            new Vector2(1f, 0f),
            new Vector2(0f, 1f),
            new Vector2(1f, 1f).normalized,
            new Vector2(1f, -1f).normalized
        };
        foreach (Vector2 direction in directions) {
            Vector2 min, max;
            Utils.GetExtentsInPolygon(out min, out max, Utils.To2D(mousePt), direction, room.outlineIgnoreOpenings, null, eps);
            Vector3 start = Utils.To3D(min, 0f);
            Vector3 end = Utils.To3D(max, 0f);
            Utils.DebugDrawCube(start, null, 0f, null, 0.05f, false);
            Utils.DebugDrawCube(end, null, 0f, null, 0.05f, false);
            Utils.DebugDrawLine(start, end, null, 0f, null, false);
        }
    }

    /// <summary>
    /// Assigns an id only when the id is not positive: one more than the largest in the list, or 1
    /// for an empty list. Example: ids 1, 2 and 5 give 6.
    /// </summary>
    public void AttachDampness(DampnessObject dampObj) {
        if (dampObj.dampnessData.id <= 0) {
            dampObj.dampnessData.id = dampnessList.Count == 0 ? 1 : dampnessList.Max(x => x.dampnessData.id) + 1;
        }
        dampObj.UpdateIdNumber();
        dampnessList.Add(dampObj);
    }

    /// <summary>
    /// Iterates over a copy, so every entry with the id can be removed during the loop.
    /// </summary>
    public void RemoveDampness(int id) {
        foreach (DampnessObject dampness in dampnessList.ToArray()) {
            if (dampness.dampnessData.id == id) {
                Debug.Log("Removed something from damp");
                dampnessList.Remove(dampness);
            }
        }
    }

    /// <summary>
    /// Destroys each marker's object before clearing the list.
    /// </summary>
    public void RemoveAllDampness() {
        foreach (DampnessObject dampness in dampnessList) {
            UnityEngine.Object.Destroy(dampness.gameObject);
        }
        dampnessList.Clear();
    }
}
