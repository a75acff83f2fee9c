/*
 * Loads a scene's photo metadata and room photos over HTTP with Unity's WWW class, running every
 * download as a coroutine on a caller-supplied MonoBehaviour. Initialize must succeed first: it
 * fetches a base64-encoded, binary-serialized DataNode tree, and that tree's top-level child keys
 * become the known rooms. After SetRoom, RequestCurrentRoom or RequestIconPhotoNode queues one
 * path per photo child of the room, and DownloadPhotos drains the queue one file at a time,
 * reporting a single result struct. Request360Texture fetches one full 360 texture with optional
 * progress polling. Coroutine handles are kept so that a newer request or a handler change stops
 * earlier work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

public class ScenePhotoReader
{
    private const string URL = "https://configs.example/configs/";
    /// <summary>
    /// The getter runs ServiceUrls.Resolve on every access, and its result is the base folder for
    /// the metadata file and all photo paths.
    /// </summary>
    private static string scenePhotosFolder { get { return ServiceUrls.Resolve("https://configs.example/configs/ScenePhotos/"); } }
    public const int CODE404 = 404;
    private const string CODE_404_MESSAGE = "Unable to find item: {0}";

    public const int CODE200 = 200;
    private const string CODE_200_MESSAGE = "Successfull found items: {0}";

    /// <summary>
    /// Filled from the metadata's top-level child keys, so it stays empty until metadata loads.
    /// </summary>
    private List<string> availableRooms;
    /// <summary>
    /// Shared by both room request methods and drained by DownloadPhotos; each request clears it
    /// first, so a new request replaces any pending list.
    /// </summary>
    private Queue<PhotoDownloadableData> downloadables;

    private DataNode sceneMetadata;
    private MonoBehaviour currentPhotoMono;
    private MonoBehaviour defaultPhotoMono;

    private SceneRoomPhotoResult? cachedSuccessResult;

    /// <summary>
    /// Handles are kept so that a repeated request, a handler change or CancelAllRequest can stop
    /// the coroutine it started.
    /// </summary>
    private Coroutine downloadMetadataRoutine;
    private Coroutine downloadPhotosRoutine;
    private Coroutine downloadSinglePhotoRoutine;
    private Coroutine progressRoutine;

    public string sceneName { get; private set; }

    public string roomName { get; private set; }

    public bool HasMetadata { get; private set; }

    public ScenePhotoReader()
    {
        HasMetadata = false;
        downloadables = new Queue<PhotoDownloadableData>();
        availableRooms = new List<string>();
    }

    public void SetScene(string sceneName)
    {
        // Scene, room and lookup names all pass through the same whitespace stripping, so "Living
        // Room" and "LivingRoom" compare equal.
        this.sceneName = RemoveWhitespace(sceneName);
    }
    
    public bool HasRoom(string roomName)
    {
        roomName = RemoveWhitespace(roomName);
        // Returns false before metadata loads or after a failed load, because the list is still
        // empty then.
        if (availableRooms.Count <= 0)
            return false;

        if (availableRooms.Contains(roomName))
            return true;
        return false;
    }
    
    public void SetRoom(ArchRoom room)
    {
        SetRoom(room.roomName);
    }

    /// <summary>
    /// Split(null) splits on every whitespace character, and joining with "" drops them, so " Main
    /// Hall\t" becomes "MainHall"; a null argument throws.
    /// </summary>
    private static string RemoveWhitespace(string str)
    {
        return string.Join("", str.Split(null));
    }
    
    public void SetRoom(string roomName)
    {
        this.roomName = RemoveWhitespace(roomName);
    }

    public void Initialize(MonoBehaviour monoHandler, Action<bool> initializeListener)
    {
        // Metadata loads only once; after a success, later calls report true at once and ignore
        // the handler passed in.
        if (!HasMetadata)
        {
            currentPhotoMono = defaultPhotoMono = monoHandler;
            // A metadata request that is still running is stopped, and its listener is never
            // called.
            if (downloadMetadataRoutine != null)
                currentPhotoMono.StopCoroutine(downloadMetadataRoutine);
            downloadMetadataRoutine = currentPhotoMono.StartCoroutine(RequestMetadata(initializeListener));
        }
        else
            initializeListener(true);
    }

    public void ChangeMonohandler(MonoBehaviour monobehavior)
    {
        // Work is stopped while the old handler is still current, because a Unity coroutine is
        // stopped through the MonoBehaviour that started it.
        CancelAllRequest();
        currentPhotoMono = monobehavior;
    }

    public void RevertToDefaultMonoHandler()
    {
        CancelAllRequest();
        currentPhotoMono = defaultPhotoMono;
    }


    private IEnumerator RequestMetadata(Action<bool> initializedListener)
    {
        string scenePath = scenePhotosFolder + "Architraves_scene";
        var sceneWWW = new WWW(scenePath);
        yield return sceneWWW;
        
        Debug.Log("Request Received!");

        bool isSuccessful = false;
        
        try
        {
            // The response body is base64 text; any decode or deserialize exception is caught,
            // which leaves HasMetadata false and reports false to the listener.
            MemoryStream stream = new MemoryStream(Convert.FromBase64String(sceneWWW.text));
            BinaryFormatter formatter = new BinaryFormatter { Binder = new MetadataBinder() };
            sceneMetadata = (DataNode)formatter.Deserialize(stream);
            // These top-level keys are the room names that HasRoom and the request methods check.
            availableRooms.AddRange(sceneMetadata.ChildrenKeys);
            Utils.Log("METADATA BYTE SIZE: " + sceneWWW.bytes.Length);
            HasMetadata = true;
            isSuccessful = true;
        }
        catch (Exception e)
        {
            Debug.Log(e);
        }
        
        initializedListener(isSuccessful);
    }
    
    // Lets the formatter build only the nodes of the metadata tree
    sealed class MetadataBinder : SerializationBinder
    {
        /// <summary>
        /// The name is resolved from type and assembly together; a type that doesn't resolve, or
        /// isn't a DataNode type, a DataNode list or array, or an enum, throws, and
        /// RequestMetadata's catch turns that into a failed load.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (type != null && (typeof(DataNode).IsAssignableFrom(type) || type == typeof(List<DataNode>) || type == typeof(DataNode[]) || type.IsEnum))
                return type;
            throw new SerializationException("ScenePhotoReader: unexpected type " + typeName);
        }
    }

    /// <summary>
    /// A 404 result carries no photo array, only the code and a message naming the missing item.
    /// </summary>
    private static SceneRoomPhotoResult CreateError404(string content)
    {
        return new SceneRoomPhotoResult()
        {
            photoNode = null,
            resultCode = CODE404,
            resultString = String.Format(CODE_404_MESSAGE, content)
        };
    }

    public void CancelAllRequest()
    {
        // Without a handler, which means Initialize was never called, nothing can be stopped.
        if (currentPhotoMono == null)
        {
            Utils.LogError("Cannot Cancel Request with no Monobehavior attached");
            return;
        }
            
        if (downloadMetadataRoutine != null)
            currentPhotoMono.StopCoroutine(downloadMetadataRoutine);
        if (downloadPhotosRoutine != null)
            currentPhotoMono.StopCoroutine(downloadPhotosRoutine);
        if (downloadSinglePhotoRoutine != null)
            currentPhotoMono.StopCoroutine(downloadSinglePhotoRoutine);
        if (progressRoutine != null)
            currentPhotoMono.StopCoroutine(progressRoutine);
    }

    /// <summary>
    /// Returns true with a filled 404 result when the request can't proceed: the message names the
    /// scene when metadata is missing, and the room when the room key is absent.
    /// </summary>
    private bool IsMetadataInvalidForRequest(out SceneRoomPhotoResult? roomResult)
    {
        if (!HasMetadata)
        {
            roomResult = CreateError404(sceneName);
            return true;
        }

        if (!sceneMetadata.HasChild<DataNode>(roomName))
        {
            roomResult = CreateError404(roomName);
            return true;
        }

        roomResult = null;
        return false;
    }
    
    public void Request360Texture(PhotoNode photoNode, Action<bool, Texture2D> listener, Action<float> progressListener = null)
    {
        // Only 360 photos can be requested this way; any other type fails at once.
        if (photoNode.PhotoType != PhotoNode.TYPE.JPG_360)
        {
            listener.Invoke(false, null);
            return;
        }

        SceneRoomPhotoResult? invalidResult;
        if (IsMetadataInvalidForRequest(out invalidResult))
        {
            listener.Invoke(false, null);
            return;
        } 
        
        var roomDataNode = sceneMetadata.FindChild<DataNode>(roomName);
        if (!roomDataNode.HasChild<DataNode>(photoNode.key))
        {
            listener.Invoke(false, null);
            return;
        }

        // 360 photos use the uppercase ".JPG" extension, as in RequestCurrentRoom.
        string path = scenePhotosFolder + "Architraves/" + roomName + "/" + photoNode.key + ".JPG";
        
        // A new single-photo request replaces the previous one and its progress poller, and the
        // replaced listener is never called.
        if (downloadSinglePhotoRoutine != null)
            currentPhotoMono.StopCoroutine(downloadSinglePhotoRoutine);
        if (progressRoutine != null)
            currentPhotoMono.StopCoroutine(progressRoutine);
        
        // One WWW object feeds both coroutines, so the progress values track this download.
        var dlPhoto = new WWW(path);
        downloadSinglePhotoRoutine = currentPhotoMono.StartCoroutine(
            DownloadSinglePhoto(dlPhoto, listener));
        
        if (progressListener != null)
        {
            progressRoutine = currentPhotoMono.StartCoroutine(
                WWWProgressRoutine(dlPhoto, progressListener));
        }
    }

    /// <summary>
    /// Polls every 0.1 seconds; the loop ends as soon as the download is done, so no final progress
    /// value is sent after completion.
    /// </summary>
    private IEnumerator WWWProgressRoutine(WWW dlPhoto, Action<float> listener)
    {
        var wait = new WaitForSeconds(0.1f);
        while (!dlPhoto.isDone)
        {
            listener(dlPhoto.progress);
            yield return wait;
        }    
    }

    private IEnumerator DownloadSinglePhoto(WWW dlPhoto, Action<bool, Texture2D> listener)
    {
        yield return dlPhoto;
        
        var photoTexture2D = dlPhoto.texture;
            
        if (photoTexture2D != null)
            listener(true, photoTexture2D);
        else
            listener(false, null);
    }
    
    
    public void RequestCurrentRoom(Action<SceneRoomPhotoResult> listener)
    {
        SceneRoomPhotoResult? invalidResult;
        if (IsMetadataInvalidForRequest(out invalidResult))
        {
            listener(invalidResult.Value);
            return;
        } 

        // Every child of the room must be a PhotoNode; the first that isn't aborts the whole
        // request with a 404 before anything is downloaded.
        var roomDataNode = sceneMetadata.FindChild<DataNode>(roomName);
        var keys = roomDataNode.ChildrenKeys;
        downloadables.Clear();

        foreach (var key in keys)
        {
            var photoNode = roomDataNode.FindChild<PhotoNode>(key);
            if (photoNode == null)
            {
                listener(CreateError404(key + " not PhotoNode"));
                return;
            }
            
            Debug.Log(key + " as " + photoNode.PhotoType);
            // A 360 photo keyed "K1" in room "LivingRoom" gives the path folder +
            // "Architraves/LivingRoom/K1.JPG"; every other type gets ".jpg".
            var fileExt = photoNode.PhotoType == PhotoNode.TYPE.JPG_360 ? ".JPG" : ".jpg";
            string path = scenePhotosFolder + "Architraves/" + roomName + "/";
            path += key + fileExt;
            downloadables.Enqueue(new PhotoDownloadableData{
                dlPhotoPath =  path,
                photoNode = photoNode
            });
        }
        
        // Starting a new batch stops the previous one, whose listener then gets no result.
        if (downloadPhotosRoutine != null)
            currentPhotoMono.StopCoroutine(downloadPhotosRoutine);
        
        downloadPhotosRoutine = currentPhotoMono.StartCoroutine(DownloadPhotos(listener));
    }

    private IEnumerator DownloadPhotos(System.Action<SceneRoomPhotoResult> resultListener)
    {
        bool hasError = false;
        List<PhotoNode> completedDownloads = new List<PhotoNode>();
        // Files download one after another; a room with no children skips the loop and succeeds
        // with an empty array.
        while (downloadables.Count > 0)
        {
            var downloadableData = downloadables.Dequeue();
            var path =  downloadableData.dlPhotoPath;
            var photoNode = downloadableData.photoNode;
            
            Utils.Log("Start Download" + path);
            
            var dlPhoto = new WWW(path);
            yield return dlPhoto;
            
            var photoTexture2D = dlPhoto.texture;
            if (photoTexture2D != null)
            {
                // The sprite covers the whole texture, with its pivot at the centre.
                var sprite = Sprite.Create(photoTexture2D, new Rect(0, 0, photoTexture2D.width, photoTexture2D.height), Vector2.one * 0.5f);
                var spriteNode = SpriteNode.CreateSpriteNode("sprite", sprite);
                 // For RequestCurrentRoom this node belongs to the shared metadata tree, so the
                 // sprite is added to that tree.
                 photoNode.AddChild(spriteNode);
                 completedDownloads.Add(photoNode);
                 var data = $" NAME: {photoTexture2D.name} W:{photoTexture2D.width} H:{photoTexture2D.height}";
                Utils.Log("Success Download Photo at: " + path + data);
            }
            else
            {
                // The first failed file ends the batch: the rest of the queue is dropped and a 404
                // names that path, and photos loaded earlier keep their sprites but are not
                // reported.
                hasError = true;
                downloadables.Clear();
                resultListener(CreateError404(path));
                yield break;
            }
        }
        
        if (!hasError)
        {
            // The result is cached and then delivered, with nodes in the order of the room's child
            // keys.
            CreateSuccessResult(completedDownloads.ToArray());
            resultListener(cachedSuccessResult.Value);
        }
    }

    public void RequestIconPhotoNode(Action<SceneRoomPhotoResult> listener)
    {
        SceneRoomPhotoResult? invalidResult;
        if (IsMetadataInvalidForRequest(out invalidResult))
        {
            listener(invalidResult.Value);
            return;
        } 

        var roomDataNode = sceneMetadata.FindChild<DataNode>(roomName);
        var keys = roomDataNode.ChildrenKeys;
        downloadables.Clear();

        foreach (var key in keys)
        {
            var photoNode = roomDataNode.FindChild<PhotoNode>(key);
            if (photoNode == null)
            {
                listener(CreateError404(key + " not PhotoNode"));
                return;
            }
            
            Debug.Log(key + " as " + photoNode.PhotoType);
            string path = scenePhotosFolder + "Architraves/" + roomName + "/";
            var suffix = "";
            // Icon paths always end in lowercase ".jpg", and 360 photos add a suffix, so a 360 key
            // "K1" becomes "K1_icon360.jpg".
            if (photoNode.PhotoType == PhotoNode.TYPE.JPG_360)
                suffix += "_icon360";
            path += key + suffix + ".jpg";
            downloadables.Enqueue(new PhotoDownloadableData
            {
                dlPhotoPath = path,
                photoNode = PhotoNode.CreatePhotoNode(photoNode.key, photoNode.PhotoType, -1, -1, TextureFormat.RGBA32)
            });
        }
        
        if (downloadPhotosRoutine != null)
            currentPhotoMono.StopCoroutine(downloadPhotosRoutine);
        
        downloadPhotosRoutine = currentPhotoMono.StartCoroutine(DownloadPhotos(listener));
    }

    /// <summary>
    /// Overwrites any earlier cached success with this batch's nodes.
    /// </summary>
    private void CreateSuccessResult(PhotoNode[] photoResults)
    {
        cachedSuccessResult = new SceneRoomPhotoResult()
        {
            photoNode = photoResults,
            resultString = "success",
            resultCode = CODE200
        };
    }
    
    /// <summary>
    /// Pairs a download path with the node that will receive the downloaded sprite.
    /// </summary>
    private struct PhotoDownloadableData
    {
        internal string dlPhotoPath;
        internal PhotoNode photoNode;
    }

    /// <summary>
    /// resultCode is CODE200 with the downloaded nodes, or CODE404 with a null photo array and a
    /// message.
    /// </summary>
    public struct SceneRoomPhotoResult
    {
        public int resultCode;
        public string resultString;
        public PhotoNode[] photoNode;
    }
}
