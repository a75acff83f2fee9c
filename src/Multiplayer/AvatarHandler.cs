using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The avatar of the tracked players (Pozyx), downloaded once from the asset bundles' folder (through ServiceUrls)
/// when the app has no player prefab of its own; every AvatarHandler then gives the downloaded prefab.
/// </summary>
public class AvatarHandler
{
    private const string AVATAR_BUNDLE_NAME = "avatar";

    private static GameObject avatarPrefab;
    private static bool isDownloading;
    private static int downloadHeartbeat;

    public GameObject AvatarPrefab
    {
        // Static, so every AvatarHandler gives the same downloaded prefab.
        get { return avatarPrefab; }
    }

    /// Downloads the avatar (once) with the host's coroutines; onFinished(true) when the prefab is there.
    public static void RequestAvatar(Action<bool> onFinished, MonoBehaviour host)
    {
        host.StartCoroutine(DownloadAvatar(onFinished));
    }

    private static IEnumerator DownloadAvatar(Action<bool> onFinished)
    {
        // Waits while another request downloads; a heartbeat older than 2 frames means that
        // download stopped, so this request takes over.
        while (isDownloading && Time.frameCount - downloadHeartbeat <= 2)
        {
            yield return null;
        }

        // Once the prefab is there, later requests finish at once without downloading.
        if (avatarPrefab == null)
        {
            isDownloading = true;
            downloadHeartbeat = Time.frameCount;
            string url = ServiceUrls.Resolve(CameraController.GetBundleFolderName() + "/" + AVATAR_BUNDLE_NAME);
            using (UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(url))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    // Refreshed every frame while the request is in flight, so waiting requests
                    // keep waiting.
                    downloadHeartbeat = Time.frameCount;
                    yield return null;
                }
                AssetBundle bundle = null;
                if (!request.isNetworkError && !request.isHttpError)
                {
                    bundle = DownloadHandlerAssetBundle.GetContent(request);
                }

                if (bundle != null)
                {
                    GameObject[] prefabs = bundle.LoadAllAssets<GameObject>();
                    // The first GameObject of the bundle is the avatar; an empty bundle leaves the
                    // prefab null.
                    avatarPrefab = prefabs.Length > 0 ? prefabs[0] : null;
                    // Unload(false) frees the bundle but keeps the loaded prefab.
                    bundle.Unload(false);
                }
                else
                {
                    Debug.LogWarning("Avatar not downloaded from " + url + ": " + request.error);
                }
            }
            // Reset after a failure too, so a later request tries again.
            isDownloading = false;
        }

        if (onFinished != null)
        {
            // False when the download failed or gave no prefab.
            onFinished(avatarPrefab != null);
        }
    }
}
