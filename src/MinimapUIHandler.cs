/*
 * Drives a minimap panel that switches between two rect variants, shrinked and expanded, and holds
 * a scrollable list of floor toggles and a pointer-tracking pan/zoom area. Initialize must run
 * first. It checks the variants, adds PanZoomArea to the outline, applies the shrinked rect
 * without animation, wires the resize button and builds the vertical floor selector. Resize clicks
 * and outside clicks both go through SetSize, which reselects the current floor through the host's
 * callbacks and then resizes. CreateFloorButtons rebuilds the toggles, and turning one on records
 * its name and runs that floor's callback.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
public class MinimapUIHandler : MonoBehaviour
{
    #region ACCESSORS
    public PanZoomArea panZoomArea { get; private set; }
    public string selectedFloorName { get; private set; }
    public RectVariants rectVariants { get; private set; }
    /// <summary>
    /// Stays -1 until Initialize gets past its checks, then holds SHRINKED or EXPANDED.
    /// </summary>
    public int variantRectIndex { get => currentRectIndex; }
    #endregion

    #region ANIMATION HANDLING
    private int currentRectIndex = -1;
    #endregion

    #region UI RECTS
    /// <summary>
    /// Update tests a click against these rects; a press inside any of them keeps the expanded
    /// minimap open.
    /// </summary>
    private RectTransform[] insideRect;
    private APEXToggle minimapToggle;
    public RectTransform minimapHolder;
    public RectTransform areaHolder;
    public RectTransform floorButtonHolder;
    private VerticalSelection floorSelector;

    /// <summary>
    /// Host-supplied callbacks: the first decides whether the floor list is shown, the second names
    /// the floor that SetSize reselects.
    /// </summary>
    public Func<bool> getFloorButtonVisibleState;
    public Func<string> getCurrentFloorName;

    #region OUTLINES
    public Image outline;
    #endregion
    #endregion

    #region SHRINK AND EXPAND
    /// <summary>
    /// These values index both rectVariants and resizeButtonSprite, so the sprite array needs one
    /// entry per variant.
    /// </summary>
    public const int SHRINKED = 0, EXPANDED = 1;
    private const int RECT_VARIANT_COUNT = 2;
    public APEXButton resizeButton;
    [SerializeField] private Sprite[] resizeButtonSprite;
    #endregion

    private bool isInitialized = false;

    public void Initialize(RectVariants referenceVariants, APEXToggle toggleTrigger)
    {
        // An early return here leaves isInitialized false, so any later ResizeHolders call logs an
        // error and does nothing.
        if (referenceVariants == null)
        {
            Debug.LogError("Variant should not be null");
            return;
        }
        if (referenceVariants.Count != RECT_VARIANT_COUNT)
        {
            Debug.LogError("Reference Variants are assumed to only have shrinked and expanded rects");
            return;
        }
        // Set before ResizeHolders so the first layout applied is the shrinked variant.
        currentRectIndex = SHRINKED;

        rectVariants = referenceVariants;
        isInitialized = true;

        minimapToggle = toggleTrigger;

        panZoomArea = UIHelper.AddOrGet<PanZoomArea>(outline.gameObject);
        // The toggle's rect counts as inside the minimap, so clicking it does not collapse the
        // expanded view.
        insideRect = new RectTransform[] { minimapHolder, minimapToggle.transform as RectTransform };
        ResizeHolders();
        resizeButton.onClick.AddListener(OnResizeClicked);
        resizeButton.RemoveNavigationMode();

        ColorBlock colorblock = ColorBlock.defaultColorBlock;
        colorblock.BindOutlineColorBlock();
        NicerOutline buttonOutline = resizeButton.transform.parent.GetComponent<NicerOutline>();
        APEXButton.ListenButtonStateForOutline(resizeButton, colorblock, buttonOutline);
        resizeButton.BindSelectableColor();
        outline.Bind_Get_MAIN_Background();
        floorSelector = VerticalSelection.CreateInstance(floorButtonHolder, 1);
        floorSelector.SetFadeColor(Color.white);
        floorSelector.MakeToggleGroup(false);
        // Turns off the background images of the holder, the selector and its scroll rect, where
        // each one exists.
        Image fadeImage = floorButtonHolder.GetComponent<Image>();
        if (fadeImage != null)
        {
            fadeImage.enabled = false;
        }
        fadeImage = floorSelector.GetComponent<Image>();
        if (fadeImage != null)
        {
            fadeImage.enabled = false;
        }
        fadeImage = floorSelector.ScrollRect.GetComponent<Image>();
        if (fadeImage != null)
        {
            fadeImage.enabled = false;
        }
    }

    public void CreateFloorButtons(ICollection<FloorViewData> floors)
    {
        var areaRect = floorSelector.contentArea;
        // Old buttons are removed before visibility is updated; with zero or one floor the method
        // returns here and the list stays empty.
        areaRect.DestroyChildren();
        UpdateFloorButtonPresence();
        if (floors.Count <= 1)
        {
            return;
        }
        foreach (var floor in floors)
        {
            var button = APEXToggle.CreateInstance(areaRect, floor.name);
            button.name = floor.name;
            button.textContent.alignment = TextAnchor.MiddleCenter;
            // Only the switch to on counts, so the floor callback runs when a toggle is selected
            // and not when it is cleared.
            button.onValueChanged.AddListener((bool on) =>
            {
                if (!on)
                {
                    return;
                }
                // The button's name is set to the floor name above, so this records which floor
                // was picked.
                selectedFloorName = button.name;
                floor.onFloorClicked.Invoke();
            });
        }

        if (floorSelector != null)
        {
            floorSelector.SetScrollValue(1);
        }
    }

    public void SelectFloorWithName(string floorName)
    {
        // Does nothing for an empty name or while the minimap or the floor list is inactive.
        if (string.IsNullOrEmpty(floorName) || gameObject.activeSelf == false || floorButtonHolder.gameObject.activeSelf == false)
        {
            return;
        }
        var contentArea = floorSelector.contentArea;
        for (int i = 0; i < contentArea.childCount; i++)
        {
            var child = contentArea.GetChild(i);
            var toggle = child.GetComponent<APEXToggle>();
            if (toggle != null && toggle.name == floorName)
            {
                selectedFloorName = toggle.name;
                toggle.isOn = true;
                break;
            }
        }
    }

    private void UpdateFloorButtonPresence()
    {
        if (getFloorButtonVisibleState != null)
        {
            floorButtonHolder.gameObject.SetActive(getFloorButtonVisibleState());
        }
        else
        {
            Debug.LogError("Unable to set Floor Buttons Visibility");
        }
    }

    private void ResizeHolders(bool isAnimating = false)
    {
        if (isInitialized == false)
        {
            Debug.LogError("Unable to Resize without initialization");
            return;
        }
        int rectIndex = currentRectIndex;
        // The current index picks both the button sprite and the rect variant.
        var sprite = resizeButtonSprite[rectIndex];
        resizeButton.image.sprite = sprite;
        resizeButton.transform.parent.GetComponent<Image>().sprite = sprite;

        if (isAnimating)
        {
            rectVariants.AnimateRectToVariant(minimapHolder, rectIndex);
        }
        else
        {
            rectVariants.AssignRectFromVariant(minimapHolder, rectIndex);
        }
    }

    private void OnResizeClicked()
    {
        // With two variants the index alternates: 0 becomes 1, and 1 becomes 0.
        int index = (currentRectIndex + 1) % RECT_VARIANT_COUNT;
        SetSize(index, true);
    }

    public void SetSize(int sizeIndex, bool doAnimation = true)
    {
        // Asking for the current size returns at once, so the camera is not deselected and nothing
        // is re-animated.
        if (sizeIndex != currentRectIndex)
        {
            if (sizeIndex == EXPANDED)
            {
                CameraController.self.Deselect();
            }
            currentRectIndex = sizeIndex;
            if (floorSelector != null)
            {
                floorSelector.SetScrollValue(1);
            }
            // The first call may return early while the floor list is hidden; the second runs
            // after UpdateFloorButtonPresence, so a list that has just been shown also gets its
            // current floor selected.
            SelectFloorWithName(getCurrentFloorName());
            UpdateFloorButtonPresence();
            SelectFloorWithName(getCurrentFloorName());
            ResizeHolders(doAnimation);
        }
    }

    private void Update()
    {
        // A left press while expanded collapses the minimap, with animation, unless the pointer is
        // inside one of the insideRect rects.
        if (currentRectIndex == EXPANDED && Input.GetMouseButtonDown(0))
        {
            bool needsCollapse = true;
            foreach (var rect in insideRect)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition))
                {
                    needsCollapse = false;
                    break;
                }
            }
            if (needsCollapse)
            {
                SetSize(SHRINKED);
            }
        }
    }

    /// <summary>
    /// Tracks the pointer over the minimap outline. Wheel zoom is allowed while hovering, and
    /// panning from a press inside until the pointer leaves. While hovering, IsKeyCodeAllowed
    /// returns false. It is registered with InputExtension only while enabled.
    /// </summary>
    public class PanZoomArea : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IAllowKeycode
    {
        public bool CanZoomWheel { get; private set; }
        public bool CanMousePan { get; private set; }

        private void OnEnable()
        {
            InputExtension.AddKeycodeInterface(this);
        }

        private void OnDisable()
        {
            InputExtension.RemoveKeycodeInterface(this);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            CanMousePan = true;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            CanZoomWheel = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            CanZoomWheel = false;
            CanMousePan = false;
        }

        public bool IsKeyCodeAllowed()
        {
            return !CanZoomWheel;
        }
    }

    /// <summary>
    /// One entry per floor passed to CreateFloorButtons; the name becomes the toggle label, and
    /// onFloorClicked runs when that toggle turns on.
    /// </summary>
    public class FloorViewData
    {
        public string name;
        public System.Action onFloorClicked;
    }
}
