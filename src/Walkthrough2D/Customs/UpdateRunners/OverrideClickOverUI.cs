/*
 * For sketch structures only, clears the "click started over UI" flag when the press began on a
 * dimension object, so that the click is handled as scene input. The raycast hits saved when the
 * click started are checked in order. A hit on the on-screen keyboard, the toolbar or the open
 * settings panel ends the search and leaves the flag set.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D.Sketch;

namespace Walkthrough2D {
    public class OverrideClickOverUI : IUpdateWalkthrough2D {
        public void Update(W2DStructure structure) {
            var input = structure.input;
            if (!(structure is SketchStructure)) { return; }
            if (input.wasClickStartOverUI)
            {
                Transform tbParent = Toolbar.self.transform;
                SettingsController settings = CameraController.self.settings;
                OnScreenKeyboard screenKeyboard = CameraController.self.onScreenKeyboard;
    
                foreach (RaycastResult r in input.clickStartRaycastResults)
                {
                    if (r.gameObject != null)
                    {
                        var thisTransform = r.gameObject.transform;
                        // Because break ends the loop at the first hit under these panels, a
                        // dimension lying behind them can never clear the flag.
                        if (thisTransform.IsChildOf(screenKeyboard.transform)
                            || thisTransform.IsChildOf(tbParent)
                            || (settings.isOpen && thisTransform.IsChildOf(settings.viewTransform))) { break; }
                        if (DimensionObject.IsDimension(r.gameObject))
                        {
                            input.wasClickStartOverUI = false;
                            return;
                        }
                    }
                }
            }
        }
    }
}
