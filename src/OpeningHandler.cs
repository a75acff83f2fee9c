/*
 * Builds opening descriptors from resource paths and places a new opening on a wall under the
 * mouse. A path containing the door or window folder marker becomes an OpeningCreateData that
 * holds a door, window or empty-opening prototype, a size protocol and a thumbnail, with an empty
 * opening as the fallback when no basic door or window type matches the id. OpeningHandler keeps
 * one pending opening and its data. CreateOrphanOpening makes the opening with no wall.
 * FindGoodPlacement raycasts to a WallSide, and on the first hit it attaches, sizes and clamps the
 * opening and instantiates its object; later hits only move and revalidate it. DropOpening deletes
 * the opening unless its last placement was judged good, then clears all pending state.
 */
using System;
using UnityEngine;

/// <summary>
/// Instances come only from the static factories, because the constructor is private. The factories
/// shown set at most one of doorPrototype, windowType and openingType, and the Is* properties below
/// rely on that.
/// </summary>
public sealed class OpeningCreateData
{
    private OpeningCreateData()
    {
    }

    /// <summary>
    /// The id is the path with the door folder marker removed. A null return means basicDoors has
    /// no such id, and CreateOpeningDataFromPath then falls back to an empty opening.
    /// </summary>
    public static OpeningCreateData CreateDoor(string path)
    {
        var doorID = OpeningHandler.GetDoorIDFromPath(path);
        var type = ArchDoorTypes.basicDoors.GetType(doorID);
        if (type == null) return null;
        return CreateDoor(type);
    }

    private static OpeningCreateData CreateDoor(ArchDoorPrototype prototype)
    {
        return new OpeningCreateData
        {
            doorPrototype = prototype,
            windowType = null,
            sizeProtocol = prototype.defaultSize,
            thumbnail = prototype.texture2D
        };
    }

    public static OpeningCreateData CreateWindow(string path)
    {
        var windowID = OpeningHandler.GetWindowIDFromPath(path);
        var type = ArchWindowTypes.basicWindows.GetType(windowID);
        if (type == null) return null;
        return CreateWindow(type);
    }

    /// <summary>
    /// A window's size protocol comes from CreateDefaultAxes(1f, 1f). Doors and empty openings
    /// instead take the defaultSize of their prototype.
    /// </summary>
    private static OpeningCreateData CreateWindow(ArchWindowPrototype type)
    {
        return new OpeningCreateData
        {
            windowType = type,
            doorPrototype = null,
            sizeProtocol = SizeEvaluator.Axes.CreateDefaultAxes(1f, 1f),
            thumbnail = type.texture2D
        };
    }

    public static OpeningCreateData CreateEmptyOpening(string path)
    {
        string doorID = null;
        // The door marker is checked first, so a path containing both markers is read as a door
        // id. A path with neither marker throws.
        if (OpeningHandler.IsDoorPath(path))
            doorID = OpeningHandler.GetDoorIDFromPath(path);
        else if (OpeningHandler.IsWindowPath(path))
            doorID = OpeningHandler.GetWindowIDFromPath(path);

        if (doorID == null)
            throw new Exception("Unable to retrieve id of Empty Opening");

        // The looked-up type is passed straight to the private factory, which reads its
        // defaultSize and texture2D.
        var type = ArchEmptyOpeningTypes.emptyOpenings.GetType(doorID);
        return CreateEmptyOpening(type);
    }

    public ArchDoorPrototype doorPrototype { get; private set; }
    public ArchWindowPrototype windowType { get; private set; }
    public ArchEmptyOpeningPrototype openingType { get; private set; }
    public SizeEvaluator.Axes sizeProtocol { get; private set; }

    public Texture2D thumbnail { get; private set; }
    public bool IsDoor => doorPrototype != null;
    public bool IsWindow => windowType != null;
    /// <summary>
    /// Doors and empty door openings sit on the floor. For empty openings, SetOpeningPlacement
    /// replaces this with its own id comparison.
    /// </summary>
    public bool IsOnFloor => IsDoor || IsEmptyDoor;
    public bool IsEmptyDoor => IsEmptyOpening && openingType == ArchEmptyOpeningTypes.emptyOpenings.doorOpening;
    public bool IsEmptyWindow => IsEmptyOpening && openingType == ArchEmptyOpeningTypes.emptyOpenings.windowOpening;
    public bool IsEmptyOpening => openingType != null;

    public Door.Type doorType
    {
        get
        {
            // Windows and empty openings have no door prototype and report Single.
            if (doorPrototype == null) return Door.Type.Single;
            return doorPrototype.type;
        }
    }

    /// <summary>
    /// This is set by CreateOpeningDataFromPath after the factory returns. GenerateOpening reads it
    /// to tell an empty window opening from an empty door opening.
    /// </summary>
    public string path;

    /// <summary>
    /// AssignTarget sets the opening and protocol that the following static GetHeight call reads,
    /// so the two calls must stay in this order. The centre is the fixed sill plus half the height,
    /// e.g. 1.1 + 1.2 / 2 = 1.7.
    /// </summary>
    public float GetDefaultWindowCenter(Opening opening)
    {
        SizeEvaluator.AssignTarget(opening, sizeProtocol);
        var height = SizeEvaluator.GetHeight();
        return DEFAULT_WINDOW_BOTTOM + height / 2;
    }

    private static OpeningCreateData CreateEmptyOpening(ArchEmptyOpeningPrototype prototype)
    {
        return new OpeningCreateData
        {
            openingType = prototype,
            windowType = null,
            doorPrototype = null,
            sizeProtocol = prototype.defaultSize,
            thumbnail = prototype.texture2D
        };
    }

    public const float DEFAULT_WINDOW_BOTTOM = 1.1f;

    /// <summary>
    /// The height is resolved against a specific wall through the size protocol.
    /// </summary>
    public float GetTargetHeight(Wall wall)
    {
        return sizeProtocol.GetHeight(wall);
    }
}

public class OpeningHandler : MonoBehaviour
{
    /// <summary>
    /// This caches the last CanMoveOpening verdict. It is reset together with createData and
    /// createdOpening.
    /// </summary>
    private bool _isOpeningOnGoodPlacement;
    public OpeningCreateData createData { get; private set; }
    public Opening createdOpening { get; private set; }

    private void Awake()
    {
        createdOpening = null;
    }

    public void GenerateCreateDataObject()
    {
        // The Create* helpers read opening.wall.transform, so the pending opening must already be
        // attached to a wall.
        GenerateOpening(createdOpening, createData);
    }

    /// <summary>
    /// The branches are tried in order door, window, empty. Only empty openings set a sill and
    /// request a wall update here. An empty opening from a window path gets its bottom set to 1.1
    /// before its object is built.
    /// </summary>
    public static void GenerateOpening(Opening opening, OpeningCreateData createData)
    {
        if (createData.IsDoor)
        {
            CreateDoor(opening, createData.doorPrototype);
        }
        else if (createData.IsWindow)
        {
            CreateWindow(opening, createData.windowType);
        }
        else if (createData.IsEmptyOpening)
        {
            if (IsWindowPath(createData.path))
                opening.SetBottom(OpeningCreateData.DEFAULT_WINDOW_BOTTOM);

            CreateEmptyOpening(opening);
            opening.wall.NeedUpdate();
        }
    }

    private static void CreateDoor(Opening opening, ArchDoorPrototype type)
    {
        var wallTransform = opening.wall.transform;
        // The door object is parented under the wall's transform and then set up with no left
        // swing, the hinge at the start, and the given prototype type.
        var door = Multiplayer.Instantiate(ReadIFC.self.doorRootPrefab, "Door", wallTransform, -1)
            .GetComponent<Door>();
        door.geomPrefabPath = "Doors/" + ReadIFC.self.doorGeomPrefab.name;
        door.swingLeft = false;
        door.hingeAtStart = true;
        door.SetType(type);
        opening.AttachOpening(door, true, true);
    }

    private static void CreateWindow(Opening opening, ArchWindowPrototype type)
    {
        var wallTransform = opening.wall.transform;
        var window = Multiplayer.Instantiate(ReadIFC.self.windowPrefab, "Window", wallTransform, -1)
            .GetComponent<Window>();
        opening.AttachOpening(window, true, true);
        // The view update runs after attaching and passes metadata built from the opening, the
        // window type and the window's current mNumPanesX.
        window.RequestViewUpdate(ArchWindowMetadata.Create(opening, type, window.mNumPanesX));
    }

    public static void CreateEmptyOpening(Opening opening)
    {
        var wallTransform = opening.wall.transform;
        var emptyOpening = Multiplayer.Instantiate(ReadIFC.self.emptyOpeningPrefab, "EmptyOpening", wallTransform, -1)
            .GetComponent<EmptyOpening>();
        opening.AttachOpening(emptyOpening, true, true);
        // Colliders are created only after the empty opening is attached to the opening.
        emptyOpening.CreateColliders();
    }

    /// <summary>
    /// Returns the usable face of a wall side in parametric space. x spans the side's start to end,
    /// and y runs from the skirting height up to the higher ceiling minus the cornice. For example,
    /// ceilings of 2.5 and 2.7 with a 0.1 cornice and 0.1 skirting give y from 0.1 to 2.6.
    /// </summary>
    public static Rect GetBorderedWallside(WallSide side)
    {
        var bounds = new Rect();

        var wall = side.wall;
        //the borders of wallside
        var x1 = wall.StoreySpaceToParametric(side.start).x;
        var x2 = wall.StoreySpaceToParametric(side.end).x;

        //The axes of parametric space has the same direction as angle of wall in space. We want to keep negatives when offseting from 'left' border to right border
        if (x1 > x2) Utils.Swap(ref x1, ref x2);

        bounds.xMin = x1;
        bounds.xMax = x2;

        //ceiling will always be higher than floor. 
        var height = Mathf.Max(side.endCeilingHeight, side.startCeilingHeight);
        height -= side.GetCorniceHeight();

        bounds.yMax = height;
        bounds.yMin = side.GetSkirtingHeight();

        return bounds;
    }

    public static void SetOpeningPlacement(Opening opening, OpeningCreateData openingCreateData, float centerDistX,
        float centerDistY)
    {
        // This sets the shared SizeEvaluator target that GetWidth and GetHeight below read.
        SizeEvaluator.AssignTarget(opening, openingCreateData.sizeProtocol);

        // Each axis is applied only when its distance is positive; zero or negative leaves that
        // axis unchanged. For example, a centre of 3 and a width of 0.9 give a start of 2.55 and
        // an end of 3.45.
        if (centerDistX > 0)
        {
            var halfWidth = SizeEvaluator.GetWidth() / 2;
            opening.SetStart(centerDistX - halfWidth);
            opening.SetEnd(centerDistX + halfWidth);
        }

        if (centerDistY > 0)
        {
            var onFloor = openingCreateData.IsOnFloor;
            // For empty openings, only a match with the door opening id counts as being on the
            // floor.
            if (openingCreateData.IsEmptyOpening)
                onFloor = openingCreateData.openingType.id.Equals(ArchEmptyOpeningTypes.emptyOpenings.doorOpening.id);

            var height = SizeEvaluator.GetHeight();
            // Floor openings span from 0 to their height. Others are centred on Y, e.g. a centre
            // of 1.5 and a height of 1.0 give 1.0 to 2.0.
            if (onFloor)
            {
                opening.SetTop(height);
                opening.SetBottom(0);
            }
            else
            {
                var halfHeight = height / 2;
                opening.SetTop(centerDistY + halfHeight);
                opening.SetBottom(centerDistY - halfHeight);
            }
        }
    }

    /// <summary>
    /// Horizontally, the opening is shifted back inside the wall while keeping its width, which is
    /// cut to the wall length if wider. For example, on a 5 m wall, a 1 m opening starting at -0.3
    /// becomes 0 to 1, and one ending at 5.4 becomes 4 to 5.
    /// </summary>
    private static void ClampOpeningOnWall(Opening opening, float targetHeight)
    {
        //xy - aligned to wall placement
        var width = opening.ArcWidth();
        var length = opening.wall.Length();

        if (opening.startDist < 0)
        {
            opening.SetStart(0);
            opening.SetEnd(Mathf.Min(width, length));
        }
        else if (opening.endDist > length)
        {
            opening.SetEnd(length);
            opening.SetStart(Mathf.Max(0, opening.endDist - width));
        }

        var maxHeight = opening.wall.minInternalHeight;
        // Vertically, the top is pulled down only when it exceeds the limit and the opening is
        // shorter than the limit. For example, a min internal height of 2.6 gives a limit of 2.4,
        // and a target height of 2.1 then gives a bottom of 0.3. The bottom never goes below 0.
        maxHeight -= 0.2f; //Min thickness of DOOR

        if (opening.top > maxHeight && opening.Height() < maxHeight)
        {
            opening.SetTop(maxHeight);
            var difference = maxHeight - targetHeight;
            opening.SetBottom(Mathf.Max(0, difference));
        }
    }

    public static void GetDistFromWorldPt(WallSide wallside, Vector3 worldPt, out float distX, out float distY)
    {
        // The point goes from storey space to wall space and then to parametric space. x is the
        // distance along the wall, and y is measured from the wall transform's height.
        var localPt = wallside.wall.StoreyToWallSpace(worldPt);
        var realPt = wallside.wall.WallSpaceToParametric(localPt);

        distX = realPt.x;
        distY = realPt.y - wallside.wall.transform.position.y;
    }

    private void MoveToGoodPlacement(Vector3 worldPt, Opening opening, WallSide side)
    {
        GetDistFromWorldPt(side, worldPt, out var distX, out var distY);
        SetOpeningPlacement(opening, createData, distX, distY);

        // No clamping happens on moves. Validity comes from CameraController and is cached for
        // IsOpeningOnGoodPlacement and DropOpening.
        _isOpeningOnGoodPlacement =
            CameraController.self.CanMoveOpening(opening, side.wall, worldPt);
    }

    public bool IsOpeningOnGoodPlacement =>
        HasCreatedOpening && createdOpening.wall != null && _isOpeningOnGoodPlacement;

    public bool HasCreatedOpening => createdOpening != null;

    private bool IsOpeningAnOrphan => HasCreatedOpening && createdOpening.wall == null;

    public void CreateOrphanOpening(string path)
    {
        var data = CreateOpeningDataFromPath(path);
        CreateOrphanOpening(data);
    }

    /// <summary>
    /// Known door and window ids give typed data. Any other id under a door or window marker
    /// becomes an empty opening, which throws if its id cannot be read. Paths without a marker
    /// throw.
    /// </summary>
    public static OpeningCreateData CreateOpeningDataFromPath(string path)
    {
        OpeningCreateData data = null;
        if (IsDoorPath(path))
            data = OpeningCreateData.CreateDoor(path);
        else if (IsWindowPath(path))
            data = OpeningCreateData.CreateWindow(path);
        if (data == null && IsDoorOrWindowPath(path))
            data = OpeningCreateData.CreateEmptyOpening(path);

        if (data == null) throw new Exception("Invalid path for opening: " + path);

        data.path = path;

        return data;
    }

    private void CreateOrphanOpening(OpeningCreateData data)
    {
        if (data == null)
        {
            Debug.LogWarning("Orphan create data is null");
            return;
        }

        // This throws only while the current pending opening still has no wall. A pending opening
        // that is already on a wall is replaced by the new one.
        if (IsOpeningAnOrphan) throw new Exception("Unable to Create Opening due to another existing opening");

        createData = data;
        // The opening starts with a null wall, which makes it the orphan that FindGoodPlacement
        // attaches on its first wall hit.
        createdOpening = new Opening(null);
        _isOpeningOnGoodPlacement = false;
    }

    public void DropOpening()
    {
        var cameraController = CameraController.self;
        // The insert controller is asked first. Its answer only decides whether createdNewItem is
        // set at the end.
        var handledByInsert = cameraController.poController.HandleInsertDropRequest();

        if (HasCreatedOpening && !IsOpeningOnGoodPlacement)
        {
            createdOpening.Delete();
        }

        createdOpening = null;
        createData = null;
        _isOpeningOnGoodPlacement = false;

        if (!handledByInsert) cameraController.createdNewItem = true;
    }

    public void FindGoodPlacement()
    {
        var cameraController = CameraController.self;
        if (!Physics.Raycast(cameraController.mCamera.ScreenPointToRay(Input.mousePosition),
            out var result)) return;

        WallSide closestWallSide = null;

        // Only colliders tagged WallSide that also carry a WallSide component are accepted; any
        // other hit leaves the opening untouched.
        if (result.collider.tag.Equals("WallSide"))
            closestWallSide = result.collider.GetComponent<WallSide>();

        if (closestWallSide == null) return;

        if (IsOpeningAnOrphan)
        {
            var wall = closestWallSide.wall;
            // The wall is assigned and registered first, because ClampOpeningOnWall and
            // GenerateCreateDataObject read opening.wall.
            createdOpening.wall = wall;
            wall.AddOpening(createdOpening);

            GetDistFromWorldPt(closestWallSide, result.point, out var distX, out var distY);
            SetOpeningPlacement(createdOpening, createData, distX, distY);

            var h = createData.GetTargetHeight(wall);
            ClampOpeningOnWall(createdOpening, h);
            GenerateCreateDataObject();
            // The undo change starts after the object exists, and the bay system is then told a
            // move has begun.
            createdOpening.StartChanging(UndoType.CreateOpening);

            MainSystem.inBayObjects.OnStartMove(createdOpening.bay);
        }
        else
        {
            MoveToGoodPlacement(result.point, createdOpening, closestWallSide);
        }
    }

    public void FindGoodPlacementSketch(Wall wall, WallSide wallSide, Vector3 point)
    {
        // This skips the raycast and the first-attach branch, so the pending opening is only
        // repositioned and revalidated at the given point.
        MoveToGoodPlacement(point, createdOpening, wallSide);
    }

    private const string RES_PATH = "!res";
    public const string WINDOW_FOLDER_PATH = RES_PATH + "-windows/";
    public const string DOOR_FOLDER_PATH = RES_PATH + "-doors/";

    public static bool IsRelatedPath(string path) => path.IsLowerContains(RES_PATH);

    public static bool IsDoorOrWindowPath(string path) => IsDoorPath(path) || IsWindowPath(path);
    public static bool IsDoorPath(string path) => path.IsLowerContains(DOOR_FOLDER_PATH);
    public static bool IsWindowPath(string path) => path.IsLowerContains(WINDOW_FOLDER_PATH);

    /// <summary>
    /// An id is the path with every copy of the folder marker removed, e.g. "!res-windows/A" gives
    /// "A".
    /// </summary>
    public static string GetWindowIDFromPath(string path) => path.Replace(WINDOW_FOLDER_PATH, "");
    public static string GetDoorIDFromPath(string path) => path.Replace(DOOR_FOLDER_PATH, "");
}
