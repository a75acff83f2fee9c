/*
 * Enters and leaves the preview. Generate hides the preview, moves the main camera to the
 * preview's aerial position and, on arrival, swaps to the preview camera and marks the preview
 * active; Clean turns the main camera, building and bottom UI back on and hides the print frame.
 * Generate requires a PreviewStructure, while Clean also accepts other structures.
 */
using UnityEngine;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Moves the 3D camera up to the preview's aerial position, then hands the view over to the preview camera.
    /// </summary>
    public class AnimationTransitionPreview : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            var preview = structure as PreviewStructure;
            CameraController cc = CameraController.self;

            // The preview stays inactive and hidden until the camera arrives.
            structure.isActive = false;
            structure.globalHolder.SetActive(false);
            cc.minimap.DoMinimapToggle(false);

            if (!preview.isTransitioningWhileActive)
                Storey.ShowAllStoreys();

            cc.bottomUIController.Show(false);
            cc.UpdateAerialOrWalkthroughMode();
            Vector3 toPos = preview.aerialViewPos;

            // Cleared again by the arrival callback or by Clean.
            preview.isTransitioning = true;

            // Runs once the camera stands at the target: the preview camera takes over and the
            // main camera object is switched off.
            var callback = new CameraController.StandingAtCallback(() => {
                structure.globalHolder.SetActive(true);
                structure.camera.unityCamera.enabled = true;
                cc.mCamera.gameObject.SetActive(false);

                structure.isActive = true;
                preview.isTransitioning = false;
                W2DController.EnableLights(!preview.isOn2DViewMode);
                cc.aspectRationHandler.Show();      // the print frame and the UI inside it (area table, property areas)
            });

            float delay = 0f;
            if (preview.isTransitionAnimated && !preview.isCapturePreviewMode)
            {
                float constantTime = 1.5f;
                // The delay grows with the vertical gap relative to the target height, between 0.5
                // and 1.5: toPos.y 20 with the camera at 10 gives t 0.5 and delay 1; Mathf.Lerp
                // clamps t, so larger gaps stay at 1.5. Without animation, or in capture mode, it
                // stays zero.
                delay = Mathf.Lerp(0.5f, constantTime, Mathf.Abs(toPos.y - cc.transform.position.y) / toPos.y);
            }

            cc.StandAtLite(toPos, 90f, 0f, delay, callback);
        }

        public void Clean(W2DStructure structure)
        {
            var preview = structure as PreviewStructure;
            CameraController cc = CameraController.self;
            if (preview != null)
            {
                preview.isTransitioning = false;
            }
            cc.building.SetActive(true);
            cc.aspectRationHandler.Hide();
            cc.mCamera.gameObject.SetActive(true);
            cc.bottomUIController.Show(true);
        }
    }
}
