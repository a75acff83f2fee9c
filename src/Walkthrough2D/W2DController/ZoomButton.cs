/*
 * Turns presses on the zoom in and zoom out buttons into zoom state on the structure. A new press
 * first sets a one-off zoom offset. Each further held frame then pushes the zoom velocity toward
 * the pressed direction. Releasing or clicking stops the zoom and resets the press state.
 * CreateOnParent must be followed by Init before Update reads the structure's camera.
 */
using UnityEngine;

namespace Walkthrough2D
{
	public class ZoomButton : MonoBehaviour
	{
		[SerializeField] APEXButton zoomIn = null;
		ContinuousButton zoomInContinuous = null;
		[SerializeField] APEXButton zoomOut = null;
		ContinuousButton zoomOutContinuous = null;

		private W2DStructure structure = null;

		// UI state check
		ContinuousButton currentPressed = null;
		bool isZoomOnceApplied = false;
		Camera entityCam => structure.camera.unityCamera;

		public static ZoomButton CreateOnParent(Transform parent)
		{
			var buttonGO = Instantiate(Resources.Load<GameObject>("UI/ZoomButtons"), parent);
			var zoomButton = buttonGO.GetComponent<ZoomButton>();
			// The continuous-press components sit on the same objects as the serialized buttons.
			zoomButton.zoomInContinuous = zoomButton.zoomIn.GetComponent<ContinuousButton>();
			zoomButton.zoomOutContinuous = zoomButton.zoomOut.GetComponent<ContinuousButton>();
			return zoomButton;
		}

		public void Init(W2DStructure structure)
		{
			this.structure = structure;
			this.isZoomOnceApplied = false;
			InitializeButton(zoomIn);
			InitializeButton(zoomOut);
		}

		private void InitializeButton(APEXButton button)
		{
			ApplyButtonTheme.ApplyButtonColor(button);
			button.onClick.RemoveAllListeners();
			// RemoveAllListeners first keeps repeated Init calls from stacking handlers.
			button.onClick.AddListener(ResetAndStop);
		}

		private void ResetAndStop()
		{
			Reset();
			Stop();
		}

		private void TryStopAndReset()
		{
			// Stop runs only after a press, so idle frames leave zoomPanState untouched.
			if (currentPressed != null)
				Stop();

			Reset();
		}

		private void Stop()
		{
			structure.zoomPanState.StopZoomOffset();
			structure.zoomPanState.ResetZoomVelocity();
		}

		private void Reset()
		{
			this.isZoomOnceApplied = false;
			this.currentPressed = null;
		}

		private void Update()
		{
			var zoom = ZoomPanState.ZOOM.NONE;

			// Zoom in wins if both buttons are held.
			if (zoomInContinuous.isPressing == true)
			{
				zoom = ZoomPanState.ZOOM.IN;
				currentPressed = zoomInContinuous;
			}
			else if (zoomOutContinuous.isPressing == true)
			{
				zoom = ZoomPanState.ZOOM.OUT;
				currentPressed = zoomOutContinuous;
			}
			else
			{
				TryStopAndReset();
			}

			if (currentPressed == null)
				return;

			if (!isZoomOnceApplied)
				ZoomOnce(zoom);
			else
				ZoomAccelerate(zoom);
		}

		private void ZoomOnce(ZoomPanState.ZOOM state)
		{
			// Get to the viewport position of offseted zoom position
			var zoomOffset = ZoomPanState.GetZoomViewOffset(entityCam, state, ZoomPanState.ZOOM_ONCE_MULTIPLIER);
			structure.zoomPanState.zoomOffset = zoomOffset;

			this.isZoomOnceApplied = true;
		}

		private void ZoomAccelerate(ZoomPanState.ZOOM state)
		{
			var velocity = structure.zoomPanState.zoomVelocity;
			// For a sign of 1, a velocity starting at 0 rises by 0.008333334 per frame and reaches
			// the 0.5 clamp after 60 held frames.
			velocity += 0.008333334f * ZoomPanState.GetStateSign(state);
			velocity = Mathf.Clamp(velocity, -0.5f, 0.5f);
			structure.zoomPanState.zoomVelocity = velocity;
		}
	}
}
