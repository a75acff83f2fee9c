/*
 * Scene objects carry their network id in the viewID of a PhotonView, and a static map from id to
 * GameObject lets Find resolve ids back to objects; SetNetId, RemoveNetId and Find keep that map
 * current. New ids come from AllocateLocalId, which adds a counter to the local player's block,
 * and KeepAbove lifts that counter past ids already taken in the block. Scene changes go out
 * through SendEvent into a queue that FlushEventQueue sends as one RPC per event to the other
 * players, and OnMultiplayerEvent replays them on the receiving side. JoinSession starts the
 * connection, and OnConnectedToMaster then joins or creates the room named after the property.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Photon wrapper: network ids of the scene objects, networked instantiation and scene events.
/// Offline unless Photon says it is connected; the ids are kept either way (the scene file stores them).
/// A network id is ownerPlayerId * ID_RANGE + a number counted by that player.
/// </summary>
public class Multiplayer : Photon.PunBehaviour
{
    public enum Event { NewScene, UndoRedo, LoadScene, Action }

    /// <summary>
    /// Size of each player's id block: local number 42 of player 3 becomes 3000042, which
    /// NetIdToString shows as "3.42".
    /// </summary>
    const int ID_RANGE = 1000000;
    const int EVENT_VIEW_ID = 98;      // scene view of the events (UndoMultiplayerDelegates has 97)

    static Multiplayer _self;
    public static Multiplayer self
    {
        // AddComponent runs Awake at once, which already sets _self to the new component, so the
        // assignment stores the same object.
        get { return _self != null ? _self : (_self = new GameObject("Multiplayer").AddComponent<Multiplayer>()); }
    }

    public static bool isConnected { get { return PhotonNetwork.connected; } }
    public static bool isMaster { get { return PhotonNetwork.isMasterClient; } }
    public static bool isInRoom { get { return PhotonNetwork.inRoom; } }

    /// <summary>
    /// The next local number AllocateLocalId hands out; it is static, so it survives scene changes,
    /// and only ResetNextNetId brings it back down.
    /// </summary>
    public static int nextNetId = 1;
    /// <summary>
    /// Holds only ids that are not negative; entries can point at destroyed objects until Find or
    /// RemoveNetId drops them.
    /// </summary>
    static Dictionary<int, GameObject> idMap = new Dictionary<int, GameObject>();

    /// <summary>
    /// Photon id of the player whose Action event was last applied here; -1 after RemovePlayer.
    /// </summary>
    public int activePlayerId = -1;
    public GameObject playerPrefab;
    public bool isPlayerTargetsShown { get; private set; } = true;

    readonly Queue<KeyValuePair<Event, object>> eventQueue = new Queue<KeyValuePair<Event, object>>();

    void Awake()
    {
        _self = this;
        // The fixed view id lets the RPCs sent from other clients reach this component on every
        // client.
        if (GetComponent<PhotonView>() == null)
            gameObject.AddComponent<PhotonView>().viewID = EVENT_VIEW_ID;
    }

    void OnDestroy()
    {
        if (_self == this)
            _self = null;
    }

    #region Network ids

    /// <summary>
    /// Start of the local player's id block; offline it is 0, so offline ids read "0.1", "0.2" and
    /// so on.
    /// </summary>
    static int playerBase { get { return (isConnected ? PhotonNetwork.player.ID : 0) * ID_RANGE; } }

    public static int AllocateLocalId()
    {
        return playerBase + nextNetId++;
    }

    public static void ResetNextNetId(bool aboutToReadScene = false)
    {
        // The ids read with a scene raise nextNetId again (SetNetId), so new objects never take a read id.
        nextNetId = 1;
        // With aboutToReadScene false, the counter is rebuilt from the ids still mapped, e.g.
        // local ids 7 and 12 leave nextNetId at 13.
        if (!aboutToReadScene)
        {
            foreach (int id in idMap.Keys)
                KeepAbove(id);
        }
    }

    static void KeepAbove(int id)
    {
        int local = id - playerBase;
        // Only ids in the local block move the counter: for player 2, id 2000007 gives local 7 and
        // lifts nextNetId to 8 if it was lower, while 3000007 gives 1000007, outside the range,
        // and is ignored.
        if (local >= 0 && local < ID_RANGE && local >= nextNetId)
            nextNetId = local + 1;
    }

    public static void SetNetId(GameObject obj, int id)
    {
        if (obj == null)
            return;
        PhotonView view = obj.GetComponent<PhotonView>();
        // An object that already has a view may hold an older id, whose map entry is dropped first
        // so that id stops finding this object.
        if (view == null)
            view = obj.AddComponent<PhotonView>();
        else
            RemoveNetId(obj);
        view.viewID = id;
        // A negative id stays on the view but is kept out of the map and the counter.
        if (id < 0)
            return;
        GameObject other;
        // A clash is only logged: the map then points at the newer object, while the earlier
        // object's view keeps the id.
        if (idMap.TryGetValue(id, out other) && other != null && other != obj)
            Log("SetNetId: id " + NetIdToString(id) + " moves from " + other.name + " to " + obj.name);
        idMap[id] = obj;
        KeepAbove(id);
    }

    public static int GetNetId(GameObject obj)
    {
        if (obj == null)
            return -1;
        PhotonView view = obj.GetComponent<PhotonView>();
        // -1 stands for no id: a null object or one without a PhotonView.
        return view == null ? -1 : view.viewID;
    }

    public static string GetNetIdString(GameObject obj)
    {
        return NetIdToString(GetNetId(obj));
    }

    public static string NetIdToString(int id)
    {
        if (id < 0)
            return "none";
        // Splits the id into player and local number, e.g. 2000017 gives "2.17".
        return (id / ID_RANGE) + "." + (id % ID_RANGE);
    }

    public static void RemoveNetId(GameObject obj)
    {
        int id = GetNetId(obj);
        GameObject mapped;
        // The entry is removed only while it still points at this object or at a destroyed one, so
        // an id since given to another object stays mapped.
        if (id >= 0 && idMap.TryGetValue(id, out mapped) && (mapped == obj || mapped == null))
            idMap.Remove(id);
    }

    public static GameObject Find(int id)
    {
        GameObject obj;
        if (id < 0 || !idMap.TryGetValue(id, out obj))
            return null;
        // A destroyed object compares equal to null under Unity's overloaded operator; its entry
        // is pruned here and the id reported as not found.
        if (obj == null)
        {
            idMap.Remove(id);
            return null;
        }
        return obj;
    }

    public static void ClearIdMap()
    {
        idMap.Clear();
    }

    public static void LogAllIds()
    {
        Log("==== " + idMap.Count + " network ids, next " + nextNetId + " ====");
        List<int> ids = new List<int>(idMap.Keys);
        // Sorting groups the listing by player block, then by local number.
        ids.Sort();
        foreach (int id in ids)
        {
            GameObject obj = idMap[id];
            Log(NetIdToString(id) + ": " + (obj == null ? "(destroyed)" : Utils.GetObjectPath(obj)));
        }
    }

    /// Instantiates the prefab under parent with the given network id (a new local id when viewId < 0).
    public static GameObject Instantiate(GameObject prefab, string name, Transform parent, int viewId = -1)
    {
        GameObject obj = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject();
        if (!string.IsNullOrEmpty(name))
            obj.name = name;
        // With worldPositionStays false, the prefab's local position, rotation and scale are kept
        // under the parent.
        if (parent != null)
            obj.transform.SetParent(parent, false);
        // The id is set last, on the finished object; a given viewId also raises nextNetId when it
        // lies in the local block.
        SetNetId(obj, viewId >= 0 ? viewId : AllocateLocalId());
        return obj;
    }

    #endregion

    #region Events

    public static void Log(string message)
    {
        Utils.Log("Multiplayer: " + message);
    }

    /// Queues an event for the other players (sent by FlushEventQueue); nothing to send while offline.
    public static void SendEvent(Event code, object content)
    {
        if (!isConnected)
            return;
        self.eventQueue.Enqueue(new KeyValuePair<Event, object>(code, content));
        if (!CameraController.self.isDownloadingScene)
            self.FlushEventQueue();     // held while a scene downloads: the download flushes them
    }

    public static void SendLoadSceneEvent(string fileName)
    {
        SendEvent(Event.LoadScene, fileName);
    }

    public static void SendActionEvent(UndoAction action)
    {
        if (!isConnected || action == null)
            return;
        // The action is written to bytes so the RPC carries a plain byte array, which the receiver
        // reads back with UndoAction.ReadAction.
        ApexStreamer io = new ApexStreamer();
        io.StartSave();
        action.WriteAction(io, false);
        SendEvent(Event.Action, io.Close());
    }

    /// <summary>
    /// Payload of an UndoRedo event: the undo flag, then the state id, in the order
    /// OnMultiplayerEvent reads them.
    /// </summary>
    public static byte[] ToUndoRedoData(bool undo, int stateId)
    {
        ApexStreamer io = new ApexStreamer();
        io.StartSave();
        io.WriteBool(undo);
        io.WriteInt(stateId);
        return io.Close();
    }

    public void FlushEventQueue()
    {
        if (!isConnected)
        {
            // Offline, queued events are discarded, not kept for a later connection.
            eventQueue.Clear();
            return;
        }
        PhotonView view = photonView;
        while (eventQueue.Count > 0)
        {
            KeyValuePair<Event, object> e = eventQueue.Dequeue();
            // One RPC per event, in queue order, with the event code sent as an int.
            view.RPC("OnMultiplayerEvent", PhotonTargets.Others, (int)e.Key, e.Value);
        }
    }

    [PunRPC]
    void OnMultiplayerEvent(int code, object content, PhotonMessageInfo info)
    {
        Log("event " + (Event)code + " from player " + info.sender);
        switch ((Event)code)
        {
            case Event.NewScene:
                // The sender's state id is set before the new scene starts.
                UndoAction.stateId = (int)content;
                CameraController.self.StartNewScene(false);
                break;
            case Event.LoadScene:
                CameraController.self.LoadSceneCB((string)content, false, "", false);
                break;
            case Event.UndoRedo:
            {
                byte[] data = (byte[])content;
                ApexStreamer io = new ApexStreamer();
                io.StartLoad(ref data, "UndoRedo event");
                bool undo = io.ReadBool();
                int stateId = io.ReadInt();
                io.Close();
                // The undo or redo runs first, then the sender's state id replaces whatever value
                // it left.
                UndoAction.DoUndoRedo(undo, false);
                UndoAction.stateId = stateId;
                break;
            }
            case Event.Action:
            {
                byte[] data = (byte[])content;
                ApexStreamer io = new ApexStreamer();
                io.StartLoad(ref data, "Action event");
                int newStateId, stateIdPos;
                UndoAction action = UndoAction.ReadAction(io, out newStateId, out stateIdPos);
                io.Close();
                // When ReadAction returns null, no redo runs, but the state id is still taken
                // over.
                if (action != null)
                {
                    activePlayerId = info.sender.ID;
                    UndoAction.DoRedo(false);   // the read action is the newest: apply it
                }
                UndoAction.stateId = newStateId;
                break;
            }
        }
    }

    #endregion

    #region Players

    public void ShowPlayerTargets(bool show)
    {
        isPlayerTargetsShown = show;
        foreach (PlayerTarget target in PlayerTarget.all)
        {
            // The local player's own target and null entries are left untouched.
            if (target != null && target != PlayerTarget.local)
                target.gameObject.SetActive(show);
        }
    }

    public void RemovePlayer()
    {
        if (PlayerTarget.local != null)
            Destroy(PlayerTarget.local.gameObject);
        activePlayerId = -1;
    }

    /// <summary>
    /// Room name kept from JoinSession until the OnConnectedToMaster callback uses it.
    /// </summary>
    string sessionName;

    /// Joins the multiplayer session of the property: Photon's room of that name.
    public static void JoinSession(string propertyName)
    {
        self.sessionName = propertyName;
        // The app version is passed as Photon's game version, so only clients with the same
        // version meet.
        PhotonNetwork.ConnectUsingSettings(Application.version);
    }

    public override void OnConnectedToMaster()
    {
        // Null until JoinSession has run, so a master connection made any other way joins no room.
        if (sessionName != null)
            PhotonNetwork.JoinOrCreateRoom(sessionName, null, null);
    }

    public override void OnJoinedRoom()
    {
        Log("joined the session of \"" + sessionName + "\" as player " + PhotonNetwork.player.ID);
    }

    public static void LeaveMultiplayer(Action onLeft)
    {
        // Pending events go out first, while still connected; onLeft then runs at once, without
        // waiting for Photon's disconnect callback.
        self.FlushEventQueue();
        self.RemovePlayer();
        if (isConnected)
            PhotonNetwork.Disconnect();
        if (onLeft != null)
            onLeft();
    }

    #endregion
}
