/*
 * Lays out storey previews in a grid and fits an orthographic preview camera to them. When the
 * target contains walls, Generate measures the storeys, positions them and fits the camera, then
 * hooks capture and aspect-ratio callbacks. Camera fitting combines GetTotalBounds,
 * GetCameraOrtograhicSize and GetCameraPosition, and the result is either applied at once or
 * started as 0.8-second animations. The static UpdateTransitions steps those animations through
 * the instance stored in self. The static wantTransition flag chooses animation for the next
 * UpdateCamera call and is cleared after every fit.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;
using System.Linq;


namespace Walkthrough2D.Preview
{
    public class SetupPreviewLayout : IGenerateWalkthrough2D
    {
        const int maxColumn = 5; // max storey column = max Floor Count
        const float spaceX = 1f;
        const float spaceY = 2f;
        const float cameraTransitionTime = 0.8f;

        /// <summary>
        /// One-shot request: UpdateCamera animates while this is set, and every fit through
        /// SetCameraSizeAndPosition(Bounds, bool) resets it to false.
        /// </summary>
        public static bool wantTransition = false;

        /// <summary>
        /// Last instance that ran Generate, so the static UpdateTransitions can reach its
        /// animations; null until then.
        /// </summary>
        static SetupPreviewLayout self;

        List<W2DStructure> storeyStructures = new List<W2DStructure>();
        /// <summary>
        /// Last applied orthographic size, used as the animation start value and as the fallback in
        /// GetCameraPosition.
        /// </summary>
        float originalOrthographicSize = 1f;
        float previewCanvasHeight = 1f;

        PreviewStructure _previewStructure;
        PreviewController pcontroller;

        AnimateVector animCamPos = new AnimateVector(Vector3.zero);
        AnimateValue animOrthoSize = new AnimateValue(0f);

        Vector3 max3DBounds;
        Vector3 maxExtents;
        Vector3 maxSize;
        Vector3 maxCenter;

        Transform boundTransform;

        bool hasStorey;

        public void Generate(W2DStructure structure)
        {
            self = this;
            _previewStructure = structure as PreviewStructure;
            boundTransform = structure.globalHolder.transform;

            // Same list instance as the preview structure's, so the in-place Reverse in
            // SetStoreyPosition reorders both.
            storeyStructures = _previewStructure.storeyStructures;

            RectTransform rt = MonoPropertyAreaUIHandler.instance.previewCanvas.transform as RectTransform;
            previewCanvasHeight = rt.rect.size.y;

            Wall[] walls = structure.target.GetComponentsInChildren<Wall>(true);
            // Inactive walls count too; without any wall nothing is laid out and no callbacks are
            // hooked.
            hasStorey = walls.Length != 0;

            // Order matters: the maxima from InitializeStoreys set the grid spacing, and storeys
            // must be placed before their colliders are measured for the camera.
            if (hasStorey)
            {
                InitializeStoreys();
                SetStoreyPosition();

                Bounds bounds = GetTotalBounds(boundTransform);

                SetCameraSizeAndPosition(bounds, false);
                ObjectRefresh();

                // Setup Preview Controller
                pcontroller = _previewStructure.controller as PreviewController;
                pcontroller.OnCapturePreview = OnCapturePreview;

                // Aspect-ratio changes refit the camera, animated if wantTransition is set, and
                // refresh the room labels.
                AspectRatioHandler.OnChangeAspectRatioUpdate += UpdateCamera;
                AspectRatioHandler.OnChangeAspectRatio += UpdateRoomName;

                _previewStructure.setupPreviewLayout = this;
            }
        }

        /// <summary>
        /// Hides selection markers on objects no longer in selectedObjects, and hides every hover
        /// highlight.
        /// </summary>
        void DisableHighlight()
        {
            var selectables = _previewStructure.selectables; 
            var selObjs = _previewStructure.selectedObjects;
            for (int i =0, count = selectables.Count;  i < count; i++)
            {
                var s = selectables[i]; 
                if (s.select.isSelected && !selObjs.Contains(s))
                {
                    s.select.Hide();
                }

                if (s.highlight.isHighlighted)
                {
                    s.highlight.Hide();
                }
            }
        }

        public void UpdateCamera()
        {
            Bounds bounds = GetTotalBounds(boundTransform);
            SetCameraSizeAndPosition(bounds, wantTransition);
            CreateFloorNameLabels.SetFloorNameFontSize();
        }

        public void UpdateRoomName()
        {
            foreach (var ss in _previewStructure.storeyStructures)
            {
                foreach (var l in ss.roomLabels)
                {
                    l.Refresh();
                }
            }
        }

        /// <summary>
        /// The first refit runs while isCapturePreviewMode still holds its incoming value, so
        /// capture mode uses the full width and height. After the flags are cleared, the refit one
        /// frame later uses the modified dimensions.
        /// </summary>
        public void OnCapturePreview()
        {
            DisableHighlight();
            UpdateCamera();

            if (pcontroller.OnCapture3DPreview != null)
            {
                pcontroller.OnCapture3DPreview();
            }

            MonoPropertyAreaUIHandler.instance.Hide(_previewStructure.isCapturePreviewMode);
            MonoPropertyAreaUIHandler.instance.Show(_previewStructure.isCapturePreviewMode);

            _previewStructure.CapturePreviewMode();

            //click setting button paper or capture button
            _previewStructure.isCapturePreviewMode = false;
            _previewStructure.isExportPreview = false;

            //toggle back to normal sizing with propertyarea button
         
            Utils.CallMethodNextFrame(() => {
                UpdateCamera();
                if (pcontroller.OnCapture3DPreview != null)
                {
                    pcontroller.OnCapture3DPreview();
                }

                MonoPropertyAreaUIHandler.instance.Show(false);
            });
        }

        /// <summary>
        /// Fills maxExtents and maxSize with per-axis maxima over every storey's full bounds; e.g.
        /// extents (4,1,2) and (3,1,5) give (4,1,5).
        /// </summary>
        public void InitializeStoreys()
        {
            maxExtents = Vector3.zero;
            maxSize = Vector3.zero;
            maxCenter = Vector3.zero;
            for(int i = 0;  i < storeyStructures.Count; i++)
            {
                Bounds bounds = storeyStructures[i].layers.GetFullBounds();
                maxExtents = ApexVectorExtensions.GetMax(maxExtents, bounds.extents); //maximum extent in one storey to define storey's width and length
                maxSize = ApexVectorExtensions.GetMax(maxSize, bounds.size); //maximum size in one storey to define cameramaximum height

                // A positive centre replaces maxCenter.z only when larger, any other only when
                // smaller than the current value.
                maxCenter = GetMaxCenter(bounds.center);

                float maxXZ = Mathf.Max(bounds.extents.x, bounds.extents.z);
                Vector3 possible3Dbound = new Vector3(maxXZ, bounds.extents.y, maxXZ);
                // Reassigned on each pass, so the final value combines the overall maxExtents with
                // the last storey's extents, whose x and z are both set to its larger horizontal
                // extent.
                max3DBounds = Vector3.Max(maxExtents, possible3Dbound);
            }
        }
        public void SetStoreyPosition()
        {
            // Reverses the shared list in place, so each call flips the storey order again.
            storeyStructures.Reverse();
            StoreyPositionComputation();
        }

        public void StoreyPositionComputation()
        {
            // Example: 7 storeys give 5 columns and 7/5+1 = 2 rows; 5 storeys also give 2 rows
            // because of the +1, and the second row stays empty.
            int columnLength = Mathf.Min(storeyStructures.Count, maxColumn);
            int rowLength = storeyStructures.Count / maxColumn + 1;

            // Cells are 2*(extent+space) apart. With maxExtents.x = 4 and 3 columns, sumX = 5*3/2
            // = 7.5 and x runs -7.5, 2.5, 12.5.
            float sumX = ((maxExtents.x + spaceX) * columnLength) / 2;
            float sumZ = ((maxExtents.z + spaceY) * rowLength) / 2;

            int iteration = 0;

            for (int i = 0; i < rowLength; i++)
            {
                float z = (i * ((maxExtents.z + spaceY) * 2)) - sumZ;

                for (int j = 0; j < columnLength; j++)
                {
                    float x = (j * ((maxExtents.x + spaceX) * 2)) - sumX;

                    // Stops filling once every storey has a cell; the outer loop keeps running,
                    // but each remaining row breaks at once.
                    if (iteration >= storeyStructures.Count)//out of index list
                        break;

                    W2DStructure s = storeyStructures[iteration];

                    StoreyReference sRef = s.storey;
                    Storey storey = s.target.GetComponent<Storey>();

                    // z is negated, so later rows sit further toward negative z.
                    Vector3 position = new Vector3(x, 0, -z);

                    // A storey with a locked 2D position keeps its saved position instead of its
                    // grid cell.
                    position = storey.is2DPositionLocked ? storey.storey2Dposition : position;


                    Bounds bound = s.layers.GetFullBounds();
                    sRef.SetupPosition(bound, position);

                    iteration += 1;
                }

            };            
        }

        Vector3 GetMaxCenter(Vector3 center)
        {
            if( center.z > 0)//+ z
            {
                if(center.z > maxCenter.z)
                {
                    maxCenter.z = center.z;
                }
            }
            else//- z
            {
                if (center.z < maxCenter.z)
                {
                    maxCenter.z = center.z;
                }
            }
            return maxCenter;
        }

        /// <summary>
        /// Starts from a zero-size box at the origin, so the origin is always inside the result.
        /// Colliders on inactive objects count, and those on objects named with "handle" never do.
        /// Objects named with "SceneNote" count only while note preview visibility is on.
        /// </summary>
        Bounds GetTotalBounds(Transform parent)
        {
            Collider[] colliders = parent.GetComponentsInChildren<Collider>(true);

            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

            
            foreach (Collider c in colliders)
            {
                if (!c.gameObject.name.Contains("handle"))
                {
                    if (c.gameObject.name.Contains("SceneNote"))
                    {
                        //check if sceneNote is there
                        var flag = MainSystem.sceneNotes.notePreviewVisibility;
                        if (flag)
                        {
                            bounds.Encapsulate(c.bounds);
                        }
                    }            
                    else
                    {
                        bounds.Encapsulate(c.bounds);
                    }
                }               
            }

            return bounds;
        }

        #region CAMERA SET SIZE AND POSITION
        /// <summary>
        /// Fits whichever extent is tighter: height decides when the capture area is relatively
        /// wider than the content, width otherwise. Example with no reserve, capture 1600x900, 2D
        /// extents (10, 4) and Screen.height 900: 1.78 is not above 2.5, so the size is 10/1600*900
        /// = 5.625, and dividing by 0.9 gives 6.25.
        /// </summary>
        float GetCameraOrtograhicSize(bool is3D = false)
        {
            float orthographicSize = 0f;
            // Outside capture mode the modified dimensions are used; in capture mode, the full
            // width and height.
            float captureHeight = !_previewStructure.isCapturePreviewMode ? AspectRatioHandler.modifiedHeight : AspectRatioHandler.height;
            float captureWidth = !_previewStructure.isCapturePreviewMode ? AspectRatioHandler.modifiedWidth : AspectRatioHandler.width;

            //forward and backward
            Bounds bounds = GetTotalBounds(boundTransform);
            Vector2 v2extent = (is3D ? GetMaxExtents3D() : bounds.extents).To2D();

            Vector2 v2CaptureSize = new Vector2(captureWidth, captureHeight);
            // Half of the toolbar reserve is taken off the usable height before the ratios are
            // compared.
            v2CaptureSize.y -= ComputeBottomReserve(captureHeight) / 2;

            var captureRatio = v2CaptureSize.x / v2CaptureSize.y;

            var objectRatio = v2extent.x / v2extent.y;

            if (captureRatio > objectRatio)
            {
                orthographicSize = v2extent.y / v2CaptureSize.y * Screen.height;
            }
            else
            {
                orthographicSize = v2extent.x / captureWidth * Screen.height;
            }

            orthographicSize = orthographicSize / 0.9f; //zoom out a bit

            return orthographicSize;
        }

        /// <summary>
        /// Estimates the extents of the whole storey grid for the 3D preview size. Example with 3
        /// storeys, max3DBounds (6,3,6) and maxExtents (6,3,4): width (6+1.5)*3+2 = 24.5 and length
        /// 6*1+0 = 6. Dividing the length by 6/4 = 1.5 gives 4, and adding 1.5*3 gives (24.5, 3,
        /// 8.5).
        /// </summary>
        Vector3 GetMaxExtents3D()
        {
            //Get Exceed more than 5 storey count
            int columnLength = Mathf.Min(storeyStructures.Count, maxColumn);

            //11 / 5 = 2.2 + 1 = 3.2 = 3 >>> For every 5 storeycount add 1 row length
            int rowLength = storeyStructures.Count / maxColumn + 1;

            //totalWidth
            float totalWidthSpace = (columnLength - 1) * spaceX;

            //totalLength
            float totalLengthSpace = (rowLength - 1) * spaceY;

            //margin between big houses
            float margin = 1.5f; //this margin from last houseEx -> house1 -> margin -> house2 -> margin -> house3

            //Get whether to compare with X or Z (true : X    false : Z)
            bool axisX = maxExtents.x > maxExtents.z;

            float totalWidth = (max3DBounds.x + margin) * columnLength + totalWidthSpace;
            float totalLength = max3DBounds.z * rowLength + totalLengthSpace;

            // When z dominates or ties, width and margin shrink by the z/x ratio; otherwise length
            // shrinks by x/z. Either ratio is capped at 2.
            if (!axisX)
            {
                float ratio = maxExtents.z / maxExtents.x;
                ratio = Mathf.Clamp(ratio, 0, 2);
                totalWidth /= ratio;
                margin /= ratio;

                totalWidth += margin;
            }
            else
            {
                float ratio = maxExtents.x / maxExtents.z;
                ratio = Mathf.Clamp(ratio, 0, 2);
                totalLength /= ratio;
            }
            // Added in both branches, scaled by the column count.
            totalLength += margin * ( columnLength ); //last row need extra space

            return new Vector3(totalWidth, max3DBounds.y, totalLength);
        }

        /// <summary>
        /// Places the camera over the bounds centre, pushed toward negative z by half the reserved
        /// toolbar height. That height becomes world units by scaling with orthoSize /
        /// previewCanvasHeight. A non-positive orthoSize falls back to the last applied size.
        /// </summary>
        Vector3 GetCameraPosition(Bounds bound, float orthoSize = -1)
        {
            if (orthoSize <= 0) { orthoSize = originalOrthographicSize; }

            var captureHeight = !_previewStructure.isCapturePreviewMode ? AspectRatioHandler.modifiedHeight : AspectRatioHandler.height;

            float bottomReserveMaxRatio = ComputeBottomReserve(captureHeight) / previewCanvasHeight;

            bottomReserveMaxRatio *= orthoSize;

            Vector3 max3D = bound.center;

            // 2D view mode uses a fixed height of 15; otherwise height scales with the
            // orthographic size.
            float camHeight = _previewStructure.isOn2DViewMode ? 15f : orthoSize * AspectRatioHandler.orthoPespectiveRatio.y;

            max3D.y = camHeight;
            max3D.z -= bottomReserveMaxRatio / 2; // offset center position for toolbar

            return max3D;
        }

        /// <summary>
        /// Reserve is 0.12666667 * shownStandardPreviewAreaCount * Screen.height, then scaled by
        /// captureHeight / Screen.height, which amounts to constant * count * captureHeight. For
        /// example, count 2 and captureHeight 900 give about 228. With null userPrefs the count is
        /// 0, so there is no reserve.
        /// </summary>
        float ComputeBottomReserve(float captureHeight)
        {
            const float ratioHeightToolBar_FirstPreviewArea = 0.12666667f;

            float playerPrefFloorCount = MainSystem.userPrefs != null ? MainSystem.userPrefs.shownStandardPreviewAreaCount : 0;


            float bottomReserve = ratioHeightToolBar_FirstPreviewArea * playerPrefFloorCount * Screen.height;

            //* ratio captureSizeToScreenSize , to support for low aspectRatio
            float ratio = captureHeight / Screen.height;

            return bottomReserve * ratio;
        }

        /// <summary>
        /// Recording the size here keeps originalOrthographicSize in step with the camera,
        /// including frames applied from UpdateTransitions.
        /// </summary>
        void SetCameraSizeAndPosition(float orthoSize, Vector3 pos)
        {
            originalOrthographicSize = orthoSize;

            _previewStructure.camera.orthographicSize = orthoSize;
            _previewStructure.camera.position = pos;
        }

        void SetCameraSizeAndPosition(Bounds bound, bool animate = false)
        {
            float size = GetCameraOrtograhicSize();
            Vector3 pos = GetCameraPosition(bound, size);

            // Running animations are cancelled before the new values are applied directly.
            if (!animate)
            {
                animCamPos.Cancel();
                animOrthoSize.Cancel();

                SetCameraSizeAndPosition(size, pos);
            }
            else
            {
                // Animations start from the last applied size and the camera's current position.
                animOrthoSize.UpdateCurrentValue(originalOrthographicSize);
                animCamPos.UpdateCurrentVec(_previewStructure.camera.position);


                animOrthoSize.SetTarget(size, cameraTransitionTime);
                animCamPos.SetTarget(pos, cameraTransitionTime);
            }

            wantTransition = false;

            // The 3D grid estimate is recomputed alongside every 2D fit, whether animated or not.
            AspectRatioHandler.preview3DOrthographicSize = GetCameraOrtograhicSize(true);            
        }
        #endregion

        #region TRANSITIONS
        /// <summary>
        /// Steps both animations on each call; does nothing until Generate has set self.
        /// </summary>
        public static void UpdateTransitions()
        {
            if (self == null) return;

            bool finished = self.animCamPos.Update();
            // Both Update calls run every time, since the first is a plain assignment and |= does
            // not short-circuit.
            finished |= self.animOrthoSize.Update();
           
            // When set, the animated values go to the camera, then image references, storey
            // objects, floor label sizes and room labels are refreshed.
            if (finished)
            {
                self.SetCameraSizeAndPosition(self.animOrthoSize.mCurrentValue, self.animCamPos.GetCurrentValue());

                //For 2DInfo Editor
                CameraController.self.UpdateImageReferences();
                self.ObjectRefresh();

                CreateFloorNameLabels.SetFloorNameFontSize();
                self.UpdateRoomName();
            }
        }

        /// <summary>
        /// For every storey, refreshes stair and 2D object views and calls WindowMould2D.Update for
        /// each alive opening.
        /// </summary>
        public void ObjectRefresh()
        {
            foreach(var s in _previewStructure.storeyStructures)
            {
                foreach(var x in s.stairs)
                {
                    x.view.refresher.Refresh();
                }
                foreach(var y in s.object2D)
                {
                    y.view.refresher.Refresh();
                }

                var windows = s.openingTracker.alive;
                foreach(var z in windows)
                {
                    WindowMould2D.Update(z.opening);
                }
            }
        }


        /// <summary>
        /// Moves z into y and zeroes z; (1, 2, 3) becomes (1, 3, 0).
        /// </summary>
        Vector3 ConvertXZIntoXY(Vector3 vector)
        {
            vector.y = vector.z;
            vector.z = 0;
            return vector;
        }
        #endregion

    }


}
