using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D;

// The bar at the bottom of the screen: the minimap toggle, the wall view toggle, the name of the room the camera
// stands in, the area holder (narrowed while the settings panel is open) and the move arrows, which call their
// listener every frame while held.
public class BottomUIController : MonoBehaviour
{
	private static BottomUIController _instance;

	[SerializeField]
	private APEXToggle minimapToggle;
	[SerializeField]
	private WallToggleViewModel wallToggleView;
	[SerializeField]
	private RectTransform areaHolder;
	[SerializeField]
	private Text roomNameText;
	[SerializeField]
	private RectTransform moveArrows;
	[SerializeField]
	private ContinuousButton leftArrow, rightArrow, forwardArrow, downwardArrow;

	private CanvasGroup _canvasGroup;
	private IMoveArrowPressed _moveListener;

	public WallToggleViewModel WallToggleView
	{
		get { return wallToggleView ?? (wallToggleView = GetComponentInChildren<WallToggleViewModel>(true)); }
	}

	private CanvasGroup canvasGroup
	{
		get { return _canvasGroup ?? (_canvasGroup = UIHelper.AddOrGet<CanvasGroup>(gameObject)); }
	}

	private void Awake()
	{
		_instance = this;
	}

	private void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
	}

	private void Update()
	{
		if (_moveListener == null || !canvasGroup.interactable)
			return;
		if (IsPressing(leftArrow))
			_moveListener.OnLeftPressed();
		if (IsPressing(rightArrow))
			_moveListener.OnRightPressed();
		if (IsPressing(forwardArrow))
			_moveListener.OnForwardPressed();
		if (IsPressing(downwardArrow))
			_moveListener.OnDownwardPressed();
	}

	private static bool IsPressing(ContinuousButton button)
	{
		return button != null && button.isActiveAndEnabled && button.isPressing;
	}

	public void Show(bool flag)
	{
		canvasGroup.alpha = flag ? 1f : 0f;
		canvasGroup.blocksRaycasts = flag;
	}

	public void SetInteractable(bool flag)
	{
		canvasGroup.interactable = flag;
	}

	public void SetMinimapToggleValueNoListener(bool flag)
	{
		if (minimapToggle != null)
			minimapToggle.SetIsOnWithoutNotify(flag);
	}

	public void SetMinimapVisibility(bool flag)
	{
		if (minimapToggle != null)
			minimapToggle.gameObject.SetActive(flag);
	}

	// Leaves the right side of the area holder free (size.x pixels), e.g. for the settings panel.
	public static void SetAreaHolderWidth(Vector2 size)
	{
		if (_instance == null)
			_instance = FindObjectOfType<BottomUIController>();
		if (_instance == null || _instance.areaHolder == null)
			return;
		_instance.areaHolder.offsetMax = new Vector2(-size.x, _instance.areaHolder.offsetMax.y);
	}

	// Called in walk mode only, so the walking arrows are back too.
	public void ShowRoom(ArchRoom room)
	{
		if (moveArrows != null)
			moveArrows.gameObject.SetActive(true);
		if (roomNameText == null)
			return;
		roomNameText.text = room != null ? room.roomName : string.Empty;
		roomNameText.gameObject.SetActive(room != null);
	}

	public void ListenToMovePress(CameraController cameraController)
	{
		_moveListener = cameraController;
	}

	// Aerial view has no minimap, room name nor walking arrows.
	public void CloseFromAerialState()
	{
		SetMinimapToggleValueNoListener(false);
		ShowRoom(null);
		if (moveArrows != null)
			moveArrows.gameObject.SetActive(false);
	}
}
