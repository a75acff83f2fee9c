/*
 * Base component for building elements: it keeps a BaseFlags bit set and picks per-type behaviour
 * by testing its runtime type with as-casts. desc and the static GetDesc overloads build a
 * readable label, falling back to the hierarchy path. GetOwner maps sub-parts such as wall sides,
 * skirting pieces and ceilings to the object they belong to. The region helpers work on the region
 * list that only rooms and walls carry, changing membership through each BuildingRegion's Add and
 * Remove.
 */
using UnityEngine;
using System.Collections.Generic;

public class BaseObject : MonoBehaviour
{
    public BaseFlags baseFlags;

    /// <summary>
    /// Tests the runtime type against each subclass in turn and returns at the first match. The
    /// prefix names the kind of element, and the text comes from the element or from what it
    /// belongs to: an opening's opening, a ceiling's room, or the ObjectInfo that benches, stairs,
    /// columns and beams look up. A skirting piece gets its skirting type plus its hierarchy path,
    /// and any other type gets only the path.
    /// </summary>
    public string desc
    {
        get
        {
            ArchRoom room = this as ArchRoom;
            if (room != null)
                return "Room " + room.description;
            ObjectInfo objInfo = this as ObjectInfo;
            if (objInfo != null)
                return "Object " + objInfo.description;
            EmptyOpening emptyOpening = this as EmptyOpening;
            if (emptyOpening != null)
                return "Opening " + emptyOpening.opening.description;
            Wall wall = this as Wall;
            if (wall != null)
                return "Wall " + wall.description;
            WallSide wallSide = this as WallSide;
            if (wallSide != null)
                return "WallSide " + wallSide.description;
            Ceiling ceiling = this as Ceiling;
            if (ceiling != null)
                return "Ceiling " + ceiling.room.description;
            SkirtingObj skirtingObj = this as SkirtingObj;
            if (skirtingObj != null)
                return "Skirt " + skirtingObj.skirting.type + " " + Utils.GetObjectPath(skirtingObj.gameObject);
            KitchenBench bench = this as KitchenBench;
            if (bench != null)
                return "Bench " + bench.GetObjectInfo().description;
            Stairs stairs = this as Stairs;
            if (stairs != null)
                return "Stairs " + stairs.GetObjectInfo().description;
            Column column = this as Column;
            if (column != null)
                return "Column " + column.GetObjectInfo().description;
            Beam beam = this as Beam;
            if (beam != null)
                return "Beam " + beam.GetObjectInfo().description;
            HoleObject holeObj = this as HoleObject;
            if (holeObj != null)
                return holeObj.description;
            return Utils.GetObjectPath(gameObject);
        }
    }

    public static string GetDesc(BaseObject baseObj)
    {
        if (baseObj == null)
            return "null";
        return baseObj.desc;
    }

    /// <summary>
    /// Prefers the label of a BaseObject on the game object and otherwise falls back to the
    /// hierarchy path; a null argument yields the text "null" instead of throwing.
    /// </summary>
    public static string GetDesc(GameObject obj)
    {
        if (obj == null)
            return "null";
        BaseObject baseObject = obj.GetComponent<BaseObject>();
        if (baseObject != null)
            return baseObject.desc;
        return Utils.GetObjectPath(obj);
    }

    public static string GetDesc(Transform trans)
    {
        if (trans == null)
            return "null";
        return GetDesc(trans.gameObject);
    }

    /// <summary>
    /// The flag helpers cast baseFlags and the mask to int and pass both to Utils, so a mask may
    /// combine several bits, as AddedToUndoMask does.
    /// </summary>
    public bool HasBit(BaseFlags bit)
    {
        return Utils.HasBit((int)baseFlags, (int)bit);
    }

    public bool HasAnyBit(BaseFlags bit)
    {
        return Utils.HasAnyBit((int)baseFlags, (int)bit);
    }

    public void ClearBit(BaseFlags bit)
    {
        baseFlags = (BaseFlags)Utils.ClearBits((int)baseFlags, (int)bit);
    }

    public void SetBit(BaseFlags bit)
    {
        baseFlags = (BaseFlags)Utils.SetBits((int)baseFlags, (int)bit);
    }

    public void SetBitTo(BaseFlags bit, bool on)
    {
        baseFlags = (BaseFlags)Utils.SetBitsTo((int)baseFlags, (int)bit, on);
    }

    public bool isBeingDeleted
    {
        get { return HasBit(BaseFlags.IsBeingDeleted); }
        set { SetBitTo(BaseFlags.IsBeingDeleted, value); }
    }

    /// <summary>
    /// Because BaseObject is a Unity object, the null check also fails for a destroyed component; a
    /// live object flagged IsBeingDeleted counts as invalid too.
    /// </summary>
    public static bool IsValid(BaseObject baseObj)
    {
        return baseObj != null && !baseObj.isBeingDeleted;
    }

    public virtual bool HasLockBit(BaseObject subObj, ApplyType applyType)
    {
        return false;
    }

    public virtual void SetLockBit(BaseObject subObj, ApplyType applyType)
    {
    }

    public virtual void OnSelect(bool selected)
    {
    }

    /// <summary>
    /// Shared by every instance: GetRegionNames appends into this one list before converting it
    /// with ToArrayClean.
    /// </summary>
    static List<string> regionNames = new List<string>();

    /// <summary>
    /// Skirting pieces defer to their skirting's own GetOwner, so the answer may climb more than
    /// one level; any other type owns itself.
    /// </summary>
    public BaseObject GetOwner()
    {
        WallSide wallSide = this as WallSide;
        if (wallSide != null)
            return wallSide.wall;

        SkirtingObj skirtingObj = this as SkirtingObj;
        if (skirtingObj != null)
            return skirtingObj.skirting.GetOwner();

        Ceiling ceiling = this as Ceiling;
        if (ceiling != null)
            return ceiling.room;

        return this;
    }

    /// <summary>
    /// Only rooms and walls carry regions; null tells callers that the object cannot belong to any,
    /// and ClearRegions and InheritRegionsFrom return early on it.
    /// </summary>
    public List<BuildingRegion> GetRegions()
    {
        ArchRoom room = this as ArchRoom;
        if (room != null)
            return room.regions;

        Wall wall = this as Wall;
        if (wall != null)
            return wall.regions;

        return null;
    }

    public string[] GetRegionNames()
    {
        List<BuildingRegion> regions = GetRegions();
        if (regions != null)
        foreach (BuildingRegion region in regions)
        {
            regionNames.Add(region.name);
        }
        return regionNames.ToArrayClean();
    }

    public void ClearRegions()
    {
        var regions = GetRegions();
        if (regions == null)
            return;
        // Walks from the end so that, if Remove takes the region out of this same list, the
        // indices still to be visited stay valid.
        for (int i = regions.Count - 1; i >= 0; i--)
        {
            regions[i].Remove(this, false);
        }
    }

    public void InheritRegionsFrom(BaseObject fromObj)
    {
        var toRegions = GetRegions();
        var fromRegions = fromObj.GetRegions();
        // Nothing changes unless both objects can hold regions, and fromObj must not be null.
        // Existing memberships are dropped before each of fromObj's regions adds this object.
        if ((toRegions == null) || (fromRegions == null))
            return;
        ClearRegions();
        for (int i = 0; i < fromRegions.Count; i++)
        {
            fromRegions[i].Add(this, false);
        }
    }
}

public enum BaseFlags
{
    IsBeingDeleted=0x00000001,
    HasRegionNames=0x00000002,
    IsVisualized=0x00000004,
    AddedToUndo=0x00000008,             // saved in the open undo action
    AddedToUndoRecursive=0x00000010,    // saved with its children in the open undo action
    /// <summary>
    /// Combines the two undo bits so they can be tested or cleared together.
    /// </summary>
    AddedToUndoMask=AddedToUndo | AddedToUndoRecursive,
    BeingCreated=0x00000400,            // created again by an undo: the undo flag of a deleted object, ApexFormat.isDeleting
}
