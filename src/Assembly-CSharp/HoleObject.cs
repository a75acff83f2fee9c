/*
 * A polygon hole in a floor, ceiling or wall with a single rim material slot and a lock mask.
 * Create instantiates it over the network, initialises it and registers it in the parent's hole
 * list. DeleteHole records undo, unregisters it, asks the owner to rebuild and destroys it. Write
 * and Read serialise the header, parent reference, polygon, lock mask and materials in that fixed
 * order. Read either creates a fresh hole when bit 2048 is set in the flags or reuses the object
 * named in the header.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HoleObject : PolygonObject {
    public enum MaterialIndex {
        /// <summary>
        /// Rim is the only slot, so Count is 1 and materialRefs has one entry.
        /// </summary>
        Rim,
        Count,
        /// <summary>
        /// Default (-1) means "same index as the target" in CopyMaterialFrom, and GetMaterialRef
        /// returns null for it.
        /// </summary>
        Default = -1,
    };

    [Flags] public enum LockMask {
        None = 0,
        RimMaterial = 1<<0,
    };

    public MaterialReference[] materialRefs;

    public LockMask lockMask = LockMask.None;

    public static HoleObject Create(Transform parent)
    {
        var go = Multiplayer.Instantiate(ReadIFC.self.holePrefab, null, parent);
		HoleObject hole = go.GetComponent<HoleObject>();

        hole.Init(PolygonFlags.IsHole);

        // The array is sized from Count, and GetMaterialRef bounds-checks against its length.
        hole.materialRefs = MaterialReference.CreateArray((int)HoleObject.MaterialIndex.Count);

        // Ceiling parents register in their room's ceiling list. Wall and other parents return
        // null and keep no list.
        List<HoleObject> holeList = hole.GetParentHoleList();
        if (holeList != null)
            holeList.Add(hole);

        return hole;
    }

    public static HoleObject Create(Transform parent, Vector3 centre, Vector3 _norm, bool createDefaultShape = false)
    {
        var hole = Create(parent);

        // Initialises a second time, now with centre, normal and optional default shape, before
        // the creation is recorded for undo.
        hole.Init(PolygonFlags.IsHole, parent, centre, _norm, createDefaultShape, true);
        UndoAction.Add(UndoType.CreateHole, hole.gameObject, 2048);
        return hole;
    }

    public static void DeleteHole(HoleObject hole, bool updateUndo = false)
    {
        if (hole == null)
            return;

        // An undo entry is recorded when asked for, or when an undo action is already open, so the
        // delete joins it.
        if (updateUndo || UndoAction.isOpen)
            UndoAction.Add(UndoType.DeleteHole, hole.gameObject, 1024);

        List<HoleObject> holeList = hole.GetParentHoleList();
        if (holeList != null)
            holeList.Remove(hole);

        // Called before Destroy, so the owner still finds this hole's parent and rebuilds without
        // the hole in its list.
        hole.RequestOwnerUpdate();

        UnityEngine.Object.Destroy(hole.gameObject);
    }

    public MaterialReference GetMaterialRef(MaterialIndex materialIndex)
    {
        int i = (int)materialIndex;
        if (i < 0 || i >= materialRefs.Length)
            return null;
        return materialRefs[i];
    }

    public void ApplyMaterial(MaterialIndex index)
    {
        MaterialReference mr = GetMaterialRef(index);
        if (mr == null)
            return;

        if (index == MaterialIndex.Rim)
            mr.ApplyMaterial(gameObject, 0);
    }

    public void ApplyAllMaterials()
    {
        for (int i = 0; i < (int)MaterialIndex.Count; i++)
            ApplyMaterial((HoleObject.MaterialIndex)i);
    }

    public void CopyMaterialFrom(MaterialIndex toIndex, HoleObject fromHole, MaterialIndex fromIndex = MaterialIndex.Default)
    {
        // With Default, the source slot index is the same as the target's.
        if (fromIndex == MaterialIndex.Default)
            fromIndex = toIndex;
        GetMaterialRef(toIndex).Set(fromHole.GetMaterialRef(fromIndex));
        ApplyMaterial(toIndex);
    }

    public void CopyAllMaterialsFrom(HoleObject fromHole)
    {
        for (int i = 0; i < materialRefs.Length; i++)
            CopyMaterialFrom((MaterialIndex)i, fromHole);
    }

    private LockMask GetLockBit(BaseObject subObj, ApplyType applyType)
    {
        switch (applyType)
        {
            case ApplyType.MATERIAL:
                return LockMask.RimMaterial;
            default:
                return LockMask.None;
        }
    }

    public bool HasLockBit(LockMask lockBit)
    {
        // None is reported as unlocked, not as "all zero bits set".
        return (lockBit == LockMask.None) ? false : Utils.HasBit((int)lockMask, (int)lockBit);
    }

    public override bool HasLockBit(BaseObject subObj, ApplyType applyType)
    {
        LockMask lockBit = GetLockBit(subObj, applyType);
        return HasLockBit(lockBit);
    }

    public void SetLockBit(LockMask lockBit)
    {
        lockMask = (LockMask)Utils.SetBits((int)lockMask, (int)lockBit);
    }

    public override void SetLockBit(BaseObject subObj, ApplyType applyType)
    {
        LockMask lockBit = GetLockBit(subObj, applyType);
        if (lockBit != LockMask.None)
            SetLockBit(lockBit);
    }

    public void RequestOwnerUpdate()
    {
        // A room owner rebuilds its geometry and a wall-side owner marks its wall for update;
        // other owners are left alone.
        BaseObject parent = GetOwner();

        ArchRoom roomParent = parent as ArchRoom;
        if (roomParent != null)
            roomParent.RequestGeometryUpdate(true);

        WallSide wallParent = parent as WallSide;
        if (wallParent != null)
            wallParent.wall.NeedUpdate();
    }

    public override void RequestUpdate(bool requestRecentre = false)
    {
        base.RequestUpdate(requestRecentre);
        RequestOwnerUpdate();
    }

    public override void DoUpdate()
    {
        base.DoUpdate();
    }

    public List<HoleObject> GetParentHoleList()
    {
        // Assumes a parent transform exists. Floor holes live in the room's customFloorHoles, and
        // ceiling holes in customCeilingHoles of the ceiling's room.
        BaseObject parentBase = transform.parent.GetComponent<BaseObject>();
        ArchRoom parentRoom = parentBase as ArchRoom;
        Ceiling parentCeiling = parentBase as Ceiling;
        WallSide parentWall = parentBase as WallSide;

        if (parentRoom != null)
            return parentRoom.customFloorHoles;

        if (parentCeiling != null)
            return parentCeiling.room.customCeilingHoles;

        if (parentWall != null)
            return null;

        // Unhandled parent type
        return null;
    }

    public static void WriteHoles(ApexFormat io, List<HoleObject> holes, short flags = 2048)
    {
        if (holes == null)
            return;
        for (int i = 0; i < holes.Count; i++)
            holes[i].Write(io, flags);
    }

    public void Write(ApexFormat io, short ioFlags = 2048)
    {
        // The field order written here must match Read exactly: header, parent ref, polygon, lock
        // mask, materials.
        io.WriteObjectHeader(Token.Hole, ioFlags, gameObject);
        GameObject parent = transform.parent.gameObject;
        io.WriteObjectRef(parent);
        WritePolygon(io, ioFlags);
        io.WriteInt((int)lockMask);
        io.Write(ref materialRefs);
    }

    public static GameObject Read(ApexFormat io, short ioFlags = 2048)
    {
        string name;
        int netId;
        GameObject newTarget = io.ReadObjectHeader(ioFlags, out name, out netId);
        GameObject parentGo;
        io.ReadObjectRef(out parentGo, "Find PolygonObject's parent");
        // Without its parent the hole can't be placed, and Read returns null.
        if (parentGo == null)
            return null;
        Transform parentTr = parentGo.transform;
        HoleObject hole = null;
        // With bit 2048 set, a new hole is built under the parent and given the serialised network
        // id. Otherwise the object named in the header is reused and reparented, keeping local
        // coordinates, if needed.
        if (Utils.HasBit(ioFlags, 2048))
        {
			hole = Create(parentTr);
            newTarget = hole.gameObject;
            Multiplayer.SetNetId(newTarget, netId);
        }
        else
        {
            if (newTarget == null)
                return null;
            hole = newTarget.GetComponent<HoleObject>();
            if (hole.transform.parent != parentTr)
                hole.transform.SetParent(parentTr, false);
        }

        if (!hole.ReadPolygon(io, ioFlags))
            return null;

        hole.lockMask = (LockMask)io.ReadInt("LockMask");
        io.Read(ref hole.materialRefs);

        // Materials are applied only after both lock mask and material refs are read, so the
        // loaded rim material shows at once.
        hole.ApplyAllMaterials();

        return newTarget;
    }
}
