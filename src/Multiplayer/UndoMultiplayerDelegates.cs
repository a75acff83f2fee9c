/*
 * Receives the ownership-lost RPC sent by UndoMultiplayer. When the view ID resolves to the object
 * this client's camera controller has selected, that object's state is dropped, it is deselected
 * and the current touch is aborted.
 */
using UnityEngine;

public class UndoMultiplayerDelegates : Photon.PunBehaviour {
    #region Singleton

    // Singleton instance
    static UndoMultiplayerDelegates _instance;
    public static UndoMultiplayerDelegates instance {
        get { return _instance; }
    }
    #endregion

    PhotonView _cachedPhotonView;
    public PhotonView cachedPhotonView {
        get {
            return _cachedPhotonView ?? (_cachedPhotonView = photonView);
        }
    }

    #region MonoBehaviour events

    void Awake() {
        _instance = this;

        // Adds its own PhotonView with a fixed view ID, so cachedPhotonView returns this view
        // instead of the inherited photonView.
        _cachedPhotonView = gameObject.AddComponent<PhotonView>();
        _cachedPhotonView.viewID = 97;
    }
    #endregion

    #region Photon related

    [PunRPC]
    void OnObjectOwnershipLost(int viewID) {
        GameObject go = Multiplayer.Find(viewID);
        if (go != null) {
            // Check if this is our selected object, if so, deselect it.
            if (go == CameraController.self.selectedObj) {
                CameraController.self.DropObjectState();
                CameraController.self.Deselect();
                CameraController.self.abortTouch = true;
            }
        }
    }
    #endregion
}
