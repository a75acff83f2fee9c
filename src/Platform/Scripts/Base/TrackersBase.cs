/*
 * Keeps static registries that pair scene components (walls, openings, doors, windows, stairs,
 * kitchen benches, columns, beams, placed objects, rooms and wall joints) with a SceneElement, and
 * records per-element state for selection, movement, pending updates, room renames and updated
 * openings. Each Create method goes through TryAddItem, which makes a SceneElement only for an
 * unseen component and reports it to the shared elementList tracker. Each Destroy method goes
 * through TryRemoveElement, which reports the element back to that same tracker. Selection and
 * movement each use their own ComponentTracker, while updates, renames and opening changes are
 * plain hash sets. ClearState and OnSceneDeleted reset the trackers and those sets but leave the
 * component-to-element dictionaries in place.
 */
using System.Collections.Generic;
using Walkthrough2D;

public static class SceneTrackers
{
    #region Track State Created/Destroyed SceneElement
    /// <summary>
    /// Shared by every category through the helper methods, so created and destroyed cover all
    /// kinds of element together; DestroyAllWallJoint also reports to it directly.
    /// </summary>
    private static ComponentTracker<SceneElement> elementList = new ComponentTracker<SceneElement>();

    private static readonly SceneElement[] EMPTY = new SceneElement[0];
    public static HashSet<SceneElement> created
    {
        get { return elementList.addedItems; }
    }
    public static HashSet<SceneElement> destroyed
    {
        get { return elementList.removeItem; }
    }

    #region Wall

    /// <summary>
    /// One entry per wall, whose value is the SceneElement made the first time CreateWall saw that
    /// wall; every category dictionary below follows the same pattern.
    /// </summary>
    private static Dictionary<Wall, SceneElement> walls = new Dictionary<Wall, SceneElement>();

    /// <summary>
    /// Returns null when the wall was never created or has since been destroyed, so callers must
    /// check the result.
    /// </summary>
    public static SceneElement GetWall(Wall source)
    {
        return walls.TryGetElement(source);
    }

    public static void CreateWall(Wall source)
    {
        SceneElement element;
        // A second CreateWall for the same wall gets false here, so no second element is made and
        // the wall is not added again.
        if (walls.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyWall(Wall source)
    {
        // Destroying a wall that is not tracked, or passing null, returns false and changes
        // nothing.
        walls.TryRemoveElement(source);
    }

    #endregion

    #region Opening

    private static Dictionary<Opening, SceneElement> openings = new Dictionary<Opening, SceneElement>();

    public static SceneElement GetOpening(Opening source)
    {
        return openings.TryGetElement(source);
    }
    public static IEnumerable<Opening> GetAllOpenings()
    {
        // Hands out the dictionary's live key collection: creating or destroying an opening while
        // a caller enumerates it throws InvalidOperationException.
        return openings.Keys;
    }
    public static void CreateOpening(Opening source)
    {
        SceneElement element;
        if (openings.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyOpening(Opening source)
    {
        openings.TryRemoveElement(source);
    }

    #endregion

    #region Door

    private static Dictionary<Door, SceneElement> doors = new Dictionary<Door, SceneElement>();

    public static SceneElement GetDoor(Door source)
    {
        return doors.TryGetElement(source);
    }

    public static void CreateDoor(Door source)
    {
        SceneElement element;
        if (doors.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyDoor(Door source)
    {
        doors.TryRemoveElement(source);
    }

    #endregion

    #region Window

    private static Dictionary<Window, SceneElement> windows = new Dictionary<Window, SceneElement>();

    public static SceneElement GetWindow(Window source)
    {
        return windows.TryGetElement(source);
    }

    public static void CreateWindow(Window source)
    {
        SceneElement element;
        if (windows.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyWindow(Window source)
    {
        windows.TryRemoveElement(source);
    }

    #endregion

    #region Stairs

    private static Dictionary<Stairs, SceneElement> stairs = new Dictionary<Stairs, SceneElement>();

    public static SceneElement GetStairs(Stairs source)
    {
        return stairs.TryGetElement(source);
    }

    public static void CreateStairs(Stairs source)
    {
        SceneElement element;
        if (stairs.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyStair(Stairs source)
    {
        stairs.TryRemoveElement(source);
    }

    #endregion

    #region Kitchen Benches

    private static Dictionary<KitchenBench, SceneElement> kitchenBenches = new Dictionary<KitchenBench, SceneElement>();

    public static SceneElement GetKitchenBench(KitchenBench source)
    {
        return kitchenBenches.TryGetElement(source);
    }

    public static void CreateBench(KitchenBench source)
    {
        SceneElement element;
        if (kitchenBenches.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyBench(KitchenBench source)
    {
        kitchenBenches.TryRemoveElement(source);
    }

    #endregion

    #region Column

    private static Dictionary<Column, SceneElement> columns = new Dictionary<Column, SceneElement>();

    /// <summary>
    /// Same live key view as GetAllOpenings, with the same enumeration rule.
    /// </summary>
    public static IEnumerable<Column> GetAllColumns()
    {
        return columns.Keys;
    }

    public static SceneElement GetColumn(Column source)
    {
        return columns.TryGetElement(source);
    }

    public static void CreateColumn(Column source)
    {
        SceneElement element;
        if (columns.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyColumn(Column source)
    {
        columns.TryRemoveElement(source);
    }

    #endregion

    #region Beam

    private static Dictionary<Beam, SceneElement> beams = new Dictionary<Beam, SceneElement>();

    public static SceneElement GetBeam(Beam source)
    {
        return beams.TryGetElement(source);
    }

    public static void CreateBeam(Beam source)
    {
        SceneElement element;
        if (beams.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyBeam(Beam source)
    {
        beams.TryRemoveElement(source);
    }

    #endregion

    #region Placeobject

    private static Dictionary<ObjectInfo, SceneElement> objects = new Dictionary<ObjectInfo, SceneElement>();

    public static SceneElement GetObject(ObjectInfo source)
    {
        return objects.TryGetElement(source);
    }

    public static void CreateObject(ObjectInfo source)
    {
        SceneElement element;
        if (objects.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyObject(ObjectInfo source)
    {
        objects.TryRemoveElement(source);
    }

    #endregion

    #region Room

    private static Dictionary<ArchRoom, SceneElement> rooms = new Dictionary<ArchRoom, SceneElement>();

    public static SceneElement GetRoom(ArchRoom source)
    {
        return rooms.TryGetElement(source);
    }

    public static void CreateRoom(ArchRoom source)
    {
        SceneElement element;
        if (rooms.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static void DestroyRoom(ArchRoom source)
    {
        rooms.TryRemoveElement(source);
    }

    #endregion

    #region WallJoint

    private static Dictionary<WallJoint, SceneElement> wallJoints = new Dictionary<WallJoint, SceneElement>();

    public static void CreateWallJoint(WallJoint source)
    {
        SceneElement element;
        if (wallJoints.TryAddItem(source, out element))
        {
            element.Add(source);
        }
    }

    public static SceneElement GetWallJoint(WallJoint source)
    {
        return wallJoints.TryGetElement(source);
    }

    /// <summary>
    /// Reports every wall-joint element as removed to the shared tracker, then empties the
    /// dictionary in one step. Clear has to come after the loop, because changing the dictionary
    /// while enumerating Values would throw.
    /// </summary>
    public static void DestroyAllWallJoint()
    {
        foreach (var element in wallJoints.Values)
        {
            elementList.RemovedComponent(element);
        }
        wallJoints.Clear();
    }

    public static void DestroyWallJoint(WallJoint source)
    {
        wallJoints.TryRemoveElement(source);
    }

    #endregion

    #region TRACKERS DICTIONNARY HELPERS
    /// <summary>
    /// Creates a SceneElement only for a source not yet in the dictionary. For example, calling
    /// CreateDoor twice with one door yields one element, and the second call gets false. The
    /// source must not be null, since ContainsKey throws ArgumentNullException on a null key.
    /// </summary>
    private static bool TryAddItem<T>(this Dictionary<T, SceneElement> pairs, T source, out SceneElement result)
    {
        result = null;
        if (pairs.ContainsKey(source)) return false;

        result = SceneElement.Create();
        pairs.Add(source, result);
        // The new element is registered before the caller adds the source to it, so it counts as
        // created even before it holds its component.
        elementList.AddComponent(result);
        return true;
    }

    private static bool TryRemoveElement<T>(this Dictionary<T, SceneElement> pairs, T source)
    {
        // Guards the null key, which would otherwise make TryGetValue throw ArgumentNullException.
        if (source == null) return false;

        SceneElement target;
        if (pairs.TryGetValue(source, out target))
        {
            // The entry is dropped before the element is reported, so after this the source no
            // longer resolves through the Get methods.
            pairs.Remove(source);
            elementList.RemovedComponent(target);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Yields null for a missing key instead of throwing, which is what every Get method relies on.
    /// </summary>
    private static SceneElement TryGetElement<T>(this Dictionary<T, SceneElement> pairs, T source)
    {
        SceneElement element = null;
        pairs.TryGetValue(source, out element);
        return element;
    }
    #endregion
    #endregion

    #region Track State (De)Selected
    /// <summary>
    /// A separate tracker, so selection's added and removed sets stay independent of the creation
    /// sets above.
    /// </summary>
    private static ComponentTracker<SceneElement> selected = new ComponentTracker<SceneElement>();
    public static HashSet<SceneElement> deselected
    {
        get { return selected.removeItem; }
    }
    public static SceneElement lastSelection
    {
        get; private set;
    }
    public static HashSet<SceneElement> currentSelected
    {
        get { return selected.alive; }
    }

    public static HashSet<SceneElement> hasSelected
    {
        get { return selected.addedItems; }
    }

    /// <summary>
    /// An extension method, so callers can write element.IsSelected(); a null element counts as not
    /// selected.
    /// </summary>
    public static bool IsSelected(this SceneElement element)
    {
        if (element == null) return false;
        return selected.alive.Contains(element);
    }

    /// <summary>
    /// Ignores null; lastSelection moves to this element even when it was already selected.
    /// </summary>
    public static void Select(SceneElement element)
    {
        if (element != null)
        {
            selected.AddComponent(element);
            lastSelection = element;
        }
    }

    public static void Deselect(SceneElement element)
    {
        if (element != null)
        {
            selected.RemovedComponent(element);
        }
        // Runs even for a null element, and then it only matches when lastSelection is already
        // null, which changes nothing.
        if (lastSelection == element)
        {
            lastSelection = null;
        }
    }

    public static void DeselectAll()
    {
        // Walks a copy of the selected set, because each Deselect passes the element to
        // RemovedComponent on this same tracker while the loop runs.
        foreach (var item in selected.alive.ToArray())
        {
            Deselect(item);
        }
        // Set again so lastSelection is null even when nothing was selected.
        lastSelection = null;
    }
    #endregion

    #region Track State Update
    /// <summary>
    /// A plain set rather than a tracker: marking an element twice keeps one entry, and entries
    /// leave only through ClearSets.
    /// </summary>
    private static HashSet<SceneElement> updated = new HashSet<SceneElement>();

    public static IEnumerable<SceneElement> needUpdate
    {
        get { return updated; }
    }

    public static void ForUpdate(SceneElement sceneElement)
    {
        if (sceneElement != null) updated.Add(sceneElement);
    }

    public static bool IsForUpdate(SceneElement sceneElement)
    {
        if (sceneElement == null) return false;
        return updated.Contains(sceneElement);
    }

    #endregion
    #region Track Finger Move
    private static ComponentTracker<SceneElement> movable = new ComponentTracker<SceneElement>();

    /// <summary>
    /// Reads the count of the movable tracker's alive set, which StartMove and EndMove feed.
    /// </summary>
    public static bool HasMovingElement
    {
        get { return movable.alive.Count > 0; }
    }

    public static bool IsMoving(SceneElement element)
    {
        if (element == null) return false;
        return movable.alive.Contains(element);
    }

    public static void StartMove(SceneElement element)
    {
        if (element != null) movable.AddComponent(element);
    }

    public static void EndMove(SceneElement element)
    {
        if (element != null) movable.RemovedComponent(element);
    }
    #endregion

    #region Track Room Name Edit

    /// <summary>
    /// Holds SceneElements, not rooms, so a renamed room is reported through the element that
    /// GetRoom resolves.
    /// </summary>
    static HashSet<SceneElement> renamedRooms = new HashSet<SceneElement>();
    public static IEnumerable<SceneElement> changedRoomName
    {
        get { return renamedRooms; }
    }

    /// <summary>
    /// Only rooms registered through CreateRoom are recorded, and a room without an element is
    /// ignored. A null room throws ArgumentNullException in GetRoom's dictionary lookup.
    /// </summary>
    public static void Rename(ArchRoom archRoom)
    {
        var element = GetRoom(archRoom);
        if (element != null)
        {
            renamedRooms.Add(element);
        }

    }

    #endregion
    /// <summary>
    /// Keyed by Opening components rather than by their SceneElements, unlike the other state sets.
    /// </summary>
    static HashSet<Opening> _updatedOpening = new HashSet<Opening>();

    public static IEnumerable<Opening> updatedOpenings { get { return _updatedOpening; } }

    public static void HasUpdated(Opening opening)
    {
        _updatedOpening.Add(opening);
    }

    /// <summary>
    /// Resets each tracker and every state set. The category dictionaries are kept, so components
    /// stay mapped to their elements.
    /// </summary>
    public static void ClearState()
    {
        movable.ClearState();
        selected.ClearState();
        elementList.ClearState();
        ClearSets();
    }

    /// <summary>
    /// Shared by ClearState and OnSceneDeleted, so both empty the same three sets.
    /// </summary>
    static void ClearSets()
    {
        updated.Clear();
        renamedRooms.Clear();
        _updatedOpening.Clear();
    }

    /// <summary>
    /// If the current scene is new or deleted
    /// old data should be cleared.
    /// </summary>
    public static void OnSceneDeleted()
    {
        // Calls out to the area groups before any local state is reset. Like ClearState it ends
        // with ClearSets, but the trackers get Clean instead of ClearState.
        MainSystem.areaGroups.DeleteOpeningElements();
        movable.Clean();
        elementList.Clean();
        selected.Clean();
        ClearSets();
    }
}
