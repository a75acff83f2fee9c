/*
 * Holds the extra state a preview view of a structure needs: one structure per storey, image
 * references, area tables and flags for the 2D view, capture and export modes. CapturePreviewMode
 * picks an output folder, then either hands off to a callback or writes a JPG of this structure's
 * camera. SetPreviewToggle walks every storey's 2D or 3D room labels and brings their name and
 * dimension labels in line with user preferences and room type defaults. The measurement unit
 * flags it sets live on CameraController, so they are shared with everything else that reads them.
 */
using Walkthrough2D.AreaModule;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Walkthrough2D.Preview
{
    public class PreviewStructure : W2DStructure
    {
        public bool isTransitionAnimated = false;
        public bool isTransitioningWhileActive = false;
        public bool isTransitioning = false;
        internal Vector3 aerialViewPos;
        internal Vector3 cameraOffset;

        internal int storeyCount = 0;
        internal List<W2DStructure> storeyStructures;
        internal Dictionary<string, ImageReference> imgReference;
        internal bool isCapturePreviewMode = false;
        internal bool isOn2DViewMode = false;
        internal bool startModeSwitch = false;
        internal bool isOnPreviewMode = false;
        internal bool isExportPreview = false;

        /// <summary>
        /// Keeps track of all Hidden Objects during preview transition
        /// </summary>
        internal List<GameObject> hidedObjects = new List<GameObject>();

        internal Vector3 startAngle = new Vector3();
        internal Action OnCapturePreviewMode;
        internal RectTransform uiContainer;
        internal PreviewAreaTable areaTable;
        internal AreasInStoreys areasInStoreys;

        internal Dictionary<Storey, W2DStructure> storeyStructureMap;

        internal bool hasUnusableSpace = false;
        internal bool hasLowCeiling = false;
        internal string selectedLayer;
        internal SetupPreviewLayout setupPreviewLayout;

        /// <summary>
        /// Yields null whenever roomlabelSetting or its previewRoomColor is missing, so callers
        /// must check the result before using it.
        /// </summary>
        internal RoomReference onRoomColourChanged { get {
                if(this.roomlabelSetting == null || this.roomlabelSetting.previewRoomColor ==  null)
                {
                    return null;
                }
                return this.roomlabelSetting.previewRoomColor.onRoomColourChanged;
            } }
        internal RoomLabelSetting roomlabelSetting;
        internal ColorMode? onChangeColor = null;

        /// <summary>
        /// The three collections are created here, so a new instance never holds null for
        /// storeyStructures, storeyStructureMap or imgReference.
        /// </summary>
        public PreviewStructure()
        {
            this.storeyStructures = new List<W2DStructure>();
            this.storeyStructureMap = new Dictionary<Storey, W2DStructure>();
            this.imgReference = new Dictionary<string, ImageReference>();
            this.hasLowCeiling = this.hasUnusableSpace = false;
        }

        internal void CapturePreviewMode()
        {
            var cc = CameraController.self;
            string outputPath;
            // A command line output path wins only when a handler exists and reports a parameter;
            // otherwise the scenes folder is used with a trailing "/" so the file name can be
            // appended to it.
            if (cc.commandLineHandler != null && cc.commandLineHandler.hasCommanLineParameter)
            {
                outputPath = cc.commandLineHandler.outputPath;
            }
            else {
                outputPath = string.Format(CameraController.GetScenesFolder() + "/");
            }

            var fileName = CameraController.self.sceneName;
            var camera = this.camera.unityCamera;

            // Outside the 2D view no screenshot is taken; the work goes to OnCapturePreviewMode,
            // and nothing happens if no callback is attached.
            if (!isOn2DViewMode) {   // Not taking Image from Preview
                if (OnCapturePreviewMode != null) {
                    OnCapturePreviewMode.Invoke();
                }
                                    
            } else // Capturing Preview Image
            {
                // Both branches write a JPG named after the scene's sceneName, using this
                // structure's camera; isExportPreview only decides between Export and Capture.
                if (isExportPreview)
                {
                    ScreenshotHandler.Export(camera, outputPath, fileName, ScreenshotHandler.ImageFormat.JPG);
                }
                else
                {
                    ScreenshotHandler.Capture(camera, outputPath, fileName, ScreenshotHandler.ImageFormat.JPG);
                }

            }
        }

        /// <summary>
        /// is2D chooses each storey's roomLabels or roomLabels3D, so only one set of labels is
        /// updated per call.
        /// </summary>
        internal void SetPreviewToggle(bool is2D)
        {
            foreach (var item in this.storeyStructures)
            {
                var roomLabels = is2D ? item.roomLabels : item.roomLabels3D;
                foreach (var label in roomLabels)
                {
                    var layoutGroup = label.GetGameObject().GetComponent<VerticalLayoutGroup>();

                    if (layoutGroup != null)
                    {
                        // The layout group reads isToggleRoomName as it stands before the room
                        // type default below is applied to it.
                        layoutGroup.enabled = label.room.isToggleRoomName;
                        layoutGroup.childForceExpandHeight = false;
                    }

                    // Rooms whose settings the user has opened keep whatever unit flags are
                    // already set. For the others, "Both" shows both units, "Metres" shows metric
                    // only, and any other value shows imperial only.
                    if (!label.room.openedRoomSettings)
                    {
                        if (MainSystem.userPrefs.roomDMType == "Both")
                        {
                            CameraController.self.showMetricMeasurement = true;
                            CameraController.self.showImperialMeasurement = true;
                        }
                        else if (MainSystem.userPrefs.roomDMType == "Metres")
                        {
                            CameraController.self.showMetricMeasurement = true;
                            CameraController.self.showImperialMeasurement = false;
                        }
                        else
                        {
                            CameraController.self.showMetricMeasurement = false;
                            CameraController.self.showImperialMeasurement = true;
                        }
                    }

                    var metervalue = CameraController.self.showMetricMeasurement;
                    var imperialvalue = CameraController.self.showImperialMeasurement;

                    var roomVertices = label.room.floorObj.GetComponent<MeshFilter>().mesh.vertices;
                    // Room type defaults replace the name and dimension toggles only for rooms the
                    // user has not opened settings for, so manual choices survive a toggle.
                    if (label.room.roomType != null && !label.room.openedRoomSettings)
                    {
                        label.room.isToggleRoomName = label.room.roomType.displayRoomNames;
                    }
                    label.labelGO.SetActive(label.room.isToggleRoomName);

                    if (!label.room.openedRoomSettings && label.room.roomType != null)
                    {
                        label.room.isToggleDimension = label.room.roomType.showRoomDimensions;
                    }


                    // A floor mesh with no vertices hides both dimension labels. Otherwise each
                    // label needs the dimension toggle, its unit flag and a visible floor. For
                    // example, with "Metres", isToggleDimension true and the floor shown, the
                    // metric label is on and the imperial label is off.
                    if (roomVertices.Length == 0)
                    {
                        label.metricLabel.labelGO.SetActive(false);
                        label.imperialLabel.labelGO.SetActive(false);
                    }
                    else {
                        label.metricLabel.labelGO.SetActive(label.room.isToggleDimension && metervalue && !label.room.IsFloorHidden());
                        label.imperialLabel.labelGO.SetActive(label.room.isToggleDimension && imperialvalue && !label.room.IsFloorHidden());
                    }
                }
            }
        }
    }
}
