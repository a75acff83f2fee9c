/*
 * Builds and shows a single modal popup, plus a shared background and loading circle, on a popup
 * layer managed by QueuedPopupViews. Callers fill a PopupParameters object, either directly,
 * through the static Show overloads, or through the unsaved-changes helpers. They hand it to the
 * singleton, which either renders it at once or holds it in a one-slot queue while another popup
 * is open. _ShowNow copies the parameters onto the prefab's widgets, hides empty parts, stores the
 * click handlers and can arm an auto-hide timer. Closing clears the handlers, scales the window
 * down and then either shows the queued parameters or deactivates the object. Initialize must run
 * before the background and loader helpers, because those read _instance without a null check.
 */
using DG.Tweening;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
/// <summary>
/// Static helpers for the "unsaved changes" confirmation. Button 1 runs the leave-without-saving
/// handler and button 2 runs the save handler.
/// </summary>
public static class PopupUtilityExtensions
{
    /// <summary>
    /// Uses a 500 window width instead of the 475 default. Neither button colour is set, so they
    /// stay at ButtonColor.None.
    /// </summary>
    public static void ShowSceneHaveChanges(PopupUtility.OnButtonClicked OnLeaveWithoutSavingButtonClicked, PopupUtility.OnButtonClicked onSaveAndLeaveButtonClicked,string description, string button1, string button2, bool fixedButtonSize = false)
    {
        var popuParam = PopupUtility.CreateParameters();
        popuParam.fixedButtonSize = false;
        popuParam.headerTitle = "Hold on!";
        popuParam.description = description;
        popuParam.btn1Str = button1;
        popuParam.btn1Method = OnLeaveWithoutSavingButtonClicked;

        popuParam.btn2Str = button2;
        popuParam.windowWidth = 500.0f;
        popuParam.btn2Method = onSaveAndLeaveButtonClicked;
        // This later assignment is the one that takes effect. The default of false lets the layout
        // groups size the buttons to fit their text.
        popuParam.fixedButtonSize = fixedButtonSize;
        PopupUtility.Show(popuParam);
    }

    public static void ShowSceneHaveChanges(PopupUtility.OnButtonClicked OnLeaveWithoutSavingButtonClicked, PopupUtility.OnButtonClicked onSaveAndLeaveButtonClicked)
    {
        // The \r\n in the description puts the second sentence on its own line.
        ShowSceneHaveChanges(OnLeaveWithoutSavingButtonClicked, onSaveAndLeaveButtonClicked,"You are about to leave this property.\r\nChanges you made will not be saved.", "Leave without saving","Save and Leave");
    }

    public static void ShowSceneHaveChangesBeforeQuiting(PopupUtility.OnButtonClicked OnLeaveWithoutSavingButtonClicked, PopupUtility.OnButtonClicked onSaveAndLeaveButtonClicked)
    {
        ShowSceneHaveChanges(OnLeaveWithoutSavingButtonClicked, onSaveAndLeaveButtonClicked, "Are you sure you want to exit this application?\r\nChanges you made will not be saved.", "Exit without saving", "Save and Exit");
    }
}

/// <summary>
/// Singleton popup view. Awake or Initialize sets _instance, and the static Show methods route
/// through it.
/// </summary>
public class PopupUtility : PopupView
{
    private static PopupUtility _instance;
    public delegate void OnButtonClicked();

    private const float DEFAULT_WINDOW_WIDTH=475f;
    private const float DEFAULT_BUTTON_WIDTH=125f;
    private const int DEFAULT_TITLE_FONT_SIZE=28;
    private const int DEFAULT_DESCRIPTION_FONT_SIZE=24;
    private const int DEFAULT_BUTTON_FONT_SIZE=24;

    /// <summary>
    /// Plain data bag read once by _ShowNow. Fields left at their constructor defaults keep the
    /// popup's standard look.
    /// </summary>
    public class PopupParameters
    {
        /// <summary>
        /// Theme colours are read when the object is built, so a theme change after
        /// CreateParameters is not reflected in that object.
        /// </summary>
        public PopupParameters()
        {
            windowWidth = DEFAULT_WINDOW_WIDTH;
            btn1Width = DEFAULT_BUTTON_WIDTH;
            btn2Width = DEFAULT_BUTTON_WIDTH;
            btn3Width = DEFAULT_BUTTON_WIDTH;
            btn1FontSize = btn2FontSize = btn3FontSize = DEFAULT_BUTTON_FONT_SIZE;
            headerTitleFontSize = DEFAULT_TITLE_FONT_SIZE;
            descriptionFontSize = DEFAULT_DESCRIPTION_FONT_SIZE;

            headerColor = UIThemeBindExtension.Get_TOOLBAR_BGNormal();
            headerTitleColor = UIThemeBindExtension.Get_TOOLBAR_DropdownTextNormal();
            descriptionColor = Color.black;
            closeColor = UIThemeBindExtension.Get_SELECTION_IconNormal();
        }

        /// <summary>
        /// None is the default. _ShowNow gives button 1 the warning binding for None and buttons 2
        /// and 3 the normal binding.
        /// </summary>
        public enum ButtonColor
        {
            Blue,
            Red,
            None
        }

        public ButtonColor button1Color = ButtonColor.None,
            button2Color = ButtonColor.None,
            button3Color = ButtonColor.None;
        public string headerTitle;
        public string description;
        public string btn1Str, btn2Str, btn3Str;
        public Sprite iconSprite;
        public OnButtonClicked btn1Method, btn2Method, btn3Method, btnCloseMethod;
        public Action onFinishClose;
        public float windowWidth, btn1Width, btn2Width, btn3Width;
        public int headerTitleFontSize, descriptionFontSize, btn1FontSize, btn2FontSize, btn3FontSize;
        public Color headerColor, headerTitleColor,closeColor,descriptionColor;
        /// <summary>
        /// _ShowNow only arms the timer when this is above zero, so 0 also means no auto-hide.
        /// </summary>
        public float autoHideDur = -1;
        /// <summary>
        /// True enables the LayoutElements and disables the LayoutGroups so the btnNWidth values
        /// apply. False lets the LayoutGroups size the buttons and ignores those widths.
        /// </summary>
        public bool fixedButtonSize = true;

        //it will autohide after this value time
        //negative value means won't autohide
        public PopupParameters SetValues(string headerTitle = null,
        string description = null,
        string btn1Str = null, string btn2Str = null, string btn3Str = null,
        Sprite iconSprite = null,
        OnButtonClicked btn1Method = null, OnButtonClicked btn2Method = null, OnButtonClicked btn3Method = null, OnButtonClicked btnCloseMethod = null,
        float windowWidth = -1f, float btn1Width = -1f, float btn2Width = -1f, float btn3Width = -1f,
        int headerTitleFontSize = -1, int descriptionFontSize = -1, int btn1FontSize = -1, int btn2FontSize = -1, int btn3FontSize = -1,
        Color headerColor = default(Color), Color headerTitleColor = default(Color), Color closeColor = default(Color), Color descriptionColor = default(Color))
        {
            // Each argument is applied only when it differs from its sentinel: null or empty
            // strings, null references, -1 or less for sizes, and default(Color). Unchanged fields
            // keep their current values. A width of 0 is accepted, but a fully transparent black
            // colour (all zeros) cannot be set through this method.
            if (!string.IsNullOrEmpty(headerTitle))
                this.headerTitle = headerTitle;
            if (!string.IsNullOrEmpty(description))
                this.description = description;
            if (!string.IsNullOrEmpty(btn1Str))
                this.btn1Str = btn1Str;
            if (!string.IsNullOrEmpty(btn2Str))
                this.btn2Str = btn2Str;
            if (!string.IsNullOrEmpty(btn3Str))
                this.btn3Str = btn3Str;
            if (iconSprite != null)
                this.iconSprite = iconSprite;

            if (btn1Method != null)
                this.btn1Method = btn1Method;
            if (btn2Method != null)
                this.btn2Method = btn2Method;
            if (btn3Method != null)
                this.btn3Method = btn3Method;
            if (btnCloseMethod != null)
                this.btnCloseMethod = btnCloseMethod;

            if (windowWidth > -1f)
                this.windowWidth = windowWidth;
            if (btn1Width > -1f)
                this.btn1Width = btn1Width;
            if (btn2Width > -1f)
                this.btn2Width = btn2Width;
            if (btn3Width > -1f)
                this.btn3Width = btn3Width;

            if (headerTitleFontSize > -1)
                this.headerTitleFontSize = headerTitleFontSize;
            if (descriptionFontSize > -1)
                this.descriptionFontSize = descriptionFontSize;
            if (btn1FontSize > -1)
                this.btn1FontSize = btn1FontSize;
            if (btn2FontSize > -1)
                this.btn2FontSize = btn2FontSize;
            if (btn3FontSize > -1)
                this.btn3FontSize = btn3FontSize;

            if (headerColor != default(Color))
                this.headerColor = headerColor;
            if (headerTitleColor != default(Color))
                this.headerTitleColor = headerTitleColor;
            if (closeColor != default(Color))
                this.closeColor = closeColor;
            if (descriptionColor != default(Color)) 
                this.descriptionColor = descriptionColor;
            // Returning this lets a call be chained, e.g.
            // Show(CreateParameters().SetValues(description: "Saved", btn2Str: "OK")).
            return this;
        }
    }

    //Data
    [SerializeField]
    RectTransform _rectTransform;
    [SerializeField]
    RectTransform _mainWindowRT;

    [SerializeField]
    APEXButton _closeButton;
    [SerializeField]
    Image _closeButtonImage;

    [SerializeField]
    Image _headerBackground;

    [SerializeField]
    Text _titleText;
    [SerializeField]
    Text _descriptionText;

    [SerializeField]
    APEXButton _button1;
    [SerializeField]
    APEXButton _button2;
    [SerializeField]
    APEXButton _button3;

    [SerializeField]
    RectTransform _button1RectTransform;
    [SerializeField]
    RectTransform _button2RectTransform;
    [SerializeField]
    RectTransform _button3RectTransform;

    [SerializeField]
    Text _buttonText1;
    [SerializeField]
    Text _buttonText2;
    [SerializeField]
    Text _buttonText3;

    [SerializeField]
    LayoutElement _buttonLayoutElement1;
    [SerializeField]
    LayoutElement _buttonLayoutElement2;
    [SerializeField]
    LayoutElement _buttonLayoutElement3;

    [SerializeField]
    LayoutGroup _buttonLayoutGroup1;
    [SerializeField]
    LayoutGroup _buttonLayoutGroup2;
    [SerializeField]
    LayoutGroup _buttonLayoutGroup3;


    [SerializeField]
    Image _iconImage;

    [SerializeField]
    GameObject _header;
    [SerializeField]
    GameObject _buttons;

    [SerializeField]
    LoadingCircleHandler loadingCircle;
    /// <summary>
    /// Created lazily by ShowBackground. A non-null value tells later calls to re-show the existing
    /// instance instead of loading a new one.
    /// </summary>
    GameObject initialBG = null;

    //delegates
    OnButtonClicked _onButton1Clicked;
    OnButtonClicked _onButton2Clicked;
    OnButtonClicked _onButton3Clicked;
    OnButtonClicked _onCloseButtonClicked;

    //for queue
    PopupParameters _popupParamsInQueue;

    //autoclose
    Sequence _autoHideSequence;

    //singleton
    public static PopupUtility instance { get { return _instance; } }

    public APEXButton closeButton { get { return _closeButton; } }

    string title
    {
        get
        {
            return _titleText.text;
        }
        set
        {
            _titleText.text = value;
        }
    }

    string description
    {
        get
        {
            return _descriptionText.text;
        }
        set
        {
            _descriptionText.text = value;
        }
    }

    string buttonString1
    {
        get
        {
            return _buttonText1.text;
        }
        set
        {
            _buttonText1.text = value;
        }
    }

    string buttonString2
    {
        get
        {
            return _buttonText2.text;
        }
        set
        {
            _buttonText2.text = value;
        }
    }

    string buttonString3
    {
        get
        {
            return _buttonText3.text;
        }
        set
        {
            _buttonText3.text = value;
        }
    }

    Sprite iconSprite
    {
        get
        {
            return _iconImage.sprite;
        }
        set
        {
            _iconImage.sprite = value;
        }
    }

    Color titleColor{
        get{
            return _titleText.color;
        }
        set{
            _titleText.color = value;
        }
    }

    Color headerColor
    {
        get
        {
            return _headerBackground.color;
        }
        set
        {
            _headerBackground.color = value;
        }
    }

    bool isHeaderActive
    {

        get
        {
            return _header.activeSelf;
        }
        set
        {
            _header.SetActive(value);
        }
    }

    bool isDescriptionActive
    {
        get
        {
            return _descriptionText.gameObject.activeSelf;
        }
        set
        {
            _descriptionText.gameObject.SetActive(value);
        }
    }

    bool areButtonsActive
    {
        get
        {
            return _buttons.activeSelf;
        }
        set
        {
            _buttons.SetActive(value);
        }
    }

    bool isButton1Active
    {
        get
        {
            return _button1.gameObject.activeSelf;
        }
        set
        {
            _button1.gameObject.SetActive(value);
        }
    }

    bool isButton2Active
    {
        get
        {
            return _button2.gameObject.activeSelf;
        }
        set
        {
            _button2.gameObject.SetActive(value);
        }
    }

    bool isButton3Active
    {
        get
        {
            return _button3.gameObject.activeSelf;
        }
        set
        {
            _button3.gameObject.SetActive(value);
        }
    }

    bool isIconActive
    {
        get
        {
            return _iconImage.gameObject.activeSelf;
        }
        set
        {
            _iconImage.gameObject.SetActive(value);
        }
    }

    float windowWidth
    {
        get
        {
            return _mainWindowRT.sizeDelta.x;
        }
        // sizeDelta is copied, changed and written back because Vector2 is a struct. Only the x
        // component changes and the height is kept.
        set
        {
            Vector2 size = _mainWindowRT.sizeDelta;
            size.x = value;
            _mainWindowRT.sizeDelta = size;
        }
    }

    float btn1Width
    {
        get
        {
            return _buttonLayoutElement1.preferredWidth;
        }
        set
        {
            _buttonLayoutElement1.preferredWidth = value;
        }
    }

    float btn2Width
    {
        get
        {
            return _buttonLayoutElement2.preferredWidth;
        }
        set
        {
            _buttonLayoutElement2.preferredWidth = value;
        }
    }

    float btn3Width
    {
        get
        {
            return _buttonLayoutElement3.preferredWidth;
        }
        set
        {
            _buttonLayoutElement3.preferredWidth = value;
        }
    }

    //Private Methods
    void Awake()
    {
        // Initialize also assigns _instance after instantiating. This covers a popup that is
        // already in a scene.
        _instance = this;
    }

    void OnDestroy()
    {
        _instance = null;

        _button1.onClick.RemoveAllListeners();
        _button2.onClick.RemoveAllListeners();

        // _button3 is null-checked here while the other buttons are not, so the prefab may lack a
        // third button.
        if (_button3)
            _button3.onClick.RemoveAllListeners();
        _closeButton.onClick.RemoveAllListeners();

        _autoHideSequence = null;
    }

    /// <summary>
    /// Listeners are added in Start. Initialize leaves the object inactive, so Start runs when the
    /// popup is first activated for display.
    /// </summary>
    void Start()
    {
        _headerBackground.Bind_Get_MAIN_Background();
        _titleText.Bind_Get_SELECT_OBJECT_HeaderFont();

        _button1.onClick.AddListener(OnButton1Clicked);
        _button2.onClick.AddListener(OnButton2Clicked);
        _button3.onClick.AddListener(OnButton3Clicked);
        _closeButton.onClick.AddListener(OnCloseButtonClicked);
    }

    /// <summary>
    /// The handler runs before _Hide while the popup is still active. If it calls Show, the new
    /// parameters are queued and appear once this popup's close animation finishes.
    /// </summary>
    void OnButton1Clicked()
    {
        if (_onButton1Clicked != null)
        {
            _onButton1Clicked();
        }
        _Hide();
    }

    void OnButton2Clicked()
    {
        if (_onButton2Clicked != null)
        {
            _onButton2Clicked();
        }
        _Hide();
    }

    void OnButton3Clicked()
    {
        if (_onButton3Clicked != null)
        {
            _onButton3Clicked();
        }
        _Hide();
    }

    void OnCloseButtonClicked()
    {
        if (_onCloseButtonClicked != null)
        {
            _onCloseButtonClicked();
        }
        _Hide();
    }

    /// <summary>
    /// A soft clean drops only the handlers and timer and leaves the texts visible during the close
    /// animation. A hard clean also blanks the texts and icon.
    /// </summary>
    void Clean(bool hard = false)
    {
        _onButton1Clicked = null;
        _onButton2Clicked = null;
        _onButton3Clicked = null;
        _onCloseButtonClicked = null;
        _autoHideSequence.Kill(false);
        _autoHideSequence = null;

        if (hard)
        {
            title = "";
            description = "";
            buttonString1 = "";
            buttonString2 = "";
            buttonString3 = "";
            iconSprite = null;
        }
    }

    void SetActiveElementsOnShow(bool header, bool description, bool button3, bool button2, bool button1, bool icon)
    {
        isHeaderActive = header;
        isIconActive = icon;
        isDescriptionActive = description;
        isButton3Active = button3;
        isButton2Active = button2;
        isButton1Active = button1;

        // The button row is shown when at least one button has text. For example, only btn2Str =
        // "OK" shows button 2, hides buttons 1 and 3 and keeps the row visible.
        areButtonsActive = button1 || button2 || button3;
    }

    /// <summary>
    /// activeSelf means a popup is being shown or closing. In that case the request waits for
    /// OnCloseAnimation's completion instead of overwriting the visible content.
    /// </summary>
    void HandleShowAction(PopupParameters p)
    {
        if(gameObject.activeSelf)
        {
            _popupParamsInQueue = p;
        }
        else
        {
            _ShowNow(p);
        }
    }

    void _ShowNow(PopupParameters p)
    {
        title = p.headerTitle;
        description = p.description;

        // Null button labels become empty strings, so the IsNullOrEmpty checks below hide those
        // buttons.
        buttonString1 = p.btn1Str != null ? p.btn1Str : "";
        buttonString2 = p.btn2Str != null ? p.btn2Str : "";
        buttonString3 = p.btn3Str != null ? p.btn3Str : "";

        // Handlers are only assigned when provided. Clean nulls all four on close, so a button
        // without a method just hides the popup.
        if (p.btn1Method != null)
            _onButton1Clicked = p.btn1Method;

        if (p.btn2Method != null)
            _onButton2Clicked = p.btn2Method;

        if (p.btn3Method != null)
            _onButton3Clicked = p.btn3Method;

        if (p.btnCloseMethod != null)
            _onCloseButtonClicked = p.btnCloseMethod;

        // The callback is added with += rather than replaced. Callers that no longer need it can
        // take it off with RemoveFinshedCallback.
        if (p.onFinishClose != null)
            onFinishClose += p.onFinishClose;

        iconSprite = p.iconSprite;

        // Each element's visibility depends on whether content was supplied. A missing title hides
        // the whole header, and a null sprite hides the icon.
        SetActiveElementsOnShow(!string.IsNullOrEmpty(title), !string.IsNullOrEmpty(description), !string.IsNullOrEmpty(buttonString3), !string.IsNullOrEmpty(buttonString2), !string.IsNullOrEmpty(buttonString1), iconSprite != null);

        bool active;

        // The chained assignments switch between the two sizing modes. The element and group
        // components of a button are never enabled together.
        _buttonLayoutElement1.enabled = _buttonLayoutElement2.enabled = _buttonLayoutElement3.enabled = active = p.fixedButtonSize;
        _buttonLayoutGroup1.enabled = _buttonLayoutGroup2.enabled = _buttonLayoutGroup3.enabled = active = !p.fixedButtonSize;

        // In fixed mode the label is stretched over the whole button with zero offsets so the text
        // centres within the set width.
        if (p.fixedButtonSize)
        {
            Vector2 pivot = new Vector2(.5f, .5f);
            _buttonText1.rectTransform.ChangeAnchor(UIAnchor.ALLSTRETCH, pivot);
            _buttonText1.rectTransform.ResetOffset();

            _buttonText2.rectTransform.ChangeAnchor(UIAnchor.ALLSTRETCH, pivot);
            _buttonText2.rectTransform.ResetOffset();

            _buttonText3.rectTransform.ChangeAnchor(UIAnchor.ALLSTRETCH, pivot);
            _buttonText3.rectTransform.ResetOffset();

            btn1Width = p.btn1Width;
            btn2Width = p.btn2Width;
            btn3Width = p.btn3Width;
        }
        windowWidth = p.windowWidth;

        _titleText.fontSize = p.headerTitleFontSize;
        _descriptionText.fontSize = p.descriptionFontSize;

        _buttonText1.fontSize = p.btn1FontSize;
        _buttonText2.fontSize = p.btn2FontSize;
        _buttonText3.fontSize = p.btn3FontSize;

        titleColor = p.headerTitleColor;   
        headerColor = p.headerColor;

        _closeButtonImage.color = p.closeColor;

        _titleText.color = p.headerTitleColor;

        _descriptionText.color = p.descriptionColor;

        // Each button's colour binding is chosen from its ButtonColor. Red and None both give
        // button 1 the warning binding, while None gives buttons 2 and 3 the normal binding.
        if (p.button1Color == PopupParameters.ButtonColor.Blue)
        {
            _button1.BindSelectableColor();
        }
        else if(p.button1Color == PopupParameters.ButtonColor.Red)
        {
            _button1.BindSelectableWarning();
        }
        else
        {
            _button1.BindSelectableWarning();
        }

        if (p.button2Color == PopupParameters.ButtonColor.Blue)
        {
            _button2.BindSelectableColor();
        }
        else if (p.button2Color == PopupParameters.ButtonColor.Red)
        {
            _button2.BindSelectableWarning();
        }
        else
        {
            _button2.BindSelectableColor();
        }

        if (p.button3Color == PopupParameters.ButtonColor.Blue)
        {
            _button3.BindSelectableColor();
        }
        else if (p.button3Color == PopupParameters.ButtonColor.Red)
        {
            _button3.BindSelectableWarning();
        }
        else
        {
            _button3.BindSelectableColor();
        }

        QueuedPopupViews.ShowTarget(this, true);

        //autoclose
        if (p.autoHideDur > 0)
        {
            _autoHideSequence = DOTween.Sequence();

            _autoHideSequence.AppendInterval(ANIM_DUR + p.autoHideDur);
            _autoHideSequence.AppendCallback(() =>
            {
                Close();    // also when a popup shown since lies over it
            });
        }
    }

    //Handling Animations
    const float ANIM_DUR = .15f;
    /// <summary>
    /// Activates the object and scales it from zero to full size. The returned duration is the
    /// animation length.
    /// </summary>
    protected override float OnShowAnimation()
    {
        gameObject.SetActive(true);

        _rectTransform.localScale = Vector3.zero;
        _rectTransform.DOScale(Vector3.one, ANIM_DUR).SetEase(Ease.InOutQuad);
        return ANIM_DUR;
    }

    /// <summary>
    /// Clean runs at once, not when the tween completes, so handlers and the auto-hide timer are
    /// gone for the whole scale-down.
    /// </summary>
    protected override float OnCloseAnimation()
    {

        _rectTransform.DOScale(Vector3.zero, ANIM_DUR).SetEase(Ease.InOutQuad).OnComplete(() =>
        {
            // A queued request reuses the still-active object without deactivating it. Otherwise
            // the object is hidden and the blank-page state is reset.
            if (_popupParamsInQueue != null)
            {
                _ShowNow(_popupParamsInQueue);
                _popupParamsInQueue = null;
            }
            else
            {
                gameObject.SetActive(false);
                SetBlankPage(false);
            }
        });

        Clean();
        return ANIM_DUR;
    }

    /// <summary>
    /// blank hides only the main window, and it is applied even when p was only queued. It stays in
    /// effect until a close with an empty queue resets it.
    /// </summary>
    public static void Show(PopupParameters p,bool blank = false)
    {
        if(_instance != null)
        {
            _instance.HandleShowAction(p);
            _instance.SetBlankPage(blank);
        }
    }

    /// <summary>
    /// Assumes Initialize has run, because _instance is not null-checked.
    /// </summary>
    public static void RemoveFinshedCallback(Action callback)
    {
        _instance.onFinishClose -= callback;
    }

    void SetBlankPage(bool blank)
    {
        _mainWindowRT.gameObject.SetActive(!blank);
    }

    /// <summary>
    /// Two-button form using buttons 1 and 2. It sets no close callback or finish callback.
    /// </summary>
    public static void Show(string headerTitle, string description, string btnStr1, OnButtonClicked method1, string btnStr2, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH)
    {
        if (_instance != null)
        {
            _instance._Show(headerTitle, description, btnStr1, method1, btnStr2, method2, width);
        }
    }

    void _Show(string headerTitle, string description, string btn1Str, OnButtonClicked method1, string btn2Str, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH)
    {
        var p = CreateParameters();
        p.headerTitle = headerTitle;
        p.description = description;
        p.btn1Str = btn1Str;
        p.btn2Str = btn2Str;
        p.btn1Method = method1;
        p.btn2Method = method2;
        p.windowWidth = width;

        HandleShowAction(p);
    }

    /// <summary>
    /// One-button form. The single button uses the button 2 slot, which gets the normal colour
    /// binding by default.
    /// </summary>
    public static void Show(string headerTitle, string description, string btnStr2, OnButtonClicked method2, Action onFinishedClose)
    {
        if (_instance != null)
        {
            _instance._Show(headerTitle, description, btnStr2, method2, DEFAULT_WINDOW_WIDTH, onFinishedClose);
        }
    }

    public static void Show(string headerTitle, string description, string btnStr2, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH, Action onFinishedClose = null)
    {
        if (_instance != null)
        {
            _instance._Show(headerTitle, description, btnStr2, method2, width, onFinishedClose);
        }
    }

    void _Show(string headerTitle, string description, string btn2Str, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH, Action onFinishedClose = null)
    {
        var p = CreateParameters();
        p.headerTitle = headerTitle;
        p.description = description;
        p.btn2Str = btn2Str;
        p.btn2Method = method2;
        p.windowWidth = width;
        if (onFinishedClose != null)
        {
            p.onFinishClose = onFinishedClose;
        }
        HandleShowAction(p);
    }

    /// <summary>
    /// No title is set, so the header is hidden and only the icon, description and button 2 show.
    /// </summary>
    public static void Show(Sprite sprite, string description, string btnStr2, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH)
    {
        if (_instance != null)
        {
            _instance._Show(sprite, description, btnStr2, method2, width);
        }
    }

    void _Show(Sprite sprite, string description, string btn2Str, OnButtonClicked method2, float width = DEFAULT_WINDOW_WIDTH)
    {
        var p = CreateParameters();
        
        p.iconSprite = sprite;
        p.description = description;
        p.btn2Str = btn2Str;
        p.btn2Method = method2;
        p.windowWidth = width;

        HandleShowAction(p);
    }

    /// <summary>
    /// No button text is set, so the whole button row is hidden. In this class, only the close
    /// button can dismiss it, since autoHideDur stays at -1.
    /// </summary>
    public static void Show(Sprite iconSprite, string description, float width = DEFAULT_WINDOW_WIDTH)
    {
        if (_instance != null)
        {
            _instance._Show(iconSprite, description, width);
        }
    }

    void _Show(Sprite iconSprite, string description, float width = DEFAULT_WINDOW_WIDTH)
    {
        var p = CreateParameters();

        p.iconSprite = iconSprite;
        p.description = description;
        p.windowWidth = width;

        HandleShowAction(p);
    }


    /// <summary>
    /// Closes only when this popup is on top of QueuedPopupViews. A click while another view lies
    /// above it does not close that other view.
    /// </summary>
    void _Hide()
    {
        if(QueuedPopupViews.Peak() == this)
            QueuedPopupViews.CloseCurrent();
    }

    public static void Initialize()
    {
        if (_instance == null)
        {
            // Loads the prefab from Resources and parents it under the popup layer. The
            // RectTransform is stretched to fill its parent with zero offsets.
            _instance = GameObject.Instantiate(Resources.Load<GameObject>("UI_v2/PopupUtility")).GetComponent<PopupUtility>();
            QueuedPopupViews.SetChild(_instance.transform);

            _instance.transform.localScale = Vector3.one;
            RectTransform r = _instance.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            // Starting inactive makes the first Show render immediately instead of being queued by
            // HandleShowAction.
            _instance.gameObject.SetActive(false);
        }
    }

    public static void ShowBackground()
    {
        // The first call creates both the loading circle and the background. Later calls only
        // re-parent and reactivate the existing background.
        if (_instance.initialBG == null)
        {
            _instance.loadingCircle = LoadingCircleHandler.Create(QueuedPopupViews.instance.transform);

            var go = GameObject.Instantiate(Resources.Load<GameObject>("UI/InitialBackground"));
            _instance.initialBG = go;
            var rt = go.transform as RectTransform;

            // The background is placed at child index 0 of the popup layer, and zero offsets make
            // it match its anchors.
            QueuedPopupViews.SetChild(go.transform, 0);
            rt.offsetMax = rt.offsetMin = Vector2.zero;
            go.transform.localScale = Vector3.one;
            _instance.loadingCircle.Hide();
        }else
        {
            QueuedPopupViews.SetChild(_instance.initialBG.transform, 0);
            _instance.initialBG.SetActive(true);
        }
    }

    public static void SetInitialBGParent(Transform parent, int index)
    {
        // The background is only moved when no popup is queued, so it is not re-parented while a
        // popup depends on the layer.
        if(_instance.initialBG != null && QueuedPopupViews.isPopupEmpty)
        {
            _instance.initialBG.transform.SetParent(parent);
            _instance.initialBG.transform.SetSiblingIndex(index);
        }
    }

    public static void HideBackground()
    {
        if (_instance.initialBG != null) {
            _instance.initialBG.SetActive(false);
        }
    }

    public static void ShowLoader()
    {
        if (_instance.loadingCircle != null) {
            _instance.loadingCircle.ShowIndeterminate(1f);
        }
    }

    /// <summary>
    /// Moves the loader onto the camera controller's canvas. HideLoaderAfterLogin moves it back
    /// under the popup layer and hides it.
    /// </summary>
    public static void ShowLoaderAfterLogin()
    {
        if (_instance.loadingCircle != null)
        {
            _instance.loadingCircle.gameObject.transform.SetParent(CameraController.self.newCanvas.transform);
            _instance.loadingCircle.ShowIndeterminate(1f);
        }
    }

    public static void HideLoaderAfterLogin()
    {
        if (_instance.loadingCircle != null)
        {
            _instance.loadingCircle.gameObject.transform.SetParent(QueuedPopupViews.instance.transform);
            _instance.loadingCircle.Hide();
        }
    }

    public static void ShowProgressLoader(float progress)
    {
        if (_instance.loadingCircle != null)
        {
            _instance.loadingCircle.SetProgressPercentage(progress);
        }
    }

    public static void HideLoader()
    {
        if (_instance.loadingCircle != null) {
            _instance.loadingCircle.Hide();
        }
    }

    /// <summary>
    /// Returns a fresh object each time, so changes to one set of parameters never affect another
    /// popup's settings.
    /// </summary>
    public static PopupParameters CreateParameters()
    {
        return new PopupParameters();
    }

}
