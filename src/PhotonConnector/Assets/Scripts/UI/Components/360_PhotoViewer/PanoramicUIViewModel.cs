/*
 * Drives the 360-degree photo controls on a page: it shows a button that opens the full panoramic
 * view for 360 photos, shows a tutorial overlay until the user dismisses it, and renders small
 * icons from panoramic textures. The constructor hides the tutorial, makes the sphere layer
 * visible only to the panoramic camera and records default sizes that Resize scales. ViewOn is
 * called for each photo shown, and CloseView when the page closes.
 */
using UnityEngine.UI.Extensions;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;
using UnityEngine.Events;

public class PanoramicUIViewModel
{
	[System.Serializable]
	public class UIElements
	{
		[Tooltip("Sphere Gameobject containing the renderer that holds the 360texture")]
		[SerializeField]
		internal Renderer panoramicRenderer;

		[Tooltip("Button shown on the RoomView which will activate 360 control when clicked")]
		[SerializeField]
		internal APEXButton button360;

		[Tooltip("Camera projecting a 360 degrees view")]
		[SerializeField]
		internal Camera panoramicCamera;
		
		[Header("Tutorial Related References")]
		[SerializeField]
		internal Text   tutorial360;
		[SerializeField]
		internal Image  tutorialBG;
		[SerializeField]
		internal Image  tutorialIcon;

		[SerializeField]
		internal FullPanoUIViewModel fullView;

		public ScenePhotoReader photoDownloader;
		
	}

	private UIElements elements;

	const string ON_FIRST_OPEN_360 = "ON_FIRST_OPEN_360";
	/// <summary>
	/// Static, so it is shared by every instance and is reloaded from PlayerPrefs each time one is
	/// constructed.
	/// </summary>
	static bool onFirstOpen;
	bool isViewingTut;

	Vector2 button360DefaultSize;
	float tutDefaultFontSize;
	Vector2 tutIconDefaultSize;

	const int CAPTURE_WIDTH  = 512;
	const int CAPTURE_HEIGHT = 256;

	public PanoramicUIViewModel(UIElements element)
	{
		elements = element;

		if(elements.fullView != null)
		{
			elements.fullView.SetPanoramicElements(elements);
		}

		ShowQuickTutorial(false);

		// A missing key reads as 1, so the tutorial is armed until AnimateHideTutorial stores 0.
		onFirstOpen = PlayerPrefs.GetInt(ON_FIRST_OPEN_360, 1) != 0;

		SetupCameraViews();
		SetupButton360();
		
		element.tutorial360.text = "Click this icon to see the photo from all angles.";
		tutDefaultFontSize       = element.tutorial360.fontSize;
		tutIconDefaultSize       = (element.tutorialIcon.transform as RectTransform).sizeDelta;
		
	}

	void SetupButton360()
	{
		APEXButton button_360 = elements.button360;
		// The parent's size is stored because Resize scales the parent, not the button itself.
		button360DefaultSize  = (button_360.transform.parent as RectTransform).sizeDelta;

		button_360.BindSelectableColor();
		button_360.RemoveNavigationMode();

		var col = ColorBlock.defaultColorBlock;
		col.BindOutlineColorBlock();

		var nicer = button_360.transform.parent.GetComponent<NicerOutline>();
		APEXButton.ListenButtonStateForOutline(button_360,col,nicer);
		
	}

	/// <summary>
	/// Changes the pivot without moving the rect on screen by shifting localPosition by the pivot
	/// change times the size: a 100x50 rect going from pivot (0.5,0.5) to (1,0) has a delta of
	/// (-0.5,0.5), so localPosition moves by +50 in x and -25 in y.
	/// </summary>
	static void SetPivot(RectTransform rectTransform,Vector2 pivot)
	{
		if(rectTransform == null)
        {
			return;
        }

		Vector2 size = rectTransform.rect.size;           
		Vector2 deltaPivot = rectTransform.pivot - pivot; 
		Vector3 deltaPosition = new Vector3(deltaPivot.x * size.x, deltaPivot.y * size.y);
		rectTransform.pivot = pivot;
		rectTransform.localPosition -= deltaPosition;

	}
	void AnimateHideTutorial()
	{
		float duration  = .5f;
		var ease        = Ease.InOutQuad;
		var elements    = this.elements;

		var trans  = elements.tutorialIcon.rectTransform;
		var target = elements.button360.transform.parent as RectTransform;

		// Matching pivots makes the position and size tweens line up the icon with the button's
		// parent rect.
		SetPivot(trans, target.pivot);
		
		trans.DOMove(target.position,duration)
			.SetEase(ease)
			.OnComplete(() => {
				ShowQuickTutorial(false);
				PlayerPrefs.SetInt(ON_FIRST_OPEN_360, 0);
			});

		trans
		.DOSizeDelta(target.sizeDelta,duration)
		.SetEase(ease);

		elements.tutorialBG
		.DOFade(0f,duration*.75f)
		.SetEase(ease);

		elements.tutorial360
		.DOFade(0f,duration*.75f)
		.SetEase(ease);
	}

	/// <summary>
	/// If the view closes while the tutorial is still showing, the flag is re-armed so the next 360
	/// photo shows the tutorial again.
	/// </summary>
	void RetainViewTutState()
	{
		if(isViewingTut)
		{
			onFirstOpen = true;
		}
		isViewingTut = false;
	}
	public void CloseView()
	{
		RetainViewTutState();
		ShowQuickTutorial(false);
	}

	void SetupCameraViews()
	{
		var cams = GameObject.FindObjectsOfType<Camera>();
		foreach(var cam in cams)
		{
			if(cam == elements.panoramicCamera)
			{
				cam.cullingMask = UnityLayer.Sphere360Mask;
			}
			else
            {
				// Clears only the sphere bit and keeps the other layers of these cameras.
				cam.cullingMask &= ~UnityLayer.Sphere360Mask;
            }
		}
	}
	void ShowQuickTutorial(bool state)
	{
		var el = elements;
		isViewingTut = state;
		el.tutorial360.gameObject.SetActive(state);
		el.tutorialBG.gameObject.SetActive(state);
		el.tutorialBG.GetComponent<Button>().interactable = state;
		el.tutorialIcon.gameObject.SetActive(state);
	}

	void ActivatePhotoTapListener()
	{
		elements.tutorialBG.GetComponent<Button>().onClick.AddListener(AnimateHideTutorial);
	}
	/// <summary>
	/// Renders the sphere with the given texture into a 512x256 target and copies it into a new
	/// Texture2D. The previous active RenderTexture and the camera's target are restored. The
	/// material's main texture stays set to texture360.
	/// </summary>
	public static Texture2D Capture360TextureIcon(Texture2D texture360,UIElements elements)
	{
		var renderTexture = new RenderTexture(CAPTURE_WIDTH,CAPTURE_HEIGHT,24,RenderTextureFormat.ARGB32);
		var camera = elements.panoramicCamera;
		elements.panoramicRenderer.sharedMaterial.mainTexture = texture360;
		camera.targetTexture = renderTexture;
		camera.Render();

		int width   = renderTexture.width;
		int height  = renderTexture.height;
		var file    = new Texture2D(width, height);

		var previousActive = RenderTexture.active;
		RenderTexture.active = renderTexture;
		file.ReadPixels(new Rect(0.0f,0.0f,width,height),0,0);
		file.Apply();
		camera.targetTexture = null;
		RenderTexture.active = previousActive;
		renderTexture.Release();
		UnityEngine.Object.Destroy(renderTexture);

		return file;
	}
	public void ViewOn(PhotoNode photoNode,RectTransform pageRectTransform)
	{
		bool is360 = photoNode.PhotoType == PhotoNode.TYPE.JPG_360;
		// The first 360 photo uses up the flag, so later photos in the session do not show the
		// tutorial.
		if(is360 && onFirstOpen)
		{
			onFirstOpen = false;
			ShowQuickTutorial(true);
			ActivatePhotoTapListener();

		}

		// Hides any overlay for this photo unless the tutorial is currently being shown.
		if(!isViewingTut)
		{
			ShowQuickTutorial(false);
		}

		elements.button360.gameObject.SetActive(is360);

		// Removing the old listeners makes a click open only the current photo.
		elements.button360.onClick.RemoveAllListeners();
		elements.button360.onClick.AddListener(()=>
		{
			elements.fullView.Open(photoNode);
		});

	}
	public void Resize(float factor)
	{
	   (elements.button360.transform.parent as RectTransform).sizeDelta = button360DefaultSize *  factor;
	   (elements.tutorialIcon.transform as RectTransform).sizeDelta     = tutIconDefaultSize     * factor;
	   // The cast truncates, e.g. 14 * 1.3 = 18.2 gives 18.
	   elements.tutorial360.fontSize                                    =  (int)(tutDefaultFontSize * factor);
	}
}
