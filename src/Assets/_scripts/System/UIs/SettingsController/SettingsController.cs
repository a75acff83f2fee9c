/*
 * Builds and runs a settings panel whose entries are nodes of a VariableGroup that is loaded from
 * and saved to "UserSetting". Initialize loads the group once and creates one VariableViewData per
 * setting, section by section. It hands that list to the SettingsModelView taken from a popup
 * loaded from Resources on first use, and wires the popup's events. A change in the panel reaches
 * ApplyChange, which applies only the edited setting. Closing the popup refreshes every public
 * node field, applies them all, saves, and sends the group to the server. Lengths and the room
 * area are shown in the chosen unit and rescaled through UnitFactor when that unit changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AccordionUI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Open and the Reset methods look up view instances by key, and modelView gets those instances
/// from ShowVariables inside Initialize.
/// </summary>
public class SettingsController : MonoBehaviour
{
    SkyboxHandler skyboxHandler;

    /// <summary>
    /// Backing fields for the lazy settingsPopup and modelView properties below.
    /// </summary>
    SettingsPopup m_settingsPopup;
    SettingsModelView m_modelView;

    /// <summary>
    /// Holder width given to BottomUIController while the panel is open; Close puts it back to
    /// zero.
    /// </summary>
    const float SETTINGS_WIDTH_SIZE = 370f;

    /// <summary>
    /// Null until Initialize creates and loads it; nearly every Apply and Set method reads from it.
    /// </summary>
    public VariableGroup variableGroup { get; private set; }
    /// <summary>
    /// Loads the "UI/SettingsCanvas" prefab the first time it is read, instantiates it and
    /// deactivates it, so it stays hidden until Open shows it. Unity's null check is true for a
    /// destroyed object, so a destroyed popup is rebuilt on the next read.
    /// </summary>
    private SettingsPopup settingsPopup
    {
        get
        {
            if(m_settingsPopup == null)
            {
                var loadedPopup = Resources.Load<GameObject>("UI/SettingsCanvas");

                m_settingsPopup = Instantiate(loadedPopup).GetComponent<SettingsPopup>();
                m_settingsPopup.gameObject.SetActive(false);
                Utils.UnloadUnusedAssets();
            }

            return m_settingsPopup;
        }
    }
    private SettingsModelView modelView
    {
        get
        {
            // Unity's bool conversion is false for a destroyed component, so the view is fetched
            // again from the current popup. Reading this property can create the popup.
            m_modelView = m_modelView ? m_modelView : settingsPopup.GetComponent<SettingsModelView>();
            return m_modelView;
        }
    }

    /// <summary>
    /// Goes through modelView, so reading it can instantiate the popup.
    /// </summary>
    public Transform viewTransform { get { return modelView.transform; } }
    /// <summary>
    /// Set by Open and cleared by Close; Close does nothing while it is false.
    /// </summary>
    public bool isOpen;
    /// <summary>
    /// Reports false whenever the view object is inactive in the hierarchy, whatever the view
    /// itself reports.
    /// </summary>
    public bool isFocused
    {
        get
        {
            return modelView.gameObject.activeInHierarchy && modelView.isFocused;
        }
    }

    /// <summary>
    /// The anti-aliasing value Unity reports right after ApplyQualityLevel switches the quality
    /// level.
    /// </summary>
    public int recordedAASetting { get; private set; }

    /// <summary>
    /// Guard that makes Initialize run once. Without it the close button and view listeners would
    /// be added again on each call.
    /// </summary>
    bool isInitialize;
    public bool IsInitialize
    {
        get
        {
            return isInitialize;
        }
    }
    /// <summary>
    /// Read only inside InitializeGeneralSection, so changing it after Initialize neither adds nor
    /// removes the view-angle slider.
    /// </summary>
    public bool showCameraViewAngle = false;

    /// <summary>
    /// These fields point at nodes of variableGroup and are rebound in ApplyDataOnVariables, which
    /// runs on close. Until then they hold whatever they were last given.
    /// </summary>
    public FloatNode aerialCameraHeightScale;
    public FloatNode vrWalkSpeedForward;
    public FloatNode vrWalkGoTriggerTime;
    public FloatNode vrWalkStopTriggerTime;
    public FloatNode vrHeadHeight;

    public FloatNode walkSpdForward;
    public FloatNode walkSpdBackward;
    public FloatNode sidewardSpeed;
    public FloatNode defaultHeadHeight;
    public FloatNode cameraViewAngle;
    public FloatNode angleTurnSpeed;
    public FloatNode mouseWheelDist;
    public FloatNode cutWallHeight;
    public FloatNode minRoomArea;

    public bool isApplied;

    /// <summary>
    /// Refreshes the ranges that depend on the current rooms and unit before the view is reset and
    /// shown.
    /// </summary>
    public void Open()
    {
        isOpen = true;
        // The room-area slider maximum depends on the rooms present now, so it is recomputed on
        // every opening.
        ResetMinSignificantRange();
        ResetConvertedViews();
        modelView.DoResetView();
        QueuedPopupViews.ShowTarget(settingsPopup, true);
        QueuedPopupViews.SetBackgroundActive(false);
        QueuedPopupViews.SetActive(false);


        // Moves the popup under CameraController's canvas. SetParent keeps world position by
        // default, which is why the rect is reset just below.
        SetSettingsParent(settingsPopup.transform);

        var rect = settingsPopup.transform as RectTransform;
        // Zero offsets stretch the rect to fill its anchors in the new parent, and the scale is
        // set back to one.
        rect.offsetMax = rect.offsetMin = Vector3.zero;
        rect.localScale = Vector3.one;

        // Sets the bottom area holder to SETTINGS_WIDTH_SIZE, 370 along x.
        BottomUIController.SetAreaHolderWidth(Vector2.right * SETTINGS_WIDTH_SIZE);
    }

    public void Close()
    {
        if (isOpen)
        {
            var view = QueuedPopupViews.Peak();

            // Closes the top of the popup queue only when that is this popup, so a different popup
            // shown above it stays open.
            if (view && view.name == settingsPopup.name)
            {
                QueuedPopupViews.CloseCurrent();
            }

            BottomUIController.SetAreaHolderWidth(Vector2.zero);
            isOpen = false;
        }
    }

    public void SetSettingsParent(Transform child)
    {
        child.SetParent(CameraController.self.newCanvas.transform);
    }

    /// <summary>
    /// The group is loaded and the unit is set before InitializeDrawables, because the drawables
    /// read node values and build ranges with GetConvertedValue in the current unit.
    /// </summary>
    public void Initialize()
    {
        if (isInitialize)
            return;

        variableGroup = VariableGroup.CreateUserSettingInstance(true);
        variableGroup.LoadData("UserSetting");
        // Sets the unit from the saved value so the ranges below are built in the unit the user
        // last chose.
        UnitConversionController.AssignUnitOFMeasurement(variableGroup.GetDataNode<IntNode>("UNIT_OF_MEASUREMENT").IntValue);

        InitializeDrawables();
        modelView.ShowVariables(variables);
        // The close button closes this panel and also the toolbar's settings menu.
        modelView.CloseButton.onClick.AddListener(() =>
        {
            Close();
            Toolbar.settingMenu.Close();
        });
        // Handlers run in the order added: first apply and save, then upload.
        modelView.onClosedPopup += ApplySettingsChanges;
        modelView.onClosedPopup += SendDataToServer;
        // A reset in the view restores the group's defaults through this delegate.
        modelView.doResetDataValues = variableGroup.ResetValuesFromDefault;
        // Every value change goes to ApplyChange. Slider pointer-up events go to
        // OnSliderViewInstancePointerUp for the settings applied only on release.
        modelView.AddViewInstancesListener(OnViewInstanceValueChanged);
        modelView.AddSliderViewInstancesPointerUpListener(OnSliderViewInstancePointerUp);

        isInitialize = true;
    }

    /// <summary>
    /// Kept in creation order, so an index into it also matches the oldFactors list that
    /// ApplyUnitMeasurement builds with ConvertAll.
    /// </summary>
    private List<VariableViewData> variables = new List<VariableViewData>();

    #region Auto Level 
    /// <summary>
    /// Bound in ApplyDataOnVariables and read by ApplyAutoLeveling.
    /// </summary>
    public BoolNode enableAutoLeveling { get; private set; }
    public FloatNode angleLevel { get; private set; }
    public FloatNode autoLevelJumpTime { get; private set; }
    public void ApplyAutoLevelUIStates()
    {
        OnAutoLevelValueChange();
    }

    /// <summary>
    /// The time and angle controls stay interactable only while the Auto Level toggle is on. The
    /// state is read from the view's bool, not from the saved node.
    /// </summary>
    private void OnAutoLevelValueChange()
    {
        var toggleState = modelView.GetViewInstance("ALLOW_CAM_AUTO_LVL").drawableVariable.boolValue;

        modelView.GetViewInstance("CAM_AUTO_LVL_TIME").SetInteractableState(toggleState);
        modelView.GetViewInstance("CAM_ANGLE_LVL").SetInteractableState(toggleState);
    }
    #endregion

    public FloatNode innerWallThickness { get; private set; }
    public FloatNode outerWallThickness { get; private set; }
    public FloatNode dimensionVisibilityThreshold { get; private set; }
    public FloatNode downlightBrightness { get; private set; }

    /// <summary>
    /// used to save the user settings and apply all of their values
    /// </summary>
    public void ApplySettingsChanges()
    {
        modelView.UpdateViews();
        variableGroup.SaveData("UserSetting");
        ApplyAllFromClose();
        ApplySkybox();
    }

    /// <summary>
    /// used to upload a data in the server
    /// </summary>
    public void SendDataToServer()
    {
        variableGroup.SendDataToServer();
    }

    /// <summary>
    /// Quitting is cancelled unless FullScreenModeButtons.quitConfirmation is set. When it is set,
    /// the camera's current wall thicknesses are written into the nodes before the group is saved
    /// and uploaded.
    /// </summary>
    void OnApplicationQuit()
    {
        if(!FullScreenModeButtons.quitConfirmation)
        {
            Application.CancelQuit();
        }
        else
        {
            var cameraCtrler = CameraController.self;
            SetInnerWallThickness(cameraCtrler.innerWallThickness);
            SetOuterWallThickness(cameraCtrler.outerWallThickness);
            variableGroup.SaveData("UserSetting");
            SendDataToServer();
            UnitConversionController.applicationIsQuitting = true;
        }

    }

    /// <summary>
    /// ApplyDataOnVariables must come first, because the later steps read the fields it rebinds,
    /// such as enableAutoLeveling, cutWallHeight and minRoomArea.
    /// </summary>
    void ApplyAllFromClose()
    {
        // begin apply all data
        ApplyDataOnVariables();
        ApplyAutoLeveling();
        ApplyEnvironmentSetting();
        ApplyAdvanceSettings();
    }

    /// <summary>
    /// Finds the SkyboxData child whose "ID" equals the ENVIRONMENT value. If none matches,
    /// hasMaterial stays false and viewName stays empty, so the skybox is assigned directly.
    /// </summary>
    public void ApplySkybox()
    {
        var skyboxHandler = new SkyboxHandler(this);
        var hasMaterial = false;

        var targetSkyboxID = variableGroup.GetDataNode<IntNode>("ENVIRONMENT").IntValue;
        var viewName = string.Empty;

        foreach (var child in SkyboxHandler.SkyboxData.ChildrenEnumberable())
        {
            var skyID = child.FindChild<IntNode>("ID").IntValue;

            if(skyID == targetSkyboxID)
            {
                hasMaterial = child.HasChild<StringNode>("MAT");
                viewName = child.key;
                break;
            }
        }

        // currentEnvironmentIndex starts at 0 from CreateEnvironmentOption, so a target of 0 does
        // nothing until another ID has been applied.
        if(currentEnvironmentIndex != targetSkyboxID)
        {
            // A loading notification appears only while the settings view is visible in the
            // hierarchy.
            var isVisible = modelView.gameObject.activeInHierarchy;
            ObleNix.ItemData notification = null;
            float delayClose = 0.5f;

            if (isVisible)
            {
                notification = NotificationController.ShowPersistent(string.Format("Loading Environment <i>{0}</i>", viewName));
            }

            if (hasMaterial)
            {
                // StartCoroutine below receives delayClose as it stands at that moment. That is 2
                // without a material, 1 if this callback has already run, and 0.5 otherwise.
                skyboxHandler.RequestMaterialDownload((bool state) =>
                {
                    delayClose = 1f;
                    skyboxHandler.AssignSkybox(targetSkyboxID);
                }, targetSkyboxID);
            }
            else
            {
                delayClose = 2f;
                skyboxHandler.AssignSkybox(targetSkyboxID);
            }

            if (notification != null)
            {
                StartCoroutine(DelayCloseNotification(notification, delayClose));
            }

            // Recorded at once, even if the material download has not finished, so a repeat call
            // for the same ID does nothing.
            currentEnvironmentIndex = targetSkyboxID;
        }
    }

    public void ApplyAspectRatio()
    {
        var aspectIndex = variableGroup.GetDataNode<IntNode>("ASPECTRATIO").IntValue;
        AspectRatioHandler.AssignAspectRation(aspectIndex);
        currentAspectRatioIndex = aspectIndex;
    }

    /// <summary>
    /// The per-setting factors are taken before the unit switches, so ResetConvertedUnits can undo
    /// the old unit and apply the new one.
    /// </summary>
    public void ApplyUnitMeasurement()
    {
        var measurement = variableGroup.GetDataNode<IntNode>("UNIT_OF_MEASUREMENT").IntValue;
        // ConvertAll keeps one factor per entry of variables, in the same order.
        var oldFactors = variables.ConvertAll(variable => UnitFactor(variable.varData.key));
        UnitConversionController.AssignUnitOFMeasurement(measurement);
        currentMeasurementIndex = measurement;

        ResetConvertedUnits(oldFactors);
        ResetMinSignificantRange();
        ResetWallThicknessView();
    }

    // the ranges and unit labels of the lengths and the area in the unit now chosen, their values shown in it
    private void ResetConvertedUnits(List<float> oldFactors)
    {
        for (int i = 0; i < variables.Count; i++)
        {
            var key = variables[i].varData.key;
            if (!IsUnitConvertable(key))
                continue;
            var viewNode = variables[i].viewNode;
            // Each child of "float_range" is cast to FloatNode by the foreach, which throws
            // InvalidCastException for any other node type.
            foreach (FloatNode bound in viewNode.FindChild<DataNode>("float_range").ChildrenEnumberable())
                bound.SetFloat(bound.FloatValue / oldFactors[i] * UnitFactor(key));
            var unit = viewNode.FindChild<StringNode>("unit");
            // Replaces the label with the current unit and keeps a trailing "²" so the room area
            // stays marked as an area.
            unit.StrValue = UnitConversionController.Instance.GetCurrentUnit() + (unit.StrValue.EndsWith("²") ? "²" : "");
            // Re-reads the node, so the shown value follows the new factor.
            AssignVariableData(variables[i]);
            modelView.GetViewInstance(key).UpdateView();
        }
    }

    /// <summary>
    /// Re-reads both wall-thickness nodes into their views and redraws them in the current unit.
    /// </summary>
    private void ResetWallThicknessView()
    {
        var inWallThick = modelView.GetViewInstance("INDOOR_WALL_THICKNESS");
        AssignVariableData(inWallThick.drawableVariable);
        inWallThick.UpdateView();


        var outWallThick = modelView.GetViewInstance("OUTDOOR_WALL_THICKNESS");
        AssignVariableData(outWallThick.drawableVariable);
        outWallThick.UpdateView();
    }

    public void ApplyDecimalPlaces()
    {
        var decimalPlace = variableGroup.GetDataNode<IntNode>("DECIMAL_PLACES").IntValue;
        UnitConversionController.AssignDecimalPlaces(decimalPlace);
        currentDecimalPlacesIndex = decimalPlace;
    }

    /// <summary>
    /// WaitForSeconds counts scaled time, so with Time.timeScale at 0 the notification is not
    /// closed.
    /// </summary>
    IEnumerator DelayCloseNotification(ObleNix.ItemData data, float delayTime = 0f)
    {
        yield return new WaitForSeconds(delayTime);
        NotificationController.ClosePersistent(data);
    }

    /// <summary>
    /// The index last applied for each dropdown. Only currentEnvironmentIndex is compared before
    /// applying; the others are just recorded.
    /// </summary>
    private int currentEnvironmentIndex;
    private int currentAspectRatioIndex;
    private int currentMeasurementIndex;
    private int currentDecimalPlacesIndex;

    /// <summary>
    /// Rebinds every public node field to the group's current nodes, so later Apply calls read the
    /// values that were just saved.
    /// </summary>
    public void ApplyDataOnVariables()
    {
        cutWallHeight = variableGroup.GetDataNode<FloatNode>("CUT_WALL_HEIGHT");
        minRoomArea = variableGroup.GetDataNode<FloatNode>("MIN_SIGNIFICANT_ROOM_AREA");

        aerialCameraHeightScale = variableGroup.GetDataNode<FloatNode>("AERIAL_CAMERA_HEIGHT_SCALE");
        vrWalkSpeedForward = variableGroup.GetDataNode<FloatNode>("VR_WALK_SPD_FWD");
        vrWalkGoTriggerTime = variableGroup.GetDataNode<FloatNode>("VR_WALK_GO_TRIGGER_TIME");
        vrWalkStopTriggerTime = variableGroup.GetDataNode<FloatNode>("VR_WALK_STOP_TRIGGER_TIME");
        vrHeadHeight = variableGroup.GetDataNode<FloatNode>("VR_CHAR_HEIGHT");

        // variable values
        walkSpdForward = variableGroup.GetDataNode<FloatNode>("WALKTHROUGH_WALK_SPD_FORWARD");
        walkSpdBackward = variableGroup.GetDataNode<FloatNode>("WALKTHOUGH_WALK_SPD_BACKWARD");
        sidewardSpeed = variableGroup.GetDataNode<FloatNode>("STRAFE_SPD");
        defaultHeadHeight = variableGroup.GetDataNode<FloatNode>("HEAD_HEIGHT");
        cameraViewAngle = variableGroup.GetDataNode<FloatNode>("CAMERA_DEFAULT_ANGLE");
        angleTurnSpeed = variableGroup.GetDataNode<FloatNode>("ANGLE_TURN_SPD");
        mouseWheelDist = variableGroup.GetDataNode<FloatNode>("MOUSE_WHEEL_SPD");
        angleLevel = variableGroup.GetDataNode<FloatNode>("CAM_ANGLE_LVL");
        autoLevelJumpTime = variableGroup.GetDataNode<FloatNode>("CAM_AUTO_LVL_TIME");
        enableAutoLeveling = variableGroup.GetDataNode<BoolNode>("ALLOW_CAM_AUTO_LVL");
        innerWallThickness = variableGroup.GetDataNode<FloatNode>("INDOOR_WALL_THICKNESS");
        outerWallThickness = variableGroup.GetDataNode<FloatNode>("OUTDOOR_WALL_THICKNESS");
        dimensionVisibilityThreshold = variableGroup.GetDataNode<FloatNode>("DIMENSION_VISIBILITY_THRESHOLD");
    }

    /// <summary>
    /// Cut height and minimum room area pass through GetBaseUnitValue; existing dimensions are
    /// redrawn only in sketch mode.
    /// </summary>
    public void ApplyAdvanceSettings()
    {
        Wall.SetCutHeight(cutWallHeight.GetBaseUnitValue());

        ApplyMinSignificantRoomSettings();
        ApplyWallThicknessSettings();
        ApplyDimensionSettings();

        if(MainSystem.shared.sketchMode)
        {
            var dimensions = DimensionObject.pool.GetAllActiveItems();
            foreach(var dimension in dimensions)
            {
                dimension.UpdateView();
            }
        }
    }

    /// <summary>
    /// The area goes through GetBaseUnitValue before it reaches ArchRoom. Rooms are refreshed only
    /// when the toolbar's room menu exists.
    /// </summary>
    public void ApplyMinSignificantRoomSettings()
    {
        var cameraCtrler = CameraController.self;
        ArchRoom.minSignificantRoomArea = minRoomArea.GetBaseUnitValue();
        if (Toolbar.roomMenu != null)
            Toolbar.NeedRoomUpdate();
    }

    /// <summary>
    /// Re-reads the node and calls AerialMode again only when the camera is already aerial, so the
    /// new scale takes effect straight away.
    /// </summary>
    public void ApplyCameraAerialHeightScale()
    {
        var cameraCtrler = CameraController.self;
        aerialCameraHeightScale = variableGroup.GetDataNode<FloatNode>("AERIAL_CAMERA_HEIGHT_SCALE");

        if (cameraCtrler.aerialMode)
        {
            cameraCtrler.AerialMode();
        }
    }

    /// <summary>
    /// Acts only while the camera is walking and auto level is on. StandAt gets the negated angle,
    /// so a setting of 10 gives -10, along with the jump time.
    /// </summary>
    public void ApplyAutoLeveling()
    {
        if(CameraController.self.isWalking && enableAutoLeveling.BoolValue)
        {
            CameraController.self.StandAt(Vector3.zero, -(angleLevel.FloatValue), true, autoLevelJumpTime.FloatValue);
        }
    }

    /// <summary>
    /// Applies ambient, sunlight, downlight and quality level, in that order.
    /// </summary>
    public void ApplyEnvironmentSetting()
    {
        ApplyAmbientLight();
        ApplySunlightBrightness();
        ApplyDownlightIntensity();
        ApplyQualityLevel();
    }

    /// <summary>
    /// The second argument of SetQualityLevel applies the level's expensive changes as well. The
    /// slider limits the index to 0–5.
    /// </summary>
    public void ApplyQualityLevel()
    {
        var qualityLevel = variableGroup.GetDataNode<IntNode>("GRAPHICS_QUALITY").IntValue;

        //set quality level
        QualitySettings.SetQualityLevel(qualityLevel, true);

        //save current AA status
        recordedAASetting = QualitySettings.antiAliasing;
    }

    /// <summary>
    /// Lerp clamps its factor to 0–1. A brightness of 0.5 gives the grey (0.5, 0.5, 0.5, 1), and 0
    /// gives black.
    /// </summary>
    public void ApplyAmbientLight()
    {
        var brightnessNode = variableGroup.GetDataNode<FloatNode>("AMBIENT_BRIGHTNESS");
        RenderSettings.ambientLight = Color.Lerp(Color.black, Color.white, brightnessNode.FloatValue);
    }

    /// <summary>
    /// Intensity is the slider value, 0–2, used as is, and shadows are set to Hard on every call.
    /// </summary>
    public void ApplySunlightBrightness()
    {
        var brightnessNode = variableGroup.GetDataNode<FloatNode>("SUNLIGHT_BRIGHTNESS");
        var light = CameraController.self.sunlight;
        light.intensity = brightnessNode.FloatValue;
        light.shadows = LightShadows.Hard;
    }

    /// <summary>
    /// Only rebinds the field; the lights themselves change through Downlight.FadeAll.
    /// </summary>
    public void ApplyDownlightIntensity()
    {
        downlightBrightness = variableGroup.GetDataNode<FloatNode>("DOWNLIGHT_BRIGHTNESS");
        Downlight.FadeAll();
    }

    /// <summary>
    /// After the new cut height is set, the current render method is passed back to
    /// SetRenderMethod.
    /// </summary>
    public void ApplyWallCutHeightChanges()
    {
        Wall.SetCutHeight(cutWallHeight.GetBaseUnitValue());
        Wall.SetRenderMethod(Wall.GetRenderMethod());
    }

    /// <summary>
    /// The node's value goes straight into the camera's field of view, in degrees, limited to
    /// 30–120 by its slider.
    /// </summary>
    public void ApplyCameraViewAngle()
    {
        var viewAngle = variableGroup.GetDataNode<FloatNode>("CAMERA_DEFAULT_ANGLE");
        CameraController.self.mCamera.fieldOfView = viewAngle.FloatValue;
    }

    /// <summary>
    /// Copies the node values to CameraController without the GetBaseUnitValue step that cut height
    /// and room area go through.
    /// </summary>
    public void ApplyWallThicknessSettings()
    {
        innerWallThickness = variableGroup.GetDataNode<FloatNode>("INDOOR_WALL_THICKNESS");
        outerWallThickness = variableGroup.GetDataNode<FloatNode>("OUTDOOR_WALL_THICKNESS");
        var cController = CameraController.self;
        cController.outerWallThickness = outerWallThickness.FloatValue;
        cController.innerWallThickness = innerWallThickness.FloatValue;
    }

    /// <summary>
    /// The node ends up holding GetConvertedUnitValue() computed from thickness, while the view
    /// receives thickness exactly as passed. The view is updated only if it exists.
    /// </summary>
    public void SetInnerWallThickness(float thickness)
    {
        innerWallThickness.FloatValue = thickness;
        innerWallThickness.FloatValue = innerWallThickness.GetConvertedUnitValue();
        var wallThickView = modelView.GetViewInstance("INDOOR_WALL_THICKNESS");

        if (wallThickView != null)
        {
            wallThickView.drawableVariable.SetFloat(thickness);
            wallThickView.UpdateView();
        }
    }

    /// <summary>
    /// Same steps as SetInnerWallThickness, for the outdoor wall.
    /// </summary>
    public void SetOuterWallThickness(float thickness)
    {
        outerWallThickness.FloatValue = thickness;
        outerWallThickness.FloatValue = outerWallThickness.GetConvertedUnitValue();

        var wallThickView = modelView.GetViewInstance("OUTDOOR_WALL_THICKNESS");

        if(wallThickView != null)
        {
            wallThickView.drawableVariable.SetFloat(thickness);
            wallThickView.UpdateView();
        }
    }

    /// <summary>
    /// Entries appear in the order they are created. Ranges given through GetConvertedValue are
    /// fixed in the unit active at that moment and rescaled later by ResetConvertedUnits.
    /// </summary>
    void InitializeGeneralSection()
    {
        CreateEnvironmentOption();

        // An int slider from 0 to 5 with 5 divisions, one step per quality index.
        var quality = GenerateInt("GRAPHICS_QUALITY", "Graphics Quality", 0, 5, "slider_side_text").SetSection(SettingSectionHelper.General);
        SliderViewTemplate.SetViewsWithSideTexts(quality.viewNode, "Performance", "Quality");
        SliderViewTemplate.SetViewWithDivision(quality.viewNode, 5);
        InputFieldTemplate.SetTouchKeyboardType(quality.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);


        // The maximum is 3 base units converted to the current unit; ResetConvertedViews sets it
        // again on every Open.
        var char_height = GenerateFloat("HEAD_HEIGHT", "Character Height", 0f, UnitConversionController.Instance.GetConvertedValue(3f), "slider_normal").SetSection(SettingSectionHelper.General);
        SliderViewTemplate.SetViewWithUnit(char_height.viewNode, UnitConversionController.Instance.GetCurrentUnit());
        InputFieldTemplate.SetTouchKeyboardType(char_height.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        // The view-angle slider exists only when showCameraViewAngle is set at this point.
        if (showCameraViewAngle)
        {
            var viewAngle = GenerateFloat("CAMERA_DEFAULT_ANGLE", "Camera View Angle", 30f, 120f, "slider_normal").SetSection(SettingSectionHelper.General);
            SliderViewTemplate.SetViewWithUnit(viewAngle.viewNode, "°");
            InputFieldTemplate.SetTouchKeyboardType(viewAngle.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);
        }
        var turtle = Resources.Load<Sprite>("Images/Settings/turtle");
        var rabbit = Resources.Load<Sprite>("Images/Settings/rabbit");

        var mouseZoomSpeed = GenerateFloat("MOUSE_WHEEL_SPD", "Mouse Zoom Speed", 0.05f, 5f, "slider_side_icon").SetSection(SettingSectionHelper.General);
        SliderViewTemplate.SetViewWithSidePhoto(mouseZoomSpeed.viewNode, turtle, rabbit);

        // Toggle that OnAutoLevelValueChange reads to enable or disable the two sliders below.
        GenerateBool("ALLOW_CAM_AUTO_LVL", "Auto Level").SetSection(SettingSectionHelper.General);

        var angleLevel = GenerateFloat("CAM_ANGLE_LVL", "Angle", -45f, 45f, "slider_normal").SetSection(SettingSectionHelper.General);
        SliderViewTemplate.SetViewWithUnit(angleLevel.viewNode, "°");
        InputFieldTemplate.SetTouchKeyboardType(angleLevel.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var levelTime = GenerateFloat("CAM_AUTO_LVL_TIME", "Time", 0.1f, 5f, "slider_normal").SetSection(SettingSectionHelper.General);
        SliderViewTemplate.SetViewWithUnit(levelTime.viewNode, " sec");
        InputFieldTemplate.SetTouchKeyboardType(levelTime.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);
    }

    /// <summary>
    /// Speeds carry fixed " m/s" and " °/s" labels. Their keys are not in IsUnitConvertable, so a
    /// unit change leaves them alone.
    /// </summary>
    void InitializeMovementSection()
    {
        var forward = GenerateFloat("WALKTHROUGH_WALK_SPD_FORWARD", "Forward", 0.25f, 20f, "slider_normal").SetSection(SettingSectionHelper.Movement);
        SliderViewTemplate.SetViewWithUnit(forward.viewNode, " m/s");
        InputFieldTemplate.SetTouchKeyboardType(forward.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var backward = GenerateFloat("WALKTHOUGH_WALK_SPD_BACKWARD", "Backward", 0.25f, 20f, "slider_normal").SetSection(SettingSectionHelper.Movement);
        SliderViewTemplate.SetViewWithUnit(backward.viewNode, " m/s");
        InputFieldTemplate.SetTouchKeyboardType(backward.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var sideward = GenerateFloat("STRAFE_SPD", "Sideward", 0.25f, 20f, "slider_normal").SetSection(SettingSectionHelper.Movement);
        SliderViewTemplate.SetViewWithUnit(sideward.viewNode, " m/s");
        InputFieldTemplate.SetTouchKeyboardType(sideward.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var rotation = GenerateFloat("ANGLE_TURN_SPD", "Rotation", 0.5f, 100f, "slider_normal").SetSection(SettingSectionHelper.Movement);
        SliderViewTemplate.SetViewWithUnit(rotation.viewNode, " °/s");
        InputFieldTemplate.SetTouchKeyboardType(rotation.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);
    }

    /// <summary>
    /// Sunlight and downlight run 0–2 and ambient 0–1, the factor that ApplyAmbientLight feeds to
    /// Color.Lerp.
    /// </summary>
    void InitializeLightingSection()
    {
        var darker = Resources.Load<Sprite>("Images/Settings/Darker");
        var lighter = Resources.Load<Sprite>("Images/Settings/Lighter");

        var sunlight = GenerateFloat("SUNLIGHT_BRIGHTNESS", "Sunlight", 0f, 2f, "slider_side_icon").SetSection(SettingSectionHelper.Lighting);
        SliderViewTemplate.SetViewWithSidePhoto(sunlight.viewNode, darker, lighter);

        var downlight = GenerateFloat("DOWNLIGHT_BRIGHTNESS", "Downlight", 0f, 2f, "slider_side_icon").SetSection(SettingSectionHelper.Lighting);
        SliderViewTemplate.SetViewWithSidePhoto(downlight.viewNode, darker, lighter);

        var ambientLight = GenerateFloat("AMBIENT_BRIGHTNESS", "Ambient Light", 0f, 1f, "slider_side_icon").SetSection(SettingSectionHelper.Lighting);
        SliderViewTemplate.SetViewWithSidePhoto(ambientLight.viewNode, darker, lighter);
    }

    /// <summary>
    /// VR forward speed allows negative values, -4 to 4. Only the character height follows the unit
    /// of measurement.
    /// </summary>
    void InitializeVRSection()
    {
        var vr_forward = GenerateFloat("VR_WALK_SPD_FWD", "Forward", -4f, 4f, "slider_normal").SetSection(SettingSectionHelper.VR);
        SliderViewTemplate.SetViewWithUnit(vr_forward.viewNode, " m/s");

        var go_trigger = GenerateFloat("VR_WALK_GO_TRIGGER_TIME", "'Go' Trigger Time", 0.1f, 5f, "slider_normal").SetSection(SettingSectionHelper.VR);
        SliderViewTemplate.SetViewWithUnit(go_trigger.viewNode, " sec");

        var stop_trigger = GenerateFloat("VR_WALK_STOP_TRIGGER_TIME", "'Stop' Trigger Time", 0.1f, 5f, "slider_normal").SetSection(SettingSectionHelper.VR);
        SliderViewTemplate.SetViewWithUnit(stop_trigger.viewNode, " sec");

        var vr_height = GenerateFloat("VR_CHAR_HEIGHT", "Character Height", 0f, UnitConversionController.Instance.GetConvertedValue(3f), "slider_normal").SetSection(SettingSectionHelper.VR);
        SliderViewTemplate.SetViewWithUnit(vr_height.viewNode, UnitConversionController.Instance.GetCurrentUnit());
    }

    /// <summary>
    /// The room-area range of 0–10 is replaced by ResetMinSignificantRange each time the panel
    /// opens.
    /// </summary>
    void InitializeAdvanceSection()
    {
        var aerialHeight = GenerateFloat("AERIAL_CAMERA_HEIGHT_SCALE", "Aerial View Height Scale", 0f, 4f, "slider_normal").SetSection(SettingSectionHelper.Advance);
        InputFieldTemplate.SetTouchKeyboardType(aerialHeight.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var wallCut = GenerateFloat("CUT_WALL_HEIGHT", "Cut Wall Height", UnitConversionController.Instance.GetConvertedValue(.2f), UnitConversionController.Instance.GetConvertedValue(1.5f), "slider_normal").SetSection(SettingSectionHelper.Advance);
        SliderViewTemplate.SetViewWithUnit(wallCut.viewNode, UnitConversionController.Instance.GetCurrentUnit());
        InputFieldTemplate.SetTouchKeyboardType(wallCut.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var minSigRoom = GenerateFloat("MIN_SIGNIFICANT_ROOM_AREA", "Min. Room Area", 0f, 10f, "slider_normal").SetSection(SettingSectionHelper.Advance);
        SliderViewTemplate.SetViewWithUnit(minSigRoom.viewNode, UnitConversionController.Instance.GetCurrentUnit() + "²");
        InputFieldTemplate.SetTouchKeyboardType(minSigRoom.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var innerWallThickness = GenerateFloat("INDOOR_WALL_THICKNESS", "Indoor wall thickness", UnitConversionController.Instance.GetConvertedValue(.01f), UnitConversionController.Instance.GetConvertedValue(10f), "slider_normal").SetSection(SettingSectionHelper.Advance);
        SliderViewTemplate.SetViewWithUnit(innerWallThickness.viewNode, UnitConversionController.Instance.GetCurrentUnit());
        InputFieldTemplate.SetTouchKeyboardType(innerWallThickness.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        var outerWallThickness = GenerateFloat("OUTDOOR_WALL_THICKNESS", "Outdoor wall thickness", UnitConversionController.Instance.GetConvertedValue(.01f), UnitConversionController.Instance.GetConvertedValue(10f), "slider_normal").SetSection(SettingSectionHelper.Advance);
        SliderViewTemplate.SetViewWithUnit(outerWallThickness.viewNode, UnitConversionController.Instance.GetCurrentUnit());
        InputFieldTemplate.SetTouchKeyboardType(outerWallThickness.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);

        CreateUnitOfMeasurementOption();

        CreateDecimalPlacesOption();

        CreateDimensionThreshold();
    }

    /// <summary>
    /// Section order fixes the order of entries in variables.
    /// </summary>
    void InitializeDrawables()
    {
        InitializeGeneralSection();
        InitializeMovementSection();
        InitializeLightingSection();
        InitializeVRSection();
        InitializeAdvanceSection();
    }

    /// <summary>
    /// AssignVariableData has already run inside GenerateDrawableVariable, so the slider range is
    /// attached after the value is read.
    /// </summary>
    private VariableViewData GenerateFloat(string varKey, string shownName, float min, float max, string viewerKey = "slider_normal")
    {
        var varData = GenerateDrawableVariable(varKey, viewerKey, VAR_TYPE.FLOAT, shownName);
        varData.viewNode = SliderViewTemplate.CreateViewData(min, max);
        return varData;
    }

    /// <summary>
    /// Same as GenerateFloat except the variable type; the range still takes float bounds.
    /// </summary>
    private VariableViewData GenerateInt(string varKey, string shownName, float min, float max, string viewerKey = "slider_normal")
    {
        var varData = GenerateDrawableVariable(varKey, viewerKey, VAR_TYPE.INT, shownName);
        varData.viewNode = SliderViewTemplate.CreateViewData(min, max);
        return varData;
    }

    /// <summary>
    /// Toggles get no range node.
    /// </summary>
    private VariableViewData GenerateBool(string varKey, string shownName)
    {
        return GenerateDrawableVariable(varKey, "toggle_normal", VAR_TYPE.BOOL, shownName);
    }

    /// <summary>
    /// The dropdown lists the children of SkyboxHandler.SkyboxData, and the applied index starts
    /// back at 0.
    /// </summary>
    private void CreateEnvironmentOption()
    {
        var environment = GenerateDrawableVariable("ENVIRONMENT", "dropdown_normal", VAR_TYPE.INT, "Environment");
        environment.SetSection(SettingSectionHelper.General).viewNode = DropdownViewTemplate.CreateViewDataFromDataNode(SkyboxHandler.SkyboxData);
        currentEnvironmentIndex = 0;
    }

    /// <summary>
    /// Builds an aspect-ratio dropdown from AspectRatioHandler.AspectRatioData and resets its
    /// applied index to 0.
    /// </summary>
    private void CreateAspectRationOption()
    {
        var aspectRatio = GenerateDrawableVariable("ASPECTRATIO", "dropdown_normal", VAR_TYPE.INT, "Aspect Ratio");
        aspectRatio.SetSection(SettingSectionHelper.General).viewNode = DropdownViewTemplate.CreateViewDataFromDataNode(AspectRatioHandler.AspectRatioData);
        currentAspectRatioIndex = 0;
    }

    private void CreateUnitOfMeasurementOption()
    {
        var conversion = GenerateDrawableVariable("UNIT_OF_MEASUREMENT", "dropdown_normal", VAR_TYPE.INT, "Unit of Measurement");
        conversion.SetSection(SettingSectionHelper.Advance).viewNode = DropdownViewTemplate.CreateViewDataFromDataNode(UnitConversionController.UnitOfMeasurementData());
        currentMeasurementIndex = 0;
    }

    private void CreateDecimalPlacesOption()
    {
        var conversion = GenerateDrawableVariable("DECIMAL_PLACES", "dropdown_normal", VAR_TYPE.INT, "Decimal Places");
        conversion.SetSection(SettingSectionHelper.Advance).viewNode = DropdownViewTemplate.CreateViewDataFromDataNode(UnitConversionController.DecimalPlacesData());
        currentDecimalPlacesIndex = 0;
    }

    /// <summary>
    /// The range is 0.01 to 10 base units, converted to the unit current at creation.
    /// </summary>
    private void CreateDimensionThreshold()
    {
        var thresholdVar = GenerateFloat("DIMENSION_VISIBILITY_THRESHOLD", "Dimension visibility Threshold", UnitConversionController.Instance.GetConvertedValue(.01f), UnitConversionController.Instance.GetConvertedValue(10f), "slider_normal").SetSection(SettingSectionHelper.Advance);
        SliderViewTemplate.SetViewWithUnit(thresholdVar.viewNode, UnitConversionController.Instance.GetCurrentUnit());
        InputFieldTemplate.SetTouchKeyboardType(thresholdVar.viewNode, TouchScreenKeyboardType.NumbersAndPunctuation);
    }

    /// <summary>
    /// Binds the view entry to its node and copies the value across. A missing node leaves the
    /// entry unbound with its value unchanged.
    /// </summary>
    private void AssignVariableData(VariableViewData variable)
    {
        var unitConvertion = UnitConversionController.Instance;
        var key = variable.varData.key;
        var type = variable.varData.type;

        switch(type)
        {
            case VAR_TYPE.FLOAT:
                if (TryGetVariableNode<FloatNode>(key, out FloatNode fNode))
                {
                    variable.dataValueNode = fNode;
                    // Shown value = node value × UnitFactor. With 100 display units per metre, a
                    // room area of 4 is shown as 40000 and a cut height of 1.2 as 120.
                    variable.SetUnconvertedValue(fNode.FloatValue * UnitFactor(key));
                }
                break;
            case VAR_TYPE.BOOL:
                if (TryGetVariableNode(key, out BoolNode bNode))
                {
                    variable.dataValueNode = bNode;
                    variable.boolValue = bNode.BoolValue;
                }
                break;
            case VAR_TYPE.INT:
                if (TryGetVariableNode(key, out IntNode iNode))
                {
                    variable.dataValueNode = iNode;
                    variable.numValue = iNode.IntValue;
                }
                break;
            default:
                Utils.Log($"Unsupported Var Type, Var {key} will not be include on rendering");
                break;
        }
    }

    /// <summary>
    /// The cast to object forces a plain reference test against null, skipping any == operator
    /// DataNode may define.
    /// </summary>
    private bool TryGetVariableNode<T>(string key, out T target) where T : DataNode
    {
        target = variableGroup.GetDataNode<T>(key);
        if ((object)target != null)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Every call appends a new entry; a repeated key gives a second entry rather than replacing
    /// the first.
    /// </summary>
    private VariableViewData GenerateDrawableVariable(string varKey, string drawer, VAR_TYPE varType, string shownName)
    {
        VariableViewData new_var = new VariableViewData();

        new_var.varData.key = varKey;
        new_var.varData.type = varType;

        new_var.SetShownName(shownName).SetVariableViewer(drawer);

        AssignVariableData(new_var);
        variables.Add(new_var);

        return new_var;
    }

    void OnViewInstanceValueChanged(Component uiElement, VariableViewData variableViewData)
    {
        ApplyChange(uiElement, variableViewData);
    }

    /// <summary>
    /// Applies the three release-only settings when the slider is let go. Passing null as the
    /// element gets past the check in ApplyChange.
    /// </summary>
    void OnSliderViewInstancePointerUp(VariableViewData variableViewData)
    {
        if (ShouldWaitTillRelease(variableViewData.varData.key))
        {
            ApplyChange(null, variableViewData);
        }
    }

    void ApplyChange(Component uiElement, VariableViewData variableViewData)
    {
        // Drags on release-only sliders are skipped here; other controls for those keys still
        // apply at once.
        if (ShouldWaitTillRelease(variableViewData.varData.key) && uiElement != null && uiElement is Slider)
        {
            return;
        }

        var key = variableViewData.varData.key;
        // Keys not listed, such as speeds, heights and graphics quality, take effect only through
        // ApplyAllFromClose when the popup closes.
        switch (key)
        {
            case "AERIAL_CAMERA_HEIGHT_SCALE":
                ApplyCameraAerialHeightScale();
                break;
            case "ENVIRONMENT":
                ApplySkybox();
                break;
            case "ALLOW_CAM_AUTO_LVL":
            case "CAM_AUTO_LVL_TIME":
            case "CAM_ANGLE_LVL":
                // Updates the interactable state first, then levels the camera.
                OnAutoLevelValueChange();
                ApplyAutoLeveling();
                break;
            case "MIN_SIGNIFICANT_ROOM_AREA":
                ApplyMinSignificantRoomSettings();
                break;
            case "ASPECTRATIO":
                ApplyAspectRatio();
                break;
            case "UNIT_OF_MEASUREMENT":
                ApplyUnitMeasurement();
                break;
            case "DECIMAL_PLACES":
                ApplyDecimalPlaces();
                break;
            case "CUT_WALL_HEIGHT":
                ApplyWallCutHeightChanges();
                break;
            case "AMBIENT_BRIGHTNESS":
                ApplyAmbientLight();
                break;
            case "SUNLIGHT_BRIGHTNESS":
                ApplySunlightBrightness();
                break;
            case "DOWNLIGHT_BRIGHTNESS":
                ApplyDownlightIntensity();
                break;
            case "CAMERA_DEFAULT_ANGLE":
                ApplyCameraViewAngle();
                break;
            case "OUTDOOR_WALL_THICKNESS":
            case "INDOOR_WALL_THICKNESS":
                ApplyWallThicknessSettings();
                break;
            case "DIMENSION_VISIBILITY_THRESHOLD":
                ApplyDimensionSettings();
                break;
        }
    }

    /// <summary>
    /// Gives MainSystem the node's raw value, without base-unit conversion.
    /// </summary>
    void ApplyDimensionSettings()
    {
        dimensionVisibilityThreshold = variableGroup.GetDataNode<FloatNode>("DIMENSION_VISIBILITY_THRESHOLD");
        MainSystem.shared.dimensionVisiblityThreshold = dimensionVisibilityThreshold.FloatValue;
    }

    /// <summary>
    /// Settings applied only when their slider is released.
    /// </summary>
    bool ShouldWaitTillRelease(string key)
    {
        return key == "MIN_SIGNIFICANT_ROOM_AREA" ||
            key == "CUT_WALL_HEIGHT" ||
            key == "AERIAL_CAMERA_HEIGHT_SCALE";
    }

    /// <summary>
    /// Only HEAD_HEIGHT's maximum is set back to 3 base units in the current unit before its value
    /// is re-read.
    /// </summary>
    public void ResetConvertedViews()
    {
        var head_height = modelView.GetViewInstance("HEAD_HEIGHT");
        head_height.drawableVariable.viewNode.FindChild<DataNode>("float_range").FindChild<FloatNode>("max").SetFloat(UnitConversionController.Instance.GetConvertedValue(3f));
        AssignVariableData(head_height.drawableVariable);
    }

    /// <summary>
    /// Uses ArchRoom.RoomsMaxDimension as the maximum. In any unit other than "m" it is scaled by
    /// the area factor and rounded up: 12.3 with a factor of 4 gives 49.2, then 50.
    /// </summary>
    public void ResetMinSignificantRange()
    {
        float rangeMax = ArchRoom.RoomsMaxDimension();

        if(UnitConversionController.Instance.GetCurrentUnit() != "m")
            rangeMax = (int)Math.Ceiling(rangeMax * UnitFactor("MIN_SIGNIFICANT_ROOM_AREA"));

        // Reset significant room area slider
        var minRoom = modelView.GetViewInstance("MIN_SIGNIFICANT_ROOM_AREA");
        minRoom.drawableVariable.viewNode.FindChild<DataNode>("float_range").FindChild<FloatNode>("max").SetFloat(rangeMax);
        AssignVariableData(minRoom.drawableVariable);
        minRoom.UpdateView();
    }

    /// <summary>
    /// Exact, case-sensitive matches against seven keys; these settings are the ones shown in the
    /// chosen unit.
    /// </summary>
    public static bool IsUnitConvertable(string varKey)
    {
        return varKey.Equals("CUT_WALL_HEIGHT") ||
            varKey.Equals("MIN_SIGNIFICANT_ROOM_AREA") ||
            varKey.Equals("HEAD_HEIGHT") ||
            varKey.Equals("VR_CHAR_HEIGHT") ||
            varKey.Equals("INDOOR_WALL_THICKNESS") ||
            varKey.Equals("OUTDOOR_WALL_THICKNESS") ||
            varKey.Equals("DIMENSION_VISIBILITY_THRESHOLD");
    }

    /// the setting's value in the unit shown for one in its base unit (metre, square metre for the area)
    public static float UnitFactor(string varKey)
    {
        // Keys that are not convertible get 1, so AssignVariableData and ResetConvertedUnits leave
        // their values alone. For the area, a 100-per-metre unit gives 100 × 100 = 10000.
        var perMetre = IsUnitConvertable(varKey) ? UnitConversionController.Instance.GetConvertedValue(1f) : 1f;
        return varKey.Equals("MIN_SIGNIFICANT_ROOM_AREA") ? perMetre * perMetre : perMetre;
    }
}
