/*
 * Relays object-ownership changes to other Photon clients for the undo system.
 * RequestOwnershipAndSendLostOwnership asks for ownership of a GameObject's PhotonView when
 * another client holds it. It then broadcasts that view's ID through PredefinedRPC, which maps the
 * enum to an RPC method name and sends it to all other clients on the sibling
 * UndoMultiplayerDelegates view. Nothing is sent while Multiplayer.isConnected is false.
 */
using UnityEngine;

[RequireComponent(typeof(UndoMultiplayerDelegates))]
public class UndoMultiplayer : MonoBehaviour {
    // Multiplayer RPC
    public enum RPCMethodType {
        RequestOwnershipAndSendLostOwnership,
    }
    
    #region Singleton

    // Singleton instance
    static UndoMultiplayer _instance;
    public static UndoMultiplayer instance {
        get {
            return _instance;
        }
    }
    #endregion
    
    #region Info Getter

    UndoManager undoRedoManagerRef {
        get { return UndoManager.instance; }
    }
    #endregion

    #region Private member variables

    UndoMultiplayerDelegates _undoMultiplayerDelegates;
    #endregion
    
    #region MonoBehaviour events

    void Awake() {
        _instance = this;

        // Reuses the required sibling component and adds one only if none is found, because
        // PredefinedRPC reads its cachedPhotonView.
        _undoMultiplayerDelegates = GetComponent<UndoMultiplayerDelegates>();
        if (_undoMultiplayerDelegates == null) {
            _undoMultiplayerDelegates = gameObject.AddComponent<UndoMultiplayerDelegates>();
        }
    }

    void OnDestroy() {
        _instance = null;
    }
    #endregion

    #region General tools

    // Multiplayer: predefined RPC methods
    public void PredefinedRPC(RPCMethodType methodType, params object[] parameters) {
        if (Multiplayer.isConnected) {
            _undoMultiplayerDelegates.cachedPhotonView.RPC(GetMethodName(methodType), PhotonTargets.Others, parameters);
        }
    }
    /// <summary>
    /// Each enum value maps to the name of a PunRPC method on UndoMultiplayerDelegates, and an
    /// unmapped value yields null.
    /// </summary>
    string GetMethodName(RPCMethodType type) {
        switch (type) {
            case RPCMethodType.RequestOwnershipAndSendLostOwnership:
                return "OnObjectOwnershipLost";
        }

        return null;
    }
    public void RequestOwnershipAndSendLostOwnership(GameObject go) {
        if (Multiplayer.isConnected) {
            var pVIEW = go.GetComponent<PhotonView>();
            if (pVIEW != null && !pVIEW.isMine) {
                pVIEW.RequestOwnership();
            }
            // The ID is broadcast even when this client already owns the view, so other clients
            // that have it selected still drop it.
            if (pVIEW != null) {
                PredefinedRPC(RPCMethodType.RequestOwnershipAndSendLostOwnership, pVIEW.viewID);
            }
        }
    }
    #endregion
}
