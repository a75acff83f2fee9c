/*
 * Builds and runs the 2D preview walkthrough. It gives the base controller a chain of generators
 * that build the preview and a list of runners for input, selection and UI, and it exposes Show,
 * Capture and Export entry points. Capture and export run as coroutines that open the preview if
 * it is not already open, then fire OnCapturePreview for a single shot or once per area layer.
 * Afterwards they restore the camera mode recorded in CameraController.modeStatus and remove the
 * loader popup. State is shared through the base class's structure flags and the isExporting
 * field. When the command line handler has parameters, the loader is skipped, an export status is
 * written and the application quits.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;
using Walkthrough2D.Sketch;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Manages the generation of 2D preview walkthrough
    /// </summary>
    public class PreviewController : W2DController<PreviewStructure>
    {
        /// <summary>
        /// Set to true by both Export overloads and cleared when the capture or area-calculation
        /// coroutine finishes.
        /// </summary>
        private bool isExporting = false;
        /// <summary>
        /// Invoked only after structure.isCapturePreviewMode and, for layer exports,
        /// structure.selectedLayer are set, so handlers see the state for that shot.
        /// </summary>
        public System.Action OnCapturePreview;
        public System.Action OnCapture3DPreview;
        /// <summary>
        /// One-shot: CaptureCouroutine sets it to null after invoking it, so a subscriber has to
        /// register again for each export.
        /// </summary>
        public System.Action OnExportPreviewFinished;
        /// <summary>
        /// Created on the first ShowRoomLabelButton(true) and reused for every later show or hide.
        /// </summary>
        RoomLabelSetting rlSetting;

        /// <summary>
        /// These read-only properties forward structure flags so other code can poll the state, as
        /// DelayShow does with isTransitioning.
        /// </summary>
        public bool isTransitioning
        {
            get
            {
                return this.structure.isTransitioning;
            }
        }

        public bool isCapturePreview
        {
            get
            {
                return this.structure.isCapturePreviewMode;
            }
        }

        public bool isOnPreviewMode
        {
            get
            {
                return this.structure.isOnPreviewMode;
            }
        }

        public bool isOn2DViewMode
        {
            get
            {
                return this.structure.isOn2DViewMode ;
            }
        }

        public bool IsExporting
        {
            get
            {
                return isExporting;
            }
        }

        /// <summary>
        /// Generators are handed to the base controller in this listed order: the holders and
        /// camera come before SetupPreviewCamera, and SetAllLayers comes after every generator that
        /// creates objects.
        /// </summary>
        protected override IGenerateWalkthrough2D[] OnAdditionalGenerators()
        {
            return new IGenerateWalkthrough2D[]
            {
                new InitialPreviewSetup(),
                new PreviewCleaner(),

                //generators to generate the preview walkthrough
                new CleanStructure(),
                new CreateHolders("Preview-Holder", true, true),
                new CreateCamera("Preview-Camera", UnityLayer.Preview, UnityLayer.Preview2DOnlyMask | UnityLayer.DimensionMask),
                new SetupGlobalHolderChildren(false),
                new GenerateReference(),             
                new SetupPreviewCamera(),                
                new SetScaleFactor(),
                new GenerateMultipleStoreys(),
                new SetupPropertyAreaValues(),
                new SetupPreviewLayout(),                
                new CreateFloorNameLabels(),
                new CreateLogosAndWatermark(),
                new SetAllLayers(UnityLayer.Preview2DOnly, UnityLayer.Preview | UnityLayer.DimensionMask),
                new ChangeViewMode(),
                new AnimationTransitionPreview()
            };
        }

        /// <summary>
        /// Runners are listed so that input state and selection are gathered before the UI update
        /// and the selected-object move entries.
        /// </summary>
        protected override IUpdateWalkthrough2D[] OnAdditionalRunners()
        {
            return new IUpdateWalkthrough2D[]
            {
                new SetInputState(),
                new Sketch.GetInputSelectableReferences(),
                new Sketch.GetSelectedObjects(),
                new RemoveSelectionOnUIClicks(),
                new Sketch.CloseOpenedToolbarMenu(),
                new Sketch.SelectAndDeselectObjects(),
                new UpdatePreviewUI(),
                new Sketch.MoveSelectedObjects(),
                new ChangeViewMode(),
                new Sketch.UpdateSelectedRoomLabelEditInputField(),
                new UpdateFromUIEvent(structure)
            };
        }

        protected override void InitializeStructure()
        {
            base.InitializeStructure();
        }

        /// <summary>
        /// isTransitioningWhileActive is true only when opening while already active; for example,
        /// flag true with isActive true gives true, and any call with flag false gives false.
        /// </summary>
        public void Show(Transform target, bool flag, bool animated, bool capture = false)
        {
            structure.isTransitioningWhileActive = flag ? structure.isActive : false;
            structure.isTransitionAnimated = animated;
            structure.isCapturePreviewMode = capture;
            structure.uiContainer = MainSystem.shared.aspectRationHandler.aspectRationRect;

            Show(target, flag);
            CameraController.self.Apply2DAA(flag);
            
            StopCoroutine(DelayShow(flag));
            StartCoroutine(DelayShow(flag));   // Shows roomLabel Bottom Buttons after Transition is complete
        }

        /// <summary>
        /// Polls isTransitioning once per frame and only then shows or hides the room label
        /// buttons; with no transition running it acts on its first step.
        /// </summary>
        IEnumerator DelayShow(bool flag)
        {
            while (isTransitioning)
            {
                yield return null;
            }
            ShowRoomLabelButton(flag);
        }

        /// <summary>
        /// Whether the preview has to be opened first is decided inside CapturePreview from
        /// CameraController.previewMode.
        /// </summary>
        public void Capture(Transform target, bool flag, bool animated)
        {
            CapturePreview(target, flag, animated);
        }

        /// <summary>
        /// With this overload, exportImageOnly selects between image capture and JSON export in
        /// ExportAreaCalcualtion; the other overload does both through CaptureCouroutine.
        /// </summary>
        public void Export(Transform target, bool flag, bool animated, bool exportImageOnly)
        {
            ScreenshotHandler.instance.ClearMulitpleLayerPath();
            structure.isExportPreview = true;
            isExporting = true;
            ExportPreview(target, flag, animated, exportImageOnly);
        }

        public void Export(Transform target, bool flag, bool animated)
        {
            ScreenshotHandler.instance.ClearMulitpleLayerPath();
            structure.isExportPreview = true;
            isExporting = true;
            ExportPreview(target, flag, animated);
        }

        /// <summary>
        /// ispreview true means the preview is already open, so it is neither initialized nor
        /// closed here; modeStatus is read before anything changes so the earlier mode can be
        /// restored.
        /// </summary>
        IEnumerator CaptureCouroutine(Transform target, bool flag, bool animated, bool ispreview = false, bool export = false)
        {
            var cc = CameraController.self;
            var modeStatus = cc.modeStatus;
            // In auto-export mode the loader is never shown, the previous mode is not restored,
            // and the coroutine ends by quitting the application.
            bool isAutoExportEnable = cc.commandLineHandler != null && cc.commandLineHandler.hasCommanLineParameter;
            if (!isAutoExportEnable)
            {
                ShowLoader();
            }

            if (!ispreview)
            {
                yield return StartCoroutine(InitializePreviewForExport(target, flag, animated));
            }

            if (export)
            {
                yield return StartCoroutine(ExportAreaCalculationImages());
                JSONExporter.ExportJSONAreaCalculation();
            }
            else
            {
                structure.isCapturePreviewMode = true;

                if (ispreview)
                {                    
                    yield return new WaitForSeconds(.2f);
                }

                if (OnCapturePreview != null)
                {
                    OnCapturePreview.Invoke();
                }

            }

            // Closing is skipped when the preview was already open, and also in auto export,
            // because the application quits at the end of this coroutine.
            if (!ispreview && !isAutoExportEnable)
            {
                yield return StartCoroutine(ClosePreviewAfterExport(modeStatus));
            }

            if (export)
            {
                if (OnExportPreviewFinished != null)
                {
                    OnExportPreviewFinished.Invoke();
                    OnExportPreviewFinished = null;
                }
            }

            if (!isAutoExportEnable)
            {
                HideLoader();
            }
            if (isExporting)
            {
                isExporting = false;
            }

            // Writes the status and waits one end of frame before quitting.
            if (isAutoExportEnable)
            {
                JSONExporter.ExportJSONStatus(true);
                yield return new WaitForEndOfFrame();
                Application.Quit();                
            }
        }

        private void CapturePreview(Transform target, bool flag, bool animated)
        {
            // previewMode is read at call time, so a capture started from an open preview only
            // waits and fires the event.
            var isPreview = CameraController.self.previewMode;
            StartCoroutine(CaptureCouroutine(target, flag, animated, isPreview));
        }

        private void ExportPreview(Transform target, bool flag, bool animated)
        {
            var isPreview = CameraController.self.previewMode;
            StartCoroutine(CaptureCouroutine(target, flag, animated, isPreview, true));
        }

        private void ExportPreview(Transform target, bool flag, bool animated, bool exportImageOnly)
        {
            var isPreview = CameraController.self.previewMode;
            StartCoroutine(ExportAreaCalcualtion(target, flag, animated, isPreview, exportImageOnly));
        }

        /// <summary>
        /// Unlike CaptureCouroutine, this always shows the loader and never quits; the JSON branch
        /// resets selectedLayer to the preview layer, and the portal handler, if present, is told
        /// which kind of export finished.
        /// </summary>
        IEnumerator ExportAreaCalcualtion(Transform target, bool flag, bool animated, bool ispreview, bool exportImageOnly)
        {
            var cc = CameraController.self;
            var modeStatus = cc.modeStatus;
            
            ShowLoader();

            if (!ispreview)
            {
                yield return StartCoroutine(InitializePreviewForExport(target, flag, animated));
            }

            if (exportImageOnly) {
                yield return StartCoroutine(ExportAreaCalculationImages());
            } else {
                JSONExporter.ExportJSONAreaCalculation();
                structure.selectedLayer = MainSystem.areaGroups.previewLayerName;
            }

            if (!ispreview)
            {
                yield return StartCoroutine(ClosePreviewAfterExport(modeStatus));
            }

            HideLoader();
            isExporting = false;
            if (cc.portalHandler != null)
            {
                cc.portalHandler.SendExportComplete(exportImageOnly);
            }
        }

        /// <summary>
        /// Walks the showable layers by index and reads showableAreas at the same index, so the two
        /// arrays are expected to line up.
        /// </summary>
        IEnumerator ExportAreaCalculationImages()
        {
            var cc = CameraController.self;
            bool isAutoExportEnable = cc.commandLineHandler != null && cc.commandLineHandler.hasCommanLineParameter;
            var shownAreas = AreasInStoreys.FindFrom(structure.storeyStructures);
            var totalLayers = shownAreas.showableLayers.Length;

            for (int i = 0; i < totalLayers; i++)
            {
                if (isAutoExportEnable)
                {
                    // Forces a garbage collection before each layer only in auto-export mode.
                    GC.Collect();
                }

                // For three layers where one has zero area, that layer waits one frame instead of
                // 0.2 s before its capture, and every layer still waits 0.2 s afterwards.
                var hasArea = shownAreas.showableAreas[i].totalArea > 0;
                

                structure.isExportPreview = true;
                structure.isCapturePreviewMode = true;
                // The layer is selected by its shownName before the wait, so the capture that
                // follows sees that layer.
                structure.selectedLayer = shownAreas.showableLayers[i].shownName;
                
                if (!hasArea)
                {                    
                    yield return null;
                }
                else {
                    yield return new WaitForSeconds(.2f);
                }
                // pass the onCapture to PreviewView
                if (OnCapturePreview != null) {                    
                    OnCapturePreview.Invoke();
                }

                yield return new WaitForSeconds(.2f);
            }

            yield return new WaitForEndOfFrame();
            // After the last layer, the selection returns to the default preview layer name.
            structure.selectedLayer = MainSystem.areaGroups.previewLayerName;

        }

        /// <summary>
        /// Deactivates every non-null active dimension object from the pool, then opens the preview
        /// the way Show does but leaves capture mode, the popup setup and anti-aliasing untouched.
        /// </summary>
        IEnumerator InitializePreviewForExport(Transform target, bool flag, bool animated)
        {
            var dimensionObjects = DimensionObject.pool.GetAllActiveItems();
            foreach (var item in dimensionObjects)
            {
                if(item != null)
                    item.gameObject.SetActive(false);
            }

            structure.isTransitioningWhileActive = flag ? structure.isActive : false;
            structure.isTransitionAnimated = animated;
            structure.uiContainer = MainSystem.shared.aspectRationHandler.aspectRationRect;

            Show(target, flag);
            
            yield return new WaitForEndOfFrame();

            StartCoroutine(DelayShow(flag));   // Shows roomLabel Bottom Buttons after Transition is complete
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// Blocks queued-popup clicks, then shows a popup with the loader; HideLoader undoes these
        /// steps in reverse order.
        /// </summary>
        void ShowLoader() {
            QueuedPopupViews.ForceEnableClick(false);
            PopupUtility.Show(PopupUtility.CreateParameters(), true);
            PopupUtility.ShowLoader();
        }

        void HideLoader() {
            PopupUtility.HideLoader();
            QueuedPopupViews.CloseCurrent();
            QueuedPopupViews.ForceEnableClick(true);
        }

        /// <summary>
        /// Maps the saved mode to the view it re-enters: 1 sketch, 5 area, 0 aerial, 2 walkthrough;
        /// any other value leaves the preview closed with no mode re-entered.
        /// </summary>
        IEnumerator ClosePreviewAfterExport(int modeStatus)
        {
            var cc = CameraController.self;
            yield return new WaitForEndOfFrame();           
            cc.SetPreviewActive(false, false, false);
            yield return new WaitForEndOfFrame();
            if (modeStatus == 1)
            {
                cc.SetSketchActive(true, true, false);
            }
            else if (modeStatus == 5)
            {
                cc.SetAreaActive(true, true, false);
            }
            else if (modeStatus == 0)
            {
                cc.AerialMode();
            }
            else if (modeStatus == 2)
            {
                cc.OnWalkthroughMode();
            }
            yield return new WaitForEndOfFrame();
        }

        /// <summary>
        /// The first show creates and initializes the setting, and later shows reuse it; either way
        /// it is stored on the structure. Hiding does nothing until a setting exists.
        /// </summary>
        void ShowRoomLabelButton(bool show)
        {
            if (show)
            {
                if (rlSetting == null)
                {
                    rlSetting = RoomLabelSetting.Create();
                    rlSetting.Init(structure);
                }
                else
                {
                    rlSetting.Show(structure);
                }                
                structure.roomlabelSetting = rlSetting;
            }
            else
            {
                if (rlSetting != null)
                {
                    rlSetting.Hide();
                }
                return;
            }
        }

    }
}
