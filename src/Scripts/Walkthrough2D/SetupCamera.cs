/*
 * Static helpers that set up the top-down walkthrough cameras. They fit the orthographic view to
 * bounds, copy the main camera into a hidden initial camera, give cameras a white solid
 * background, and place the aerial view above the bounds centre at the current storey's ceiling,
 * with an optional shift for the toolbar.
 */
using UnityEngine;

namespace Walkthrough2D
{
    public static class SetupCamera
    {
        public static void SetOrthographicSizeAndOrientation(W2DStructure structure, Bounds bounds)
        {
            structure.camera.SetOrthoCameraFromBounds(bounds);
            structure.camera.RotateToTopDownView();
        }

        public static void SetInitialViewCamera(MmCamera initialCam, MmCamera mainCam, Transform boundTransform)
        {
            // The initial camera takes the main camera's size, position and rotation first. Its
            // size is then refit to the structure bounds, and the camera is left inactive.
            initialCam.orthographicSize = mainCam.orthographicSize;
            initialCam.position = mainCam.position;
            initialCam.GetTransform().rotation = mainCam.GetTransform().rotation;
            SetRenderProperty(initialCam.unityCamera, 10);
            initialCam.SetOrthoCameraFromBounds(MmCamera.GetStructureBounds(boundTransform));
            
            initialCam.GetGameObject().SetActive(false);
        }

        public static void SetRenderProperty(Camera camera, float depth = 10f)
        {
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.white;
            camera.depth = depth;
        }

        public static void SetAerialViewPos(W2DStructure structure, Bounds bounds, ref Vector3 aerialViewPos)
        {
            // With no current storey, neither the camera nor aerialViewPos changes.
            if (CameraController.self.currentStorey == null) return;
            var elevation = CameraController.self.currentStorey.GetCeilingElevation();
            
            var cameraY = MmCamera.GetCameraYPositionFromOrthographicSize(structure.camera.unityCamera, elevation);
            var pos = bounds.center;
            pos.y = cameraY;

            // The same position goes to the camera and back to the caller through the ref
            // parameter.
            aerialViewPos = structure.camera.position = pos;
        }

        public static void SetAerialViewPosOffsetZ(MmCamera camera, ref Vector3 aerialViewPos)
        {
            // Toolbar height as a fraction of canvas height, scaled by the orthographic size to
            // get world units. For example, a 100px toolbar on a 1000px canvas with size 20 moves
            // z back by 2.
            var toolBarY = (Toolbar.self.transform as RectTransform).rect.size.y
                            / (CameraController.self.newCanvas.transform as RectTransform).rect.size.y;
            toolBarY = toolBarY * camera.orthographicSize;
            aerialViewPos.z = aerialViewPos.z - toolBarY;

            camera.position = aerialViewPos;
        }
    }
}
