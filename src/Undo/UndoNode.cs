/*
 * Keeps one serialized snapshot of a game object change as a node in a doubly linked list whose
 * ends are held by an UndoAction's oldestNode and newestNode. Snapshots are written with an
 * ApexFormat save and replayed by loading them back in Undo or Redo mode. PreUndoRedo should run
 * before DoOneUndoRedo: it captures the object's current state in reverseData, and the replay then
 * moves that state into data, so the same node can be replayed in the opposite direction.
 * DoOneUndoRedo can skip nodes by token and flags, so a caller can replay an action in several
 * filtered passes.
 */
using UnityEngine;

public class UndoNode
{
    public UndoType type;
    public byte[] data;
    public byte[] reverseData;
    public UndoNode older;
    public UndoNode newer;

    public UndoNode(UndoType _type)
    {
        type = _type;
    }

    public UndoNode Next(bool undo)
    {
        if (undo)
            return older;
        return newer;
    }

    /// <summary>
    /// A node that is the only entry has no older neighbour, so it counts as listed only by being
    /// the action's oldestNode.
    /// </summary>
    public bool IsInList(UndoAction action)
    {
        return older != null || this == action.oldestNode;
    }

    public void AddToList(UndoAction action, UndoNode insertBeforeThis = null)
    {
        // When inserting before the current oldest node, this node becomes the new oldest.
        if (insertBeforeThis != null)
        {
            if (insertBeforeThis.older != null)
                insertBeforeThis.older.newer = this;
            else
                action.oldestNode = this;
            newer = insertBeforeThis;
            // This must read insertBeforeThis.older before the next line overwrites it, or the
            // node would point at itself.
            older = insertBeforeThis.older;
            insertBeforeThis.older = this;
            return;
        }
        // With no insert point the node is appended as newest, and in an empty list it is also the
        // oldest.
        if (action.newestNode != null)
            action.newestNode.newer = this;
        else
            action.oldestNode = this;
        newer = null;
        older = action.newestNode;
        action.newestNode = this;
    }

    public void RemoveFromList(UndoAction action)
    {
        // Without this guard, an unlisted node with a null older would overwrite the action's
        // oldestNode.
        if (!IsInList(action))
            return;
        if (older != null)
            older.newer = newer;
        else
            action.oldestNode = newer;
        if (newer != null)
            newer.older = older;
        else
            action.newestNode = older;
        older = null;
        newer = null;
    }

    public void Delete(UndoAction action)
    {
        RemoveFromList(action);
        // Only data is cleared here, and reverseData is left as it is.
        data = null;
    }

    public static byte[] CreateData(GameObject obj, short flags, bool includeParent = true)
    {
        // Any failure returns null, and Create then returns null too, so no node is made.
        if (obj == null)
            return null;
        ApexFormat format = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
        if (!format.StartSave(null, false))
            return null;
        if (!format.WriteObject(obj, flags, includeParent))
            return null;
        return format.Close();
    }

    public static UndoNode Create(UndoType _type, byte[] _data)
    {
        if (_data == null)
            return null;
        return new UndoNode(_type) { data = _data };
    }

    public static UndoNode Create(UndoType _type, GameObject obj, short flags, bool includeParent = true)
    {
        return Create(_type, CreateData(obj, flags, includeParent));
    }

    public GameObject GetGameObject(bool undoing, out short token, out short flags, out int tokenPos)
    {
        return ApexFormat.FindFirstDefinedObject(undoing, ref data, out token, out flags, out tokenPos);
    }

    public void PreUndoRedo(bool undo)
    {
        // The reverse snapshot is taken only while reverseData is unset.
        if (reverseData != null)
            return;
        short token, flags;
        int tokenPos;
        GameObject obj = GetGameObject(undo, out token, out flags, out tokenPos);
        // Nodes whose flags carry a creation bit get no reverse snapshot.
        if (Utils.HasAnyBit(flags, ApexFormat.creationMask))
            return;
        // Building regions are captured as a whole rather than as one object.
        if (token == (short)Token.BuildingRegions)
            reverseData = BuildingRegion.CreateData();
        else
            reverseData = CreateData(obj, flags, true);
    }

    public void DoOneUndoRedo(bool undo, WhatToUndo whatToUndo = WhatToUndo.All)
    {
        short token, flags;
        int tokenPos;
        GameObject obj = GetGameObject(undo, out token, out flags, out tokenPos);
        // Each filter below returns early, so one node is replayed only in the pass that matches
        // its token and flags.
        if (whatToUndo == WhatToUndo.AllOtherThanCreation && Utils.HasAnyBit(flags, ApexFormat.creationMask))
            return;
        if (whatToUndo == WhatToUndo.WallCreationAndChange)
        {
            if (token != (short)Token.Wall || Utils.HasBit(flags, ApexFormat.isDeleting))
                return;
        }
        else if (whatToUndo == WhatToUndo.WallDeletion)
        {
            if (token != (short)Token.Wall || !Utils.HasBit(flags, ApexFormat.isDeleting))
                return;
        }
        else if (whatToUndo == WhatToUndo.OpeningsAndObjects)
        {
            if (token != (short)Token.Door && token != (short)Token.Window && token != (short)Token.EmptyOpening && token != (short)Token.Object)
                return;
        }
        else if (whatToUndo == WhatToUndo.NotWallsOpeningsObjects)
        {
            if (token == (short)Token.Wall || token == (short)Token.Door || token == (short)Token.Window || token == (short)Token.EmptyOpening || token == (short)Token.Object)
                return;
        }

        UndoAction.Log(" DoOneUndoRedo: " + type + ", flags " + ApexFormat.FlagNames(flags)
            + ", id " + Multiplayer.NetIdToString(Multiplayer.GetNetId(obj))
            + ", " + (obj == null ? "null" : obj.name));

        ApexFormat format = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
        // data is passed by reference, so the load may change it.
        if (format.StartLoad(ref data, undo ? "Undo" : "Redo"))
            format.Read(undo ? ReadType.Undo : ReadType.Redo, null);
        GameObject wallObj = obj != null ? obj : format.firstCreatedObject;
        if (token == (short)Token.Wall && wallObj != null && !Utils.HasBit(flags, ApexFormat.isDeleting))     // a wall brought back or changed: its plan view and collider are rebuilt
            CameraController.self.sketch.AddUpdatedWalls(wallObj.GetComponent<Wall>());
        format.Close();

        if (reverseData != null)
        {
            if (Multiplayer.isConnected && Multiplayer.isMaster)
            {
                Utils.Swap<byte[]>(ref data, ref reverseData);
                return;
            }
            // For example, if an undo runs after PreUndoRedo stored the pre-undo state, data
            // becomes that state for the following redo. Clearing reverseData here makes the next
            // PreUndoRedo capture again, while the connected master keeps both buffers by swapping
            // and skips recapturing.
            data = reverseData;
            reverseData = null;
        }
    }
}
