using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Walkthrough2D
{
    /// <summary>
    /// Pointer (mouse or touch) state of a 2D view for the current frame, filled by SetInputState.
    /// A click cycle runs from the frame the click starts to the frame it ends.
    /// </summary>
    public class InputState
    {
        /// <summary>Screen distance (pixels) past which a held click counts as a drag.</summary>
        const float DRAG_THRESHOLD = 10f;

        /// <summary>Seconds a click must be held to count as a long hold.</summary>
        const float LONG_HOLD_TIME = 0.5f;

        public PointerEventData pointer;
        public float rawMouseScroll;

        // Click flags of this frame
        public bool clickStart;
        public bool clickDown;
        public bool clickEnd;
        public bool didDrag;
        public bool onMultiSelectKey;

        // Whether the pointer was over the UI when the click started / is held / ended
        public bool wasClickStartOverUI;
        public bool wasClickDownOverUI;
        public bool wasClickUpOverUI;

        /// <summary>Seconds the click has been held.</summary>
        public float clickDownTime;

        public List<RaycastResult> clickStartRaycastResults;

        public Vector3 clickStartScreenPosition;
        public Vector2 clickCurrentScreenPosition;
        public Vector3 clickUpScreenPosition;
        public Vector3 clickStartPasteScreenPosition;
        public Vector2 deltaScreenPosition;

        public Vector3 clickCurrentWorldPosition;
        public Vector3 deltaWorldPosition;

        /// <summary>A click started, is held, or ended this frame.</summary>
        public bool clickCycleActive
        {
            get { return clickStart || clickDown || clickEnd; }
        }

        /// <summary>The current click cycle started over the UI.</summary>
        public bool clickCycleOverUI
        {
            get { return wasClickStartOverUI; }
        }

        /// <summary>A click started this frame, not over the UI.</summary>
        public bool isNonUIClickStart
        {
            get { return clickStart && !wasClickStartOverUI; }
        }

        /// <summary>The click ended this frame without having dragged.</summary>
        public bool clickEndNoDrag
        {
            get { return clickEnd && !didDrag; }
        }

        /// <summary>The held pointer moved past the drag threshold this frame.</summary>
        public bool isDragging
        {
            get { return clickDown && !clickStart && deltaScreenPosition.magnitude > DRAG_THRESHOLD; }
        }

        /// <summary>The held pointer is past the drag threshold from where the click started.</summary>
        public bool isDeltaFromStartDrag
        {
            get
            {
                Vector2 fromStart = clickCurrentScreenPosition - (Vector2)clickStartScreenPosition;
                return clickDown && fromStart.magnitude > DRAG_THRESHOLD;
            }
        }

        public bool isLongHold
        {
            get { return IsLongHold(LONG_HOLD_TIME); }
        }

        public bool IsLongHold(float holdTime)
        {
            return clickDown && clickDownTime >= holdTime;
        }

        /// <summary>
        /// Ends the current click cycle (e.g. when a pinch takes over).
        /// </summary>
        public void Reset()
        {
            clickStart = false;
            clickDown = false;
            clickEnd = false;
            didDrag = false;
            wasClickStartOverUI = false;
            wasClickDownOverUI = false;
            wasClickUpOverUI = false;
            clickDownTime = 0f;
            clickStartRaycastResults = null;
            deltaScreenPosition = Vector2.zero;
            deltaWorldPosition = Vector3.zero;
        }

        /// <summary>
        /// Starts a new click cycle at the current pointer position (e.g. one finger left after a pinch).
        /// </summary>
        public void ForceStart()
        {
            Reset();
            clickStart = true;
            clickDown = true;
            clickCurrentScreenPosition = ApexTouch.touchPos;
            clickStartScreenPosition = clickCurrentScreenPosition;
        }
    }
}
