using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The environments (skyboxes) of the settings. SkyboxData holds one child per environment, keyed by its shown name,
/// with its "ID" (the value of the ENVIRONMENT setting) and, for those downloaded from the server, "MAT": the name of
/// its material in the skybox asset bundle. The built-in default has no MAT. The list of the server's environments
/// (RequestSkybox) and the bundle come from the configs site, through ServiceUrls.
/// </summary>
public class SkyboxHandler
{
    public const string ROOT_KEY = "SKYBOX_CONFIG", ID_KEY = "ID", MATERIAL_KEY = "MAT";

    private static readonly string SKYBOX_LIST_URL = CameraController.webSite + "Skybox/Skyboxes.json";
    private const string SKYBOX_BUNDLE_NAME = "skyboxes";
    private const string DEFAULT_SKYBOX_NAME = "Default";
    private const string DEFAULT_SKYBOX_MATERIAL = "Materials/Skybox/Default";
    private const int DEFAULT_SKYBOX_ID = 0;
    private const string USER_SETTING_KEY = "UserSetting", ENVIRONMENT_KEY = "ENVIRONMENT";

    private static DataNode skyboxData;
    private static bool isListReceived;
    private static AssetBundle skyboxBundle;
    private static bool isDownloadingBundle;
    private static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();

    public static DataNode SkyboxData
    {
        get { return skyboxData ?? (skyboxData = CreateDefaultData()); }
    }

    private readonly MonoBehaviour host;

    /// <param name="host">runs the downloads (its coroutines)</param>
    public SkyboxHandler(MonoBehaviour host)
    {
        this.host = host;
    }

    /// Requests the server's list of environments into SkyboxData; onFinished(false) leaves the built-in ones.
    public static void RequestSkybox(Action<bool> onFinished, BackgroundRoutines routines)
    {
        routines.StartCoroutine(RequestSkyboxList(onFinished));
    }

    /// Makes sure the list of environments is there; onFinished(true) when some of them are to be downloaded.
    public void Initialize(Action<bool> onFinished)
    {
        if (isListReceived)
        {
            onFinished(HasDownloadableSkybox());
            return;
        }
        host.StartCoroutine(RequestSkyboxList(received => onFinished(received && HasDownloadableSkybox())));
    }

    /// Downloads the skybox bundle ahead, so that choosing an environment is quick.
    public void PreloadSkyboxBundle(Action<bool> onFinished)
    {
        host.StartCoroutine(LoadBundle(onFinished));
    }

    /// Downloads the material of the environment of that ID; onFinished(false) when it could not be had.
    public void RequestMaterialDownload(Action<bool> onFinished, int skyboxID)
    {
        host.StartCoroutine(DownloadMaterial(onFinished, skyboxID));
    }

    /// Shows the environment of that ID: its downloaded material, else the default skybox.
    public void AssignSkybox(int skyboxID)
    {
        DataNode skybox = FindSkybox(skyboxID);
        if (skybox == null)
        {
            Utils.LogError("Unable to Acquire Skybox Data from ID " + skyboxID + ", Skybox will use default setup");
        }

        Material material;
        if (skybox != null && skybox.HasChild<StringNode>(MATERIAL_KEY) && materials.TryGetValue(skyboxID, out material) && material != null)
        {
            RenderSettings.skybox = material;
            return;
        }
        AssignDefault();
    }

    public static void AssignDefault()
    {
        RenderSettings.skybox = Resources.Load<Material>(DEFAULT_SKYBOX_MATERIAL);
    }

    /// Saves the user settings, with an environment that can be shown without the server (used when the splash
    /// screen and its request of the environments are skipped).
    public void CreateUserSettings()
    {
        VariableGroup settings = VariableGroup.CreateUserSettingInstance(true);
        settings.LoadData(USER_SETTING_KEY);

        IntNode environment = settings.GetDataNode<IntNode>(ENVIRONMENT_KEY);
        if (environment != null)
        {
            DataNode skybox = FindSkybox(environment.IntValue);
            if (skybox == null || skybox.HasChild<StringNode>(MATERIAL_KEY))
            {
                settings.SetDataNode<IntNode>(ENVIRONMENT_KEY, node => node.IntValue = DEFAULT_SKYBOX_ID);
            }
        }
        settings.SaveData(USER_SETTING_KEY);
    }

    private static DataNode CreateDefaultData()
    {
        DataNode data = DataNode.Create(ROOT_KEY);
        data.AddChild(CreateSkybox(DEFAULT_SKYBOX_NAME, DEFAULT_SKYBOX_ID, null));
        return data;
    }

    private static DataNode CreateSkybox(string name, int id, string materialName)
    {
        DataNode skybox = DataNode.Create(name);
        skybox.AddChild(IntNode.CreateIntNode(ID_KEY, id));
        if (!string.IsNullOrEmpty(materialName))
        {
            skybox.AddChild(StringNode.CreateStringNode(MATERIAL_KEY, materialName));
        }
        return skybox;
    }

    private static DataNode FindSkybox(int skyboxID)
    {
        foreach (DataNode child in SkyboxData.ChildrenEnumberable())
        {
            IntNode id = child.FindChild<IntNode>(ID_KEY);
            if (id != null && id.IntValue == skyboxID)
            {
                return child;
            }
        }
        return null;
    }

    private static bool HasDownloadableSkybox()
    {
        foreach (DataNode child in SkyboxData.ChildrenEnumberable())
        {
            if (child.HasChild<StringNode>(MATERIAL_KEY))
            {
                return true;
            }
        }
        return false;
    }

    // The list is JSON: [ { "Name": "Clear Sky", "ID": 1, "MAT": "ClearSky" }, ... ]; the built-in default stays first.
    private static IEnumerator RequestSkyboxList(Action<bool> onFinished)
    {
        bool received = false;
        using (UnityWebRequest request = UnityWebRequest.Get(ServiceUrls.Resolve(SKYBOX_LIST_URL)))
        {
            yield return request.SendWebRequest();
            if (!request.isNetworkError && !request.isHttpError)
            {
                try
                {
                    JSONNode list = JSON.Parse(request.downloadHandler.text);
                    DataNode data = CreateDefaultData();
                    for (int i = 0; list != null && i < list.Count; i++)
                    {
                        JSONNode entry = list[i];
                        string name = entry["Name"];
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(entry["ID"]))
                        {
                            continue;
                        }
                        data.AddChild(CreateSkybox(name, entry["ID"].AsInt, entry["MAT"]));
                    }
                    skyboxData = data;
                    isListReceived = received = true;
                }
                catch (Exception e)
                {
                    Utils.LogError("Unable to read the skybox list: " + e.Message);
                }
            }
            else
            {
                Debug.Log("Skybox list not received: " + request.error);
            }
        }
        if (onFinished != null)
        {
            onFinished(received);
        }
    }

    private static IEnumerator LoadBundle(Action<bool> onFinished)
    {
        while (isDownloadingBundle)
        {
            yield return null;
        }

        if (skyboxBundle == null)
        {
            isDownloadingBundle = true;
            string url = ServiceUrls.Resolve(CameraController.GetBundleFolderName() + "/" + SKYBOX_BUNDLE_NAME);
            using (UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(url))
            {
                yield return request.SendWebRequest();
                if (!request.isNetworkError && !request.isHttpError)
                {
                    skyboxBundle = DownloadHandlerAssetBundle.GetContent(request);
                }
                else
                {
                    Debug.Log("Skybox bundle not downloaded: " + request.error);
                }
            }
            isDownloadingBundle = false;
        }

        if (onFinished != null)
        {
            onFinished(skyboxBundle != null);
        }
    }

    private static IEnumerator DownloadMaterial(Action<bool> onFinished, int skyboxID)
    {
        Material material;
        if (!materials.TryGetValue(skyboxID, out material) || material == null)
        {
            DataNode skybox = FindSkybox(skyboxID);
            StringNode materialName = skybox != null ? skybox.FindChild<StringNode>(MATERIAL_KEY) : null;
            if (materialName != null)
            {
                yield return LoadBundle(null);
                if (skyboxBundle != null)
                {
                    material = skyboxBundle.LoadAsset<Material>(materialName.StrValue);
                    if (material != null)
                    {
                        materials[skyboxID] = material;
                    }
                }
            }
        }

        if (onFinished != null)
        {
            onFinished(material != null);
        }
    }
}
