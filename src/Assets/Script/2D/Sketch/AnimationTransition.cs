/*
 * Switches the view into sketch mode. Generate deactivates the structure, hides the minimap and
 * bottom UI, and moves the main camera to the sketch's aerialViewPos. The callback passed to
 * StandAtLite then activates the structure and its own camera, disables the main camera, points
 * the ghost storey at the storey below, turns off lights and enables region views. Clean
 * re-enables the building, the main camera and the bottom UI.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    public class AnimationTransition : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            var s = structure as SketchStructure;
            CameraController cc = CameraController.self;

            structure.isActive = false;
            structure.globalHolder.SetActive(false);
            cc.minimap.DoMinimapToggle(false);

            if (!s.isTransitioningWhileActive)
                cc.ShowStorey(cc.currentStorey, true, false);

            cc.bottomUIController.Show(false);

            //sketch mode to object
            cc.rigidbody.collisionDetectionMode = UnityEngine.CollisionDetectionMode.ContinuousDynamic;
            cc.UpdateAerialOrWalkthroughMode();
            Vector3 toPos = s.aerialViewPos;

            // This stays true from here until the finished callback clears it.
            s.isTransitioning = true;

            var callback = new CameraController.StandingAtCallback (() => {
                structure.globalHolder.SetActive(true);
                structure.camera.unityCamera.enabled = true; //only enable camera
                cc.mCamera.gameObject.SetActive(false);
                structure.globalHolder.SetActive(true);

                structure.isActive = true;
                s.isTransitioning = false;

                var storeyBelow = cc.currentStorey.GetStoreyXformBelow();
                if(storeyBelow) {
                    s.ghostStorey.SetTargetStorey(storeyBelow.GetComponent<Storey>());
                }
                W2DController.EnableLights(false);
                structure.regions.EnableView(true);
            });

            bool isAnimated = s.isTransitionAnimated;
            
            //distance is a constant, - that is the reason why we do it
            float delay = 0f;

            if(isAnimated) {
                float constantTime = 1.5f;
                // Mathf.Lerp clamps its factor to 0..1, so the delay ranges from 0.5 to 1.5. For
                // example, with toPos.y 20 and the camera at height 10, the factor is 0.5 and the
                // delay is 1.0.
                delay = Mathf.Lerp(0.5f, constantTime, Mathf.Abs(toPos.y - cc.transform.position.y) / toPos.y);
            }


            cc.StandAtLite(toPos, 90f, 0f, delay, finishedCallback: callback);

        }

        public void Clean(W2DStructure structure)
        {
            CameraController cc = CameraController.self;
            cc.building.SetActive(true);
            cc.mCamera.gameObject.SetActive(true);
            cc.bottomUIController.Show(true);
        }
    }
}
