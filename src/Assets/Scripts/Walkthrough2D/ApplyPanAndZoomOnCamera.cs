using UnityEngine;

namespace Walkthrough2D
{
	public class ApplyPanAndZoomOnCamera : IUpdateWalkthrough2D
	{
		private W2DStructure data;

		private ZoomPanState zoom {
			get {
				return data.zoomPanState;
			}
		}

		private Camera camera {
			get {
				return data.camera.unityCamera;
			}
		}

		private bool oskIsShowing;
		private Vector3 prevPosition;
		private float keyboardHeight;
		private float prevOrthoSize;

		public static event CameraSizeChange cameraSizeChange;

		public delegate void CameraSizeChange();

		public void Update(W2DStructure structure)
		{
			data = structure;
			if (IsTransitioning())
			{
				zoom.StopZoomOffset();
				return;
			}

			ApplyOSKPan();
			ApplyPanning();
			ApplyGradualZoom();                 // Gradual zoom on camera orthographic size
			ApplyPinchZoom();                   // Pinch Zoom on camera orthographic size
			ApplyPinchZoomRelease();
			CheckZoomPinchVelocityStop();       // Pinch Zoom velocity check
		}

		private bool IsTransitioning()
		{
			var sketchData = data as Sketch.SketchStructure;
			return sketchData != null && sketchData.isTransitioning;
		}

		/// <summary>
		/// Applies the pan offset on camera.
		/// </summary>
		private void ApplyPanning()
		{
			var pan = Vector3.zero;
			pan.x += zoom.panOffset.x;
			pan.z += zoom.panOffset.y;
			camera.transform.position += pan;
			zoom.StopPanOffset();
		}

		private void ApplyOSKPan()
		{
			var cameraController = CameraController.self;
			if (cameraController.onScreenKeyboard.isActive)
			{
				if (cameraController.onScreenKeyboard == null || cameraController.onScreenKeyboard.focus == null)
				{
					return;
				}
				else
				{
					if (!oskIsShowing)
					{
						keyboardHeight = UIHelper.GetKeyboardHeight();
						Utils.CallMethodNextFrame(ChangeCameraPosition);
						oskIsShowing = true;
					}
					return;
				}
			}
			else if (oskIsShowing)
			{
				camera.transform.position = prevPosition;
				oskIsShowing = false;
			}
		}

		private void ChangeCameraPosition()
		{
			var cameraController = MainSystem.shared;
			if (cameraController.onScreenKeyboard.focus == null)
			{
				return; //stop from setting camera position if keyboard was disabled before camera position was updated
			}
			var keyboardShift = cameraController.onScreenKeyboard.focus.preferredHeight;
			var focusWorldPosition = cameraController.onScreenKeyboard.focus.transform.position;
			var currentPosition = camera.transform.position;
			var keyboardWorldPos = Vector3.zero;
			prevPosition = currentPosition;
			if (focusWorldPosition.y < keyboardHeight)
			{
				keyboardWorldPos.y = keyboardHeight + keyboardShift;
				//convert screen to world coordinates
				var focusWorldPos = data.camera.unityCamera.ScreenToWorldPoint(focusWorldPosition);
				var keyboardWorld = data.camera.unityCamera.ScreenToWorldPoint(keyboardWorldPos);
				var zDiff = focusWorldPos.z - keyboardWorld.z;
				currentPosition.z += zDiff;
				camera.transform.position = currentPosition;
			}
		}

		/// <summary>
		/// Applies the gradual zoom. Using linear interpolation with factor of 0.25 per after every
		/// update to have a gradual zoom result
		/// </summary>
		private void ApplyGradualZoom()
		{
			if (QueuedPopupViews.isActive)
			{
				return;
			}
			var factor = 0.75f;
			var lerpedZoom = Mathf.Lerp(0, zoom.zoomOffset, 0.25f);
			zoom.zoomOffset = Mathf.Lerp(0, zoom.zoomOffset, factor);
			camera.orthographicSize += lerpedZoom;
			camera.orthographicSize = Mathf.Max(camera.orthographicSize, 1.0f); // min size of 1

			if (prevOrthoSize != camera.orthographicSize)
			{
				OnCameraChangeSize();
			}

			if (Mathf.Abs(zoom.zoomOffset) < 0.01f)
			{
				zoom.StopZoomOffset();
			}
			prevOrthoSize = camera.orthographicSize;
		}

		/// <summary>
		/// Applies the pinch zoom, easing the camera size and position.
		/// </summary>
		private void ApplyPinchZoom()
		{
			if (zoom.onPinch)
			{
				float easePerc = zoom.panEaseCurrentTime / 0.1f;
				var zEasePerc = zoom.zoomEaseCurrentTime / 0.1f;

				if (zEasePerc < 1.0f)
				{
					zoom.zoomEaseCurrentTime += Time.deltaTime;
					zEasePerc = Mathf.Clamp01(zoom.zoomEaseCurrentTime / 0.1f);
					camera.orthographicSize = Mathf.Lerp(zoom.onPinchZoom, zoom.pinchTargetZoom, zEasePerc);

					if (easePerc >= 1.0f)
					{
						camera.transform.position = Vector3.Lerp(zoom.onPinchPosition, zoom.pinchTargetPosition, zEasePerc);
					}

					zoom.currentZoom = camera.orthographicSize;
					OnCameraChangeSize();
				}

				if (easePerc < 1.0f)
				{
					zoom.panEaseCurrentTime += Time.deltaTime;
					easePerc = Mathf.Clamp01(zoom.panEaseCurrentTime / 0.1f);
					camera.transform.position = Vector3.Lerp(zoom.onPinchPosition, zoom.pinchTargetPosition, easePerc);
				}
			}
		}

		void ApplyPinchZoomRelease()
		{
		}

		/// <summary>
		/// Checks the zoom pinch velocity stop. This will make sure that the zoom
		/// will end when the current zoom is less than 1
		/// </summary>
		void CheckZoomPinchVelocityStop()
		{
			if (Mathf.Abs(zoom.pinchZoomVelocity) > 0.0f && zoom.currentZoom < 1.0f)
			{
				camera.orthographicSize = 1.0f;
				zoom.pinchZoomVelocity = 0;
			}
		}

		/// <summary>
		/// Updates the velocity deceleration.
		/// </summary>
		/// <returns>The velocity deceleration.</returns>
		/// <param name="velocity">Velocity.</param>
		/// <param name="deccelRate">Deccel rate.</param>
		private Vector3 UpdateVelocityDeceleration(Vector3 velocity, float deccelRate)
		{
			deccelRate = Mathf.Max(deccelRate, 0.0f);
			velocity *= Mathf.Pow(deccelRate, Time.deltaTime);
			return velocity;
		}

		/// <summary>
		/// Updates the speed deceleration.
		/// </summary>
		/// <returns>The speed deceleration.</returns>
		/// <param name="speed">Speed.</param>
		/// <param name="deccelRate">Deccel rate.</param>
		private float UpdateSpeedDecceleration(float speed, float deccelRate)
		{
			deccelRate = Mathf.Max(deccelRate, 0.0f);
			speed *= Mathf.Pow(deccelRate, Time.deltaTime);
			return speed;
		}

		private void OnCameraChangeSize()
		{
			if (cameraSizeChange != null)
			{
				cameraSizeChange();
			}
		}
	}
}
