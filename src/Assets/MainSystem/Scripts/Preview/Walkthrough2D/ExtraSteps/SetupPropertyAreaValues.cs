/*
 * Builds and refreshes a panel that shows net internal, gross internal and gross external area in
 * the 2D walkthrough preview. Generate creates the canvas from a Resources prefab only while no
 * handler instance is registered. In that case it renders the canvas through the structure's
 * camera, attaches the nested MonoBehaviour handler and registers it by calling Awake directly. On
 * every call it then restyles the aspect-ratio overlay, rebinds the camera, pushes the three
 * StandardArea values into the handler and hides it. Clean and the handler's Show and Hide all
 * rely on the static instance that Awake sets.
 */
using Walkthrough2D.AreaModule;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Walkthrough2D.Preview
{
/// <summary>
/// Generation step that owns the area panel, plus a cleanup step that only hides it.
/// </summary>
public class SetupPropertyAreaValues : IGenerateWalkthrough2D, ICleanWalkthrough2D
{
    /// <summary>
    /// Path relative to a Resources folder; used by the parameterless constructor and resolved by
    /// Resources.Load.
    /// </summary>
    private const string UI_PREFAB_PATH = "UI_v2/PropertyAreaCanvas";
    private string _prefabPath;

    public SetupPropertyAreaValues()
    {
        _prefabPath = UI_PREFAB_PATH;
    }

    /// <summary>
    /// Accepts another Resources path. The prefab needs a Canvas and CanvasScaler on its root and
    /// rows named NetInternalArea, GrossInternalArea and GrossExternalArea, each with a ValueText
    /// child.
    /// </summary>
    public SetupPropertyAreaValues(string prefabPath)
    {
        _prefabPath = prefabPath;
    }

    #region GENERATE 
    public void Generate(W2DStructure structure)
    {
        // Null on the first call; the block below then creates the handler and reassigns this
        // local.
        MonoPropertyAreaUIHandler propertyAreaUIHandler = MonoPropertyAreaUIHandler.instance;

        // Creation runs only while no instance is registered, so repeated Generate calls reuse one
        // canvas and set its layers and scaler only once.
        if (MonoPropertyAreaUIHandler.instance == null)
        {
            // Load the asset
            GameObject propertyAreaCanvas =
                (GameObject)UnityEngine.Object.Instantiate(Resources.Load(_prefabPath));
            propertyAreaCanvas.name = "PreviewCanvas";

            // includeInactive is true so children hidden now still get the Preview layer and
            // render correctly if ShowOrHide activates them later.
            var components = propertyAreaCanvas.GetComponentsInChildren<Transform>(true);
            foreach (var transform in components)
            {
                transform.gameObject.layer = UnityLayer.Preview;
            }

            propertyAreaUIHandler = propertyAreaCanvas.AddComponent<MonoPropertyAreaUIHandler>();

            // Must be set before anything reads previewCanvas or previewLayOutGroup, since both go
            // through _previewCanvas.
            propertyAreaUIHandler.previewCanvas = propertyAreaCanvas.GetComponent<Canvas>();
            // ScreenSpaceCamera makes the canvas draw through the camera assigned next, not
            // overlay the whole screen.
            propertyAreaUIHandler.previewCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            propertyAreaUIHandler.previewCanvas.worldCamera = structure.camera.unityCamera;

            // CANVAS
            UIHelper.previewCanvasScaler = propertyAreaCanvas.GetComponent<CanvasScaler>();            
            // Init is called only after previewCanvasScaler has been assigned from this canvas.
            UIHelper.Init();            

            // This needs to be invoked as soon as `previewCanvasScaler` is not null
            // Awake method won't use it, that means we can set it up after the components were added
            propertyAreaUIHandler.Awake();

            // Move and scale it to our scene
            UIHelper.ChangeAnchor(propertyAreaUIHandler.transform as RectTransform,
                UIAnchor.ALLSTRETCH, new Vector2(0.5f, 0.5f));
            // Reset to unit scale after anchoring, so the stretched rect fills its parent at
            // native size.
            propertyAreaUIHandler.transform.localScale = Vector3.one;

            propertyAreaUIHandler.layoutHeight = 132.62f;

            // Hide objects based on user's prefs
            MonoPropertyAreaUIHandler.ShowOrHide(
                MainSystem.userPrefs.showNetInternalArea,
                propertyAreaUIHandler.netInternalAreaText.transform.parent.gameObject.transform);

            // Each call toggles the parent of the value text, so a row's title and value hide
            // together.
            MonoPropertyAreaUIHandler.ShowOrHide(
                MainSystem.userPrefs.showGrossInternalArea,
                propertyAreaUIHandler.grossInternalAreaText.transform.parent.gameObject.transform);

            MonoPropertyAreaUIHandler.ShowOrHide(
                MainSystem.userPrefs.showGrossExternalArea,
                propertyAreaUIHandler.grossExternalAreaText.transform.parent.gameObject.transform);
        }

        // Handle Aspect
        ShowAspectAreaView();

        // Overwrite this value every time because it might change
        propertyAreaUIHandler.previewCanvas.worldCamera = structure.camera.unityCamera;

        // Update values
        StandardArea standard = MainSystem.areaGroups.standardArea;
        // Each setter also writes the formatted text, and the first access looks up and themes
        // that row's text component.
        propertyAreaUIHandler.netInternalArea = standard.NIA;
        propertyAreaUIHandler.grossInternalArea = standard.GIA;
        propertyAreaUIHandler.grossExternalArea = standard.GEA;

        // Forces the layout rects to recalculate for the new text before the panel is hidden.
        propertyAreaUIHandler.previewLayOutGroup.ForceUpdateRectTransforms();
        // Generate always leaves the panel hidden; Show must be called to display it.
        propertyAreaUIHandler.Hide();
    }

    /// <summary>
    /// Styles and fills the second set of area rows under the camera's aspect-ratio handler, using
    /// the same prefs and values as the panel.
    /// </summary>
    public void ShowAspectAreaView()
    {
        Transform aspectTransform = CameraController.self.aspectRationHandler.transform;

        Transform NIA = aspectTransform.FindObject<Transform>("NetInternalArea");
        Transform GIA = aspectTransform.FindObject<Transform>("GrossInternalArea");
        Transform GEA = aspectTransform.FindObject<Transform>("GrossExternalArea");
        RectTransform layoutGroup = aspectTransform.FindObject<RectTransform>("LayoutGroup");

        // Transform.Find with a plain name searches direct children only, so nia.transform.parent
        // below is the NIA row itself.
        Text nia = NIA.Find("ValueText").GetComponent<Text>();
        ApplyTextTheme.ApplyArialH2(nia, false);
        // Hides or shows the whole NIA row according to the user preference.
        MonoPropertyAreaUIHandler.ShowOrHide(MainSystem.userPrefs.showNetInternalArea, nia.transform.parent.gameObject.transform);
        ChangeStyleOfTitleText(NIA);

        Text gia = GIA.Find("ValueText").GetComponent<Text>();
        ApplyTextTheme.ApplyArialH2(gia, false);
        MonoPropertyAreaUIHandler.ShowOrHide(MainSystem.userPrefs.showGrossInternalArea,
            gia.transform.parent.gameObject.transform);
        ChangeStyleOfTitleText(GIA);

        Text gea = GEA.Find("ValueText").GetComponent<Text>();
        ApplyTextTheme.ApplyArialH2(gea, false);
        MonoPropertyAreaUIHandler.ShowOrHide(MainSystem.userPrefs.showGrossExternalArea,
            gea.transform.parent.gameObject.transform);
        ChangeStyleOfTitleText(GEA);

        StandardArea standard = MainSystem.areaGroups.standardArea;

        nia.text = ScalarConversion.ShowAsUnitSq(standard.NIA);
        gia.text = ScalarConversion.ShowAsUnitSq(standard.GIA);
        gea.text = ScalarConversion.ShowAsUnitSq(standard.GEA);

        // The group is hidden only when all three prefs are false. With, for example, only
        // showGrossExternalArea true, it stays active showing that one row.
        if (!MainSystem.userPrefs.showNetInternalArea
            && !MainSystem.userPrefs.showGrossInternalArea
            && !MainSystem.userPrefs.showGrossExternalArea)
        {
            layoutGroup.gameObject.SetActive(false);
        }
        else
        {
            layoutGroup.gameObject.SetActive(true);
        }

        // Scales uniformly with the canvas factor. A factor of 1.5 gives a scale of (1.5, 1.5,
        // 1.5).
        layoutGroup.localScale = Vector3.one * UIHelper.canvasScaleFactor;
    }

    /// <summary>
    /// Supports rows built with legacy Text or TextMeshPro. Whether TitleText has a Text decides
    /// the branch, and the value text is then assumed to use the same kind. Static so the nested
    /// handler can call it.
    /// </summary>
    public static void ChangeStyleOfTitleText(Transform target)
    {
        Text titleText = target.Find("TitleText").GetComponent<Text>();

        TextMeshProUGUI titleTMP = target.Find("TitleText").GetComponent<TextMeshProUGUI>();
        Text valueText = target.Find("ValueText").GetComponent<Text>();
        TextMeshProUGUI valueTMP = target.Find("ValueText").GetComponent<TextMeshProUGUI>();

        if (titleText != null)
        {
            titleText.fontStyle = FontStyle.Normal;
            ApplyTextTheme.ApplyArialH2(titleText, true);
            // Colours are set after the theme, so title and value both end up in
            // defaultWallLineColour.
            titleText.color = MainSystem.userPrefs.defaultWallLineColour;
            valueText.color = MainSystem.userPrefs.defaultWallLineColour;
        }
        else
        {
            ApplyTextTheme.ApplyArialH2(titleTMP, true);
            titleTMP.color = MainSystem.userPrefs.defaultWallLineColour;
            valueTMP.color = MainSystem.userPrefs.defaultWallLineColour;
        }
    }
    #endregion

    #region CLEAN
    /// <summary>
    /// Only hides the panel. The canvas and static instance stay, so the next Generate reuses them.
    /// </summary>
    public void Clean(W2DStructure structure)
    {
        if (MonoPropertyAreaUIHandler.instance != null)
        {
            MonoPropertyAreaUIHandler.instance.Hide();
        }
    }
    #endregion


    #region PROPERTY AREA UI HANDLER CLASS

    /// <summary>
    /// MonoBehaviour on the instantiated canvas that holds its text references and exposes the area
    /// values; the last Awake call becomes the shared instance.
    /// </summary>
    public class MonoPropertyAreaUIHandler : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake. Generate checks it to decide whether to create the canvas, and Clean
        /// checks it before hiding.
        /// </summary>
        private static MonoPropertyAreaUIHandler _instance;
        private Canvas _previewCanvas;

        private TextMeshProUGUI _netInternalAreaText;
        private TextMeshProUGUI _grossInternalAreaText;
        private TextMeshProUGUI _grossExternalAreaText;

        /// <summary>
        /// Stored by the write-only setters below, which also update the displayed text.
        /// </summary>
        private float _netInternalArea;
        private float _grossInternalArea;
        private float _grossExternalArea;

        public float layoutHeight = 0;

        public static MonoPropertyAreaUIHandler instance
        {
            get { return _instance; }
        }

        public Canvas previewCanvas
        {
            get { return _previewCanvas; }
            set { this._previewCanvas = value; }
        }

        /// <summary>
        /// Lazily finds the ValueText inside the NetInternalArea row, themes it once and caches it.
        /// A null result is looked up again on the next access.
        /// </summary>
        public TextMeshProUGUI netInternalAreaText
        {
            get
            {
                if (_netInternalAreaText == null)
                {
                    _netInternalAreaText = Utils.GetComponentInChildren<TextMeshProUGUI>(Utils.GetComponentInChildren<Transform>(transform, "NetInternalArea"), "ValueText");
                    ApplyTextTheme.ApplyArialH2(_netInternalAreaText, false);
                }
                return _netInternalAreaText;
            }
        }

        public TextMeshProUGUI grossInternalAreaText
        {
            get
            {
                if (_grossInternalAreaText == null)
                {
                    _grossInternalAreaText = Utils.GetComponentInChildren<TextMeshProUGUI>(Utils.GetComponentInChildren<Transform>(transform, "GrossInternalArea"), "ValueText");
                    ApplyTextTheme.ApplyArialH2(_grossInternalAreaText, false);

                }
                return _grossInternalAreaText;
            }
        }

        public TextMeshProUGUI grossExternalAreaText
        {
            get
            {
                if (_grossExternalAreaText == null)
                {
                    _grossExternalAreaText = Utils.GetComponentInChildren<TextMeshProUGUI>(Utils.GetComponentInChildren<Transform>(transform, "GrossExternalArea"), "ValueText");
                    ApplyTextTheme.ApplyArialH2(_grossExternalAreaText, false);
                }
                return _grossExternalAreaText;
            }
        }

        public float netInternalArea
        {
            set
            {
                _netInternalArea = value;
                // Assigning 120.5, for instance, stores 120.5 and shows ShowAsUnitSq(120.5) in the
                // row's text.
                netInternalAreaText.text = ScalarConversion.ShowAsUnitSq(value);
            }
        }

        public float grossInternalArea
        {
            set
            {
                _grossInternalArea = value;
                grossInternalAreaText.text = ScalarConversion.ShowAsUnitSq(value);
            }
        }

        public float grossExternalArea
        {
            set
            {
                _grossExternalArea = value;
                grossExternalAreaText.text = ScalarConversion.ShowAsUnitSq(value);
            }
        }

        /// <summary>
        /// Searched on every access rather than cached, and requires previewCanvas to have been
        /// set.
        /// </summary>
        public RectTransform previewLayOutGroup
        {
            get
            {
                return _previewCanvas.transform.FindObject<RectTransform>("LayoutGroup");
            }
        }

        public RectTransform disclaimerPanelRect
        {
            get
            {
                return _previewCanvas.transform.FindObject<RectTransform>("DisclaimerPanel");
            }
        }

        /// <summary>
        /// Reapplies the theme on every read.
        /// </summary>
        public TextMeshProUGUI disclaimerText
        {
            get
            {
                TextMeshProUGUI temp = _previewCanvas.transform.FindObject<TextMeshProUGUI>("DisclaimerText");
                ApplyTextTheme.ApplyArialH2(temp, false);
                return temp;
            }
        }

        /// <summary>
        /// Internal so Generate can call it right after AddComponent. Calling it more than once
        /// just reassigns the same instance.
        /// </summary>
        internal void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Styles the three rows when Unity starts the component; Show restyles them again.
        /// </summary>
        private void Start()
        {
            ChangeStyleOfTitleText(netInternalAreaText.transform.parent);
            ChangeStyleOfTitleText(grossInternalAreaText.transform.parent);
            ChangeStyleOfTitleText(grossExternalAreaText.transform.parent);
        }

        /// <summary>
        /// Reapplies styling and visibility prefs, activates the canvas object, shows the layout
        /// group only when capturing, and places it at the stored screenshot position.
        /// </summary>
        public void Show(bool capturePreview = false)
        {
            SetUpAreaLabelsFromJSON();

            gameObject.SetActive(true);
            previewLayOutGroup.gameObject.SetActive(capturePreview);
            SetAreaUIPosition(AspectRatioHandler.screenShotUIAreaPosition);

            // Both branches pass the same value as capturePreview to the disclaimer.
            if (capturePreview)
            {
                CameraController.self.disclaimerController.Capture(true);
            }
            else
            {
                CameraController.self.disclaimerController.Capture(false);
            }
            
        }

        /// <summary>
        /// Always turns disclaimer capture off, whatever capturePreview is.
        /// </summary>
        public void Hide(bool capturePreview = false)
        {
            gameObject.SetActive(false);
            previewLayOutGroup.gameObject.SetActive(capturePreview);
            CameraController.self.disclaimerController.Capture(false);
        }

        private void SetAreaUIPosition(Vector2 position)
        {
            previewLayOutGroup.anchoredPosition = position;
        }

        public static void ShowOrHide(bool val, Transform objectsTransform)
        {
            objectsTransform.gameObject.SetActive(val);
        }

        /// <summary>
        /// Styles the rows first, then applies each row's visibility preference.
        /// </summary>
        public void SetUpAreaLabelsFromJSON()
        {
            ChangeStyleOfTitleText(netInternalAreaText.transform.parent);
            ChangeStyleOfTitleText(grossInternalAreaText.transform.parent);
            ChangeStyleOfTitleText(grossExternalAreaText.transform.parent);

            ShowOrHide(MainSystem.userPrefs.showNetInternalArea, _instance.netInternalAreaText.transform.parent.gameObject.transform);
            ShowOrHide(MainSystem.userPrefs.showGrossInternalArea, _instance.grossInternalAreaText.transform.parent.gameObject.transform);
            ShowOrHide(MainSystem.userPrefs.showGrossExternalArea, _instance.grossExternalAreaText.transform.parent.gameObject.transform);
        }
    }
    #endregion
}
}
