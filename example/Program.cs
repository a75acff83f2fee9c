// The start of Scribe: Unity's part and no more. Unity would load the splash scene (its object carries SplashScene),
// and SplashScene loads the "Walkthrough" scene. The scene files are not here, so the two builders below create the
// scenes' objects with the app's real classes and give their serialized fields the values the scenes would give,
// then the stand-in's player loop runs. The app's own log goes to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Scribe.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // the frame count is optional; the app's own arguments (-source= ...) pass through to it
            int frames = Array.Exists(args, a => a.StartsWith("-source=")) ? int.MaxValue : 10;    // a batch runs until the app quits
            foreach (string arg in args)
                if (int.TryParse(arg, out int count))
                    frames = count;
            Scenes.Register();
            SceneManager.LoadScene(Scenes.Splash);
            Console.WriteLine("[start] splash scene created");
            for (int frame = 1; frame <= frames && !Host.quitRequested; frame++)
            {
                Host.Step(1);
                Console.WriteLine("[start] frame " + frame + " done, scene \"" + SceneManager.GetActiveScene().name + "\"");
            }
            if (Host.quitRequested)
                Console.WriteLine("[start] the app quit");
            return 0;
        }
    }

    // The build list (0: the splash scene, 1: Walkthrough) and what each scene holds.
    public static class Scenes
    {
        public const string Splash = "Splash";
        public const string Walkthrough = "Walkthrough";

        public static void Register()
        {
            Host.RegisterScene(Splash, BuildSplash);
            Host.RegisterScene(Walkthrough, BuildWalkthrough);
        }

        public static void BuildSplash()
        {
            GameObject go = Root("SplashScene");
            SplashScene splash = go.AddComponent<SplashScene>();
            splash.expiryController = new ExpiryController();
            go.SetActive(true);
        }

        // Scene prefabs that the Walkthrough scene's objects reference (not loaded by the app's code).
        const string ScenePrefabs = "Scenes/Walkthrough/";

        public static void BuildWalkthrough()
        {
            List<GameObject> roots = new List<GameObject>();

            GameObject sun = Root("Directional Light", roots);
            Light sunlight = sun.AddComponent<Light>();

            GameObject building = Root("Building", roots);
            ReadIFC ifc = building.AddComponent<ReadIFC>();
            ifc.wallPrefab = Prefab("Wall");
            ifc.holePrefab = Prefab("Hole");
            ifc.doorRootPrefab = Prefab("DoorRoot");
            ifc.doorGeomPrefab = Prefab("DoorGeom");
            ifc.doorPanelPrefab = Prefab("DoorPanel");
            ifc.windowPrefab = Prefab("Window");
            ifc.emptyOpeningPrefab = Prefab("EmptyOpening");
            ifc.stairsPrefab = Prefab("Stairs");
            ifc.objectPrefab = Prefab("Object");
            ifc.swappedPrefab = Prefab("Swapped");
            ifc.scaleNodePrefab = Prefab("ScaleNode");
            ifc.columnPrefab = Prefab("Column");
            ifc.beamPrefab = Prefab("Beam");
            ifc.storeyPrefab = Prefab("Storey");
            ifc.roomPrefab = Prefab("Room");
            ifc.ceilingPrefab = Prefab("Ceiling");
            ifc.roofPrefab = Prefab("Roof");
            ifc.downlightPrefab = Prefab("Downlight");
            ifc.skirtingAsset = Resources.Load<TextAsset>("Profiles/Skirting/Skirting");
            ifc.corniceAsset = Resources.Load<TextAsset>("Profiles/Cornice/Cornice");
            ifc.doorArchAsset = Resources.Load<TextAsset>("Profiles/Skirting/DoorArchitrave");
            ifc.windowArchAsset = Resources.Load<TextAsset>("Profiles/Skirting/WindowArchitrave");
            ifc.sillAsset = Resources.Load<TextAsset>("Profiles/Sill/Sill");
            ifc.apronAsset = Resources.Load<TextAsset>("Profiles/Skirting/Apron");

            GameObject multiplayer = Root("Multiplayer", roots);
            Multiplayer mp = multiplayer.AddComponent<Multiplayer>();
            mp.playerPrefab = Prefab("Avatar");
            GameObject pozyxGo = Root("Pozyx", roots);
            pozyxGo.AddComponent<PhotonView>();
            Pozyx pozyx = pozyxGo.AddComponent<Pozyx>();
            pozyx.dataAsset = Resources.Load<TextAsset>(ScenePrefabs + "PozyxTrack");
            pozyx.calibration = Child("Calibration", pozyxGo.transform).transform;

            GameObject events = Root("EventSystem", roots);
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();

            GameObject popups = Root("QueuedPopupViews", roots, true);
            popups.AddComponent<QueuedPopupViews>();

            // The main canvas: toolbar, bottom bar, keyboard, buttons and texts.
            GameObject canvas = Canvas("Canvas", roots);
            GameObject toolbarPanel = Ui("ToolbarPanel", canvas.transform);
            RectTransform toolbarRect = (RectTransform)toolbarPanel.transform;     // along the top of the screen
            toolbarRect.anchorMin = new Vector2(0f, 1f);
            toolbarRect.anchorMax = toolbarRect.pivot = Vector2.one;
            toolbarRect.sizeDelta = new Vector2(0f, 70f);
            GameObject toolbarGo = Ui("Toolbar", toolbarPanel.transform, typeof(Image), typeof(CanvasGroup));
            ((RectTransform)toolbarGo.transform).sizeDelta = new Vector2(0f, 70f);
            Toolbar toolbar = toolbarGo.AddComponent<Toolbar>();
            toolbar.leftAnchor = Ui("LeftAnchor", toolbarGo.transform, typeof(HorizontalLayoutGroup)).transform;
            toolbar.rightAnchor = Ui("RightAnchor", toolbarGo.transform, typeof(HorizontalLayoutGroup)).transform;
            toolbar.canvasGroup = toolbarGo.GetComponent<CanvasGroup>();
            GameObject sceneNamePanel = Ui("SceneNamePanel", toolbarGo.transform);
            Ui("SceneName", sceneNamePanel.transform, typeof(TextExtension));
            Ui("FloorName", sceneNamePanel.transform, typeof(TextExtension));
            Object.Instantiate(Prefab("BottomUI"), canvas.transform).name = "BottomUI";
            GameObject keyboard = Ui("OnScreenKeyboard", canvas.transform, typeof(OnScreenKeyboard));
            Ui("Text", Ui("Key 53", keyboard.transform, typeof(Image), typeof(Button)).transform, typeof(Text));     // its enter key, which label edits relabel
            GameObject fpsText = Ui("FPSText", canvas.transform, typeof(Text));
            Text debugText = Ui("DebugText", canvas.transform, typeof(Text)).GetComponent<Text>();
            GameObject dimensionsPanel = Ui("DimensionsPanel", canvas.transform);
            Object.Instantiate(Prefab("RegionUI"), canvas.transform).name = "RegionUI";
            Object.Instantiate(Prefab("AreaSideBar"), canvas.transform).name = "AreaSideBar";

            GameObject draggableCanvas = Canvas("DraggableUICanvas", roots);

            // The main camera and its widgets; CameraController's Awake runs last, when the rest of the scene is there.
            // The camera itself is a child (the 2D views switch it off while CameraController goes on running).
            GameObject camera = Root("Player", roots);
            camera.AddComponent<Rigidbody>();
            CapsuleCollider body = camera.AddComponent<CapsuleCollider>();
            body.radius = 0.3f;
            body.height = 1.7f;
            GameObject mainCamera = Child("Main Camera", camera.transform, typeof(Camera), typeof(PostProcessingBehaviour));
            mainCamera.tag = "MainCamera";
            VRController vr = camera.AddComponent<VRController>();
            GameObject thumbnailCamera = Child("ThumbnailCamera", camera.transform, typeof(Camera));
            GameObject widgets = Root("Widgets");     // a root of its own: the widgets are placed in world space, off the player's body
            roots.Insert(roots.IndexOf(camera), widgets);
            GameObject movingArrows = Child("MovingArrowWidgets", widgets.transform);
            GameObject turningArrows = Child("TurningArrowWidgets", widgets.transform);
            // The VR gaze controls: looked at, they start and stop the walk (CameraController.WidgetLookedAt)
            GameObject walkButton = GazeWidget("WalkButton", widgets.transform);
            GameObject stopButton = GazeWidget("StopButton", widgets.transform);

            CameraController cc = camera.AddComponent<CameraController>();
            SetSerialized(cc, "vrRef", vr);
            cc.multiplayer = mp;
            cc.newCanvas = canvas;
            cc.draggableUICanvas = draggableCanvas;
            cc.sunlight = sunlight;
            cc.debugText = debugText;
            cc.fpsText = fpsText;
            cc.building = building;
            cc.walkButton = walkButton;
            cc.stopButton = stopButton;
            cc.widgetRoot = widgets;
            cc.scaleWidget = Child("ScaleWidget", widgets.transform, typeof(ScaleWidget)).GetComponent<ScaleWidget>();
            cc.moveWallWidget = Arrow("MoveWallWidget", widgets.transform);
            cc.startWallWidget = Arrow("StartWallWidget", widgets.transform);
            cc.endWallWidget = Arrow("EndWallWidget", widgets.transform);
            cc.rotationWidget = Object.Instantiate(Prefab("RotationWidget"), widgets.transform);
            cc.movingRoomsWidget = Child("MovingRoomsWidget", widgets.transform, typeof(MeshFilter), typeof(MeshRenderer));
            cc.movingRoomsWidget.GetComponent<MeshFilter>().sharedMesh = new Mesh();
            cc.movingRoomsWidget.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "MovingRooms" };
            cc.movingArrowWidgets = movingArrows;
            cc.forwardWidget = Arrow("ForwardWidget", movingArrows.transform);
            cc.backwardWidget = Arrow("BackwardWidget", movingArrows.transform);
            cc.turningArrowWidgets = turningArrows;
            cc.leftWidget = Arrow("LeftWidget", turningArrows.transform);
            cc.rightWidget = Arrow("RightWidget", turningArrows.transform);
            cc.filledHighlightMaterial = new Material(Shader.Find("Standard")) { name = "FilledHighlight" };
            cc.hollowHighlightMaterial = new Material(Shader.Find("Standard")) { name = "HollowHighlight" };
            cc.dimensionsPanel = dimensionsPanel;
            cc.thumbnailCamera = thumbnailCamera;
            cc.camDimension = Child("DimensionCamera", mainCamera.transform, typeof(Camera)).GetComponent<Camera>();    // draws the dimension lines over the view
            cc.prefabHighlight = Prefab("Highlight");
            cc.prefabCutGeom = Prefab("CutGeom");
            cc.prefabDimensionLabel = Prefab("DimensionLabel");
            cc.prefabMenuItem = Prefab("MenuItem");
            cc.prefabDropdownButton = Prefab("DropdownButton");

            // Unity wakes the scene's objects once all are there; the camera's CameraController goes last.
            foreach (GameObject root in roots)
                root.SetActive(true);
            Console.WriteLine("[start] Walkthrough scene built (SplashScene loaded it after its connection and trial checks); CameraController "
                + (CameraController.self == cc ? "awake" : "NOT awake"));
        }

        // A private [SerializeField] field, set as the scene file sets it.
        static void SetSerialized(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        static GameObject Root(string name, List<GameObject> roots = null, bool ui = false)
        {
            GameObject go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.SetActive(false);    // woken (Awake, OnEnable) once the scene is complete
            if (roots != null)
                roots.Add(go);
            return go;
        }

        static GameObject Canvas(string name, List<GameObject> roots)
        {
            GameObject go = Root(name, roots, true);
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        static GameObject Child(string name, Transform parent, params Type[] components)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            foreach (Type t in components)
                go.AddComponent(t);
            return go;
        }

        static GameObject Ui(string name, Transform parent, params Type[] components)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            foreach (Type t in components)
                go.AddComponent(t);
            return go;
        }

        static GameObject Arrow(string name, Transform parent)
        {
            return Child(name, parent, typeof(MeshFilter), typeof(MeshRenderer), typeof(SphereCollider));
        }

        // A 3D widget that the VR view's gaze picks: tagged "Widget", on the widget layer, its third material the fill
        static GameObject GazeWidget(string name, Transform parent)
        {
            GameObject go = Arrow(name, parent);
            go.tag = "Widget";
            go.layer = LayerMask.NameToLayer("Widgets");
            go.GetComponent<MeshRenderer>().materials = new[] { new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")) };
            return go;
        }

        static GameObject Prefab(string name)
        {
            GameObject prefab = Resources.Load<GameObject>(ScenePrefabs + name);
            if (prefab == null)
                Debug.LogError("The Walkthrough scene's prefab " + ScenePrefabs + name + " is missing");
            return prefab;
        }
    }
}
