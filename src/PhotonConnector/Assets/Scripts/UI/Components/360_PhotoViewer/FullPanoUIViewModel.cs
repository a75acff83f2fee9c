/*
 * Open asks the photo downloader held in the panoramic elements for the 360° texture, and the
 * callback puts it on the sphere's shared material, turns the camera back to straight ahead,
 * enables the panoramic camera and shows this object. SetPanoramicElements must run before Open,
 * which does nothing without elements. While the object is active, Update turns the camera as the
 * mouse drags.
 */
using UnityEngine;

/// <summary>
/// Full view of a 360° room photo: the photo is put on the panoramic sphere and seen through the panoramic camera,
/// which the user turns by dragging. The close button hides the view again.
/// </summary>
public class FullPanoUIViewModel : MonoBehaviour
{
	[SerializeField]
	private APEXButton closeButton;

	[Tooltip("Degrees turned per pixel dragged")]
	[SerializeField]
	private float dragSpeed = 0.2f;

	private PanoramicUIViewModel.UIElements elements;
	private Vector3 lastMousePosition;
	private float yaw, pitch;

	void Awake()
	{
		if (closeButton != null)
		{
			closeButton.onClick.AddListener(Close);
		}
	}

	public void SetPanoramicElements(PanoramicUIViewModel.UIElements panoramicElements)
	{
		elements = panoramicElements;
	}

	public void Open(PhotoNode photoNode)
	{
		if (elements == null || elements.photoDownloader == null)
		{
			return;
		}
		elements.photoDownloader.Request360Texture(photoNode, OnPhotoLoaded);
	}

	void OnPhotoLoaded(bool success, Texture2D texture)
	{
		if (!success || texture == null)
		{
			NotificationController.ShowWithInfoIcon("Unable to load the 360° photo", 2f);
			return;
		}
		elements.panoramicRenderer.sharedMaterial.mainTexture = texture;
		// Yaw and pitch restart at zero together with the rotation, so the next drag starts from
		// straight ahead.
		yaw = pitch = 0f;
		elements.panoramicCamera.transform.localRotation = Quaternion.identity;
		elements.panoramicCamera.enabled = true;
		gameObject.SetActive(true);
	}

	void Close()
	{
		if (elements != null)
		{
			elements.panoramicCamera.enabled = false;
		}
		gameObject.SetActive(false);
	}

	void Update()
	{
		if (elements == null)
		{
			return;
		}
		if (Input.GetMouseButtonDown(0))
		{
			// The press only records the starting point, so the first frame of a drag makes no
			// jump.
			lastMousePosition = Input.mousePosition;
		}
		else if (Input.GetMouseButton(0))
		{
			Vector3 delta = Input.mousePosition - lastMousePosition;
			lastMousePosition = Input.mousePosition;
			yaw -= delta.x * dragSpeed;
			// Yaw runs free while pitch stops at 85° up or down; e.g. a 100-pixel drag to the
			// right at dragSpeed 0.2 lowers yaw by 20°.
			pitch = Mathf.Clamp(pitch + delta.y * dragSpeed, -85f, 85f);
			elements.panoramicCamera.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
		}
	}
}
