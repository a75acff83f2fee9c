// Stand-in for Photon PUN classic (v1): there is no Photon server here. Until the app connects the network is offline,
// as the app expects when Photon doesn't say it is connected. Connecting stands in for the Photon cloud as PUN's
// offline mode does: the connection is made at once, and a room joined is a local room with this client alone. The
// local player has ID 1 and is master client; an RPC whose targets include this client runs the [PunRPC] method
// locally on the view's GameObject; an RPC to the others, sent while in a room, is logged and reaches no one.
using System;
using System.Reflection;
using UnityEngine;

public class PunRPC : Attribute { }

public class RoomOptions { }

public class TypedLobby { }

public enum PhotonTargets { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

public class PhotonPlayer
{
    public readonly bool isLocal;
    public int ID { get; internal set; }

    public PhotonPlayer(bool isLocal, int actorID, string name)
    {
        this.isLocal = isLocal;
        ID = actorID;
        this.name = name;
    }

    public string name { get; set; }
    public override string ToString() => "#" + ID.ToString("00") + " '" + name + "'";
}

public struct PhotonMessageInfo
{
    readonly int timeInt;
    public readonly PhotonPlayer sender;
    public readonly PhotonView photonView;

    public PhotonMessageInfo(PhotonPlayer player, int timestamp, PhotonView view)
    {
        sender = player;
        timeInt = timestamp;
        photonView = view;
    }

    public double timestamp => (uint)timeInt / 1000.0;
}

public static class PhotonNetwork
{
    static bool s_connected;
    static readonly PhotonPlayer s_localPlayer = new PhotonPlayer(true, 1, "");

    static string s_room;

    public static bool connected => s_connected;
    public static bool offlineMode { get; set; }
    public static bool inRoom => s_room != null;
    public static PhotonPlayer player => s_localPlayer;
    public static PhotonPlayer masterClient => s_localPlayer;
    public static bool isMasterClient => !s_connected || masterClient == player;
    public static PhotonPlayer[] playerList => new[] { s_localPlayer };

    public static void Disconnect()
    {
        s_connected = false;
        s_room = null;
    }

    // Connects at once and calls OnConnectedToMaster, as PUN does when it reaches the master server.
    public static bool ConnectUsingSettings(string gameVersion)
    {
        s_connected = true;
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<Photon.PunBehaviour>()) behaviour.OnConnectedToMaster();
        return true;
    }

    // Joins the room of that name (a local room: no other player is ever in it) and calls OnJoinedRoom.
    public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        if (!s_connected) return false;
        s_room = roomName ?? "";
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<Photon.PunBehaviour>()) behaviour.OnJoinedRoom();
        return true;
    }

    internal static int ServerTimestamp => Environment.TickCount;
}

public class PhotonView : Photon.MonoBehaviour
{
    int m_ownerId;
    public int viewID { get; set; }

    public int ownerId
    {
        get => m_ownerId == 0 ? PhotonNetwork.player.ID : m_ownerId;
        set => m_ownerId = value;
    }

    public PhotonPlayer owner => ownerId == PhotonNetwork.player.ID ? PhotonNetwork.player : null;
    public bool isMine => ownerId == PhotonNetwork.player.ID || !PhotonNetwork.connected;

    public void RequestOwnership()
    {
        m_ownerId = PhotonNetwork.player.ID;
    }

    public void TransferOwnership(PhotonPlayer newOwner)
    {
        m_ownerId = newOwner != null ? newOwner.ID : 0;
    }

    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        bool reachesThisClient = target != PhotonTargets.Others && target != PhotonTargets.OthersBuffered;
        if (target == PhotonTargets.MasterClient) reachesThisClient = PhotonNetwork.isMasterClient;
        if (reachesThisClient) ExecuteLocally(methodName, parameters);
        else if (PhotonNetwork.inRoom) Debug.Log("Photon: RPC \"" + methodName + "\" of view " + viewID + " sent to " + target);
    }

    public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
    {
        if (targetPlayer != null && targetPlayer.ID == PhotonNetwork.player.ID) ExecuteLocally(methodName, parameters);
    }

    // Finds [PunRPC] methods of that name on the GameObject's MonoBehaviours and calls those whose parameters fit
    // (a trailing PhotonMessageInfo parameter gets this client as sender).
    void ExecuteLocally(string methodName, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        var info = new PhotonMessageInfo(PhotonNetwork.player, PhotonNetwork.ServerTimestamp, this);
        bool found = false;
        foreach (var behaviour in GetComponents<UnityEngine.MonoBehaviour>())
        {
            if (behaviour == null) continue;
            for (Type type = behaviour.GetType(); type != null && type != typeof(UnityEngine.MonoBehaviour); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var args = MatchArguments(method.GetParameters(), parameters, info);
                    if (args == null) continue;
                    found = true;
                    method.Invoke(behaviour, args);
                }
            }
        }
        if (!found) Debug.LogError("PhotonView with ID " + viewID + ": no [PunRPC] method \"" + methodName + "\" takes these parameters.");
    }

    static object[] MatchArguments(ParameterInfo[] ps, object[] given, PhotonMessageInfo info)
    {
        bool wantsInfo = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
        int n = wantsInfo ? ps.Length - 1 : ps.Length;
        if (n != given.Length) return null;
        var args = new object[ps.Length];
        for (int i = 0; i < n; i++)
        {
            Type pt = ps[i].ParameterType;
            if (given[i] == null ? pt.IsValueType : !pt.IsInstanceOfType(given[i])) return null;
            args[i] = given[i];
        }
        if (wantsInfo) args[n] = info;
        return args;
    }
}

namespace Photon
{
    public class MonoBehaviour : UnityEngine.MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class PunBehaviour : MonoBehaviour
    {
        public virtual void OnConnectedToMaster() { }
        public virtual void OnJoinedRoom() { }
    }
}
