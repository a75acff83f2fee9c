/*
 * Drives a room photo panel: a holder rect that switches between a minimized and an enlarged
 * template, containing a horizontal scroll snap of photo pages with pagination toggles and arrow
 * buttons. Awake caches child references and their starting sizes, registers this object as the
 * scroll snap's state and page listener, and builds a PanoramicUIViewModel; Start hides the
 * holder. PopulateRoomPhotos and PopulateRoomImages rebuild pages and toggles, destroying those
 * from the previous call. The size button flips currentState, then ResizeViewFromCurrentState
 * tweens the holder and scales the controls and panoramic view. Page changes pass the matching
 * PhotoNode and page rect to the panoramic view.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;
using UnityEngine.Events;

public class RoomUIViewModel : UIBehaviour,HorizontalScrollSnap.IStateChangeListener,
											  HorizontalScrollSnap.IPageChangeListener
{

	[SerializeField]
	RectTransform enlargedState;

	[SerializeField]
	RectTransform minimizedState;
	/// <summary>
	/// Points at one of the two template rects; compared by reference to choose ResizeFactor and
	/// the size button icon.
	/// </summary>
	RectTransform currentState;

	[SerializeField]
	APEXButton changeSizeButton;

	[SerializeField]
	RectTransform roomViewHolder;

	[SerializeField]
	[Space(10)]
	public PanoramicUIViewModel.UIElements panoramicElements;
	PanoramicUIViewModel panoramicViewHandler;

	/// <summary>
	/// Every page image and toggle made by PopulateRoomImages, so the next call can destroy them
	/// all.
	/// </summary>
	Queue<GameObject>  createdObject = new Queue<GameObject>();
    /// <summary>
    /// Index-aligned with roomPhotos when filled through PopulateRoomPhotos; OnPageChanged reads
    /// both with the same index.
    /// </summary>
    List<RectTransform> pages = new List<RectTransform>();

	[Header("Page Toggle")]
	[SerializeField]
	GameObject pageToggleTemplate;
	HorizontalScrollSnap horizontalScrollSnap;

	GameObject parentPagination;
	RectTransform paginationRectTf;
	/// <summary>
	/// Starting sizes cached in Awake; the resize methods scale these rather than the current size,
	/// so toggling twice gives 2x, not 4x.
	/// </summary>
	float defaultPaginationHeight;

	RectTransform nextArrow;
	RectTransform prevArrow;
	Vector2 defaultArrowSize;

	RectTransform minMaxRectTf;
	Vector2 defaultMinMaxSize;
	/// <summary>
	/// -1 means no page viewed yet, so the first OnPageChanged for any index goes through.
	/// </summary>
	int     currentPageIndex = -1;

	Color   pageContentNormal;
	Color   pageOutlineNormal;
	Color   pageContentSelected;
	Color   pageOutlineSelected;

	PhotoNode[] roomPhotos;

	protected override void Awake()
	{
		base.Awake();

		horizontalScrollSnap = roomViewHolder.GetComponentInChildren<HorizontalScrollSnap>(true);

		SetInitialState();

		SetupChangeSizeHandling();

		// Zeroes the enlarged template's horizontal offset before any resize reads it.
		Vector2 anchor = enlargedState.anchoredPosition;
		anchor.x = 0f;

		enlargedState.anchoredPosition = anchor;

		paginationRectTf   = horizontalScrollSnap.Pagination.transform as RectTransform;
		defaultPaginationHeight = paginationRectTf.sizeDelta.y;

		var nextRtf  = horizontalScrollSnap.NextButton.transform.parent as RectTransform;
		
		// The rects sized and shown are the parents of the scroll snap's buttons, not the buttons
		// themselves.
		nextArrow    = (RectTransform)horizontalScrollSnap.NextButton.transform.parent;
		prevArrow    = (RectTransform)horizontalScrollSnap.PrevButton.transform.parent;
		defaultArrowSize = nextRtf.sizeDelta;

		horizontalScrollSnap.SetItemStateListener(this);
		horizontalScrollSnap.SetPageChangeListener(this);

		minMaxRectTf = changeSizeButton.transform.parent as RectTransform;
		defaultMinMaxSize = minMaxRectTf.sizeDelta;

		panoramicViewHandler = new PanoramicUIViewModel(panoramicElements);

		BindTheme();
		
	}

	void BindTheme()
	{

		var btnPrev = horizontalScrollSnap.PrevButton.GetComponent<APEXButton>();
		var btnNext = horizontalScrollSnap.NextButton.GetComponent<APEXButton>();
		// One ColorBlock is shared by both arrows and the size button's outline.
		var col = ColorBlock.defaultColorBlock;
		col.BindOutlineColorBlock();

		btnPrev.BindSelectableColor();
		btnPrev.RemoveNavigationMode();
		APEXButton.ListenButtonStateForGraphics(btnPrev,col,prevArrow.GetComponent<Graphic>());

		btnNext.BindSelectableColor();
		btnNext.RemoveNavigationMode();
		APEXButton.ListenButtonStateForGraphics(btnNext,col,nextArrow.GetComponent<Graphic>());

		changeSizeButton.BindSelectableColor();
		changeSizeButton.RemoveNavigationMode();
		var nicer = changeSizeButton.transform.parent.GetComponent<NicerOutline>();
		APEXButton.ListenButtonStateForOutline(changeSizeButton,col,nicer);

		roomViewHolder.GetComponent<Image>().Bind_Get_MAIN_Background();

	    // Cached page colours are read later by the listeners that BindPageToggleTheme attaches to
	    // each page toggle.
	    pageContentNormal   = UIThemeBindExtension.Get_ROOM_PHOTO_PageControls();
		pageOutlineNormal   = UIThemeBindExtension.Get_ROOM_PHOTO_PageControlsOutline();
		pageContentSelected = UIThemeBindExtension.Get_ROOM_PHOTO_PageControlsSelected();
		pageOutlineSelected = UIThemeBindExtension.Get_ROOM_PHOTO_PageControlsSelectedOutline();

	}

	protected override void Start()
	{
		base.Start();
		// The holder stays hidden until Open is called.
		HolderStatus = false;
	}

	void SetInitialState()
    {
		// Pivot is not copied here; ResizeViewFromCurrentState sets it on the first Open.
		currentState = minimizedState;
		roomViewHolder.anchorMax = currentState.anchorMax;
		roomViewHolder.anchorMin = currentState.anchorMin;
		roomViewHolder.sizeDelta = currentState.sizeDelta;
		roomViewHolder.anchoredPosition = currentState.anchoredPosition;
	}


	public void OnChangeState(int item,bool isActive)
	{
		// Item 0 drives the next arrow and 1 the previous one; other values are ignored.
		if(item == 0)
		{
			nextArrow.gameObject.SetActive(isActive);
		}
		else if(item == 1)
		{
			prevArrow.gameObject.SetActive(isActive);
		}
	}
	public void OnPageChangesState(Toggle toggle, bool isSelected)
	{
		var apexToggle = toggle as APEXToggle;

		// The selected page gets the Pressed state, which BindPageToggleTheme's listener colours
		// the same as Highlighted.
		if (isSelected)
		{
			apexToggle.ForceStateUpdate(APEXSelectState.Pressed);
		}
		else
		{
			apexToggle.ForceStateUpdate(APEXSelectState.Normal);
		}

	}
	public void OnPageChanged(int index)
	{

		// A repeated notice for the same page does not reopen the panoramic view.
		if(currentPageIndex == index)
		{
			return;
		}

		// Indexes past roomPhotos are ignored, as when pages came from PopulateRoomImages alone
		// and roomPhotos is null.
		if(roomPhotos == null || roomPhotos.Length <= index)
		{
			return;
		}
		var photoNode = roomPhotos[index];

		var pageRectTransform = pages[index];

		panoramicViewHandler.ViewOn(photoNode,pageRectTransform);


		currentPageIndex = index;

	}

	public void PopulateRoomPhotos(PhotoNode[] photoNodes)
	{
		// Reset so the first page after repopulation is viewed even if its index matches the last
		// one.
		currentPageIndex = -1;
		roomPhotos = photoNodes;

		List<Sprite> sprites = new List<Sprite>();
		foreach(var photoNode in photoNodes)
		{
			// Each node's child named "sprite" supplies its page image; order is kept, so page i
			// matches roomPhotos[i].
			SpriteNode spriteNode = photoNode.FindChild<SpriteNode>("sprite");
			sprites.Add(spriteNode.sprite);
		}

		PopulateRoomImages(sprites.ToArray());

	}

	public void PopulateRoomImages(Sprite[] sprites)
	{

		while(createdObject.Count > 0)
		{
			// DestroyImmediate removes old pages and toggles at once, before new children are
			// added and SetupPaginationToggle runs.
			GameObject.DestroyImmediate(createdObject.Dequeue());
		}

		pages.Clear();
		parentPagination = parentPagination != null ? parentPagination : horizontalScrollSnap.Pagination;

		var toggleGroup   = parentPagination.GetComponent<ToggleGroup>();
		toggleGroup       = toggleGroup != null ? toggleGroup : parentPagination.AddComponent<ToggleGroup>();
		// Switch-off is disabled, so the user cannot turn off every page toggle.
		toggleGroup.allowSwitchOff = false;

		foreach (Sprite sprite in sprites)
		{
			var image = CreateImage(sprite);
			horizontalScrollSnap.AddChild(image);

			pages.Add(image.transform as RectTransform);

			GameObject toggle = Instantiate(pageToggleTemplate);
			toggle.transform.SetParent(parentPagination.transform);
			// Resets scale after reparenting under the pagination object.
			toggle.transform.localScale = Vector3.one;
			toggle.gameObject.SetActive(true);
		
			var aToggle = toggle.GetComponent<APEXToggle>();
			aToggle.group = toggleGroup;

			BindPageToggleTheme(aToggle);
			aToggle.RemoveNavigationMode();
			createdObject.Enqueue(image);
			createdObject.Enqueue(toggle);

		}

		// Runs after all toggles exist; the scroll snap then jumps to the first page without
		// animation.
		horizontalScrollSnap.SetupPaginationToggle();

		horizontalScrollSnap.GoToScreen(0, false);
	}

	void BindPageToggleTheme(APEXToggle toggle)
    {
		var col = ColorBlock.defaultColorBlock;

		// All Selectable tints are white, so visible colour comes only from the listener below.
		col.normalColor = col.highlightedColor = col.selectedColor = col.pressedColor = Color.white;
		toggle.colors = col;

		Graphic outline = toggle.targetGraphic;
		// The content graphic is the outline's first child.
		Graphic content = outline.transform.GetChild(0).GetComponent<Graphic>();

		toggle.AddListener((state) =>
		{
			if (state == APEXSelectState.Normal)
			{
				outline.color = pageOutlineNormal;
				content.color = pageContentNormal;
			}
			else if (state == APEXSelectState.Highlighted || state == APEXSelectState.Pressed)
			{
				outline.color = pageOutlineSelected;
				content.color = pageContentSelected;
			}
		});
	}

	public void Open(bool useCurrentState = false)
	{
		// Opens minimized unless the caller asks to keep the last state; passing 0 then resets to
		// and views page 0.
		if(!useCurrentState)
		{
			currentState = minimizedState;
		}

		HolderStatus = true;
		ResizeViewFromCurrentState(0);
	}
    public void Close()
    {
        panoramicViewHandler.CloseView();
        HolderStatus = false;
    }
    bool HolderStatus
	{
		get 
		{
            return roomViewHolder.gameObject.activeSelf;
		}
		set 
		{
            roomViewHolder.gameObject.SetActive(value);
		}
	}
	void SetupChangeSizeHandling()
	{
        // State flips before resizing so the resize and the icon check both see the new state; the
        // current page is passed so the view returns to it.
        changeSizeButton.onClick.AddListener(() =>
        {
            ToggleCurrentRectState();
            var resetIndex = horizontalScrollSnap.CurrentPage;
            ResizeViewFromCurrentState(resetIndex);

            var changeSizeImages = changeSizeButton.transform.parent.GetComponentsInChildren<Image>();
            foreach(var image in changeSizeImages)
            {
                if(currentState == minimizedState)
                {
                    image.sprite = UITheme.Icons.expand.sprite;
                }
                else
                {
                    image.sprite = UITheme.Icons.shrink.sprite;
                }
            }

        });
	}

    void ResizeViewFromCurrentState(int resetIndex = -1)
    {
		// New anchors and pivot would shift the rect; restoring its world position makes the tween
		// start from where it was.
		var preservePosition = roomViewHolder.transform.position;

		roomViewHolder.anchorMax = currentState.anchorMax;
		roomViewHolder.anchorMin = currentState.anchorMin;
		roomViewHolder.pivot     = currentState.pivot;
		
		roomViewHolder.transform.position = preservePosition;
		roomViewHolder.DOKill();

		roomViewHolder.DOAnchorPos(currentState.anchoredPosition, .2f).SetEase(Ease.InOutQuad);
		// RefreshSize on every frame keeps pages sized to the growing holder; on completion it
		// refreshes once more and snaps to resetIndex without animation.
		roomViewHolder.DOSizeDelta(currentState.sizeDelta, .2f).SetEase(Ease.InOutQuad)
				 .OnUpdate(horizontalScrollSnap.RefreshSize)
				 .OnComplete(()=>
				 {
					 horizontalScrollSnap.RefreshSize();
					 if(resetIndex > -1)
					 {
						 horizontalScrollSnap.GoToScreen(resetIndex,false);
					 }
				 });


		// The page is viewed at once, not after the tween ends.
		if (resetIndex > -1)
    	{
        	OnPageChanged(resetIndex);
    	}
		ResizePagination();
		ResizeChangeSizeButton();
		ResizeArrowButtons();
        panoramicViewHandler.Resize(ResizeFactor);
		
	}
	public void ForceSnapPosition()
	{
		// Re-applies the minimized layout at once; currentState holds only one of the two
		// templates, so here it is the minimized one.
		if(currentState != enlargedState)
		{
			roomViewHolder.anchorMax = minimizedState.anchorMax;
			roomViewHolder.anchorMin = minimizedState.anchorMin;
			roomViewHolder.pivot     = minimizedState.pivot;
			roomViewHolder.anchoredPosition = currentState.anchoredPosition;
		}
	}
	float ResizeFactor
	{
		get
		{
			// With a default pagination height of 30, enlarged gives 60 and minimized 30.
			return currentState == enlargedState ? 2f : 1f;
		}
	}
	void ResizePagination()
	{

		Vector2 sizeDelta = paginationRectTf.sizeDelta;
		sizeDelta.y = defaultPaginationHeight * ResizeFactor;
		paginationRectTf.sizeDelta = sizeDelta;

		// The template's LayoutElement gives base sizes; a 20x20 toggle becomes 40x40 when
		// enlarged.
		var layoutElement = pageToggleTemplate.GetComponent<LayoutElement>();
		foreach (var element in paginationRectTf.GetComponentsInChildren<LayoutElement>())
		{
			element.preferredWidth  = layoutElement.preferredWidth  * ResizeFactor;
			element.preferredHeight = layoutElement.preferredHeight * ResizeFactor;
		}
	}

	void ResizeChangeSizeButton()
	{
		minMaxRectTf.sizeDelta = defaultMinMaxSize * ResizeFactor;
	}

	void ResizeArrowButtons()
	{
		nextArrow.sizeDelta = defaultArrowSize * ResizeFactor;
		prevArrow.sizeDelta = defaultArrowSize * ResizeFactor;
	}
	void ToggleCurrentRectState()
	{
		currentState = currentState == enlargedState ? minimizedState : enlargedState;
	}
	
	GameObject CreateImage(Sprite sprite)
	{
        GameObject image = new GameObject(sprite.name);
        // Adding an Image gives the object a RectTransform, so the cast below succeeds.
        image.AddComponent<Image>().sprite = sprite;

		RectTransform rectTransform = image.transform as RectTransform;
		// Anchor and pivot at left-middle.
		rectTransform.anchorMin = new Vector2(0, 0.5f);
		rectTransform.anchorMax = new Vector2(0, 0.5f);
		rectTransform.pivot     = new Vector2(0, 0.5f);

		return image;
	}
}
