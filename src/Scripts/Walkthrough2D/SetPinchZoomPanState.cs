/*
 * Each frame, turns two-finger touch input into pinch targets on the shared ZoomPanState. When a
 * second touch begins, it records the world point under the finger midpoint and the camera's size
 * and position, then sets onPinch. While both touches stay and one moves, the gesture counts as a
 * pan (both fingers moving almost parallel with little change in separation) or else a zoom. It
 * then writes pinchTargetPosition, and for a zoom also pinchTargetZoom. Once two touches are gone,
 * a timer runs; past STOP_PINCH_DURATION it calls StopPinch and, if one touch remains, restarts
 * the input click cycle.
 */
using UnityEngine;

namespace Walkthrough2D
{
	public class SetPinchZoomPanState : IUpdateWalkthrough2D
	{
		/// <summary>
		/// World point under the finger midpoint when the pinch starts; SetPinchTargetPosition
		/// keeps this point under the current midpoint.
		/// </summary>
		private Vector2 initialScreenMidPoint = Vector2.zero;

		private W2DStructure _structure;
		private ZoomPanState _zoomPanState;
		private Camera _camera;

		public const float PINCH_CM_TOLERANCE = 0.001f;
		public const float PAN_ZOOM_CM_TOLERANCE = 0.015000001f;
		public const float STOP_PINCH_DURATION = 0.1f;
		/// <summary>
		/// Angle tolerance passed to Utils.AlmostParallel when comparing the two touch deltas.
		/// </summary>
		public const float MIN_PINCH_ANGLE_THRESHOLD = 37.5f;

		/// <summary>
		/// Pixels the finger separation shrank over the last frame: positive when the fingers
		/// closed (zoom out), negative when they spread (zoom in); CheckPostPinch clears it.
		/// </summary>
		private float touchSeparationChange = 0;
		private float stopPinchCurrentTime = 0;
		private bool wasOnPinch = false;
		private bool called = false;

		private bool onPostPinchReady
		{
			get { return stopPinchCurrentTime > STOP_PINCH_DURATION; }
		}

		private bool hasTwoTouches
		{
			get { return ApexTouch.numTouches == 2; }
		}

		private bool touchZeroMoved
		{
			get { return ScalarConversion.PixelsToCentimeters(Mathf.Abs(ApexTouch.deltaPos.magnitude)) >
			             PINCH_CM_TOLERANCE; }
		}

		private bool touchOneMoved
		{
			get
			{
				return ScalarConversion.PixelsToCentimeters(Mathf.Abs(ApexTouch.deltaPos2.magnitude)) >
				       PINCH_CM_TOLERANCE;
			}
		}

		private Vector2 cameraPosition
		{
			get { return _camera.transform.position.To2D(); }
		}

		private float cameraScale
		{
			// World units per pixel, since orthographicSize is half the view height. For example,
			// size 5 on a 1000 px screen gives 0.01.
			get { return _camera.orthographicSize / (Screen.height / 2f); }
		}

		/// <summary>
		/// Finger midpoint in pixels relative to screen centre: touches at (100,200) and (300,400)
		/// on an 800x600 screen give (-200,0).
		/// </summary>
		private Vector2 midPoint
		{
			get
			{
				return new Vector2((ApexTouch.touchPos.x + ApexTouch.touchPos2.x) / 2
				                   - (Screen.width / 2), (ApexTouch.touchPos.y + ApexTouch.touchPos2.y) / 2 - (Screen.height / 2));
			}
		}

		private bool wasTwoTouchesPan = false;

		/// <summary>
		/// The step order matters: a pinch must start before it can be timed, stopped or updated in
		/// the same frame.
		/// </summary>
		public void Update(W2DStructure structure)
		{
			_structure = structure;
			_zoomPanState = structure.zoomPanState;
			_camera = structure.camera.unityCamera;

			InitializePinch();

			UpdateTimeForStopPinch();

			CheckPostPinch();

			UpdatePinch();

			UpdateZoomState();
		}

		private void UpdateTimeForStopPinch()
		{
			// Counts only while a pinch is active and the touch count is not two.
			if (_zoomPanState.onPinch && !hasTwoTouches)
			{
				stopPinchCurrentTime += Time.deltaTime;
				ResetInputStateIfActive();
			}
		}

		private void CheckPostPinch()
		{
			if (!onPostPinchReady) return;

			_zoomPanState.StopPinch();

			if (ApexTouch.numTouches == 1)
			{
				ForceInputStateStart();
			}

			stopPinchCurrentTime = 0;
			touchSeparationChange = 0;
			wasTwoTouchesPan = false;
		}

		private void InitializePinch()
		{
			if (!hasTwoTouches || _zoomPanState.onPinch) return;
			if (!ApexTouch.touchBegan && !ApexTouch.touchBegan2)return;

			// Camera position plus the midpoint offset scaled to world units; its two components
			// are later written into x and z of pinchTargetPosition.
			initialScreenMidPoint = cameraPosition + midPoint * cameraScale;

			_zoomPanState.StopPinchVelocities();
			// Current and target zoom both start at the camera size, so later ratios divide from
			// this value.
			_zoomPanState.onPinchZoom = _zoomPanState.pinchTargetZoom = _camera.orthographicSize;
			_zoomPanState.onPinchPosition = _zoomPanState.pinchTargetPosition = _camera.transform.position;

			_zoomPanState.zoomEaseCurrentTime = 0f;
			_zoomPanState.panEaseCurrentTime = 0f;
			stopPinchCurrentTime = 0f;
			wasTwoTouchesPan = false;

			ResetInputStateIfActive();

			_zoomPanState.onPinch = true;
		}

		private void UpdatePinch()
		{
			if (!hasTwoTouches) return;
			if (ApexTouch.touchEnded || ApexTouch.touchEnded) return;

			// On a frame where either touch began, touchSeparationChange keeps its earlier value.
			if (!ApexTouch.touchBegan && !ApexTouch.touchBegan2)
			{
				UpdateTouchSeparationChange();
			}

			// Pan or Zoom Stuff
			if (this.touchOneMoved || this.touchZeroMoved)
			{
				wasTwoTouchesPan = IsTwoTouchesPan(MIN_PINCH_ANGLE_THRESHOLD);

				SetPinchTargetPosition();
				if (!wasTwoTouchesPan)
				{
					// For a zoom, the pan ease time is set to STOP_PINCH_DURATION and the zoom
					// ease restarts; a pan restarts only the pan ease.
					_zoomPanState.panEaseCurrentTime = STOP_PINCH_DURATION;
					_zoomPanState.zoomEaseCurrentTime = 0f;
					AddPinchTargetZoom();
				}
				else
				{
					_zoomPanState.panEaseCurrentTime = 0f;
				}
			}
		}

		private void UpdateTouchSeparationChange()
		{
			var beforeDistance = (ApexTouch.prevTouchPos2 - ApexTouch.prevTouchPos).magnitude;
			var afterDistance = (ApexTouch.touchPos2 - ApexTouch.touchPos).magnitude;
			touchSeparationChange = beforeDistance - afterDistance;
		}

		private void UpdateZoomState()
		{
			this._zoomPanState.zoomState = GetZoomStateByTouchSeparationChange();
		}

		private ZoomPanState.ZOOM GetZoomStateByTouchSeparationChange()
		{
			if (touchSeparationChange == 0f)
			{
				return ZoomPanState.ZOOM.NONE;
			}

			return touchSeparationChange < 0 ? ZoomPanState.ZOOM.IN : ZoomPanState.ZOOM.OUT;
		}

		private void SetPinchTargetPosition()
		{
			_zoomPanState.onPinchPosition = _camera.transform.position;
			// Keeps the starting world point under the fingers. Moving the midpoint 100 px right
			// at 0.01 units/px shifts the target x by -1; camera height is kept.
			_zoomPanState.pinchTargetPosition = new Vector3(initialScreenMidPoint.x - midPoint.x * cameraScale,
				_camera.transform.position.y, initialScreenMidPoint.y - midPoint.y * cameraScale);
		}

		private void AddPinchTargetZoom()
		{
			var bDistance = (ApexTouch.prevTouchPos2 - ApexTouch.prevTouchPos).magnitude;
			var aDistance = (ApexTouch.touchPos2 - ApexTouch.touchPos).magnitude;
			
			_zoomPanState.onPinchZoom = _camera.orthographicSize;
			// A zero distance would make the ratio zero or infinite, so that frame is skipped.
			if (aDistance != 0 && bDistance != 0)
			{
				// Scales the target, not the current size: fingers going from 100 px to 200 px
				// apart divide the target by 2, e.g. 8 becomes 4.
				_zoomPanState.pinchTargetZoom /= aDistance / bDistance;
			}

			_zoomPanState.pinchTargetZoom = Mathf.Max(_zoomPanState.pinchTargetZoom, ZoomPanState.MIN_ORTHO_SIZE);
		}

		private void ResetInputStateIfActive()
		{
			var input = _structure.input;
			// Only resets when a click cycle is running.
			if (!input.clickCycleActive) return;
			input.Reset();
		}

		private void ForceInputStateStart()
		{
			_structure.input.ForceStart();
		}

		private bool IsTwoTouchesPan(float eps  = MIN_PINCH_ANGLE_THRESHOLD)
		{
			// A pan needs both touches moved, near-parallel deltas and a separation change under
			// PAN_ZOOM_CM_TOLERANCE.
			return touchZeroMoved && touchOneMoved &&
			       Utils.AlmostParallel(ApexTouch.deltaPos, ApexTouch.deltaPos2, eps) &&
			       Mathf.Abs(ScalarConversion.PixelsToCentimeters(touchSeparationChange)) < PAN_ZOOM_CM_TOLERANCE;
		}
	}
}
