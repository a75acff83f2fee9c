/*
 * Builds and runs a draggable settings panel for the floor-plan preview, with a Preview Setup tab
 * and a Room Labels tab. Create attaches the component and stores the static instance. Init builds
 * the edit button and the hidden panel, and Show, Hide and the tab callback rebuild or tear down
 * the rows in the shared content panel. Room-label rows form a three-level hierarchy of show-all,
 * storey and room toggles, kept consistent through storeyItemList and temporarily muted callbacks.
 * The static methods copy logo, watermark and disclaimer settings between CameraController and the
 * user data preferences, and UseDefaultLogoPosition lays visible logos out side by side.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;

namespace Walkthrough2D
{
    public class RoomLabelSetting : MonoBehaviour
    {
        /// <summary>
        /// Set by Create and read by Initialize, so Create must run on the same object before Init.
        /// </summary>
        private static RoomLabelSetting _instance;

        APEXButton editButton;
        DraggableUIView draggableView;

        /// <summary>
        /// Recomputed from the canvas size before use. With canvas width 1920, x = 1920 - (400 +
        /// 75) = 1445; with height 1080 and a toolbar height of 60, y = 600 + 60 + 20 - 1080 =
        /// -400.
        /// </summary>
        Vector2 startPosition = Vector2.one;
        Vector2 startSize = new Vector2(400f, 600f);
        float leftOffset = 75;
        float bottomOffset = 20f;

        /// <summary>
        /// Starts as NONE so the first tab selection always builds content; Show rebuilds whichever
        /// tab this records.
        /// </summary>
        POType currentType = POType.NONE;
        PreviewStructure previewStructure;

        POMenuHelper roomLabelMenu;
        POMenuHelper previewSetupMenu;

        internal PreviewRoomColor previewRoomColor { get; private set; }
        ToggleItem showAllItem;
        /// <summary>
        /// Guards the one-time automatic call to OnShow2DColour in CreatePreviewSetupContent. Init
        /// sets it true; Hide and ChangeViewMode clear it so the next preview-setup build may
        /// reapply 2D colour.
        /// </summary>
        bool show2DColourPopup;

        CameraController cameraController;
        /// <summary>
        /// Holds one entry per storey, in storey order. The room callbacks index this list directly
        /// with the storey index, so entries must be added in order starting at zero after a Clear.
        /// </summary>
        List<StoreyItem> storeyItemList = new List<StoreyItem>();

        int currentAspectRatioIndex = 0;
        /// <summary>
        /// Images that UseDefaultLogoPosition lays out left to right in list order; AddVisibleLogo
        /// keeps one entry per name.
        /// </summary>
        List<ImageReference> visibleLogo = new List<ImageReference>();

        GameObject show2DColour;
        GameObject showNotes;

        /// <summary>
        /// Derived from the camera controller's 2D colour flag: off gives GarroLix and on gives
        /// JSON. OnShow2DColour pushes it to the preview structure right after changing that flag.
        /// </summary>
        internal ColorMode colorMode
        {
            get
            {
                if (!cameraController.show2DColour)
                {
                    return ColorMode.GarroLix;
                }
                else
                {
                    return ColorMode.JSON;
                }
            }
        }

        /// <summary>
        /// Adds the component to the camera controller's draggable canvas and overwrites the static
        /// instance. Init must follow before Show or Hide, because they use the edit button and
        /// panel it builds.
        /// </summary>
        public static RoomLabelSetting Create()
        {

            CameraController camera = CameraController.self;
            _instance = camera.draggableUICanvas.AddComponent<RoomLabelSetting>();
            _instance.cameraController = camera;
            return _instance;
        }
        /// <summary>
        /// Acts only for a new scene. It seeds the three logo flags from the single showLogos
        /// preference, and the watermark and disclaimer flags from their own preferences. It then
        /// loads the stored attribute data and applies it, which replaces those defaults when
        /// saving of attribute settings was enabled.
        /// </summary>
        public static void ReloadLogosAndWaterMarksJSON()
        {
            var cameraController = CameraController.self;
            var userPreference = MainSystem.userPrefs;
            var userDataPrefs = MainSystem.userDataPrefs;
            if (cameraController.newSceneController.isNewScene)
            {
                cameraController.showFirstLogo = userPreference.showLogos;
                cameraController.showSecondLogo = userPreference.showLogos;
                cameraController.showThirdLogo = userPreference.showLogos;
                cameraController.showWatermark = userPreference.showWatermarks;
                cameraController.showDisclaimerText = userPreference.showDisclaimer;
                userDataPrefs.LoadSettingsAttributeData();
                SetAttributeSettingsData();
            }

        }
        /// <summary>
        /// Copies stored attribute settings onto the camera controller. With saving enabled it
        /// restores every visibility flag, the disclaimer text and position, and the metadata of
        /// the three logos and the watermark. Without it, only the disclaimer text and ratio
        /// position are taken and the disclaimer is put back at its initial position.
        /// </summary>
        public static void SetAttributeSettingsData()
        {
            UserDataPreference userDataPrefs = MainSystem.userDataPrefs;
            var cameraController = CameraController.self;
            var settingsAttributeData = userDataPrefs.settingsAttributeData;
            cameraController.saveAttributeSettings = settingsAttributeData.saveAttributeSettings;
            if (settingsAttributeData.saveAttributeSettings)
            {
                cameraController.showFirstLogo = settingsAttributeData.showFirstLogo;
                cameraController.showSecondLogo = settingsAttributeData.showSecondLogo;
                cameraController.showThirdLogo = settingsAttributeData.showThirdLogo;
                cameraController.showWatermark = settingsAttributeData.showWaterMark;
                cameraController.showDisclaimerText = settingsAttributeData.showDisclaimer;
                cameraController.disclaimerText = settingsAttributeData.disclaimerText;
                // The ratio position is set first so the text position update that follows works
                // from the restored value.
                cameraController.disclaimerController.SetRatioPosition(settingsAttributeData.disclaimerPosition);
                cameraController.disclaimerController.UpdateDisclaimerTextPosition(false);

                // Mirrors the calls in SaveAttributeSettingsData with the two dictionary arguments
                // in the opposite order, one call per stored image key.
                cameraController.CopyPasteImageReferenceValue(ImageReference.FIRST_LOGO_STRING, settingsAttributeData.imageMetaDictionary, cameraController.imageReference);
                cameraController.CopyPasteImageReferenceValue(ImageReference.SECOND_LOGO_STRING, settingsAttributeData.imageMetaDictionary, cameraController.imageReference);
                cameraController.CopyPasteImageReferenceValue(ImageReference.THIRD_LOGO_STRING, settingsAttributeData.imageMetaDictionary, cameraController.imageReference);
                cameraController.CopyPasteImageReferenceValue(ImageReference.WATERMARK_STRING, settingsAttributeData.imageMetaDictionary, cameraController.imageReference);
            }
            else
            {

                cameraController.disclaimerText = settingsAttributeData.disclaimerText;
                cameraController.disclaimerController.SetRatioPosition(settingsAttributeData.disclaimerPosition);
                cameraController.disclaimerController.DisclaimerInitialPosition();
            }
        }

        /// <summary>
        /// Writes the current visibility flags, disclaimer text and position, and the four image
        /// metadata entries into the preference data, then stores them through
        /// SaveSettingsAttributeDataToDictionary. When saving is off, only the
        /// saveAttributeSettings flag itself is updated and nothing else is stored.
        /// </summary>
        public static void SaveAttributeSettingsData()
        {
            UserDataPreference userDataPrefs = MainSystem.userDataPrefs;
            var cameraController = CameraController.self;
            var settingsAttributeData = userDataPrefs.settingsAttributeData;
            if (settingsAttributeData != null)
                settingsAttributeData.saveAttributeSettings = cameraController.saveAttributeSettings;
            if (cameraController.saveAttributeSettings)
            {
                settingsAttributeData.saveAttributeSettings = cameraController.saveAttributeSettings;
                settingsAttributeData.showFirstLogo = cameraController.showFirstLogo;
                settingsAttributeData.showSecondLogo = cameraController.showSecondLogo;
                settingsAttributeData.showThirdLogo = cameraController.showThirdLogo;
                settingsAttributeData.showWaterMark = cameraController.showWatermark;
                settingsAttributeData.showDisclaimer = cameraController.showDisclaimerText;
                settingsAttributeData.disclaimerText = cameraController.disclaimerText;
                settingsAttributeData.disclaimerPosition = cameraController.disclaimerController.ratioPosition;

                cameraController.CopyPasteImageReferenceValue(ImageReference.FIRST_LOGO_STRING, cameraController.imageReference, settingsAttributeData.imageMetaDictionary);
                cameraController.CopyPasteImageReferenceValue(ImageReference.SECOND_LOGO_STRING, cameraController.imageReference, settingsAttributeData.imageMetaDictionary);
                cameraController.CopyPasteImageReferenceValue(ImageReference.THIRD_LOGO_STRING, cameraController.imageReference, settingsAttributeData.imageMetaDictionary);
                cameraController.CopyPasteImageReferenceValue(ImageReference.WATERMARK_STRING, cameraController.imageReference, settingsAttributeData.imageMetaDictionary);

                userDataPrefs.SaveSettingsAttributeDataToDictionary();
            }
        }
        /// <summary>
        /// Builds the panel and its two tabs only on the first call, while draggableView is still
        /// null. The panel is deactivated at the end of every call, so it stays closed until the
        /// edit button opens it.
        /// </summary>
        private void Initialize()
        {
            if (draggableView == null)
            {
                // Places the panel near the right edge, leftOffset in from the right and just
                // above the toolbar; see the worked numbers at startPosition.
                startPosition = new Vector2(UIHelper.canvasScalerWidth - (startSize.x + leftOffset), (startSize.y + Toolbar.self.toolBarHeight + bottomOffset - UIHelper.canvasScalerHeight));
                draggableView = DraggableUIView.Create("RoomlabelSettingPanel", DraggableUI.LayoutGroupType.VERTICAL);
                draggableView.boundChecker.Initialized(startPosition);
                // Rows get 30 units of left and right padding and 10 of top and bottom padding,
                // with no spacing between rows.
                DraggableUI.SetUpVerticalLayoutGroup(draggableView, new RectOffset(30, 30, 10, 10), 0.0f, TextAnchor.UpperLeft, true, true, true, true);
                DraggableUI.SetUpTabHorizontalLayout(draggableView, new RectOffset(0, 0, 0, 0), 5.0f, TextAnchor.UpperLeft, true, true, true, true);
                DraggableUI.SetSizeAndPosition(draggableView, startPosition, startSize);
                DraggableUI.ShowFiller(draggableView, false);
                DraggableUI.ShowResizeButton(draggableView, false);

                // Preview Setup is created before Room Labels, which fixes their order in the tab
                // strip. Both report selection through ToggleTabMenu.
                previewSetupMenu = POMenuHelper.Create(draggableView.contentPanelRect, draggableView.tabPanelRect, POType.PREVIEWSETUP, ToggleTabMenu, "Preview Setup");
                previewSetupMenu.apexToggle.SkipTransition(true);
                previewSetupMenu.ShowText(true);
                previewSetupMenu.SetIconPosition(new Vector2(20f, 0), new Vector2(0, 0.5f), UIAnchor.MIDLEFT);

                roomLabelMenu = POMenuHelper.Create(draggableView.contentPanelRect, draggableView.tabPanelRect, POType.ROOMLABEL, ToggleTabMenu, "Room Labels");
                roomLabelMenu.apexToggle.SkipTransition(true);
                roomLabelMenu.ShowText(true);
                roomLabelMenu.SetIconPosition(new Vector2(20f, 0), new Vector2(0, 0.5f), UIAnchor.MIDLEFT);

                // The colour popup is created before the tab is switched on, because ToggleTabMenu
                // and the content builders dereference previewRoomColor.
                _instance.previewRoomColor = PreviewRoomColor.Create(_instance.transform);
                POMenuHelper.SetToggle(previewSetupMenu.apexToggle, true);
            }
            draggableView.draggableRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Instantiates the edit button prefab onto the camera controller's new canvas. localScale
        /// is reset after SetParent because Unity keeps world scale when reparenting by default,
        /// which would otherwise distort the button. A click opens or closes the settings panel.
        /// </summary>
        private void InitializeEditButton()
        {
            GameObject resources = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/EditButton"));
            RectTransform rt = resources.GetComponent<RectTransform>();
            resources.transform.SetParent(CameraController.self.newCanvas.transform);
            resources.transform.localScale = Vector3.one;
            editButton = resources.GetComponent<APEXButton>();

            // Anchored offset of -35 horizontally and 115 vertically from the prefab's anchor.
            rt.anchoredPosition = new Vector2(-35f, 115f);
            editButton.onClick.AddListener(ToggleRoomLabelSetting);
            ApplyButtonTheme.ApplyButtonColor(editButton);

            resources.transform.Find("Icon").GetComponent<Image>().sprite = UITheme.advancedsettings.sprite;

        }
        /// <summary>
        /// The structure is stored before the panel is built because the tab callback can build
        /// rows that read previewStructure. Setting show2DColourPopup afterwards stops the first
        /// preview-setup build from re-running OnShow2DColour.
        /// </summary>
        public void Init(W2DStructure _structure)
        {
            previewStructure = _structure as PreviewStructure;
            InitializeEditButton();
            Initialize();
            show2DColourPopup = true;
        }

        /// <summary>
        /// Shows the edit button again and rebuilds only the tab recorded in currentType for the
        /// new structure. Nothing is built while currentType is NONE, and the panel itself stays
        /// closed.
        /// </summary>
        public void Show(W2DStructure _structure)
        {
            editButton.gameObject.SetActive(true);
            previewStructure = _structure as PreviewStructure;
            if (currentType == POType.ROOMLABEL)
            {
                CreateRoomLabelContent();
            }
            else if (currentType == POType.PREVIEWSETUP)
            {
                CreatePreviewSetupContent();
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so destroying children while
        /// enumerating the content transform does not disturb the loop. Clearing show2DColourPopup
        /// lets the next preview-setup build reapply 2D colour.
        /// </summary>
        public void Hide()
        {
            foreach (RectTransform item in draggableView.contentPanelRect)
            {
                Destroy(item.gameObject);
            }

            draggableView.draggableRect.gameObject.SetActive(false);
            editButton.gameObject.SetActive(false);
            show2DColourPopup = false;
            previewRoomColor.Hide();
        }

        /// <summary>
        /// Before closing, the panel's size and position are reset to the computed default, so it
        /// reopens there even after being dragged. Any open colour popup is closed in both
        /// directions.
        /// </summary>
        void ToggleRoomLabelSetting()
        {
            bool isOn = draggableView.draggableRect.gameObject.activeSelf;
            if (isOn)
            {
                startPosition = new Vector2(UIHelper.canvasScalerWidth - (startSize.x + leftOffset), (startSize.y + Toolbar.self.toolBarHeight + bottomOffset - UIHelper.canvasScalerHeight));
                DraggableUI.SetSizeAndPosition(draggableView, startPosition, startSize);
            }

            draggableView.draggableRect.gameObject.SetActive(!isOn);
            previewRoomColor.Hide();
        }

        /// <summary>
        /// Reselecting the current tab does nothing. Otherwise the new tab's rows are built, the
        /// type is recorded and the colour popup is closed.
        /// </summary>
        void ToggleTabMenu(POType type)
        {
            if (currentType == type)
            {
                return;
            }

            if (type == POType.ROOMLABEL)
            {
                CreateRoomLabelContent();
            }
            else if (type == POType.PREVIEWSETUP)
            {
                CreatePreviewSetupContent();
            }
            currentType = type;
            previewRoomColor.Hide();
        }
        /// <summary>
        /// Fills the Room Labels tab. In order it adds colour rows, the Dimensions row with metric
        /// and imperial toggles, a Show all row, and then each storey row followed by its visible
        /// rooms. Each storey toggle ends up on only if every listed room on it is on, and Show all
        /// only if every storey is on. A storey with no visible rooms counts as on.
        /// </summary>
        void CreateRoomLabelContent()
        {
            Transform parent = draggableView.contentPanelRect.transform;
            // Colour rows are added here with highlighting; JSON colour rows are added only while
            // 2D colour is on.
            CreateRoomColor(parent, true);
            if (cameraController.show2DColour)
            {
                CreateJsonRoomColor(parent, true);
            }
            CreateLabel("Room Label Setup", parent);
            CreateIcon(parent, UITheme.metric.sprite, UITheme.imperial.sprite);
            // The Dimensions row uses the room slot for metric and the dimension slot for
            // imperial. Being ItemType.NONE, its initial states come from showMetricMeasurement
            // and showImperialMeasurement.
            ToggleItem toggle = ToggleItem.Create("Dimensions", parent, ItemType.NONE);
            toggle.SetToggleItem(null, ToggleType.ROOM, ShowMetric);
            toggle.SetToggleItem(null, ToggleType.DIMENSION, ShowImperial);

            CreateLabel("Room Labels", parent);
            CreateIcon(parent, UITheme.roomlabel.sprite, UITheme.dimensions.sprite);
            showAllItem = ToggleItem.Create("Show all", parent, ItemType.ALL);
            // Cleared before the Show all callbacks are attached, because SetToggleItem runs its
            // handler at once; ShowAllRoonName then loops over an empty list instead of over stale
            // storeys.
            storeyItemList.Clear();
            showAllItem.SetToggleItem(null, ToggleType.ROOM, ShowAllRoonName);
            showAllItem.SetToggleItem(null, ToggleType.DIMENSION, ShowAllDimension);

            bool roomNameValue = true;
            bool dimensionValue = true;
            for (int i = 0; i < previewStructure.storeyCount; i++)
            {
                W2DStructure structure = previewStructure.storeyStructures[i];
                // The storey index i is stored in the row, so every callback from this row or its
                // rooms receives i.
                ToggleItem item = ToggleItem.Create(structure.target.GetComponent<Storey>().name, parent, ItemType.STOREY, i);
                item.SetToggleItem(null, ToggleType.ROOM, ShowAllStoreyRoomName);
                item.SetToggleItem(null, ToggleType.DIMENSION, ShowAllStoreyDimension);
                var storeyItem = new StoreyItem();
                storeyItem.index = i;
                storeyItem.toggleItem = item;
                storeyItem.roomToggle = item.roomLabelItem.toggleRoom;
                storeyItem.dimensionToggle = item.roomLabelItem.toggleDimension;
                storeyItem.roomNameList = new List<APEXToggle>();
                storeyItem.dimensionList = new List<APEXToggle>();
                // Added before the room rows are created, because each room's SetToggleItem
                // immediately runs OnValueChangeRoomName or OnValueChangeDimension, which index
                // storeyItemList[i].
                storeyItemList.Add(storeyItem);

                bool roomValue = true;
                bool dimenValue = true;
                // The label set depends on the view mode, so switching between 2D and 3D changes
                // which label objects the rows control.
                List<RoomLabel> roomLabels = previewStructure.isOn2DViewMode ? structure.roomLabels : structure.roomLabels3D;

                for (int j = 0; j < roomLabels.Count; j++)
                {
                    RoomLabel roomLabel = roomLabels[j];
                    var archRoom = roomLabel.room;

                    // Rooms with hidden floors get no row and do not count toward the storey's
                    // combined state.
                    if (!archRoom.IsFloorHidden())
                    {
                        ToggleItem roomToggleItem = ToggleItem.Create(archRoom.roomName, parent, ItemType.ROOM, i);
                        roomToggleItem.SetRoom(archRoom);
                        roomToggleItem.SetRoomLabel(roomLabel);

                        GameObject roomNameGo = roomLabel.labelGO;
                        GameObject dimensionGo = roomLabel.metricLabel.labelGO;

                        archRoom.openedRoomSettings = true;
                        // Dimension is wired before name; each call applies the room's stored flag
                        // to its label object and reports to the storey callback.
                        roomToggleItem.SetToggleItem(dimensionGo, ToggleType.DIMENSION, OnValueChangeDimension);
                        roomToggleItem.SetToggleItem(roomNameGo, ToggleType.ROOM, OnValueChangeRoomName);
                        if (roomValue && !archRoom.isToggleRoomName)
                        {
                            roomValue = false;
                        }

                        if (dimenValue && !archRoom.isToggleDimension)
                        {
                            dimenValue = false;
                        }
                        // StoreyItem is a struct and already sits in storeyItemList as a copy, but
                        // both copies share these List objects, so the added toggles are visible
                        // through the list entry.
                        storeyItem.roomNameList.Add(roomToggleItem.roomLabelItem.toggleRoom);
                        storeyItem.dimensionList.Add(roomToggleItem.roomLabelItem.toggleDimension);
                    }
                }
                // Callbacks are muted while the combined values are assigned. Otherwise
                // ShowAllStoreyRoomName or ShowAllStoreyDimension would push the storey value down
                // onto every room.
                item.SetToggleRoomCallEvent(false);
                item.SetToggleDimensionCallEvent(false);
                item.roomLabelItem.toggleRoom.isOn = roomValue;
                item.roomLabelItem.toggleDimension.isOn = dimenValue;

                if (roomNameValue && !roomValue)
                {
                    roomNameValue = false;
                }

                if (dimensionValue && !dimenValue)
                {
                    dimensionValue = false;
                }
                item.SetToggleRoomCallEvent(true);
                item.SetToggleDimensionCallEvent(true);
            }

            // Same muting for the Show all row, so assigning the combined value does not cascade
            // to every storey.
            showAllItem.SetToggleRoomCallEvent(false);
            showAllItem.SetToggleDimensionCallEvent(false);
            showAllItem.roomLabelItem.toggleRoom.isOn = roomNameValue;
            showAllItem.roomLabelItem.toggleDimension.isOn = dimensionValue;
            showAllItem.SetToggleRoomCallEvent(true);
            showAllItem.SetToggleDimensionCallEvent(true);
            ShowLogosAndWaterMarks();
        }

        /// <summary>
        /// Fills the Preview Setup tab with the optional area-calculation dropdown, the view-mode
        /// and 2D Colour sliders, and the logo, watermark, disclaimer and save-attributes sliders.
        /// It then adds the north point, the export aspect-ratio dropdown and both room-colour
        /// lists.
        /// </summary>
        void CreatePreviewSetupContent()
        {
            visibleLogo.Clear();
            VariableGroup currentSettings = cameraController.settings.variableGroup;
            Transform parent = draggableView.contentPanelRect.transform;
            CreateShowAreaCalculation(parent);

            CreateLabel("Floor Plan Setup", parent);
            GameObject viewMode = CreateToggleSlider("Show 3D", parent, ChangeViewMode);
            show2DColour = CreateToggleSlider("2D Colour", parent, OnShow2DColour);

            // Show 3D maps right to 3D, so the slider gets the inverse of the 2D flag. The change
            // delegate is allowed, so ChangeViewMode can run here.
            SetSliderToggleDirection(viewMode.transform, !previewStructure.isOn2DViewMode);

            // Runs once per cycle: only when 2D colour is on, the view is 2D and the flag was
            // cleared by Hide or ChangeViewMode.
            if (cameraController.show2DColour && !show2DColourPopup && previewStructure.isOn2DViewMode)
            {
                OnShow2DColour(APEXSlideToggle.Direction.RIGHT);
                show2DColourPopup = true;
            }

            CreateLabel("Logos/Watermark/\nDisclaimer", parent);
            GameObject logo1 = CreateToggleSlider("Logo 1", parent, OnShowFirstLogo);
            GameObject logo2 = CreateToggleSlider("Logo 2", parent, OnShowSecondLogo);
            GameObject logo3 = CreateToggleSlider("Logo 3", parent, OnShowThirdLogo);
            GameObject waterMark = CreateToggleSlider("Watermark", parent, OnShowWatermark);
            GameObject disclaimer = CreateToggleSlider("Disclaimer", parent, OnShowDisclaimer);
            GameObject attributeSettings = CreateToggleSlider("Save Attributes Settings", parent, OnSaveAttributeSettings);


            // Each slider is set with its delegate allowed, so the matching On handler applies the
            // stored visibility to the images.
            SetSliderToggleDirection(logo1.transform, cameraController.showFirstLogo);
            SetSliderToggleDirection(logo2.transform, cameraController.showSecondLogo);
            SetSliderToggleDirection(logo3.transform, cameraController.showThirdLogo);
            SetSliderToggleDirection(waterMark.transform, cameraController.showWatermark);
            SetSliderToggleDirection(disclaimer.transform, cameraController.showDisclaimerText);
            // The save-attributes slider passes false so setting its initial position does not
            // call OnSaveAttributeSettings.
            SetSliderToggleDirection(attributeSettings.transform, cameraController.saveAttributeSettings, false);

            //Create a North Point in the list.
            ShowNorthPoint();

            // New dropdown button
            var action = CreateDropDown("Export Aspect Ratio", parent);

            // The stored index is read from the settings node named ASPECTRATIO.
            currentAspectRatioIndex = currentSettings.GetDataNode<IntNode>("ASPECTRATIO").IntValue;
            List<string> options = new List<string>();

            // Option positions follow the enumeration order of the aspect-ratio data, and the
            // stored index is matched against those positions.
            foreach (DataNode node in AspectRatioHandler.AspectRatioData.ChildrenEnumberable())
            {
                options.Add(node.key);
            }

            APEXDropdown apexDropDown = UIHelper.FindObject<APEXDropdown>(action.transform, "Dropdown");
            apexDropDown.ClearOptions();
            apexDropDown.AddOptions(options);

            apexDropDown.value = currentAspectRatioIndex;

            // Applies and shows the stored ratio only when the dropdown did not keep the assigned
            // index.
            if (currentAspectRatioIndex != apexDropDown.value)
            {
                AspectRatioHandler.AssignAspectRation(currentAspectRatioIndex);
                CameraController.self.aspectRationHandler.Show();
            }

            // Attached after the initial value is assigned, so that assignment cannot reach
            // ApplyAspectRatio.
            apexDropDown.onValueChanged += ApplyAspectRatio;

            CreateLabel("Room Colour", parent);
            // Both colour lists are built before the 2D Colour slider is set below, because
            // OnShow2DColour enables one list and disables the other.
            CreateRoomColor(parent);
            CreateJsonRoomColor(parent, true);

            SetSliderToggleDirection(show2DColour.transform, cameraController.show2DColour);
        }

        /// <summary>
        /// Adds the area-layer dropdown only when calculate mode is accessible. Option 0 is None,
        /// followed by each showable layer's shown name. The dropdown starts on the layer whose
        /// name equals the stored preview layer, or on None when no name matches. If layer names
        /// repeat, the last match wins.
        /// </summary>
        void CreateShowAreaCalculation(Transform parent)
        {
            if (!MainSystem.userPrefs.isCalculateModeAccessible)
            {
                return;
            }

            //New Area calculation dropdown
            var action = CreateDropDown("Show Area Calculation", parent);
            List<string> options = new List<string>();
            options.Add("None");

            APEXDropdown apexDropDown = UIHelper.FindObject<APEXDropdown>(action.transform, "Dropdown");
            apexDropDown.ClearOptions();
            // Without area data, only the set-up prompt is offered, and the selected layer is not
            // synchronised.
            if (previewStructure.areasInStoreys == null)
            {
                ShowNoAreaFound(options, apexDropDown);
                Debug.LogError("Generating UI without Area Data");
                return;
            }

            string currentLayer = MainSystem.areaGroups.previewLayerName;

            LayerGroup[] showableLayers = previewStructure.areasInStoreys.showableLayers;

            if (showableLayers.Length == 0)
            {
                ShowNoAreaFound(options, apexDropDown);
            }
            else
            {
                // count starts at 1 because None takes position 0. For layers A and B with B
                // stored, the options become None, A, B and B's position is 2.
                int currentIndex = 0;
                int count = 1;
                foreach (var areaLayer in showableLayers)
                {
                    var name = areaLayer.shownName;
                    options.Add(name);
                    if (currentLayer == name)
                    {
                        currentIndex = count;
                    }
                    count++;
                }

                apexDropDown.AddOptions(options);
                apexDropDown.value = currentIndex;

                // Stores the chosen name in the area groups and on the structure. A real layer
                // resets the label text colour; choosing None recolours text according to 2D
                // colour.
                apexDropDown.onValueChanged += index =>
                {
                    var layerName = options[index];
                    MainSystem.areaGroups.previewLayerName = layerName;
                    previewStructure.selectedLayer = layerName;
                    if (!layerName.Equals("None"))
                    {
                        previewRoomColor.ResetTextColor();
                        return;
                    }

                    previewRoomColor.SetTextColor(cameraController.show2DColour);

                };
            }

            // Copies the stored layer to the structure, including when no layers are showable.
            previewStructure.selectedLayer = currentLayer;
        }

        /// <summary>
        /// Offers None plus a set-up prompt at position 1. Choosing the prompt turns off the
        /// preview and sketch views and turns on the area view, in that order.
        /// </summary>
        private static void ShowNoAreaFound(List<string> options, APEXDropdown apexDropDown)
        {
            options.Add("Please click here to set up");
            apexDropDown.AddOptions(options);
            apexDropDown.onValueChanged += index =>
            {
                if (index == 1)
                {
                    //Show area-page
                    var camera = MainSystem.shared;
                    camera.SetPreviewActive(false, false);
                    camera.SetSketchActive(false, false);
                    camera.SetAreaActive(true, false);
                }
            };
        }

        /// <summary>
        /// Rebuilds visibleLogo from scratch, then applies the north point, watermark and the three
        /// logos from the shared flags. The call order fixes the order of visibleLogo, which the
        /// final default layout follows left to right.
        /// </summary>
        void ShowLogosAndWaterMarks()
        {
            visibleLogo.Clear();
            ShowNorthPoint();
            ShowWaterMark(MainSystem.shared.showWatermark);
            OnShowLogo(ImageReference.THIRD_LOGO_STRING, MainSystem.shared.showThirdLogo);
            OnShowLogo(ImageReference.SECOND_LOGO_STRING, MainSystem.shared.showSecondLogo);
            OnShowLogo(ImageReference.FIRST_LOGO_STRING, MainSystem.shared.showFirstLogo);
            UseDefaultLogoPosition();
        }

        void ShowNorthPoint()
        {
            OnShowLogo(ImageReference.NORTH_POINT_STRING, true);
        }
        /// <summary>
        /// Sets the watermark to half transparency before showing or hiding it.
        /// </summary>
        void ShowWaterMark(bool show)
        {
            previewStructure.imgReference.TryGetValue(ImageReference.WATERMARK_STRING, out ImageReference imgRef);

            imgRef.SetTransparency(0.5f);
            OnShowLogo(ImageReference.WATERMARK_STRING, show);
        }


        /// <summary>
        /// Right means shown. The flag is stored on the shared system before the image is updated;
        /// the three logo handlers below follow the same pattern.
        /// </summary>
        void OnShowWatermark(APEXSlideToggle.Direction obj)
        {
            bool show = (obj == APEXSlideToggle.Direction.RIGHT);
            MainSystem.shared.showWatermark = show;
            ShowWaterMark(show);
        }
        void OnShowThirdLogo(APEXSlideToggle.Direction obj)
        {
            bool show = (obj == APEXSlideToggle.Direction.RIGHT);
            MainSystem.shared.showThirdLogo = show;
            OnShowLogo(ImageReference.THIRD_LOGO_STRING, show);
        }
        void OnShowSecondLogo(APEXSlideToggle.Direction obj)
        {
            bool show = (obj == APEXSlideToggle.Direction.RIGHT);
            MainSystem.shared.showSecondLogo = show;
            OnShowLogo(ImageReference.SECOND_LOGO_STRING, show);
        }
        void OnShowFirstLogo(APEXSlideToggle.Direction obj)
        {
            var show = (obj == APEXSlideToggle.Direction.RIGHT);
            MainSystem.shared.showFirstLogo = show;
            OnShowLogo(ImageReference.FIRST_LOGO_STRING, show);
        }

        /// <summary>
        /// Runs only in a new scene while attribute settings are not saved. First it finds a common
        /// scale and total size, then places logos left to right, centred on the point where they
        /// were measured and lifted by half the tallest height plus 0.15. For widths 1.5 and 2.0
        /// the total is 3.5, so the first centre is at -1.75 + 0.75 = -1.0 and the second at -1.75
        /// + 1.5 + 1.0 = 0.75 relative to that point.
        /// </summary>
        void UseDefaultLogoPosition()
        {
            if (cameraController.saveAttributeSettings || !cameraController.newSceneController.isNewScene)
            {
                return;
            }

            float scale = 5f;
            Vector2 totalSize = Vector2.zero;
            GetMaxSizeAndScale(out scale, out totalSize);
            float posX = 0;
            for (int i = 0; i < visibleLogo.Count; i++)
            {
                var bounds = Utils.GetTotalBounds(visibleLogo[i].gameObject.transform.GetChild(0));
                float sizeX = bounds.size.x;
                float sizeZ = bounds.size.z;
                var oPos = visibleLogo[i].gameObject.transform.position;

                var x = oPos.x - (totalSize.x / 2) + posX + (sizeX / 2); //left-justify
                var spacer = 0.15f;
                var z = oPos.z + (totalSize.y / 2) + spacer;
                // The world position is turned into a screen point through the preview camera and
                // then into a ratio position, so the layout depends on the current camera and
                // aspect ratio.
                var pos = AspectRatioHandler.ScreenPositionToRatio(previewStructure.camera.unityCamera.WorldToScreenPoint(new Vector3(x, oPos.y, z)));

                visibleLogo[i].SetRatioPosition(new Vector2(pos.x, pos.y));
                visibleLogo[i].SetInitialScale(scale);
                visibleLogo[i].UpdateTransform();
                // Writes the resulting placement back to the shared image metadata, which
                // OnShowLogo reads.
                MainSystem.shared.SetImageReferenceValue(visibleLogo[i].gameObject.name, visibleLogo[i].ratioPos, visibleLogo[i].angle, visibleLogo[i].scale, false);

                posX += sizeX;
            }
        }

        /// <summary>
        /// Measures all visible logos together at scales 5, 6, 7 and so on until their summed width
        /// is at most 4 units. size.y keeps the tallest depth. Each pass first moves every logo to
        /// the disclaimer's ratio position, so every width is measured at the same place. With no
        /// visible logos the size is zero and the loop ends after one pass.
        /// </summary>
        void GetMaxSizeAndScale(out float scale, out Vector2 size)
        {
            scale = 5f;
            var pos = MainSystem.shared.disclaimerController.ratioPosition;
            do
            {
                size = Vector2.zero;
                for (int i = 0; i < visibleLogo.Count; i++)
                {
                    visibleLogo[i].SetRatioPosition(pos);
                    visibleLogo[i].SetInitialScale(scale);
                    visibleLogo[i].UpdateTransform();
                    var bounds = Utils.GetTotalBounds(visibleLogo[i].gameObject.transform.GetChild(0));
                    float sizeX = bounds.size.x;
                    float sizeZ = bounds.size.z;
                    size.x += +sizeX;
                    if (sizeZ > size.y)
                    {
                        size.y = sizeZ;
                    }
                }
                scale++;
            } while (size.x > 4);
        }

        /// <summary>
        /// Showing adds the image only if no entry has that name, the reference is not already
        /// listed, and the key contains "Logo". Hiding removes the first entry whose gameObject
        /// name equals the key, so removal relies on that name matching the key.
        /// </summary>
        void AddVisibleLogo(bool show, string logoName, ImageReference imgref)
        {
            bool found = visibleLogo.Find(x => x.gameObject.name == logoName) != null;
            if (show)
            {
                if (!found && !visibleLogo.Contains(imgref) && logoName.Contains("Logo"))
                {
                    visibleLogo.Add(imgref);
                }
            }
            else if (found)
            {
                var index = visibleLogo.FindIndex(0, visibleLogo.Count, x => x.gameObject.name == logoName);
                visibleLogo.RemoveAt(index);
            }
        }

        /// <summary>
        /// Handles only keys present in the structure's image dictionary. A stored angle of zero or
        /// more means a saved placement, which is applied directly. A negative angle means the
        /// current transform is recorded first, the image is added to visibleLogo and the default
        /// layout runs. The resulting metadata is then read back and applied.
        /// </summary>
        void OnShowLogo(string logoName, bool show)
        {
            if (previewStructure.imgReference.TryGetValue(logoName, out ImageReference imgRef))
            {
                imgRef.isWidgetsShown = true;
                imgRef.SetActive(show);

                AddVisibleLogo(show, logoName, imgRef);

                var meta = MainSystem.shared.imageReference[logoName];
                var trans = imgRef.gameObject.transform;
                if (meta.angle >= 0)
                {
                    imgRef.SetRatioPosition(meta.ratioPosition);
                    imgRef.SetInitialScale(meta.scale);
                    imgRef.SetAngle(meta.angle);
                    imgRef.UpdateTransform();
                }
                else
                {
                    // The metadata is seeded before the layout runs, so that when
                    // UseDefaultLogoPosition returns early the read-back simply reapplies the
                    // current transform.
                    MainSystem.shared.imageReference[logoName] = new TransformMeta { ratioPosition = imgRef.ratioPos, angle = imgRef.angle, scale = imgRef.scale };
                    AddVisibleLogo(true, logoName, imgRef);
                    UseDefaultLogoPosition();
                    meta = MainSystem.shared.imageReference[logoName];
                    imgRef.SetRatioPosition(meta.ratioPosition);
                    imgRef.SetInitialScale(meta.scale);
                    imgRef.SetAngle(meta.angle);
                    imgRef.UpdateTransform();
                }
            }
        }

        /// <summary>
        /// Rebuilds the standard colour list with one row per room across all storeys. Rooms with
        /// hidden floors are always highlighted, and clicking a row opens the colour popup. Rows
        /// that come back null are not listed.
        /// </summary>
        void CreateRoomColor(Transform parent, bool applyHighlight = false)
        {
            previewRoomColor.roomColorItems.Clear();

            for (int i = 0; i < previewStructure.storeyStructures.Count; i++)
            {
                var structure = previewStructure.storeyStructures[i];

                for (int j = 0; j < structure.rooms.Count; j++)
                {
                    var room = structure.rooms[j];
                    PreviewRoomColor.RoomColorItem item = null;
                    if (room.archRoom.IsFloorHidden())
                    {
                        item = PreviewRoomColor.RoomColorItem.Create(room.archRoom.roomName, parent, room, this.previewRoomColor.Show, true);
                    }
                    else
                    {
                        item = PreviewRoomColor.RoomColorItem.Create(room.archRoom.roomName, parent, room, this.previewRoomColor.Show, applyHighlight);
                    }
                    if (item != null)
                    {
                        previewRoomColor.roomColorItems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Same as CreateRoomColor for the JSON colour list, but the rows get no click callback and
        /// pass the extra true flag.
        /// </summary>
        void CreateJsonRoomColor(Transform parent, bool applyHighlight = false)
        {
            previewRoomColor.jsonRoomColorItems.Clear();

            for (int i = 0; i < previewStructure.storeyStructures.Count; i++)
            {
                var structure = previewStructure.storeyStructures[i];

                for (int j = 0; j < structure.rooms.Count; j++)
                {
                    var room = structure.rooms[j];
                    PreviewRoomColor.RoomColorItem item = null;

                    if (room.archRoom.IsFloorHidden())
                    {
                        item = PreviewRoomColor.RoomColorItem.Create(room.archRoom.roomName, parent, room, null, true, true);
                    }
                    else
                    {
                        item = PreviewRoomColor.RoomColorItem.Create(room.archRoom.roomName, parent, room, null, applyHighlight, true);
                    }

                    if (item != null)
                    {
                        previewRoomColor.jsonRoomColorItems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// A new ratio is applied, stored in the ASPECTRATIO node and shown only when it differs
        /// from the cached index. The logo layout runs in every case, because its screen-to-ratio
        /// conversion depends on the camera.
        /// </summary>
        void ApplyAspectRatio(int id)
        {

            VariableGroup currentSettings = cameraController.settings.variableGroup;

            if (currentAspectRatioIndex != id)
            {
                AspectRatioHandler.AssignAspectRation(id);
                currentSettings.GetDataNode<IntNode>("ASPECTRATIO").IntValue = id;
                cameraController.aspectRationHandler.Show();
                currentAspectRatioIndex = id;
            }
            UseDefaultLogoPosition();
        }

        void DisableLayouGroup(GameObject go, bool enable)
        {
            if (go != null)
            {
                var rect = go.transform.parent.GetComponent<VerticalLayoutGroup>();
                if (rect != null && rect.enabled)
                {
                    rect.enabled = enable;
                }
            }
        }

        /// <summary>
        /// Shows or hides the metric line of every visible room label in the current view mode,
        /// then stores the flag on the camera controller. Each label's parent layout group is kept
        /// enabled only while the name label is active. The index argument is ignored.
        /// </summary>
        void ShowMetric(bool isOn, int index)
        {
            for (int i = 0; i < previewStructure.storeyCount; i++)
            {
                var structure = previewStructure.storeyStructures[i];
                List<RoomLabel> roomLabels = previewStructure.isOn2DViewMode ? structure.roomLabels : structure.roomLabels3D;

                for (int j = 0; j < roomLabels.Count; j++)
                {
                    RoomLabel roomLabel = roomLabels[j];

                    if (!roomLabel.room.IsFloorHidden())
                    {
                        var rect = roomLabel.labelGO.transform.parent.GetComponent<VerticalLayoutGroup>();
                        if (rect != null)
                        {
                            rect.enabled = roomLabel.labelGO.activeSelf;
                        }
                        roomLabel.metricLabel.labelGO.SetActive(isOn);
                    }
                }
            }
            CameraController.self.showMetricMeasurement = isOn;
        }

        /// <summary>
        /// Imperial counterpart of ShowMetric, working on the imperial label object and flag.
        /// </summary>
        void ShowImperial(bool isOn, int index)
        {
            for (int i = 0; i < previewStructure.storeyCount; i++)
            {
                var structure = previewStructure.storeyStructures[i];
                List<RoomLabel> roomLabels = previewStructure.isOn2DViewMode ? structure.roomLabels : structure.roomLabels3D;

                for (int j = 0; j < roomLabels.Count; j++)
                {
                    RoomLabel roomLabel = roomLabels[j];

                    if (!roomLabel.room.IsFloorHidden())
                    {
                        var rect = roomLabel.labelGO.transform.parent.GetComponent<VerticalLayoutGroup>();
                        if (rect != null)
                        {
                            rect.enabled = roomLabel.labelGO.activeSelf;
                        }

                        roomLabel.imperialLabel.labelGO.SetActive(isOn);
                    }
                }
            }
            cameraController.showImperialMeasurement = isOn;
        }

        /// <summary>
        /// Sets every storey's name toggle. With storey callbacks enabled, each change flows down
        /// through ShowAllStoreyRoomName to that storey's rooms.
        /// </summary>
        void ShowAllRoonName(bool isOn, int index)
        {
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                storeyItemList[i].roomToggle.isOn = isOn;
            }
        }

        /// <summary>
        /// Dimension counterpart of ShowAllRoonName.
        /// </summary>
        void ShowAllDimension(bool isOn, int index)
        {
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                storeyItemList[i].dimensionToggle.isOn = isOn;
            }
        }

        /// <summary>
        /// Finds the storey with the given index, sets each of its room toggles, then recomputes
        /// the Show all value. Each room change also calls OnValueChangeRoomName, which updates the
        /// storey toggle with callbacks muted.
        /// </summary>
        void ShowAllStoreyRoomName(bool isOn, int index)
        {
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                var storeyItem = storeyItemList[i];
                if (storeyItem.index == index)
                {
                    for (int j = 0; j < storeyItem.roomNameList.Count; j++)
                    {
                        storeyItem.roomNameList[j].isOn = isOn;
                    }
                    break;
                }
            }
            CheckAllStoreyRoomName();
        }

        void ShowAllStoreyDimension(bool isOn, int index)
        {
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                var storeyItem = storeyItemList[i];
                if (storeyItem.index == index)
                {
                    for (int j = 0; j < storeyItem.dimensionList.Count; j++)
                    {
                        storeyItem.dimensionList[j].isOn = isOn;
                    }
                    break;
                }
            }
            CheckAllStoreyDimension();
        }

        /// <summary>
        /// Show all is on only if every storey's name toggle is on; with no storeys it is on.
        /// </summary>
        void CheckAllStoreyRoomName()
        {
            bool value = true;
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                var item = storeyItemList[i];
                if (value)
                {
                    if (!item.roomToggle.isOn)
                    {
                        value = false;
                        break;
                    }
                }
            }
            SetShowAllItemRoomNamValue(value);
        }

        void CheckAllStoreyDimension()
        {
            bool value = true;
            for (int i = 0; i < storeyItemList.Count; i++)
            {
                var item = storeyItemList[i];
                if (value)
                {
                    if (!item.dimensionToggle.isOn)
                    {
                        value = false;
                        break;
                    }
                }
            }
            SetShowAllItemDimensionValue(value);
        }

        /// <summary>
        /// The index is the storey index and is used directly as the position in storeyItemList.
        /// Turning a room off turns the storey off. Turning one on turns the storey on only if all
        /// its rooms are now on; with two of three on, switching the third on sets the storey on.
        /// The storey toggle is set with its callback muted so it does not push back onto the
        /// rooms.
        /// </summary>
        void OnValueChangeRoomName(bool isOn, int index)
        {
            var storeyItem = storeyItemList[index];
            if (isOn)
            {
                for (int i = 0; i < storeyItem.roomNameList.Count; i++)
                {
                    var room = storeyItem.roomNameList[i];
                    if (isOn)
                    {
                        if (!room.isOn)
                        {
                            isOn = false;
                            break;
                        }
                    }
                }
            }
            storeyItem.toggleItem.SetToggleRoomCallEvent(false);
            storeyItem.roomToggle.isOn = isOn;
            storeyItem.toggleItem.SetToggleRoomCallEvent(true);
            CheckAllStoreyRoomName();

            if (!previewStructure.startModeSwitch)
            {
                previewStructure.startModeSwitch = true;
            }
        }

        /// <summary>
        /// Dimension counterpart of OnValueChangeRoomName, using the storey's dimension toggles.
        /// </summary>
        void OnValueChangeDimension(bool isOn, int index)
        {
            var storeyItem = storeyItemList[index];
            if (isOn)
            {
                for (int i = 0; i < storeyItem.dimensionList.Count; i++)
                {
                    var dimension = storeyItem.dimensionList[i];
                    if (isOn)
                    {
                        if (!dimension.isOn)
                        {
                            isOn = false;
                            break;
                        }
                    }
                }
            }
            storeyItem.toggleItem.SetToggleDimensionCallEvent(false);
            storeyItem.dimensionToggle.isOn = isOn;
            storeyItem.toggleItem.SetToggleDimensionCallEvent(true);
            CheckAllStoreyDimension();

            if (!previewStructure.startModeSwitch)
            {
                previewStructure.startModeSwitch = true;
            }
        }

        /// <summary>
        /// Callback muted so assigning the combined value does not cascade to every storey.
        /// </summary>
        void SetShowAllItemRoomNamValue(bool isOn)
        {
            showAllItem.SetToggleRoomCallEvent(false);
            showAllItem.roomLabelItem.toggleRoom.isOn = isOn;
            showAllItem.SetToggleRoomCallEvent(true);
        }

        void SetShowAllItemDimensionValue(bool isOn)
        {
            showAllItem.SetToggleDimensionCallEvent(false);
            showAllItem.roomLabelItem.toggleDimension.isOn = isOn;
            showAllItem.SetToggleDimensionCallEvent(true);
        }

        /// <summary>
        /// Left means 2D. The scene is marked modified only when the mode really changes. The 2D
        /// Colour row is shown only in 2D, and both colour lists are disabled in 3D and enabled in
        /// 2D. If 2D colour is on, OnShow2DColour then runs, which disables the standard list
        /// again.
        /// </summary>
        void ChangeViewMode(APEXSlideToggle.Direction direction)
        {
            previewStructure.startModeSwitch = true;
            bool is2DMode = (direction == APEXSlideToggle.Direction.LEFT);
            if (is2DMode != CameraController.self.is2DPreview)
            {
                SceneModified.Set();
            }
            previewStructure.isOn2DViewMode = is2DMode;
            cameraController.is2DPreview = is2DMode;

            show2DColour.SetActive(is2DMode);

            if (!is2DMode)
            {
                // disable tab "3D",to hide all 3D Colors in PreviewRoomColor section
                for (int i = 0; i < previewRoomColor.jsonRoomColorItems.Count; i++)
                {
                    var item = previewRoomColor.jsonRoomColorItems[i];
                    item.Enable(false);
                }

                for (int i = 0; i < previewRoomColor.roomColorItems.Count; i++)
                {
                    var item = previewRoomColor.roomColorItems[i];
                    item.Enable(false);
                }
            }
            else
            {
                // enable tab "3D",to show all 3D Colors in PreviewRoomColor section
                for (int i = 0; i < previewRoomColor.jsonRoomColorItems.Count; i++)
                {
                    var item = previewRoomColor.jsonRoomColorItems[i];
                    item.Enable(true);
                }

                for (int i = 0; i < previewRoomColor.roomColorItems.Count; i++)
                {
                    var item = previewRoomColor.roomColorItems[i];
                    item.Enable(true);
                }
            }

            if (is2DMode && cameraController.show2DColour)
            {
                show2DColourPopup = false;
                OnShow2DColour(APEXSlideToggle.Direction.RIGHT);
            }
        }

        /// <summary>
        /// Right shows the disclaimer; the flag is stored after the controller is updated.
        /// </summary>
        void OnShowDisclaimer(APEXSlideToggle.Direction direction)
        {
            bool isOn = (direction == APEXSlideToggle.Direction.RIGHT);
            cameraController.disclaimerController.Show(isOn);
            cameraController.showDisclaimerText = isOn;
        }

        /// <summary>
        /// Only records the choice; SaveAttributeSettingsData reads it when storing.
        /// </summary>
        void OnSaveAttributeSettings(APEXSlideToggle.Direction direction)
        {
            bool isOn = (direction == APEXSlideToggle.Direction.RIGHT);
            cameraController.saveAttributeSettings = isOn;
        }

        /// <summary>
        /// Right turns 2D colour on. Only the matching colour list stays interactive, the label
        /// text colour follows, and the colour popup is closed when colour is on. The resulting
        /// colour mode is then pushed to the structure.
        /// </summary>
        void OnShow2DColour(APEXSlideToggle.Direction direction)
        {
            bool isOn = (direction == APEXSlideToggle.Direction.RIGHT);
            cameraController.show2DColour = isOn;

            ShowHideRoomColorItems(isOn);

            this.previewRoomColor.SetTextColor(isOn);
            if (cameraController.show2DColour)
            {
                this.previewRoomColor.Hide();
            }

            previewStructure.onChangeColor = colorMode;
        }

        /// <summary>
        /// Row visibility depends only on whether any scene notes exist; isOn controls the notes
        /// themselves.
        /// </summary>
        void OnShowNotes(APEXSlideToggle.Direction direction)
        {
            bool isOn = (direction == APEXSlideToggle.Direction.RIGHT);
            cameraController.showNotes = isOn;
            if (MainSystem.sceneNotes.count > 0)
            {
                showNotes.gameObject.SetActive(true);
            }
            else
            {
                showNotes.gameObject.SetActive(false);
            }
            MainSystem.sceneNotes.ShowHideNotes(isOn);
        }

        /// <summary>
        /// Keeps exactly one colour list enabled: with show true the JSON list is enabled and the
        /// standard list disabled, otherwise the reverse.
        /// </summary>
        void ShowHideRoomColorItems(bool show)
        {
            if (show)
            {
                for (int i = 0; i < previewRoomColor.roomColorItems.Count; i++)
                {
                    var item = previewRoomColor.roomColorItems[i];
                    item.Enable(false);
                }

                for (int i = 0; i < previewRoomColor.jsonRoomColorItems.Count; i++)
                {
                    var item = previewRoomColor.jsonRoomColorItems[i];
                    item.Enable(true);
                }
            }
            else
            {
                for (int i = 0; i < previewRoomColor.jsonRoomColorItems.Count; i++)
                {
                    var item = previewRoomColor.jsonRoomColorItems[i];
                    item.Enable(false);
                }

                for (int i = 0; i < previewRoomColor.roomColorItems.Count; i++)
                {
                    var item = previewRoomColor.roomColorItems[i];
                    item.Enable(true);
                }
            }
        }

        /// <summary>
        /// While area colour is on, both colour lists and the 2D Colour slider are locked.
        /// Unlocking re-enables the right list for the current 2D colour flag. If the preview setup
        /// rows were never built, it stops after unlocking the rows.
        /// </summary>
        public void OnShowAreaColour(bool state)
        {
            bool isInteractable = !state;
            for (int i = 0; i < previewRoomColor.roomColorItems.Count; i++)
            {
                previewRoomColor.roomColorItems[i].SetInteractable(isInteractable);
            }
            for (int i = 0; i < previewRoomColor.jsonRoomColorItems.Count; i++)
            {
                previewRoomColor.jsonRoomColorItems[i].SetInteractable(isInteractable);
            }
            
            if (show2DColour == null)
            {
                return;
            }
            
            APEXSlideToggle apexSlideToggle = show2DColour.GetComponentInChildren<APEXSlideToggle>();
            
            if (apexSlideToggle == null)
            {
                return;
            }
            
            apexSlideToggle.SetInteractable(isInteractable);

            if (isInteractable)
            {
                ShowHideRoomColorItems(MainSystem.shared.show2DColour);
            }
        }

        /// <summary>
        /// On maps to right. The delegate flag decides whether setting the position also runs the
        /// slider's change handler.
        /// </summary>
        void SetSliderToggleDirection(Transform slider, bool isOn, bool invokeChangeDirectionDelegate = true)
        {
            APEXSlideToggle slideToggle = UIHelper.FindObject<APEXSlideToggle>(slider, "SlideToggle");
            APEXSlideToggle.Direction style = isOn ? APEXSlideToggle.Direction.RIGHT : APEXSlideToggle.Direction.LEFT;
            APEXSlideToggle.SetDirection(slideToggle, style, true, invokeChangeDirectionDelegate);
        }

        #region Create Sample method
        /// <summary>
        /// Each helper below instantiates a prefab from Resources, parents it under the given
        /// transform and resets localScale, which the reparenting can change.
        /// </summary>
        protected static GameObject CreateItem(Transform parent)
        {
            GameObject item = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/ToggleDefault"));
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;

            return item;
        }

        /// <summary>
        /// Applies the B2 text theme and the inactive and active background colours, and subscribes
        /// the optional direction handler.
        /// </summary>
        protected static GameObject CreateToggleSlider(string name = "", Transform parent = null, Action<APEXSlideToggle.Direction> _onChangeDirection = null)
        {
            GameObject item = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/ToggleSlider"));
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;

            Text text = UIHelper.FindObject<Text>(item.transform, "TextMain");
            ApplyTextTheme.ApplyB2(text);

            text.text = name;

            APEXSlideToggle apexSlideToggle = UIHelper.FindObject<APEXSlideToggle>(item.transform, "SlideToggle");
            APEXSlideToggle.SetOptionBgColor(apexSlideToggle, UITheme.inactive_color.color, UITheme.active_color.color);
            if (_onChangeDirection != null)
            {
                apexSlideToggle.onChangeDirection += _onChangeDirection;
            }

            return item;
        }

        protected static GameObject CreateIcon(Transform parent, Sprite leftIcon, Sprite rightIcon)
        {
            GameObject icon = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/LabelIcon"));
            Image left = icon.transform.Find("ToggleLeft").GetComponent<Image>();
            Image right = icon.transform.Find("ToggleRight").GetComponent<Image>();
            left.sprite = leftIcon;
            right.sprite = rightIcon;
            icon.transform.SetParent(parent);
            icon.transform.localScale = Vector3.one;

            return icon;
        }

        /// <summary>
        /// A null prefabPath falls back to the default label prefab; the text is themed B1 and made
        /// bold.
        /// </summary>
        public static GameObject CreateLabel(string name, Transform parent, string prefabPath = null)
        {
            GameObject label = Instantiate(Resources.Load<GameObject>(prefabPath ?? "UI_v2/DraggableUI/RoomLabelSetting/Label"));
            label.transform.SetParent(parent);
            label.transform.localScale = Vector3.one;
            SetTextToBold(label.transform, name);

            return label;
        }

        /// <summary>
        /// The optional listener is attached after the toggle is put in its normal visual state.
        /// </summary>
        protected static GameObject CreateToggle(string name = "", Transform parent = null, UnityEngine.Events.UnityAction<bool> _onValueChanged = null)
        {
            GameObject item = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/ToggleEye"));
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;

            Text text = UIHelper.FindObject<Text>(item.transform, "Text");
            ApplyTextTheme.ApplyB2(text);
            text.text = name;

            APEXToggle apexToggle = UIHelper.FindObject<APEXToggle>(item.transform, "Toggle");
            apexToggle.RemoveNavigationMode();
            apexToggle.ForceStateUpdate(APEXSelectState.Normal);

            if (_onValueChanged != null)
            {
                apexToggle.onValueChanged.AddListener(_onValueChanged);
            }
            return item;
        }

        /// <summary>
        /// Themes the dropdown's button, caption and item template from UITheme colours. The
        /// caption uses the toolbar background colour and the button the toolbar text colour, so
        /// the caption contrasts with the button.
        /// </summary>
        protected static GameObject CreateDropDown(string name = "", Transform parent = null)
        {
            GameObject item = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/APEXDropDown"));
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;

            SetTextToBold(item.transform, name);
            APEXToggle itemToggle = UIHelper.FindObject<APEXToggle>(item.transform, "Item");
            itemToggle.SetAsDropDownItem(true);

            APEXDropdown apexDropDown = UIHelper.FindObject<APEXDropdown>(item.transform, "Dropdown");

            ColorBlock toggleColorBlock = ColorBlock.defaultColorBlock;
            toggleColorBlock.normalColor = UITheme.toolbar_text_color.color;
            toggleColorBlock.highlightedColor = toggleColorBlock.selectedColor = Color.white;
            toggleColorBlock.pressedColor = toggleColorBlock.highlightedColor;
            toggleColorBlock.disabledColor = UITheme.toolbar_text_color.color;

            ColorBlock captionTextColorBlock = ColorBlock.defaultColorBlock;
            captionTextColorBlock.normalColor = UITheme.toolbar_bg_color.color;
            captionTextColorBlock.selectedColor = captionTextColorBlock.pressedColor = captionTextColorBlock.highlightedColor = UITheme.toolbar_bg_color.color;
            captionTextColorBlock.disabledColor = UITheme.toolbar_text_color.color;

            apexDropDown.colors = toggleColorBlock;
            apexDropDown.captionTextColors = captionTextColorBlock;

            apexDropDown.GetComponent<Image>().color = UITheme.toolbar_text_color.color;
            apexDropDown.captionText.color           = UITheme.toolbar_bg_color.color;

            ColorBlock itemColorBlock = ColorBlock.defaultColorBlock;
            itemColorBlock.normalColor = UITheme.sub_nav_bg.color;
            itemColorBlock.selectedColor = itemColorBlock.highlightedColor = UITheme.sub_nav_bg_focus.color;
            itemColorBlock.pressedColor = itemColorBlock.highlightedColor;
            itemColorBlock.disabledColor = UITheme.sub_nav_bg_disabled.color;

            ColorBlock itemTextColorBlock = ColorBlock.defaultColorBlock;
            itemTextColorBlock.normalColor = UITheme.toolbar_bg_color.color;
            itemTextColorBlock.pressedColor = UITheme.toolbar_bg_color.color;
            itemTextColorBlock.selectedColor = itemTextColorBlock.highlightedColor = UITheme.toolbar_text_color.color;
            itemTextColorBlock.disabledColor = UITheme.toolbar_text_color.color;

            APEXToggle.AttachTextContent(itemToggle, itemTextColorBlock, null);
            itemToggle.colors = itemColorBlock;

            return item;
        }

        static void SetTextToBold(Transform parent, string name)
        {
            Text text = UIHelper.FindObject<Text>(parent.transform, "Text");
            ApplyTextTheme.ApplyB1(text);
            text.text = name;
            text.fontStyle = FontStyle.Bold;
        }

        /// <summary>
        /// The click listener checks for a null callback at click time, so the button can be
        /// created without an action.
        /// </summary>
        public static GameObject CreateButton(string name, Transform parent = null, UnityEngine.Events.UnityAction OnButtonClick = null)
        {
            GameObject item = Instantiate(Resources.Load<GameObject>("UI_v2/DraggableUI/RoomLabelSetting/ButtonDefault"));
            item.transform.SetParent(parent);
            item.transform.localScale = Vector3.one;

            Text text = UIHelper.FindObject<Text>(item.transform, "Text");
            ApplyTextTheme.ApplyB2(text);
            text.text = name;

            APEXButton apexButton = UIHelper.FindObject<APEXButton>(item.transform, "ButtonColor");
            ApplyButtonTheme.ApplyButtonColor(apexButton);
            apexButton.onClick.AddListener(() => { if (OnButtonClick != null) { OnButtonClick(); } });

            return item;
        }
        #endregion

        #region Class
        /// <summary>
        /// Wraps one row with a name or metric toggle and a dimension or imperial toggle. Each
        /// toggle has an optional target object and a callback that receives the stored index.
        /// Storey and room rows carry the storey index; other rows default to -1.
        /// </summary>
        private class ToggleItem
        {
            public RoomLabelItem roomLabelItem;
            public ArchRoom room { get; private set; }
            public RoomLabel roomLabel { get; private set; }
            GameObject itemRoom;
            GameObject itemDimension;
            System.Action<bool, int> _onValueChangedRoom;
            System.Action<bool, int> _onValueChangedDimension;
            int index;
            ItemType itemType;

            public static ToggleItem Create(string _name, Transform _parent, ItemType _itemType, int _index = -1)
            {
                return new ToggleItem()
                {
                    roomLabelItem = RoomLabelItem.Create(_name, _parent, _itemType),
                    index = _index,
                    itemType = _itemType
                };
            }

            public void SetRoom(ArchRoom _room)
            {
                room = _room;
            }

            public void SetRoomLabel(RoomLabel _roomLabel)
            {
                roomLabel = _roomLabel;
            }

            /// <summary>
            /// Attaches the row's handler, stores the target and callback, and sets the starting
            /// state. Room rows start from the room's flags, the Dimensions row from the
            /// measurement flags, and the remaining rows start on. The handler is then run
            /// directly, so the state is applied whether or not the assignment raised a change
            /// event.
            /// </summary>
            public void SetToggleItem(GameObject go, ToggleType _toggleType, System.Action<bool, int> _onValueChanged = null)
            {
                if (_toggleType == ToggleType.ROOM)
                {
                    roomLabelItem.AddListener(roomLabelItem.toggleRoom, ToggleRoom);

                    itemRoom = go;
                    _onValueChangedRoom = _onValueChanged;
                    var val = itemType == ItemType.NONE ? CameraController.self.showMetricMeasurement : true;
                    roomLabelItem.toggleRoom.isOn = room != null ? room.isToggleRoomName : val;
                    ToggleRoom(roomLabelItem.toggleRoom.isOn);
                }
                else if (_toggleType == ToggleType.DIMENSION)
                {
                    roomLabelItem.AddListener(roomLabelItem.toggleDimension, ToggleDimension);

                    itemDimension = go;
                    _onValueChangedDimension = _onValueChanged;
                    var val = itemType == ItemType.NONE ? CameraController.self.showImperialMeasurement : true;
                    roomLabelItem.toggleDimension.isOn = room != null ? room.isToggleDimension : val;
                    ToggleDimension(roomLabelItem.toggleDimension.isOn);
                }
            }

            /// <summary>
            /// Parents clear these flags while assigning combined values so that the row's callback
            /// is skipped.
            /// </summary>
            private bool callRoomNameEvent = true;
            private bool callDimensionEvent = true;
            public void SetToggleRoomCallEvent(bool callEvent = true)
            {
                callRoomNameEvent = callEvent;
            }

            public void SetToggleDimensionCallEvent(bool callEvent = true)
            {
                callDimensionEvent = callEvent;
            }

            /// <summary>
            /// Shows or hides the target together with its parent layout group, recolours the icon,
            /// reports to the callback if allowed, then saves the flag on the room and refreshes
            /// its label.
            /// </summary>
            public void ToggleRoom(bool isOn)
            {
                if (itemRoom != null)
                {
                    EnableLayouGroup(itemRoom, isOn);
                    itemRoom.SetActive(isOn);
                }

                roomLabelItem.iconRoom.color = isOn ? UITheme.active_color.color : Color.white;
                roomLabelItem.iconRoom.transform.GetChild(0).gameObject.SetActive(isOn);

                if (_onValueChangedRoom != null && callRoomNameEvent)
                {
                    _onValueChangedRoom(isOn, index);
                }

                if (room != null)
                {
                    room.isToggleRoomName = isOn;
                }

                if (roomLabel != null)
                {
                    roomLabel.Refresh();
                }
            }

            /// <summary>
            /// The target shows only when the row is on and metric is shown. Its sibling named
            /// Imperial_Dimension shows only when the row is on and imperial is shown. With the row
            /// on, metric on and imperial off, only the metric object is visible. Rows without a
            /// target change only their icon and flags.
            /// </summary>
            public void ToggleDimension(bool isOn)
            {
                bool isImperial = CameraController.self.showImperialMeasurement;
                bool isMetric = CameraController.self.showMetricMeasurement;
                if (itemDimension != null)
                {
                    itemDimension.SetActive(isOn && isMetric);
                    itemDimension.transform.parent.Find("Imperial_Dimension").gameObject.SetActive(isOn && isImperial);
                }

                roomLabelItem.iconDimension.color = isOn ? UITheme.active_color.color : Color.white;
                roomLabelItem.iconDimension.transform.GetChild(0).gameObject.SetActive(isOn);

                if (_onValueChangedDimension != null && callDimensionEvent)
                {
                    _onValueChangedDimension(isOn, index);
                }

                if (room != null)
                {
                    room.isToggleDimension = isOn;
                }

                if (roomLabel != null)
                {
                    roomLabel.Refresh();
                }
            }

            void EnableLayouGroup(GameObject go, bool enable)
            {
                if (go != null)
                {
                    var rect = go.transform.parent.GetComponent<VerticalLayoutGroup>();
                    if (rect != null)
                    {
                        rect.enabled = enable;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the two toggles and the Image on each of those same objects inside a newly created
        /// default row.
        /// </summary>
        private class RoomLabelItem
        {
            public APEXToggle toggleRoom;
            public APEXToggle toggleDimension;
            public Image iconRoom;
            public Image iconDimension;
            public Text text;
            LayoutElement le;

            public static RoomLabelItem Create(string _name, Transform _parent, ItemType _type)
            {
                GameObject _resource = CreateItem(_parent);
                RoomLabelItem item = new RoomLabelItem();

                item.toggleRoom = UIHelper.FindObject<APEXToggle>(_resource.transform, "ToggleRoom");
                item.toggleDimension = UIHelper.FindObject<APEXToggle>(_resource.transform, "ToggleDimension");
                item.text = UIHelper.FindObject<Text>(_resource.transform, "Text");
                item.iconRoom = UIHelper.FindObject<Image>(_resource.transform, "ToggleRoom");
                item.iconDimension = UIHelper.FindObject<Image>(_resource.transform, "ToggleDimension");

                item.text.text = _name;
                item.le = _resource.GetComponent<LayoutElement>();
                item.ApplyTheme(_type);
                return item;
            }

            /// <summary>
            /// Room rows are smaller, with B2 text and a 45-unit minimum height; every other type
            /// uses B1 text and 60.
            /// </summary>
            void ApplyTheme(ItemType _type)
            {
                if (_type == ItemType.ALL)
                {
                    ApplyTextTheme.ApplyB1(text);
                    le.minHeight = 60f;
                }
                else if (_type == ItemType.STOREY)
                {
                    ApplyTextTheme.ApplyB1(text);
                    le.minHeight = 60f;
                }
                else if (_type == ItemType.ROOM)
                {
                    ApplyTextTheme.ApplyB2(text);
                    le.minHeight = 45f;
                }
                else
                {
                    ApplyTextTheme.ApplyB1(text);
                    le.minHeight = 60f;
                }
            }

            /// <summary>
            /// Puts the toggle in its normal visual state before subscribing, and skips subscribing
            /// when no handler is given.
            /// </summary>
            public void AddListener(APEXToggle toggle, UnityEngine.Events.UnityAction<bool> onValueChanged)
            {
                toggle.RemoveNavigationMode();
                toggle.ForceStateUpdate(APEXSelectState.Normal);
                if (onValueChanged != null)
                {
                    toggle.onValueChanged.AddListener(onValueChanged);
                }
            }
        }

        private enum ToggleType
        {
            ROOM,
            DIMENSION,
            NONE
        }

        private enum ItemType
        {
            ALL,
            ROOM,
            STOREY,
            NONE
        }

        /// <summary>
        /// One storey's toggles and its rooms' toggles. Being a struct, it is copied into
        /// storeyItemList, but the two lists are shared references, so they must not be replaced
        /// after the item is added.
        /// </summary>
        struct StoreyItem
        {
            public int index;
            public ToggleItem toggleItem;
            public APEXToggle roomToggle;
            public APEXToggle dimensionToggle;
            public List<APEXToggle> roomNameList;
            public List<APEXToggle> dimensionList;
        }
        #endregion
    }
}
