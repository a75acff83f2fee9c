using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// One asset bundle in CameraController.downloadQueue: its url, the placeholder objects waiting for it, and the download state.
public class AssetDownloadData
{
    public string url;
    public List<GameObject> refObjs = new List<GameObject>();
    public bool isDownloading;
    public Object downloadedObject;
    public IEnumerator downloadAssetBundleFunc;

    public AssetDownloadData(string _url)
    {
        url = _url;
    }

    // Queue a download of url for obj: joins the queued item of the same url, or appends a new one.
    public static void Add(List<AssetDownloadData> queue, string url, GameObject obj)
    {
        AssetDownloadData data = null;
        foreach (AssetDownloadData item in queue)
        {
            if (Utils.StrSame(item.url, url))
            {
                data = item;
                break;
            }
        }
        if (data == null)
        {
            data = new AssetDownloadData(url);
            queue.Add(data);
        }
        if (obj != null && !data.refObjs.Contains(obj))
        {
            data.refObjs.Add(obj);
        }
    }
}
