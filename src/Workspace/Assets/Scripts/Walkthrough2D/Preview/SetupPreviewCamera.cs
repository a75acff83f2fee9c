/*
 * Sets up the main and initial preview cameras for a walkthrough structure. Generate resets the
 * aerial position and reparents both cameras, then merges the wall bounds of every storey. It
 * sizes the main orthographic camera to those bounds, turns it top-down, and places it above their
 * center at a height taken from the current storey's ceiling. It then shifts the camera along z by
 * the toolbar's share of the canvas. The initial camera copies this pose and is left inactive.
 */
using System;
using UnityEngine;

namespace Walkthrough2D.Preview
{
    public class SetupPreviewCamera : IGenerateWalkthrough2D
    {
        PreviewStructure previewStructure;
        public void Generate(W2DStructure structure)
        {
            // Stored in a field because SetCameraRenderProperty and SetupInitialViewCamera read it
            // instead of their parameters, so it must be set before either runs.
            previewStructure = structure as PreviewStructure;

            InitializeAnimationTransition(previewStructure);

            Vector3 aerialViewPos = previewStructure.aerialViewPos;
            Transform roomHolder = structure.roomHolder.transform;

            // These top-level wall bounds are kept only when there are no storeys; otherwise the
            // first storey's bounds replace them.
            Bounds bounds = MmCamera.GetStructureBounds(previewStructure.wallHolder.transform);

            for (int i = 0; i < previewStructure.storeyStructures.Count; i++)
            {
                Bounds bs = MmCamera.GetStructureBounds(previewStructure.storeyStructures[i].wallHolder.transform);
                if (i == 0)
                    bounds = bs;
                else
                    bounds.Encapsulate(bs);
            }

            SetCamerasOrthographicSizeAndOrientation(previewStructure, bounds);
            SetCameraAerialViewPos(previewStructure, bounds);
            SetCameraAerialViewPosOffsetZ(previewStructure);
            SetCameraRenderProperty(previewStructure.camera.unityCamera);

            SetupInitialViewCamera(previewStructure.initialCam, previewStructure.camera, bounds);
            structure.zoomPanState.InitializePinch(structure.camera);
        }

        private void SetCamerasOrthographicSizeAndOrientation(PreviewStructure structure, Bounds bounds)
        {
            structure.camera.SetOrthoCameraFromBounds(bounds);
            structure.camera.RotateToTopDownView();
        }

        private void SetCameraAerialViewPos(PreviewStructure structure, Bounds bounds)
        {
            float aerialYPos = CameraController.self.currentStorey.GetCeilingElevation();
            float camHeight = MmCamera.GetCameraYPositionFromOrthographicSize(structure.camera.unityCamera, aerialYPos); 
            Vector3 cameraPos = bounds.center;
            cameraPos.y = camHeight;

            // The chained assignment keeps the stored aerial position and the live camera position
            // identical.
            structure.aerialViewPos = structure.camera.position = cameraPos;
        }

        void SetCameraAerialViewPosOffsetZ(PreviewStructure structure)
        {
            //Center Object
            RectTransform noteToolbar = Toolbar.self.transform as RectTransform;
            RectTransform safeArea = CameraController.self.newCanvas.transform as RectTransform;
            // The toolbar height as a fraction of the canvas, scaled by the orthographic size,
            // gives a world offset. For example, 200/1000 × 5 moves the camera 1 unit down z.
            float ratio = noteToolbar.rect.size.y / safeArea.rect.size.y;
            ratio *= structure.camera.orthographicSize;
            structure.aerialViewPos.z -= ratio;
            structure.camera.position = structure.aerialViewPos;
        }
        void InitializeAnimationTransition(PreviewStructure structure)
        {
            structure.aerialViewPos = CameraController.self.GetSafeAerialViewPosition(CameraController.self.aerialPitch);
            structure.cameraOffset = Vector3.zero;
            structure.initialCam.GetTransform().SetParent(structure.globalHolder.transform);
            structure.camera.GetTransform().SetParent(structure.globalHolder.transform);
        }
        void SetupInitialViewCamera(MmCamera initialCam, MmCamera mainCam, Bounds bound)
        {
            initialCam.orthographicSize = mainCam.orthographicSize;
            initialCam.position = mainCam.position;
            initialCam.GetTransform().rotation = mainCam.GetTransform().rotation;

            SetCameraRenderProperty(initialCam.unityCamera);
            // Resizes to the bounds after copying the size, so the bounds decide the final value.
            initialCam.SetOrthoCameraFromBounds(bound);
            // Left inactive so only the main camera renders.
            initialCam.GetGameObject().SetActive(false);

            previewStructure.camera.unityCamera.orthographic = true;
        }

        void SetCameraRenderProperty(Camera camera)
        {
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.white;
            // Depth −10 draws this camera before higher-depth cameras in capture mode; depth 10
            // draws it over them otherwise.
            camera.depth =  previewStructure.isCapturePreviewMode ? -10 : 10;
        }                  

    }


}
