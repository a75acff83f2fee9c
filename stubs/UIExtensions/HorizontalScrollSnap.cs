// Stand-in for UnityEngine.UI.Extensions.HorizontalScrollSnap (Unity UI Extensions, in the locally modified copy
// the project used, with its listener hooks): the pages are the children of the ScrollRect's content, laid side
// by side one panel-width apart; the content glides to the current page over the player loop's frames.
// GoToScreen clamps the page, updates the pagination toggles and the next/previous buttons, and tells the
// page-change listener (OnPageChanged). The state listener hears which navigation buttons are usable
// (item 0: next, item 1: previous); the page-change listener hears each pagination toggle's state. Swiping is not
// done.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(ScrollRect))]
    public class HorizontalScrollSnap : MonoBehaviour
    {
        public interface IStateChangeListener
        {
            // item 0 is the next button, item 1 the previous one; isActive: it leads somewhere.
            void OnChangeState(int item, bool isActive);
        }

        public interface IPageChangeListener
        {
            void OnPageChangesState(Toggle toggle, bool isSelected);
            void OnPageChanged(int index);
        }

        public int StartingScreen = 0;
        public GameObject Pagination;
        public GameObject NextButton;
        public GameObject PrevButton;
        public float transitionSpeed = 7.5f;

        private RectTransform _screensContainer;
        private int _currentPage;
        private bool _pageChosen;
        private bool _lerp;
        private Vector3 _lerp_target;
        private bool _updatingBullets;
        private readonly HashSet<Toggle> _hookedToggles = new HashSet<Toggle>();
        private IStateChangeListener _stateListener;
        private IPageChangeListener _pageListener;

        public int CurrentPage
        {
            get { return _currentPage; }
            internal set { SetPage(value); }
        }

        public void SetItemStateListener(IStateChangeListener listener) { _stateListener = listener; }

        public void SetPageChangeListener(IPageChangeListener listener) { _pageListener = listener; }

        private RectTransform Container
        {
            get
            {
                if (_screensContainer == null)
                {
                    ScrollRect scroll = GetComponent<ScrollRect>();
                    _screensContainer = scroll != null ? scroll.content : null;
                }
                return _screensContainer;
            }
        }

        private int ScreenCount => Container != null ? Container.childCount : 0;

        private void Awake()
        {
            if (NextButton != null && NextButton.GetComponent<Button>() != null)
                NextButton.GetComponent<Button>().onClick.AddListener(NextScreen);
            if (PrevButton != null && PrevButton.GetComponent<Button>() != null)
                PrevButton.GetComponent<Button>().onClick.AddListener(PreviousScreen);
        }

        private void Start()
        {
            if (!_pageChosen) _currentPage = Mathf.Clamp(StartingScreen, 0, Mathf.Max(0, ScreenCount - 1));
            RefreshSize();
            ChangeBulletsInfo(_currentPage);
            ToggleNavigationButtons(_currentPage);
        }

        private void Update()
        {
            if (!_lerp || Container == null) return;
            Container.localPosition = Vector3.Lerp(Container.localPosition, _lerp_target, transitionSpeed * Time.deltaTime);
            if (Vector3.Distance(Container.localPosition, _lerp_target) < 0.1f)
            {
                Container.localPosition = _lerp_target;
                _lerp = false;
            }
        }

        public void NextScreen()
        {
            if (_currentPage < ScreenCount - 1) GoToScreen(_currentPage + 1);
        }

        public void PreviousScreen()
        {
            if (_currentPage > 0) GoToScreen(_currentPage - 1);
        }

        // pagination: the move comes from a pagination toggle, which is already on.
        public void GoToScreen(int screenIndex, bool pagination = false)
        {
            int page = Mathf.Clamp(screenIndex, 0, Mathf.Max(0, ScreenCount - 1));
            _pageChosen = true;
            SetPage(page, !pagination);
            if (Container != null)
            {
                _lerp_target = PositionForPage(_currentPage);
                _lerp = true;
            }
            if (_pageListener != null) _pageListener.OnPageChanged(_currentPage);
        }

        private void SetPage(int page, bool updateBullets = true)
        {
            if (page < 0 || (page >= ScreenCount && page != 0)) return;
            _currentPage = page;
            if (updateBullets) ChangeBulletsInfo(page);
            ToggleNavigationButtons(page);
        }

        // Hooks the pagination toggles (the children of Pagination): turning one on goes to its page.
        public void SetupPaginationToggle()
        {
            if (Pagination == null) return;
            for (int i = 0; i < Pagination.transform.childCount; i++)
            {
                Toggle toggle = Pagination.transform.GetChild(i).GetComponent<Toggle>();
                if (toggle == null || _hookedToggles.Contains(toggle)) continue;
                _hookedToggles.Add(toggle);
                toggle.onValueChanged.AddListener(isOn => OnToggleChanged(toggle, isOn));
            }
            _hookedToggles.RemoveWhere(t => t == null);
            ChangeBulletsInfo(_currentPage);
        }

        private void OnToggleChanged(Toggle toggle, bool isOn)
        {
            if (_updatingBullets) return;
            if (_pageListener != null) _pageListener.OnPageChangesState(toggle, isOn);
            int index = toggle.transform.GetSiblingIndex();
            if (isOn && index != _currentPage) GoToScreen(index, true);
        }

        private void ChangeBulletsInfo(int targetScreen)
        {
            if (Pagination == null) return;
            _updatingBullets = true;
            try
            {
                for (int i = 0; i < Pagination.transform.childCount; i++)
                {
                    Toggle toggle = Pagination.transform.GetChild(i).GetComponent<Toggle>();
                    if (toggle == null) continue;
                    toggle.isOn = targetScreen == i;
                    if (_pageListener != null) _pageListener.OnPageChangesState(toggle, targetScreen == i);
                }
            }
            finally { _updatingBullets = false; }
        }

        private void ToggleNavigationButtons(int targetScreen)
        {
            bool hasNext = targetScreen < ScreenCount - 1, hasPrevious = targetScreen > 0;
            if (NextButton != null && NextButton.GetComponent<Button>() != null)
                NextButton.GetComponent<Button>().interactable = hasNext;
            if (PrevButton != null && PrevButton.GetComponent<Button>() != null)
                PrevButton.GetComponent<Button>().interactable = hasPrevious;
            if (_stateListener != null)
            {
                _stateListener.OnChangeState(0, hasNext);
                _stateListener.OnChangeState(1, hasPrevious);
            }
        }

        // Where the content goes for a page: that page's left edge on the left edge of the content's parent
        // (the scroll view's viewport).
        private Vector3 PositionForPage(int page)
        {
            Vector3 p = Container.localPosition;
            RectTransform viewport = Container.parent as RectTransform;
            float left = viewport != null ? viewport.rect.xMin : 0f;
            p.x = left - Container.rect.xMin - ((RectTransform)transform).rect.width * page;
            return p;
        }

        // Sizes each page to the panel and lines them up, then puts the content at the current page.
        public void RefreshSize()
        {
            if (Container == null) return;
            Rect panel = ((RectTransform)transform).rect;
            for (int i = 0; i < Container.childCount; i++)
            {
                RectTransform child = Container.GetChild(i) as RectTransform;
                if (child == null) continue;
                child.anchorMin = child.anchorMax = child.pivot = new Vector2(0f, 0.5f);
                child.sizeDelta = new Vector2(panel.width, panel.height);
                child.anchoredPosition = new Vector2(i * panel.width, 0f);
            }
            Container.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Container.childCount * panel.width);
            _lerp = false;
            Container.localPosition = PositionForPage(_currentPage);
        }

        public void AddChild(GameObject GO) { AddChild(GO, false); }

        public void AddChild(GameObject GO, bool WorldPositionStays)
        {
            if (GO == null || Container == null) return;
            GO.transform.SetParent(Container, WorldPositionStays);
            RefreshSize();
            ToggleNavigationButtons(_currentPage);
        }
    }
}
