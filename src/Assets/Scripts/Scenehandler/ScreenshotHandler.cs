/*
 * Renders a camera into an off-screen texture at three times the requested size, encodes it as PNG
 * or JPG and writes it to disk. Export writes one file per showable layer into a per-scene export
 * folder, stepping a static index and recording each path. Capture and its delayed forms write
 * into a ScreenShot subfolder with a 2D or 3D suffix and, in a WebGL build inside a portal, pass
 * the file path to the portal handler. Coroutines run on a component added lazily to the camera
 * controller's game object.
 */
using System.Collections;
using System.Collections.Generic;
using Walkthrough2D;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;
using UnityEngine;
using System;
using System.IO;
public class ScreenshotHandler : MonoBehaviour
{
    /// <summary>
    /// Applied to both width and height in ScreenShot, so the output has nine times the pixel count
    /// of the requested size.
    /// </summary>
    private const int QUALITY_MULTIPLIER = 3;

    public static string EXPORT_PATH = "Export/";
    public static string SCREENSHOT_PATH = "ScreenShot/";

    /// <summary>
    /// With a command-line parameter the handler's output path is used unchanged. Otherwise it is
    /// the scenes folder plus EXPORT_PATH plus the scene name, so folder "Scenes" and scene "Lobby"
    /// give "Scenes/Export/Lobby/".
    /// </summary>
    public static string EXPORTED_PATH
    {
        get
        {
            CameraController cameraController = CameraController.self;

            bool hasCommandLineParam = cameraController.commandLineHandler.hasCommanLineParameter;
            string outputPath = hasCommandLineParam ? cameraController.commandLineHandler.outputPath : $"{CameraController.GetScenesFolder()}/";
            string sceneName = CameraController.self.sceneName;

            return (!hasCommandLineParam) ? outputPath + ScreenshotHandler.EXPORT_PATH + sceneName + "/" : outputPath;
        }
    }

    /// <summary>
    /// On first access this adds the component to the camera controller's game object, so
    /// coroutines have a MonoBehaviour to run on. Later accesses return that same component.
    /// </summary>
    public static ScreenshotHandler instance
    {
        get
        {
            if (_instance == null) _instance = CameraController.self.gameObject.AddComponent<ScreenshotHandler>();

            return _instance;
        }
    }

    private static ScreenshotHandler _instance = null;

    private List<string> _mulitpleLayerPath = new List<string>();
    public List<string> multipleLayerPath
    {
        get { return _mulitpleLayerPath; }
    }
    /// <summary>
    /// Selects the showable layer that names the next exported file. Export increments it once per
    /// call, and it is shared across all callers.
    /// </summary>
    public static int exportIndex = 0;

    /// <summary>
    /// Call this before a new export sequence so that indexing starts at the first layer and the
    /// path list holds only this run.
    /// </summary>
    public void ClearMulitpleLayerPath()
    {
        _mulitpleLayerPath.Clear();
        exportIndex = 0;
    }

    public enum ImageFormat
    {
        PNG,
        JPG
    }

    public static void Export(Camera camera, string savePath, string filename, ImageFormat imageFormat)
    {
        Export(camera, savePath, filename, imageFormat, AspectRatioHandler.width, AspectRatioHandler.height);
    }

    /// <summary>
    /// Each call exports one layer. The layer at exportIndex names the file inside EXPORTED_PATH,
    /// the path is recorded, and the index advances, so repeated calls walk the layers in order.
    /// </summary>
    public static void Export(Camera camera, string savePath, string filename, ImageFormat imageFormat, int width, int height)
    {
        // The folder is created even when the method then returns without writing.
        CreateDirectory(EXPORTED_PATH);
        
        W2DStructure shared = MainSystem.shared.w2dStructure;
        var isOnPreViewMode = MainSystem.shared.preview.isOnPreviewMode;
        var previewStructure = shared as PreviewStructure;
        if (!isOnPreViewMode &&
            previewStructure == null)
            return;

        string layerName = AreasInStoreys.FindFrom(previewStructure.storeyStructures).showableLayers[exportIndex].shownName;
        string filePath = EXPORTED_PATH + layerName + ImageFileFormat(imageFormat);

        ScreenShot(camera, filePath, filename, imageFormat, width, height);
        _instance._mulitpleLayerPath.Add(filePath);
        exportIndex++;
    }


    /// <summary>
    /// The filename gets a "2D" or "3D" suffix from the preview mode. For example, "shot" as PNG in
    /// 2D is written to savePath + "ScreenShot/shot2D.png", replacing any existing file.
    /// </summary>
    public static void Capture(Camera camera, string savePath, string filename, ImageFormat imageFormat, int width, int height)
    {
        string screenShotPath = savePath + SCREENSHOT_PATH;
        CreateDirectory(screenShotPath);

        bool isIn2DPreview = MainSystem.shared.is2DPreview;
        filename = $"{filename}{(isIn2DPreview ? "2D" : "3D")}";
        string filepath = screenShotPath + filename + ImageFileFormat(imageFormat);

        ScreenShot(camera, filepath, filename, imageFormat, width, height);
        var cameraController = CameraController.self;
        // Only a WebGL build running inside a portal hands the written path to the portal handler.
        if (Application.platform == RuntimePlatform.WebGLPlayer &&
            cameraController.portalHandler != null && cameraController.portalHandler.IsPortal)
        {
            cameraController.portalHandler.SendExportImageToServer(filepath);
        }
    }

    /// <summary>
    /// Renders the camera once into a temporary render texture QUALITY_MULTIPLIER times the
    /// requested size, so 1920×1080 becomes 5760×3240. It then copies the pixels into a CPU
    /// texture, encodes them and writes them to savePath, destroying both textures along the way.
    /// </summary>
    private static void ScreenShot(Camera camera, string savePath, string filename, ImageFormat imageFormat, int width, int height)
    {
        width *= QUALITY_MULTIPLIER;
        height *= QUALITY_MULTIPLIER;
        RenderTexture rendTarget = new RenderTexture(width, height, 1);
        camera.targetTexture = rendTarget;

        //make screenshot
        Texture2D texture2D = new Texture2D(width, height, TextureFormat.RGBA32, false);
        camera.Render();
        // ReadPixels copies from the active render texture, so it must be set after Render and
        // before the read.
        RenderTexture.active = rendTarget;
        texture2D.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        // Clearing the target lets the camera render to the screen again, and clearing the active
        // texture restores the default.
        camera.targetTexture = null;
        RenderTexture.active = null;
        GameObject.DestroyImmediate(rendTarget);

        byte[] bytes = EncodeFormat(texture2D, imageFormat);
        GameObject.DestroyImmediate(texture2D);
        File.WriteAllBytes(savePath, bytes);
    }

    public static void Capture(Camera camera, string savePath, string filename, ImageFormat imageFormat)
    {
        Capture(camera, savePath, filename, imageFormat, AspectRatioHandler.width, AspectRatioHandler.height);
    }

    public static void CaptureDelay(Camera camera, string savePath, string filename, ImageFormat imageFormat)
    {
        instance.StartCoroutine(instance.CaptureDelayCoroutine(camera, savePath, filename, imageFormat));
    }

    /// <summary>
    /// The coroutine delays the capture until the current frame has finished rendering, and invokes
    /// the callback after the file is written.
    /// </summary>
    public static void MultipleCapture(List<Camera> cameras, Camera maincamera, string savePath, string filename, ImageFormat imageFormat, int width, int height, Action OnCaptureFinished)
    {
        instance.StartCoroutine(instance.MultipleCaptureDelay(cameras, maincamera, savePath, filename, imageFormat, width, height, OnCaptureFinished));
    }

    private IEnumerator MultipleCaptureDelay(List<Camera> cameras, Camera maincamera, string savePath, string filename, ImageFormat imageFormat, int width, int height, Action OnCaptureFinished)
    {
        yield return new WaitForEndOfFrame();
        Capture(maincamera, savePath, filename, imageFormat);

        if (OnCaptureFinished != null) OnCaptureFinished();
    }

    /// <summary>
    /// Names files the same way as Capture at the default size. The portal upload waits until the
    /// end of the frame after the file is written.
    /// </summary>
    private IEnumerator CaptureDelayCoroutine(Camera camera, string savePath, string filename, ImageFormat imageFormat)
    {
        string screenShotPath = savePath + SCREENSHOT_PATH;
        CreateDirectory(screenShotPath);
        
        bool isIn2DPreview = MainSystem.shared.is2DPreview;
        filename = $"{filename}{(isIn2DPreview ? "2D" : "3D")}";
        string path = screenShotPath + filename + ImageFileFormat(imageFormat);

        ScreenShot(camera, path, filename, imageFormat, AspectRatioHandler.width, AspectRatioHandler.height);

        yield return new WaitForEndOfFrame();
        CameraController cameraController = CameraController.self;
        if (Application.platform == RuntimePlatform.WebGLPlayer &&
            cameraController.portalHandler != null && cameraController.portalHandler.IsPortal)
        {
            cameraController.portalHandler.SendExportImageToServer(path);
        }
    }

    /// <summary>
    /// Any other enum value gives an empty extension.
    /// </summary>
    private static string ImageFileFormat(ImageFormat imageFormat)
    {
        switch (imageFormat)
        {
            case ScreenshotHandler.ImageFormat.PNG:
                return ".png";
            case ScreenshotHandler.ImageFormat.JPG:
                return ".jpg";
            default:
                return string.Empty;
        }
    }

    private static byte[] EncodeFormat(Texture2D texture2D, ImageFormat imageFormat)
    {
        switch (imageFormat)
        {
            case ScreenshotHandler.ImageFormat.PNG:
                return texture2D.EncodeToPNG();
            case ScreenshotHandler.ImageFormat.JPG:
                return texture2D.EncodeToJPG();
            default:
                return null;
        }
    }

    /// <summary>
    /// GetDirectoryName means a path ending in a separator creates that folder itself, while a file
    /// path creates its parent. Only IOException is caught and logged.
    /// </summary>
    public static void CreateDirectory(string path)
    {
        try
        {
            string dir_path = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir_path))
            {
                Directory.CreateDirectory(dir_path);
            }
        }
        catch (IOException ex)
        {
            Debug.LogError(ex.Message);
        }
    }
}
