using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    //this is not really a state pattern, basically we just need to manage the state of our zoom and pan to be interconnected
    public class ZoomPanState
    {
        public const float ZOOM_ONCE_MULTIPLIER = 0.25f;
        public const float MIN_ORTHO_SIZE = 1f;
        public const float PINCH_PAN_EASE_DURATION = 0.1f;
        public float zoomEaseCurrentTime = PINCH_PAN_EASE_DURATION;
        public float panEaseCurrentTime = PINCH_PAN_EASE_DURATION;

        public enum PAN { NONE, INPUT, EDGE }
        public PAN panState = PAN.NONE;

        public Vector2 panOffset = Vector2.zero;

        //this velocity is set once the user stopped scrolling from the wheel
        public float zoomVelocity = 0;

        private float _zoomOffset = 0;

        //this needs to be serialized so that mmcamera can use it
        public float currentZoom = 0;

        public enum ZOOM { NONE, IN, OUT }
        public ZOOM zoomState = ZOOM.NONE;

        public bool onPinch = false;
        public float onPinchZoom;
        public float pinchTargetZoom;
        public Vector3 onPinchPosition;
        public Vector3 pinchTargetPosition;
        public float pinchZoomVelocity;
        public Vector3 pinchVelocity;

        public bool isZooming => Mathf.Abs(_zoomOffset) > Mathf.Epsilon || hasPinchValues;

        private bool hasPinchValues => onPinch && (pinchTargetZoom != currentZoom || pinchZoomVelocity > 0);

        public float zoomOffset
        {
            get => _zoomOffset;
            set
            {
                _zoomOffset = value;
            }
        }

        public void StopZoomOffset()
        {
            zoomOffset = 0;
        }

        public void ResetZoomVelocity() => zoomVelocity = 0;

        public void StopPanOffset()
        {
            panOffset = Vector2.zero;
        }

        public void StopPinch()
        {
            StopPinchVelocities();
            onPinch = false;
        }

        internal void InitializePinch(MmCamera camera)
        {
            pinchTargetPosition = camera.GetTransform().position;
            pinchTargetZoom = camera.orthographicSize;
        }

        public void StopPinchVelocities()
        {
            pinchVelocity = Vector3.zero;
            pinchZoomVelocity = 0;
        }

        //calculates the difference between our view size and the target zoom multiplier
        public static float GetZoomViewOffset(Camera camera, ZOOM state, float multiplier)
        {
            var mult = GetStateSign(state);
            return camera.orthographicSize * multiplier * mult;
        }

        public static float GetStateSign(ZOOM state)
        {
            return state == ZOOM.IN ? -1 : 1;
        }

        public override string ToString()
        {
            return
                $"Pan State: {panState} -- Pan Offset: {panOffset} -- Zoom Velocity: {zoomVelocity} -- Zoom Offset: {zoomOffset} -- Current Zoom: {currentZoom}";
        }

        #region States

        public interface IState
        {
            bool CanUseZoomWheel();
            bool CanPanOnInput();
        }

        /// <summary>
        /// basically sequence
        /// None
        /// Zoom Moving
        /// Edge Pan
        /// Zoom Moving + Edge Pan
        /// None
        /// </summary>
        private class DefaultState : IState
        {
            public bool CanPanOnInput() => false;

            public bool CanUseZoomWheel() => false;
        }

        #endregion
    }
}
