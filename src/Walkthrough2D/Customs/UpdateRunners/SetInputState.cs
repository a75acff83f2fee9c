/*
 * Each frame, fills the structure's shared InputState from ApexTouch, the scroll axis and the
 * event system, for later runners to read. While a pinch is in progress the whole update is
 * skipped, so the previous frame's values remain.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Walkthrough2D
{
    public class SetInputState : IUpdateWalkthrough2D
    {
        InputState state;
        public void Update(W2DStructure structure)
        {
            var isOverUI = CameraController.self.IsOverUI();

            if (structure.zoomPanState.onPinch) { return; }
            state = structure.input;
            state.rawMouseScroll = Input.GetAxis("Mouse ScrollWheel");
            if (state.pointer == null) { state.pointer = new PointerEventData(EventSystem.current); }
            // didDrag and wasClickStartOverUI carry over across frames while a click cycle is
            // active, and are reset only outside one.
            if (!state.clickCycleActive)
            {
                state.didDrag = false;
                state.wasClickStartOverUI = false;
            }
            state.wasClickDownOverUI = false;
            state.wasClickUpOverUI = false;
            state.clickStart = ApexTouch.touchBegan;
            state.clickEnd = ApexTouch.touchEnded;
            state.clickDown = ApexTouch.IsTouching();
            state.clickCurrentScreenPosition = ApexTouch.touchPos;
            // The over-UI result and the raycast hits are captured once, when the click starts;
            // OverrideClickOverUI reads them later.
            if (state.clickStart)
            {
                state.clickDownTime = 0;
                state.wasClickStartOverUI = isOverUI;
                state.clickStartRaycastResults = EventSystem.current.RaycastAll(null);
                state.clickStartScreenPosition = ApexTouch.prevTouchPos;
            }
            if (state.clickDown)
            {
                state.clickDownTime += Time.deltaTime;
                state.wasClickDownOverUI = isOverUI;
                state.deltaScreenPosition = ApexTouch.deltaPos;
                state.clickCurrentWorldPosition = InputStateExtension.GetWorldClickPosition(structure, state.clickCurrentScreenPosition);
                // The world delta is the current touch's world position minus the previous touch's
                // world position, both worked out through the same projection.
                state.deltaWorldPosition = state.clickCurrentWorldPosition - InputStateExtension.GetWorldClickPosition(structure, ApexTouch.prevTouchPos);
                // The |= keeps didDrag true for the rest of the click once any frame has detected
                // a drag.
                state.didDrag |= state.isDragging || state.isDeltaFromStartDrag;
            }
            if (state.clickEnd)
            {
                state.wasClickUpOverUI = isOverUI;
                state.clickUpScreenPosition = ApexTouch.touchPos;
            }

            state.onMultiSelectKey = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }
    }
}
