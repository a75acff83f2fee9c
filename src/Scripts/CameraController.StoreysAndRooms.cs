/*
 * Applies user-chosen materials, profiles, variants and stair settings to scene objects, and walks
 * the building's storeys and rooms for navigation and placement queries. The public
 * ApplyMaterial(data, obj) entry counts highlighted objects that already carry a lock bit for the
 * change type and may show a popup asking whether to override them. ApplyMaterialToHighlightedObjs
 * then drops excluded locked objects, hands the change to the highlighter and sets lock bits on
 * what remains. The per-object ApplyMaterial overload dispatches on ApplyType. Storey and room
 * helpers follow linked lists from Storey.lowest through nextAbove, firstRoom and nextRoom, and
 * share currentStorey, currentRoom and the prevApplyTo/prevIncludeLocked/prevUnlocked choice
 * between calls.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
    /// <summary>
    /// Dispatches on data.type to change one object and returns without doing anything when obj or
    /// data is null. When undoable is true, undo state is recorded before the change, either
    /// through UndoAction.Add or by passing an undo type down to the callee.
    /// </summary>
    public void ApplyMaterial(GameObject obj, Material objMaterial, ApplyData data, bool undoable = false)
    {
        if (obj == null || data == null)
            return;

        // The highlight is removed first. Only the final default (skirting profile) branch
        // highlights the object again.
        highlighter.RemoveHighlight(obj);

        UndoType undoType = UndoType.Unknown;

        // Stair part and bench front types get the MATERIAL flag OR'ed in so they enter the
        // HasAny(MATERIAL) branch below. The flag is written into data itself, so the caller's
        // ApplyData keeps it. The == tests match only these exact single values.
        if (data.type == ApplyType.STAIR_STEP || data.type == ApplyType.STAIR_RISER || data.type == ApplyType.STAIR_SUPPORT
            || data.type == ApplyType.BENCH_FRONT ) {
            data.type |= ApplyType.MATERIAL;
        }

        // Door style swap, matched only by the exact DOOR type. An undo entry is added only when
        // the new prefab path differs from the door's current one, so reapplying the same style
        // records nothing.
        if (data.type == ApplyType.DOOR) 
        {
            Door d = obj.GetComponent<Door>();
            if (data.resourcePath != null && d != null) 
            {
                if(undoable && !d.IsSameGeomPrefabPath(data.resourcePath)) {
                    UndoAction.Add(UndoType.DoorStyle, d.gameObject);
                }
                d.ChangeDoorStyle(data.resourcePath);
            } 
        }
        else if (data.HasAny(ApplyType.MATERIAL)) 
        {
            // An explicit material in data takes priority. Otherwise the material is loaded from
            // resourcePath and passed through Utils.GetSafeMaterial. If neither gives a material,
            // the method logs and stops.
            Material material = data.material ?? Utils.GetSafeMaterial(Resources.Load<Material>(data.resourcePath));
            if (material == null) {
                Debug.Log("Apply Material Failed. No Material on ApplyData");
                return;
            }

            // GetSelectedObjectSpecific picks the sub-object the data targets. The casts below try
            // bench, stairs, a geometry material reference, door and finally a raw material, and
            // most matching branches return straight away.
            var selectedObject = GetSelectedObjectSpecific(data, obj);

            // main materials:
            // bench
            var bench = selectedObject as KitchenBench;
            if ( bench != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeMaterial, obj);
                }
                // BasicMaterial.Find maps the Unity material to the bench's material type. The
                // BENCH_TOP flag selects the top, and any other type, such as BENCH_FRONT with
                // MATERIAL added above, sets the sides.
                var mat = BasicMaterial.Find( material );
                if(data.HasAny( ApplyType.BENCH_TOP ))
                    bench.SetTopMaterial( mat );
                else
                    bench.SetSideMaterial( mat );
                return;
            }
            // stairs
            var stairs = selectedObject as Stairs;
            if ( stairs != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeMaterial, obj);
                }
                var mat = BasicMaterial.Find( material );
                // Checked in order: step flag, then riser flag, and anything else sets the support
                // material.
                if(data.HasAny( ApplyType.STAIR_STEP ))
                    stairs.SetStepMaterial( mat );
                else if(data.HasAny( ApplyType.STAIR_RISER))
                    stairs.SetRiserMaterial( mat );
                else
                    stairs.SetSupportMaterial( mat );

            }

            // geometry based
            var geom = GetGeometryObject(obj);
            // GetMaterialReference returns a reference only when the geometry supports one for
            // this type. A non-null reference is updated with the found material and written back
            // through ApplyMaterialReference.
            var matRef = GetMaterialReference(geom, data.type);
            if (matRef != null )
            {
                if (undoable) {
                    // For a skirting, the undo entry is recorded against the skirting's owner
                    // object instead of obj, so that undo acts on the object holding the skirting.
                    var extra = obj;
                    var skirting = selectedObject as Skirting;
                    if(skirting != null)
                        extra = skirting.GetOwnerGameObject();
                    UndoAction.Add(UndoType.ChangeMaterial, extra);
                }

                var mat = BasicMaterial.Find(material);
                matRef.Set(mat, null);
                ApplyMaterialReference(geom, matRef, data.type);
                return;
            }
            
            // door
            var door = selectedObject as Door;
            if (door != null) 
            {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeMaterial, obj);
                }

                door.SetMaterial( material );
                return;
            }

            // generic
            if (objMaterial == null)
            {
                // With no material passed by the caller, the material is looked up from the
                // selected sub-object.
                objMaterial = GetSelectedObjectMaterialSpecific(data, selectedObject);
            }
            if (objMaterial != null)
            {
                // Properties are copied only when Utils.CompareMaterialProperties reports a
                // difference, so applying an identical material adds no undo entry. The copy
                // writes into objMaterial in place, so any renderer that references this same
                // Material instance shows the change.
                if(!Utils.CompareMaterialProperties(objMaterial, material, false, true)) {
                    if(undoable) {
                        UndoAction.Add(UndoType.ChangeMaterial, obj);
                    }
                    objMaterial.CopyPropertiesFromMaterial(material);
                    objMaterial.name = material.name;
                    return;
                }
            }
        }
        else if (data.type == ApplyType.VARIANT)
        {
            // A negative variant index is ignored, and the current variant is not applied again,
            // which also avoids a redundant undo entry.
            if (data.intValue < 0)
                return;

            ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
            if (objInfo != null)
            {
                if(objInfo.currentVariant == data.intValue)
                    return;
                objInfo.ApplyVariant(data.intValue, undoable);
            }
        }
        else if (data.type == ApplyType.BENCH_TOP)
        {
            KitchenBench c = GetKitchenBench(obj);
            if (c != null)
            {
                if(undoable) {
                    undoType = UndoType.BenchTopShape;
                }
                // resourcePath names the edge profile, scaled by ReadIFC.self.profileScale.
                // undoType stays Unknown when undoable is false. RequestGeometryUpdate follows so
                // the bench is rebuilt with the new edge.
                c.edgeShape.SetProfile(data.resourcePath, ReadIFC.self.profileScale, undoType, obj);
                c.RequestGeometryUpdate();
            }
        }
        else if (data.type == ApplyType.BENCH_FRONT) {
            // not relevant
        }
        else if (data.type == ApplyType.STAIR_SUPPORT_TYPE)
        {
            var stairs = GetStairs(obj);
            if ( stairs != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeStairs, obj);
                }
                // intValue is cast directly to the enum, and no range check is made here.
                stairs.supportType  = (StairSupport) data.intValue;
            }
        }
        else if (data.type == ApplyType.STAIR_BENEATH_TYPE)
        {
            var stairs = GetStairs(obj);
            if ( stairs != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeStairs, obj);
                }
                stairs.underType  = (UnderStairs) data.intValue;
            }
        }
        else if (data.type == ApplyType.STAIR_RISER_PRESENCE)
        {
            var stairs = GetStairs(obj);
            if ( stairs != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeStairs, obj);
                }
                // Any non-zero intValue means the stairs have risers.
                stairs.hasRisers  = data.intValue != 0;
            }
        }
        else if (data.type == ApplyType.STAIR_REVERSE)
        {
            var stairs = GetStairs(obj);
            if ( stairs != null ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeStairs, obj);
                }
                stairs.Reverse();
            }
        }
        else if (data.type == ApplyType.STAIR_WINDER_STYLE)
        {
            var stairs = GetStairs(obj);
            // The winder style applies only to winder stairs. intValue 0 selects the unmodified
            // curve, and any other value selects the cornered style.
            if ( stairs != null && stairs.IsWinder() ) {
                if(undoable) {
                    UndoAction.Add(UndoType.ChangeStairs, obj);
                }
                if ( data.intValue == 0 ) {
                    stairs.SetCurveUnmodified();
                } else {
                    stairs.SetCornered();
                }
            }
        }
        else
        {
            // apparently this is the default
            Skirting skirting = GetSelectedObjectSpecific(data, obj) as Skirting;    // a skirting object's or a wall side's
            // A SkirtingObj component on obj itself overrides the skirting found from the
            // selection.
            SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>();
            if (skirtingObj != null)
            {
                skirting = skirtingObj.skirting;
            }

            // The profile is replaced only when its asset path differs, so reapplying the same
            // profile does nothing. extra stays null when not undoable.
            if (skirting != null && skirting.profileAssetPath != data.resourcePath)
            {
                GameObject extra = null;
                if(undoable) {
                    undoType = UndoType.SkirtingShape;
                    extra = skirting.GetOwnerGameObject();
                }
                skirting.SetProfile(data.resourcePath, -1, undoType, extra);
            }

            highlighter.Highlight(obj, true);
        }
    }

    /// <summary>
    /// Entry point for applying to the selection or its similar objects. It returns at once while
    /// the override popup is open, so a second apply cannot start until that popup has closed. A
    /// missing obj falls back to selectedObj.
    /// </summary>
    public void ApplyMaterial(ApplyData data, GameObject obj = null)
    {
        if (data == null || isOverrideLockedPopupOpen)
        {
            return;
        }

        if (obj == null)
        {
            obj = selectedObj;
            if (obj == null)
            {
                Debug.LogError("ApplyMaterial: no selected object");
                return;
            }
        }

        // The highlighter is refreshed before highlightedObjs is read, and the count is taken
        // after the refresh.
        highlighter.HighlightSimilarObjects(false);
        int numObjects = highlighter.highlightedObjs.Count;
        int numLocked = 0;

        // A change of apply-to mode since the last apply resets the remembered choice, so locked
        // objects are counted and asked about again.
        if (mApplyTo != prevApplyTo)
        {
            prevIncludeLocked = true;
            prevUnlocked = null;
        }

        // Locked objects are counted only when the mode changed, or when the last choice excluded
        // locked objects and no unlocked objects are remembered. Each highlighted BaseObject with
        // a lock bit for this type that is not already remembered counts as locked; the rest go
        // into prevUnlocked. For example, 5 highlighted objects with 2 locked give numLocked 2 and
        // the text "2 out of 5".
        if (mApplyTo != prevApplyTo || (!prevIncludeLocked && (prevUnlocked == null || prevUnlocked.Count == 0)))
        {
            if (GetNumSelected() > 1 || mApplyTo != ApplyTo.SINGLE)
            {
                if (prevUnlocked == null)
                {
                    prevUnlocked = new List<BaseObject>();
                }

                for (int i = 0; i < numObjects; i++)
                {
                    GameObject currentObj = highlighter.highlightedObjs[i];
                    if (currentObj == null)
                    {
                        continue;
                    }

                    BaseObject c = currentObj.GetComponent<BaseObject>();
                    if (c == null)
                    {
                        continue;
                    }

                    if (c.GetOwner().HasLockBit(c, data.type) && !prevUnlocked.Contains(c))
                    {
                        numLocked++;
                    }
                    else
                    {
                        prevUnlocked.Add(c);
                    }
                }
            }
        }

        // With nothing locked, the change is applied straight away and carries forward the
        // previous include-locked choice.
        if (numLocked == 0)
        {
            prevApplyTo = mApplyTo;
            data.includeLocked = prevIncludeLocked;
            ApplyMaterialToHighlightedObjs(obj, obj.tag, data);
            return;
        }

        // The flag is set before the popup is shown and is cleared only by onFinishClose. "No"
        // applies while excluding locked objects, and "Yes" includes them. Both store the choice
        // in prevIncludeLocked and prevApplyTo so the next apply in the same mode can skip the
        // question.
        isOverrideLockedPopupOpen = true;
        PopupUtility.PopupParameters p = PopupUtility.CreateParameters();

        p.headerTitle = "Override previous changes";
        p.description = string.Format("{0} out of {1} items were previously changed.\n" +
            "Do you want to override previous changes?", numLocked, numObjects);
        p.btn1Str = "No";
        p.btn2Str = "Yes";

        p.btn1Method = () =>
        {
            QueuedPopupViews.CloseAll();            
            prevApplyTo = mApplyTo;
            data.includeLocked = prevIncludeLocked = false;
            ApplyMaterialToHighlightedObjs(obj, obj.tag, data);
        };
        
        p.btn2Method = () =>
        {
            QueuedPopupViews.CloseAll();
            prevApplyTo = mApplyTo;
            data.includeLocked = prevIncludeLocked = true;
            ApplyMaterialToHighlightedObjs(obj, obj.tag, data);
        };

        p.onFinishClose = () => { isOverrideLockedPopupOpen = false;  };
        PopupUtility.Show(p, false);
    }

    /// <summary>
    /// Performs the multi-object apply. With useLatestColor, the selected object's material
    /// reference is copied and tinted with latestColorSelected, and the resulting material is
    /// stored in data, so every highlighted object receives that same material.
    /// </summary>
    private void ApplyMaterialToHighlightedObjs(GameObject selObj, string tag, ApplyData data)
    {
        Debug.Log("ApplyMaterialToHighlightedObjs: " + highlighter.highlightedObjs.Count + " highlighted objects");
        if ( data.useLatestColor ) {
            var matRef = CopyMaterialReference( selObj, data.type );
            if ( matRef != null ) {
                matRef.color = latestColorSelected;
                matRef.UpdateReference( null );
                data.material = matRef.GetMaterial();
            }
        }

        int numHighlighted = highlighter.highlightedObjs.Count;
        // search true means no pruning: either only one object is highlighted or the user chose to
        // include locked objects.
        bool search = (numHighlighted == 1 || data.includeLocked) ? true : false;

        // Iterates backwards because RemoveAt(n) shifts the later entries, and a forward loop
        // would skip the item after each removed one. An object is dropped only when it is locked
        // for this type and is not in prevUnlocked.
        for (int n = numHighlighted - 1; n >= 0; n--)
        {
            var c = highlighter.highlightedObjs[n];
            if (c == null)
            {
                continue;
            }

            BaseObject x = c.GetComponent<BaseObject>();
            
            if (x == null)
            {
                continue;
            }

            BaseObject w = x.GetOwner();
            if (!search && w.HasLockBit(x, data.type) && prevUnlocked != null && !prevUnlocked.Contains(x))
            {
                highlighter.RemoveHighlight(c);
                highlighter.highlightedObjs.RemoveAt(n);
            }
        }

        // For doors, the door's current material is passed along only when the data is a door
        // material type, otherwise null.
        if (tag == "Door" && data.IsDoorRelated())
        {
            var door = selObj.GetComponent<Door>();
            Material material = data.IsDoorMaterial() ? door.GetMaterial() : null;
            highlighter.ApplyMaterialOnHighlightedObjs(material, data);
        }
        else if(data.IsSkirtingObjRelated()) {
            // For skirting data, the skirting's current material is passed. If selObj has no
            // SkirtingObj component, nothing is applied in this branch.
            SkirtingObj ss = selObj.GetComponent<SkirtingObj>();
            if (ss != null)
            {
                Material material = ss.skirting.GetMaterial();
                highlighter.ApplyMaterialOnHighlightedObjs(material, data);
            }
        }
        else
        {
            highlighter.ApplyMaterialOnHighlightedObjs(null, data);
        }

        
        // The count is read again because pruning above may have shortened the list since
        // numHighlighted was first taken.
        numHighlighted = highlighter.highlightedObjs.Count;

        for (int n = 0; n < numHighlighted; n++)
        {
            GameObject o = highlighter.highlightedObjs[n];
            if (o == null)
            {
                continue;
            }

            BaseObject baseObj = o.GetComponent<BaseObject>();

            if (baseObj == null)
            {
                continue;
            }

            // Every object still highlighted gets the lock bit for this type, so a later group
            // apply counts it as previously changed.
            baseObj.GetOwner().SetLockBit(baseObj, data.type);
        }
    }

    /// <summary>
    /// Picks the room on whichever side of the door's wall the camera is on.
    /// </summary>
    public static ArchRoom FindRoomOfDoor(Door door)
    {
        //just use the camera position for now
        Transform cmt = self.GetCameraTransform();
        int side = door.opening.wall.WhichSideIsPointOn(cmt.position, door.transform.position);
        return door.opening.GetWallSide(side).room;
    }

    /// <summary>
    /// Depth-first walk over targetObject and all its descendants, appending each Door-tagged
    /// object whose Door the room reports as in it. The caller's list is appended to and is not
    /// deduplicated.
    /// </summary>
    static void RoomDoorsRecursiveSearch(List<GameObject> doorSet, ArchRoom room, GameObject targetObject) {
        if (targetObject.CompareTag("Door")) {
            Door d = targetObject.GetComponent<Door>();
            if (d != null && room.IsDoorInRoom(d))
                doorSet.Add(d.gameObject);
        }

        foreach (Transform t in targetObject.transform) {
            RoomDoorsRecursiveSearch(doorSet, room, t.gameObject);
        }

    }

    /// <summary>
    /// The room is taken from the door on selObj, judged by the camera side, and doors are then
    /// collected from under targetObject.
    /// </summary>
    public static void GetAllDoorInRooms(List<GameObject> doorSet, GameObject targetObject, GameObject selObj) {

        ArchRoom selectedDoorRoom = FindRoomOfDoor(selObj.GetComponent<Door>());

        RoomDoorsRecursiveSearch(doorSet, selectedDoorRoom, targetObject);
    }

    /// <summary>
    /// For an EmptyOpening, returns the room on the wall side facing the camera. For any other
    /// object, the parent GameObject is taken as the room and its ArchRoom, which may be null, is
    /// returned.
    /// </summary>
    public ArchRoom GetRoomOfArch(GameObject obj)
    {        
        Opening opening = null;
        Transform cmt = GetCameraTransform();
        EmptyOpening o = obj.GetComponent<EmptyOpening>();
        Vector3 pos = Vector3.zero;

        if (o != null)
        {
            opening = o.opening;
            pos = o.transform.position;
        }
        else
        {
            // stairs are in the room
            GameObject x = obj.transform.parent.gameObject;
            ArchRoom r = x.GetComponent<ArchRoom>();
            return r;
        }

        int side = opening.wall.WhichSideIsPointOn(cmt.position, pos);
        WallSide wallSide = opening.GetWallSide(side);

        if (wallSide != null)
        {
            return wallSide.room;
        }

        //could be a window! ...
        return ForEachRoom(null, false);
    }

    // Iterators over the whole building, storey by storey from the lowest: pass null to start, then the last item; null at the end.

    public ArchRoom ForEachRoom(ArchRoom room, bool includeExterior = false)
    {
        // Resumes after the given room, or starts at the lowest storey's first room, and skips
        // exterior rooms unless asked for them. For example, with storey A holding r1 (interior)
        // and r2 (exterior) and storey B holding r3, the calls return r1, then r3, then null.
        Storey storey = room == null ? Storey.lowest : room.storey;
        room = room == null ? (storey != null ? storey.firstRoom : null) : room.nextRoom;
        while (storey != null)
        {
            for (; room != null; room = room.nextRoom)
            {
                if (includeExterior || room.isInterior) return room;
            }
            storey = storey.nextAbove;
            room = storey != null ? storey.firstRoom : null;
        }
        return null;
    }

    /// <summary>
    /// Same cursor pattern as ForEachRoom with no filter. The while loop skips storeys that have no
    /// walls.
    /// </summary>
    public Wall ForEachWall(Wall wall)
    {
        Storey storey = wall == null ? Storey.lowest : wall.storey;
        wall = wall == null ? (storey != null ? storey.firstWall : null) : wall.nextWall;
        while (wall == null && storey != null)
        {
            storey = storey.nextAbove;
            wall = storey != null ? storey.firstWall : null;
        }
        return wall;
    }

    /// <summary>
    /// Same pattern over placed objects linked through nextInStorey.
    /// </summary>
    public ObjectInfo ForEachObject(ObjectInfo objInfo)
    {
        Storey storey = objInfo == null ? Storey.lowest : objInfo.storey;
        objInfo = objInfo == null ? (storey != null ? storey.firstObject : null) : objInfo.nextInStorey;
        while (objInfo == null && storey != null)
        {
            storey = storey.nextAbove;
            objInfo = storey != null ? storey.firstObject : null;
        }
        return objInfo;
    }

    /// <summary>
    /// room and index are cursor state kept by the caller and updated by each storey's
    /// ForEachDownlight. A null light or null room restarts from the lowest storey, so the caller
    /// must begin with null light, null room and index 0.
    /// </summary>
    public Downlight ForEachDownlight(Downlight light, ref ArchRoom room, ref int index)
    {
        Storey storey = light == null || room == null ? Storey.lowest : room.storey;
        while (storey != null)
        {
            light = storey.ForEachDownlight(light, ref room, ref index);
            if (light != null) return light;
            storey = storey.nextAbove;
        }
        return null;
    }

    public Storey GetStoreyOfObj(GameObject obj)
    {
        // Finds the nearest Storey on obj or any of its ancestors.
        return obj.GetComponentInParent<Storey>();
    }

    public void DisplaySceneName(string newSceneName, int maxChars = 20)
    {
        // An empty name is ignored. A valid name is stored in sceneName, shown in the site menu
        // and toolbar, and the floor name is cleared.
        if (string.IsNullOrEmpty(newSceneName))
        {
            return;
        }

        sceneName = Toolbar.siteMenu.mainTextDisplay.text = newSceneName;
        toolbar.SetSceneName(newSceneName);
        toolbar.SetFloorName(null);
    }

    /// <summary>
    /// Returns null for empty input. With maxChars 10, "Living Room Extension" becomes "Living
    /// Roo...", while a text of 10 characters or fewer comes back unchanged.
    /// </summary>
    public string TruncateText(string textName, int maxChars = 10)
    {
        if (string.IsNullOrEmpty(textName))
        {
            return null;
        }

        textName = (textName.Length <= maxChars ? textName : textName.Substring(0, maxChars) + "...");

        return textName;
    }

    /// <summary>
    /// A null argument means the current storey. With no storey at all, the result is 0.
    /// </summary>
    public float GetStoreyElevation(Storey storey=null)
    {
        if ( storey == null ) {
            storey = currentStorey;
        }

        if (storey == null)
        {
            return 0;
        }
        return storey.GetElevation();
    }

    public float GetCeilingHeight(Storey storey=null)
    {
        if ( storey == null ) {
            storey = currentStorey;
        }

        if (storey == null)
        {
            return 0;
        }

        return storey.GetCeilingHeight();
    }

    public static PlaceOn GetObjectPlacement(GameObject obj)
    {
        // Placement comes from the shared ObjectIdMap entry when there is one. Otherwise it comes
        // from the ObjectInfo on the first child, or on obj itself when it has no children. Floor
        // is the default when neither is found.
        SharedObjectInfo id = ObjectIdMap.Find(obj);
        if ( id != null ) {
            return id.placement;
        }

        if (obj == null )
        {
            return PlaceOn.Floor;
        }

        Transform cmt = obj.transform;
        if (obj.transform.childCount > 0)
        {
            cmt = cmt.GetChild(0);
        }
        ObjectInfo c = cmt.GetComponent<ObjectInfo>();
        if (c == null)
        {
            return PlaceOn.Floor;
        }
        return c.placement;
    }

    public static bool IsAllowedOnFloor(GameObject obj)
    {
        // PlaceOn is used as a bit set, so an object can allow several surfaces. Each Is-helper
        // below tests one bit.
        return Utils.HasBit((int)GetObjectPlacement(obj), (int)PlaceOn.Floor);
    }

    public static bool IsAllowedOnCeiling(GameObject obj)
    {
        return Utils.HasBit((int)GetObjectPlacement(obj), (int)PlaceOn.Ceiling);
    }

    public static bool IsAllowedOnWall(GameObject obj)
    {
        return Utils.HasBit((int)GetObjectPlacement(obj), (int)PlaceOn.Wall);
    }

    public static bool IsAllowedOnObjectSide(GameObject obj)
    {
        return Utils.HasBit((int)GetObjectPlacement(obj), (int)PlaceOn.ObjectSide);
    }

    public static bool IsAllowedOnWallBottom(GameObject obj)
    {
        return Utils.HasBit((int)GetObjectPlacement(obj), (int)PlaceOn.WallBottom);
    }


    public static bool IsOnCeiling(GameObject obj)
    {
        // Gives the same result as IsAllowedOnCeiling.
        return IsAllowedOnCeiling(obj);
    }

    public static bool CanSitOnKitchenSurface(ObjectInfo objInfo)
    {
        // Only the first canSitOn entry is checked, and it must exactly equal "KitchenSurface".
        if (objInfo.canSitOn == null || objInfo.canSitOn.Length == 0)
        {
            return false;
        }

        if (objInfo.canSitOn[0].Equals("KitchenSurface"))
        {
            return true;
        }

        return false;
    }

    public static bool IsOnWall(GameObject obj)
    {
        if (obj == null )
        {
            return false;
        }

        // An object counts as on a wall only when its direct parent carries a WallSide.
        WallSide x = obj.transform.parent.GetComponent<WallSide>();
        return (x != null);
    }

    public string GetCurrentStoreyName()
    {
        if (currentStorey == null)
        {
            // Returns an empty string when no storey is current, otherwise the storey GameObject's
            // name.
            return "";
        }

        return currentStorey.gameObject.name;
    }

    /**
     * Update the state and position of downlights.
     * Should be called after moving walls and resizing rooms/floors.
     * */
    public void UpdateDownlights()
    {
        Utils.LogUpdateOverview("UpdateDownlights");

        // Each downlight is lit only when 3D is on, its room is on the current storey, and either
        // no accessible-room set exists or the room's accessibleDepth is at most 1.
        bool has3dOrModels = has3D;

        Downlight d = null;
        ArchRoom r = null;
        int downlightIndex = 0;
        while ((d = ForEachDownlight(d, ref r, ref downlightIndex)) != null)
        {
            d.TurnOn(has3dOrModels && r.storey == currentStorey && (ArchRoom.accessibleRooms.Count == 0 || r.accessibleDepth <= 1));
        }
    }

    public void OnChangeStorey(Transform storey)
    {
        // Cut walls are restored to AllUp before currentStorey changes, and all are marked for a
        // cut-display update after it changes, so the wall inside surfaces are rebuilt for the new
        // storey.
        if (currentStorey != null && Wall.GetRenderMethod() != Wall.RenderMethod.AllUp)
        {
            //if we are moving between storeys we have to update the whole wall because the black inside
            //surface is setup based on what IS lower.. e.g. |_| wants flooring when something ABOVE is removed
            Wall.UpdateCutWallDisplay(Wall.RenderMethod.AllUp);
        }
        currentStorey = storey.GetComponent<Storey>();
        // The minimap and local avatar are updated only while the minimap is active.
        if ( currentStorey != null && minimap.isActive ) {
            minimap.Show( currentStorey.transform, true );
            minimap.SelectStorey( currentStorey );
            PlayerTarget.LocalAvatarStorey(currentStorey);
        }
        Toolbar.levelMenu.PopulateLevelsMenu();
        if (has3D)
        {
            UpdateDownlights();
            UpdateCeilingVisibility();
        }
        UpdateDownlights();
        OnMoved();
        if(Wall.GetRenderMethod() != Wall.RenderMethod.AllUp)
        {
            Wall.AllNeedCutDisplayUpdate();
        }

        if(Toolbar.levelMenu != null)
            Toolbar.levelMenu.OnLevelUpdate();

        toolbar.SetFloorName(null);
    }
    
    /// <summary>
    /// A blank storey is refused outside sketch mode. Dampness icons move from the old storey to
    /// the new one. Aerial mode moves the camera. Sketch and area modes show the storey without
    /// moving the camera and reactivate their tool.
    /// </summary>
    public void ChangeStorey(Storey storey, bool heightOnly=false)
    {
        if (storey == null)
        {
            return;
        }

        if (storey.IsEmpty() && !sketchMode)
        {
            NotificationController.ShowWithInfoIcon("Storey is blank, draw in Sketch mode first.", -1);
            return;
        }

        dampnessHandler.EnableDampnessIconsInStorey(currentStorey, false);
        dampnessHandler.EnableDampnessIconsInStorey(storey, true);

        toolbar.SetFloorName(storey.name);

        if (aerialMode)
        {
            ShowStorey(storey, true, true);
            toolbar.CloseAllMenusExcept();
        }
        else if (sketchMode)
        {
            ShowStorey(storey, true, false);
            SetSketchActive(true, true);
            toolbar.CloseAllMenusExcept();
        }
        else if (areaMode)
        {
            ShowStorey(storey, true, false);
            SetAreaActive(true, true);
            toolbar.CloseAllMenus();
        }
        else
        {
            // In walk mode, all storeys are shown. heightOnly keeps the camera's x and z and drops
            // it to the storey floor; a nearest room is chosen only if no current room is set once
            // the move ends. Without heightOnly, the camera goes straight to the nearest room.
            Storey.ShowAllStoreys();

            if (heightOnly)
            {
                Vector3 storeyFloorPos = transform.position;
                storeyFloorPos.y = storey.transform.position.y;
                float cameraAngle = settings.enableAutoLeveling.BoolValue ? -settings.angleLevel.FloatValue : 0;

                StandAt(storeyFloorPos, cameraAngle, false, 0.01f, false, true, ()=>
                {
                    if (currentRoom == null)
                    {
                        ArchRoom targetRoom = NearestRoom(storey);

                        if (targetRoom == null)
                        {
                            return;
                        }

                        RoomButtonCB(targetRoom);
                    }
                });

                return;
            }
            else
            {
                ArchRoom targetRoom = NearestRoom(storey);

                if (targetRoom == null)
                {
                    return;
                }

                RoomButtonCB(targetRoom);
            }
        }
    }

    /// <summary>
    /// Measures from pos to each interior room with a visible floor, using GetPtInRoom. On equal
    /// distances the first room wins. Returns null when no room qualifies.
    /// </summary>
    ArchRoom NearestRoom(Storey storey, Vector3 pos)
    {
        ArchRoom r = null;
        ArchRoom minRoom = null;
        float dist = 0f;
        float minDist = float.MaxValue;
        while ((r = storey.ForEachInteriorRoom(r)) != null)
        {
            if (!r.IsFloorHidden())
            {
                var point = r.GetPtInRoom();
                dist = Vector3.Distance(pos, point);
                if (dist < minDist)
                {
                    minRoom = r;
                    minDist = dist;
                }
            }
        }
        return minRoom;
    }

    ArchRoom NearestRoom(Storey storey)
    {
        return NearestRoom(storey, transform.position);
    }

    //Show all storeys up to the given storey (inclusive) and hide those above it
    public void UpdateStoreyVisibility(Storey curStorey=null)
    {
        if (curStorey == null)
        {
            curStorey = currentStorey;
        }

        if (curStorey == null)
        {
            return;
        }

        if (isWalking)
        {
            Storey.ShowAllStoreys();
            return;
        }

        for (Storey s = Storey.lowest; s != null; s = s.nextAbove)
        {
            s.gameObject.SetActive((s.index <= curStorey.index));
        }
    }

    public void ShowStorey(Storey targetStorey, bool defaultPitchAndHeight = false, bool autoStandAt = true)
    {
        UpdateStoreyVisibility(targetStorey);
        
        // x and z come from the storey's geometry bounds, and y spans from the storey floor to its
        // ceiling. The centre of that box is the point the camera frames.
        Utils.GetBBox(targetStorey.gameObject, out var min, out var max);
        max.y = targetStorey.GetCeilingElevation();
        min.y = targetStorey.GetElevation();
        var position = (min + max) / 2f;
        float distance = Vector3.Distance(GetCameraTransform().position, position);
        var pitch = transform.eulerAngles.x;

        if (defaultPitchAndHeight)
        {
            pitch = aerialPitch;
            var radius = (max - position).magnitude;
            // The distance fits the box's half-diagonal inside half the field of view. For
            // example, radius 10 with a 60 degree field of view gives 10 / tan 30, about 17.3. The
            // camera then backs off along its forward axis by that distance less
            // mouseWheelCameraDistance, scaled by the aerial height setting.
            distance = radius / Mathf.Tan(Utils.DegToRad(cam.fieldOfView / 2f));
            position -= transform.forward * (distance - mouseWheelCameraDistance) * settings.aerialCameraHeightScale.FloatValue;
        }
        else
        {
            // Without default pitch, the camera keeps its current distance to the centre.
            position -= transform.forward * distance;
        }
        
        if (targetStorey != currentStorey)
        {
            OnChangeStorey(targetStorey.transform);
        }

        if(autoStandAt)
            StandAt(position, pitch, false, cameraJumpTime, true, true);


        // cameraStoreyPosition is recorded after cameraJumpTime, once the camera move has had time
        // to finish.
        Utils.CallMethodAfterDelay(this, () => { cameraStoreyPosition = transform.position; }, cameraJumpTime);
        
        if (mouseWheelCameraDistance != 0)
        {
            mouseWheelCameraDistanceOffset = mouseWheelCameraDistance;
        }
    }
    
    public bool IsPtInRoom(Vector3 pt, ArchRoom room, float height = -1)
    {
        if (room == null)
        {
            return false;
        }

        // The point is tested in the room's local space, so y is measured from the room's floor.
        pt = room.transform.InverseTransformPoint(pt);

        if (height < 0)
        {
            // With no height given, the limit is the gap up to the previous sibling of the room's
            // parent. With no such sibling, there is no upper limit.
            var roomRoot = room.transform.parent;
            var nextStorey = Utils.PrevSibling(roomRoot);
            if ( nextStorey == null)
                height = float.MaxValue;
            else
                height = nextStorey.localPosition.y - roomRoot.localPosition.y;
        }
        if (pt.y < 0 || pt.y > height)
            return false;

        // Inside means within the height band and inside the floor mesh projected to 2D. The mesh
        // is not created if it is missing.
        Mesh mesh = Utils.GetObjectMesh(room.floorObj, createMeshIfMissing: false);
        return Utils.PtInFlatMesh(Utils.To2D(pt), mesh);
    }

    public bool IsPtInAnyRoom(Vector3 pt, bool interiorRoomsOnly=false)
    {
        bool anyRoom = false;
        // Stops at the first room that contains the point.
        foreach (ArchRoom r in GetAllRooms(interiorRoomsOnly))
        {
            if (IsPtInRoom(pt, r))
            { 
                anyRoom = true;
                break;
            }
        }

        return anyRoom;
    }

    public ArchRoom FindRoomByName(string roomName)
    {
        ArchRoom room = null;
        // Searches interior rooms only and returns the first exact name match.
        while ((room = ForEachRoom(room, false)) != null)
        {
            if (room.name == roomName)
            {
                return room;
            }
        }

        return null;
    }

    /*
     * Trying to find the current room by the positions
     * */
    public ArchRoom FindRoom()
    {
        if (!isWalking)
        {
            return null;
        }

        float storeyHeight = float.MaxValue;
        Vector3 cameraPos = transform.localPosition;

        // looking for current room, if current room exits then check if still inside
        if (currentRoom != null && IsPtInRoom(cameraPos, currentRoom, -1))
        {
            return currentRoom;
        }

        // for each storey
        for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
        {
            if (!storey.gameObject.activeSelf)
                continue;

            storeyHeight = float.MaxValue;
            float currElevation = storey.GetElevation();
            // looking for next storey
            Storey anotherStorey = storey.nextAbove;
            if (anotherStorey != null && anotherStorey.gameObject.activeSelf)
            {
                storeyHeight = anotherStorey.GetElevation() - currElevation;
            }

            // storey will be changed if camera position is above the lower height and below the upper limit 
            if (cameraPos.y >= currElevation && cameraPos.y <= (currElevation + storeyHeight))
            {
                if (storey != currentStorey)
                {
                    OnChangeStorey(storey.transform);
                }

                // Check if Camera position inside any room
                ArchRoom room = null;
                while ((room = storey.ForEachInteriorRoom(room)) != null)
                {
                    if (IsPtInRoom(cameraPos, room, storeyHeight))
                    {
                        return room;
                    }
                }

                break;
            }
        }

        return null;
    }

    public void SetCurrentRoom(ArchRoom room)
    {
        // Aerial mode always clears the room.
        if (aerialMode)
        {
            room = null;
        }

        // Nothing changed, update truncate text for room name
        if (room == currentRoom)
        {
            if (Toolbar.roomMenu != null)
            {
                Toolbar.roomMenu.UpdateTruncation();
            }

            return;
        }

        currentRoom = room;
        // Accessible rooms are requested again whenever the room changes. This set feeds the
        // downlight rule in UpdateDownlights.
        ArchRoom.RequestAccessibleRooms();

        if (Toolbar.roomMenu != null)
        {
            Toolbar.roomMenu.OnRoomUpdate(currentRoom);
        }

        if (aerialMode)
        {
            return;
        }

        _bottomUIController.ShowRoom(currentRoom);
        toolbar.CloseAllMenusExcept();
    }

    public List<ArchRoom> GetAllRooms(bool interiorRoomsOnly = false)
    {
        // Includes rooms on inactive GameObjects, so hidden storeys are covered.
        List<ArchRoom> rooms = building.GetComponentsInChildren<ArchRoom>(true).ToList();

        if (interiorRoomsOnly)
        {
            rooms = rooms.FindAll(x => x.isInterior);
        }

        return rooms;
    }

    public string GetRoomName(ArchRoom room)
    {
        if (room == null)
        {
            // A null room returns the menu prompt text instead of a name.
            return "Select a room";
        }

        return room.roomName;
    }

    public void RoomButtonCB(ArchRoom room)
    {
        Utils.Log("Select room " + GetRoomName(room));
        Vector3 roomCenter = room.GetPtInRoom();
        // prevStorey is captured before the move, so the callback can tell whether arriving at the
        // room changed the storey and then toggle the minimap.
        Storey prevStorey = currentStorey;
        float cameraPitch = 0f;
        if (settings.enableAutoLeveling.BoolValue)
        {
            cameraPitch = -settings.angleLevel.FloatValue;
        }
        // Walkthrough mode and the current room are set only in the callback after StandAt, once
        // the camera has arrived.
        StandAt(roomCenter, cameraPitch, false, -1, false, true, () =>
        {
            OnWalkthroughMode();
            SetCurrentRoom(room);
            if ( prevStorey != currentStorey && minimap.isActive)
                minimap.DoMinimapToggle( true );
        });
    }

    /// <summary>
    /// Grows the box from every renderer under obj, except renderers sitting on the same GameObject
    /// as an ObjectInfo. Renderers on the children of such an object are still counted.
    /// </summary>
    private void GetBBox(GameObject obj, out Vector3 min, out Vector3 max)
    {
        Transform[] transforms = obj.GetComponentsInChildren<Transform>();

        Utils.InitMinMax(out min, out max);
        foreach (Transform t in transforms)
        {
            Component c = t;
            Renderer r = c.gameObject.GetComponent<Renderer>();
            ObjectInfo objInfo = c.gameObject.GetComponent<ObjectInfo>();
            if (r != null && objInfo == null)
            {
                Utils.StretchBBox(ref min, ref max, r.bounds.min);
                Utils.StretchBBox(ref min, ref max, r.bounds.max);
            }
        }
    }
}
