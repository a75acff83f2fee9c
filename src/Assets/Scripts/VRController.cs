using System;
using UnityEngine;

/// <summary>
/// The VR (headset) mode of the walkthrough: whether it is on, the Cardboard settings,
/// and the gaze angles at which the VR moving and turning arrows sit.
/// </summary>
public class VRController : MonoBehaviour
{
	public bool useCardboardSDK = false;
	public Transform CardboardHeadTransform;
	public float vrMovingArrowAngle = 45f;		// pitch looking down at the moving arrows
	public float vrTurningArrowAngle = 30f;		// yaw either side to the turning arrows

	// Told before the mode changes, so IsVR() still gives the old mode
	public event Action<bool> OnSetVR;

	private bool isVR = false;

	public bool IsVR()
	{
		return isVR;
	}

	public void InitializeVR()
	{
		isVR = false;
		if (CardboardHeadTransform == null)
			CardboardHeadTransform = transform;		// no Cardboard head given: the head is this camera
	}

	public void SetVR(bool on)
	{
		if (OnSetVR != null)
			OnSetVR(on);
		isVR = on;
	}
}
