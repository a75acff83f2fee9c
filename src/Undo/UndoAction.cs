using Photon;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ApexFormat;

/** Define a list of UndoNodes, where each node holds the saved state of one object in an atomic change to the scene.
 *
 *  Whenever a modifying operation is performed, UndoAction.Add is called.
 *  If Add is called and an open UndoAction already exists, the additional change is added to existing UndoAction.
 *  If Add is called and no UndoAction is open, a new one is opened.
 *
 *  The main undo list is a doubly-linked list of UndoActions. "current" is the action that the user will redo next, if applicable.
 *  Each UndoAction holds its own doubly-linked list of UndoNodes.
 */
public class UndoAction {
    /// What an undo node does to its object, as io flags (the creation bits of ApexFormat)
    [Flags]
    public enum Operation : short {
        Create = ApexFormat.isCreating,
        Delete = ApexFormat.isDeleting
    }

    public static short dataTransferVersion = 1;
    public static int stateId = 0;
    public static UndoAction oldest = null;
    public static UndoAction newest = null;
    public static bool isOpen = false;
    public static bool delayClosingUndo = false;///<delays closing undo, use with StartLongAction
    public static bool isUndoing = false;///<undo or redo is being processed
    public static bool didUndoThisFrame = false;///<set when an undo or redo was applied, reset when the undo is closed
    public static List<Wall> newWalls = new List<Wall>();///walls that should be included in the current undoAction when it is closed
    private static UndoAction _current = null;

    public UndoType type;
    public static UndoAction current {
        get { return _current; }
        set {
            _current = value;
            // Every assignment, even of the same value, refreshes the undo/redo buttons, so
            // UndoManager.instance must exist first.
            UndoManager.instance.UpdateButtonAvailabilities();
        }
    }
    public int playerId;
    public UndoNode oldestNode;
    public UndoNode newestNode;
    public UndoAction older;///<next oldest action in main list
    public UndoAction newer;///<next newest action
    public int numNodes {
        get {
            int n = 0;
            // Walks the whole list on every read.
            for (UndoNode node = newestNode; node != null; node = node.older) {
                n++;
            }
            return n;
        }
    }
    public bool hasWalls; ///<contains a wall change-- used when undoing to process walls before other objects

    /// Make an action, and add it to the main stack of UndoActions as the newest and current one
    public UndoAction(UndoType _type) {
        type = _type;
        playerId = PhotonNetwork.player.ID;
        hasWalls = false;
        MainSystem.recentUpdatedArea.OnNewUserAction(type);
        AddToList();
    }

    public static void Log(string message) {
        if (CameraController.self.undoLoggingEnabled) {
            Utils.Log(message);
        }
    }

    public static void StartLongAction() {
        delayClosingUndo = true;
    }

    public bool IsInList() {
        // The oldest action has no older link, so it is matched by identity. A detached action has
        // neither.
        return older != null || this == oldest;
    }

    /// Add a new action to the end of the list, as the newest and current
    public void AddToList() {
        // Any open action is closed, and all redo steps from current onward are discarded, before
        // this one becomes newest.
        TruncateList();
        if (newest != null) {
            newest.newer = this;
        }
        else {
            oldest = this;
        }
        newer = null;
        older = newest;
        newest = this;
        isOpen = true;
        current = this;
    }

    /// Run to remove from list and ignore.
    public void RemoveFromList() {

        if (IsInList()) {
            var newCurrent = current;
            // Removing the current action moves current to the next newer one, or null.
            if (this == current) {
                newCurrent = newer;
            }
            if (older != null) {
                older.newer = newer;
            }
            else {
                oldest = newer;
            }
            if (newer != null) {
                newer.older = older;
            }
            else {
                newest = older;
            }
            older = null;
            newer = null;
            current = newCurrent;
        }
    }

    public void Delete() {
        // Ends only because each node's Delete unlinks it from this action.
        while (oldestNode != null) {
            oldestNode.Delete(this);
        }
        RemoveFromList();
    }

    public static void DeleteAll() {
        // Cleared first so Close inside TruncateList is not held back by a long action. If walls
        // still need updating, Close fails and nothing is deleted.
        delayClosingUndo = false;
        current = oldest;
        TruncateList();
    }

    /// Delete obsolete undo steps after one is applied, so only valid (older) undo steps remain
    private static void TruncateList() {
        if (Close()) {
            // Delete unlinks current, and RemoveFromList then moves current to the newer action.
            // The loop therefore removes current and every newer action, ending with current null.
            for (; current != null; current.Delete()) {
            }
        }
    }

    /** When an object is modified by the user, the state of the object is saved in an UndoNode.
     *  Add() detects whether there is an open and current UndoAction.
     *  If yes, it adds the node to that UndoAction.
     *  If not, it opens a new UndoAction first.
     */
    public static bool Add(UndoType _type, GameObject obj, short flags = 0, bool includeParent = true, UndoNode insertBeforeThis = null) {
        // Don't accept new undo actions when we are currently undoing
        if (isUndoing) {
            return false;
        }

        if (obj == null) {
            return false;
        }
        var baseObject = ApexFormat.GetBaseObjectToSave(obj);
        if (baseObject == null) {
            return false;
        }
        // Skip objects already recorded in this action, unless this call creates or deletes, or
        // asks for children when only the object itself was recorded before.
        if (baseObject.HasAnyBit(BaseFlags.AddedToUndoMask)
            && !Utils.HasAnyBit(flags, creationMask)
            && (baseObject.HasBit(BaseFlags.AddedToUndoRecursive) || !Utils.HasBit(flags, saveChildren))) {
            return false; //already added
        }

        //Special cases
        var wall = baseObject as Wall;
        if (wall != null) {
            wall.AddUndoDependents(flags);
        }

        var node = UndoNode.Create(_type, obj, flags, includeParent);

        if (node == null) {
            return false;
        }
        // Opened only after the node exists, so a failed Create never opens an empty action.
        Open(_type);

        MainSystem.recentUpdatedArea.AddFromUndo(obj, _type);

        // isOpen can be true while current is null, after the open action was removed from the
        // list. The node is then dropped.
        if (current == null) {
            return false;
        }

        node.AddToList(current, insertBeforeThis);
        // These bits block duplicate nodes for the object until Close clears them.
        baseObject.SetBit(BaseFlags.AddedToUndo);

        if (Utils.HasBit(flags, saveChildren)) {
            baseObject.SetBit(BaseFlags.AddedToUndoRecursive); //this object was recursively scanned
        }

        Log(" UndoAction.Add: changed " + baseObject.desc);

        if (wall != null) {
            current.hasWalls = true;
        }
        return true;
    }

    /// Add already existing data to the current undo
    public static bool Add(UndoType _type, byte[] _data, UndoNode insertBeforeThis = null) {
        if (isUndoing) {
            return false;
        }

        var node = UndoNode.Create(_type, _data);
        if (node == null) {
            return false;
        }
        Open(_type);
        if (current == null) {
            return false;
        }

        node.AddToList(current, insertBeforeThis);
        Log(" UndoAction.Add(data)");
        return true;

    }

    public static void AddNewWall(Wall wall) {
        Log(" UndoAction.AddNewWall: " + wall.description);
        ((BaseObject)wall).SetBit(BaseFlags.AddedToUndo);
        // Marked now so later Add calls for this wall are skipped. Its creation node is added in
        // Close.
        newWalls.Add(wall); //added to undo later, when the undo is closed
    }

    /// Function called when user takes action on an undoable action
    public static void Open(UndoType _type) {
        if (!UndoAction.isOpen) {
            Log("");
            Log("UndoAction.Open: " + _type);
            new UndoAction(_type);
        }
    }

    /// Function called when user takes action to cancel an undoable action
    public static void Cancel() {
        if (isOpen && current != null) {
            current.Delete();
        }
        UndoAction.isOpen = false;
    }

    public static bool IsClosing { get { return delayClosingUndo && !ApexTouch.IsTouching(); } }

    /// Function called to close an undo, and save it for posterity
    /// Returns false when closing has to wait for a long action or pending wall updates,
    /// otherwise returns true
    public static bool Close() {
        // Once touching stops, a delayed close is released.
        if (IsClosing) {
            delayClosingUndo = false;
        }
        if (!isOpen) {
            didUndoThisFrame = false;
            return true;
        }
        // While a long action or pending wall joint or WallVec updates remain, the action stays
        // open and false is returned; callers keep their state and retry later.
        if (delayClosingUndo || WallJoint.DoesNeedUpdate() || WallVec.DoesNeedUpdate()) {
            return false;
        }
        didUndoThisFrame = false;
        BuildingRegion.addedToUndo = false;


        if (current == null) {
            Utils.LogError("UndoAction.Close(): current == null");
            isOpen = false;
            return true;
        }

        Log("UndoAction.Close: " + newWalls.Count + " new walls");
        bool performLockTest = WallVec.PerformLockTests();
        UndoAction newCurrent = current;
        // MoveCorner actions never trigger the locked-measurement undo or message.
        bool shouldOfferLockMessage = newCurrent.type != UndoType.MoveCorner;
        try {
            for (int i = 0; i < newWalls.Count; i++) {
                var newWall = newWalls[i];
                if (newWall != null) {
                    // The creation flag bypasses the already-added check, which AddNewWall set on
                    // these walls. isOpen is still true here, so these nodes join the action being
                    // closed.
                    Add(UndoType.CreateWall, newWall.gameObject, isCreating);
                }
            }
            newWalls.Clear();
            // Clearing the AddedToUndo bits lets the next action record these objects again.
            for (UndoNode node = current.oldestNode; node != null; node = node.newer) {
                short dataFlags, flags;
                int dataOffset;
                GameObject obj = node.GetGameObject(true, out dataFlags, out flags, out dataOffset);
                if (obj != null) {
                    BaseObject baseObject = obj.GetComponent<BaseObject>();
                    Log(" UndoAction.Close: flags " + FlagNames(flags) + ": " + baseObject.desc);
                    baseObject.ClearBit(BaseFlags.AddedToUndoMask);
                }
            }
        } catch (Exception e) {
            Utils.LogError("UndoAction.Close failed: " + e);
        }

        if (current != null) {
            // Current moves past the closed action. After closing the newest action it becomes
            // null, meaning nothing to redo.
            current = current.newer;
        }
        isOpen = false;

        SceneModified.Set();

        if (performLockTest && shouldOfferLockMessage) {
            if (CameraController.self.preventLockBreaking) {
                // The change is undone right away but stays as the next redo step, which is why
                // Redo reapplies it.
                DoUndo(true);
            }
            Utils.Notify("Change prevented as it would break a locked measurement. To make the change anyway, press Redo.", -1);
        } else if (Multiplayer.isConnected) {
            // The master bumps stateId and prepares reverse data before the action is sent.
            if (Multiplayer.isMaster) {
                stateId++;
                Multiplayer.self.activePlayerId = -1;
                newCurrent.PreUndoRedo(true);
            }
            Multiplayer.SendActionEvent(newCurrent);
        }

        return true;
    }

    public UndoNode FindNode(GameObject obj, short replacementFlags = -1) {
        if (obj == null) {
            return null;
        }
        for (UndoNode node = oldestNode; node != null; node = node.newer) {
            short flags, objectFlags;
            int dataOffset;
            if (node.GetGameObject(false, out flags, out objectFlags, out dataOffset) == obj) {
                if (replacementFlags >= 0 && dataOffset >= 0) {
                    short newFlags = (short)(flags | replacementFlags);
                    ApexStreamer.ReplaceShort(ref node.data, dataOffset, newFlags);
                }
                return node;
            }
        }
        return null;
    }

    public static UndoNode FindCurrentNode(GameObject obj, short replacementFlags = -1) {
        if (current == null) {
            return null;
        }
        return current.FindNode(obj, replacementFlags);
    }

    /// Determine whether list is empty.  Current is a different question/state.
    public static bool IsStackEmpty() {
        return oldest == null;
    }

    public static bool CanUndo() {
        // An open action can be undone. Otherwise undo applies to current.older, or to newest when
        // current is null.
        return (UndoAction.isOpen && current != null) || (oldest != null && (current == null || current.older != null));
    }

    public static bool CanRedo() {
        // Redo is only possible with no open action and a pending step at current.
        return !UndoAction.isOpen && current != null;
    }

    /// Prepare every node of this action for an undo or redo, newest first when undoing
    private void PreUndoRedo(bool undo) {

        UndoNode node = undo ? newestNode : oldestNode;
        for (; node != null; node = node.Next(undo)) {
            node.PreUndoRedo(undo);
        }
    }


    /// called just once per each undo or redo action
    public static void DoUndoRedo(bool undo, bool sendEvent = true) {
        // Check that we are able to do this action given our current state
        if (isUndoing || delayClosingUndo) {
            return;
        }

        Close();
        if (undo && !CanUndo()) {
            return;
        }
        if (!undo && !CanRedo()) {
            return;
        }


        if (undo) {
            //Are we already on the latest undo
            if (current == null) {
                current = newest;
            } else {
                // Current always names the next redo step, so undoing steps back one action and
                // applies that one.
                current = current.older;
            }
            if (current == null) {
                Utils.LogError("DoUndoRedo: shouldn't happen: current == null");
                return;
            }
        }

        // Blocks Add, so the changes made while applying nodes are not recorded as a new action.
        isUndoing = true;
        didUndoThisFrame = true;
        WallVec.blockAutoWallThicknessForOneFrame = true;
        Predictor.RemoveAllPredictors();

        var building = CameraController.self.building;
        bool wasActive = building.activeSelf;
        // The building is active while nodes are applied, then restored to its previous state.
        building.SetActive(true);

        // Undo
        try {
            Log("");
            Log("DoUndoRedo: " + (undo ? "undo" : "redo") + ", save current state");
            UndoNode node = undo ? current.newestNode : current.oldestNode;
            // Saves each node's present state before anything is applied, so the opposite
            // direction can restore it.
            current.PreUndoRedo(undo);
            Log(" DoUndoRedo: " + (undo ? "undo" : "redo") + ", apply changes");


            // With walls, order is wall creation and changes, then openings and objects, then wall
            // deletion, then everything else, each pass in undo/redo order.
            if (current.hasWalls) {
                for (node = undo ? current.newestNode : current.oldestNode; node != null; node = node.Next(undo)) {
                    node.DoOneUndoRedo(undo, WhatToUndo.WallCreationAndChange);
                }
                for (node = undo ? current.newestNode : current.oldestNode; node != null; node = node.Next(undo)) {
                    node.DoOneUndoRedo(undo, WhatToUndo.OpeningsAndObjects);
                }
                for (node = undo ? current.newestNode : current.oldestNode; node != null; node = node.Next(undo)) {
                    node.DoOneUndoRedo(undo, WhatToUndo.WallDeletion);
                }
                Wall.UpdateAllFromWallVecs(false);      // the restored walls' sides, which the rooms read next start from
                for (node = undo ? current.newestNode : current.oldestNode; node != null; node = node.Next(undo)) {
                    node.DoOneUndoRedo(undo, WhatToUndo.NotWallsOpeningsObjects);
                }
            } else {
                for (node = undo ? current.newestNode : current.oldestNode; node != null; node = node.Next(undo)) {
                    node.DoOneUndoRedo(undo, WhatToUndo.All);
                }
            }
        } catch (Exception e) {
            Utils.LogError("DoUndoRedo failed: " + e);
        }

        // Reached even after a failure, since the exception is caught above.
        isUndoing = false;
        building.SetActive(wasActive);

        // An undo leaves current on the action just undone, as the next redo. A redo steps past
        // it.
        if (!undo) {
            current = current.newer;
        }

        if (CameraController.self.selectedObj != null) {
            CameraController.self.Deselect();
        }
        SelectionMenuManager.Instance.HideAll();

        SceneModified.Set();
        WallVec.ClearLockTests();
        SelectionMenuManager.Instance.HideAll();
        CameraController.sceneHighlighter.UpdateCurrentViewHandler(null);
        CameraController.self.UpdateWallWidgets();

        if (Multiplayer.isMaster) {
            stateId++;
            Multiplayer.self.activePlayerId = -1;
        }

        if (sendEvent) {
            byte[] data = Multiplayer.ToUndoRedoData(undo, stateId);
            Multiplayer.SendEvent(Multiplayer.Event.UndoRedo, data);
        }
    }

    /// This function performs an undo command.  it restore the state of the objects inside the scene to the last operation.
    public static void DoUndo(bool sendEvent = true) {
        DoUndoRedo(true, sendEvent);
    }


    /// This function performs a redo command.  It restores the state of objects inside the scene to the last modification.
    public static void DoRedo(bool sendEvent = true) {
        DoUndoRedo(false, sendEvent);
    }

    public static void UndoOneObject(GameObject obj, WhatToUndo whatToUndo = WhatToUndo.All) {
        if (isUndoing || current == null || obj == null) {
            return;
        }
        isUndoing = true;
        try {
            // Applies only this object's node in the current action and leaves current unchanged.
            UndoNode node = current.FindNode(obj);
            if (node != null) {
                node.DoOneUndoRedo(true, whatToUndo);
            }
        }
        catch (Exception e) {
            Utils.LogError("UndoOneObject failed for " + obj.name + ": " + e);
        }
        isUndoing = false;
    }

    /// Write undoAction to a stream
    public void WriteAction(ApexStreamer io, bool reversed) {
        io.WriteShort(dataTransferVersion);
        io.WriteInt(stateId);
        io.WriteInt((int)type);
        io.WriteInt(playerId);
        io.WriteBool(hasWalls);

        for (UndoNode node = oldestNode; node != null; node = node.newer) {
            // Reversed output sends undo data, built on demand when missing.
            if (reversed && node.reverseData == null) {
                node.PreUndoRedo(true);
            }
            io.WriteInt((int)node.type);
            io.WriteByteArray(reversed && node.reverseData != null ? node.reverseData : node.data);
            // Only the master keeps reverseData after writing.
            if (!Multiplayer.isConnected || !Multiplayer.isMaster) {
                node.reverseData = null; //only master keeps this for undo/redo
            }
        }
        // Terminator. ReadAction stops at any negative node type.
        io.WriteInt(-1);
    }

    /// Read in new undo from a stream
    public static UndoAction ReadAction(ApexStreamer io, out int newStateId, out int stateIdPos) {
        // Out values are set before the early return.
        newStateId = stateId;
        stateIdPos = -1;
        if (isOpen) {
            Utils.LogError("UndoAction.ReadAction(): another undo is open");
            return null;
        }
        // The version is read and not checked.
        io.ReadShort("UndoAction version");
        newStateId = io.ReadInt("stateId");
        // stateId is a 4-byte int just read, so this is its offset in the stream, for callers that
        // patch it.
        stateIdPos = io.position - 4;
        // The constructor truncates redo steps, appends this action as newest and current, and
        // opens it. isOpen is reset because nodes are linked directly, not through Add.
        var action = new UndoAction((UndoType)io.ReadInt("type"));
        UndoAction.isOpen = false;
        action.playerId = io.ReadInt("playerId");
        action.hasWalls = io.ReadBool("hasWalls");
        for (int i = io.ReadInt(); i >= 0; i = io.ReadInt()) {
            new UndoNode((UndoType)i) { data = io.ReadByteArray() }.AddToList(action, null);
        }
        UndoAction.isOpen = false;
        // An action with no nodes is removed and not returned.
        if (action.oldestNode == null) {
            action.Delete();
            return null;
        }
        return action;
    }

    public void LogOne(bool undo, bool full = false) {
        short dataFlags, flags;
        int dataOffset;
        GameObject obj;
        for (UndoNode node = newestNode; node != null; node = node.older) {
            string s = "";
            if (node != newestNode) {
                s += "    ";
            } else if (this == current) {
                s += "> ";
            } else {
                s += "  ";
            }
            s += node.type.ToString() + ", ";
            obj = node.GetGameObject(undo, out dataFlags, out flags, out dataOffset);
            s += Utils.GetObjectPath(obj);
            int netId = Multiplayer.GetNetId(obj);
            s += ", id " + Multiplayer.NetIdToString(netId) + ", flags " + ApexFormat.FlagNames(flags) + ", size " + node.data.Length;
            if (node.reverseData != null) {
                s += ", reverseSize " + node.reverseData.Length;
            }
            if (node == newestNode && Multiplayer.isConnected) {
                s += ", player " + playerId;
            }
            Utils.Log(s);
            if (full) {
                Utils.Log("    ==== Start data ====");
                ApexFormat.LogData(ref node.data, ApexDebugLevel.Full, null);
                Utils.Log("    ==== End data ====");
            }
        }
    }

    public static void LogAll(string title = "", bool full = false) {
        Utils.Log("");
        Utils.Log("Undo stack, newest to oldest: " + title);
        bool undo = false;
        // A bare ">" means current is null, so nothing is left to redo.
        if (current == null) {
            undo = true;
            Utils.Log(">");
        }
        for (UndoAction action = newest; action != null; action = action.older) {
            action.LogOne(undo, full);
            // Actions older than current are undo steps, so their objects are read in undo form.
            if (action == current) {
                undo = true;
            }
        }
    }
}
