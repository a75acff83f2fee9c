/*
 * Shows named profiles as toggles in one toggle group, lets the user pick one and runs a
 * caller-supplied action on apply. Callers fill it with PopulateProfileList (name to path),
 * register an action with AddApplyListener and then call ShowPopUp; inside that action,
 * GetCurrentSelectedProfile turns the chosen label back into its path. The selected toggle field
 * is the shared state: toggle callbacks write it, Update enables the apply button only while it is
 * set, and the apply handler ignores clicks without it. Update also refits the popup height to the
 * canvas every frame.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class ProfileSelectionView : MonoBehaviour
{
    private PopupView _popupView;

    public PopupView popup
    {
        get
        {
            // The `??` makes GetComponent run again on each access while the cached value is still
            // null.
            _popupView = _popupView ?? GetComponent<PopupView>();
            return _popupView;
        }
    }


    RectTransform parentRect;
    RectTransform canvasRect;

    [SerializeField]private Text header;
    [SerializeField] private RectTransform content;
    [SerializeField] private APEXButton applyButton;
    [SerializeField] private APEXButton closeButton;
    [SerializeField] private GameObject togglePrefab;
    [SerializeField] private ToggleGroup toggleGroup;

    //Store toggle selected
    private APEXToggle _selectedToggle;
    private Dictionary<string, string> _profileList;


    private const float MAX_HEIGHT = 400f;

    void Awake()
    {
        _profileList = new Dictionary<string, string>();
        parentRect = transform as RectTransform;
        // MainSystem.shared.newCanvas must exist by Awake; its height is what
        // ResizeProfileSelection fits against.
        canvasRect = MainSystem.shared.newCanvas.GetComponent<RectTransform>();
        closeButton.onClick.AddListener(() => {
            QueuedPopupViews.CloseCurrent();
        });

        ApplyTheme();
    }

    void ApplyTheme()
    {
        header.text = "Profile Selection: ";
        ApplyTextTheme.ApplyH2(header);
        ApplyTextTheme.ApplyB1(applyButton.GetComponentInChildren<Text>(true));
    }

    public void ClearApplyListener()
    {
        // Actions from AddApplyListener pile up on the button, so call this before registering a
        // new one or every earlier action runs too.
        applyButton.onClick.RemoveAllListeners();
    }

    public void AddApplyListener(Action OnApply) {
        applyButton.onClick.AddListener(() => {
            // With no toggle chosen the click does nothing and the popup stays open.
            if(_selectedToggle != null) {
                OnApply();
				popup.Close();
            }
        });
    }

    public void ShowPopUp() {
		// The selection is forgotten on every show, so apply stays disabled until a toggle reports
		// being switched on again.
		_selectedToggle = null;
        QueuedPopupViews.ShowTarget(popup, true);
    }

    public string GetCurrentSelectedProfile() {
        string profilePath = string.Empty;
        // Needs a selected toggle, because _selectedToggle is dereferenced without a check; the
        // label text is the lookup key set in CreateProfileSelection.
        Text profileName = _selectedToggle.GetComponentInChildren<Text>();

        // If the label is not a key, TryGetValue sets profilePath to null, so the result is null
        // rather than the empty string it started as.
        _profileList.TryGetValue(profileName.text, out profilePath);
        return profilePath;
    }

    public void PopulateProfileList(Dictionary<string,string> profiles) {
        // Unity's Destroy takes effect at the end of the frame, so old toggles still sit under
        // content while new ones are added.
        ClearProfileSelection();
        _profileList.Clear();

        foreach (KeyValuePair<string, string> info in profiles)
        {
            GameObject newSelection = CreateProfileSelection(info.Key, info.Value);
            newSelection.transform.SetParent(content, false);
            APEXToggle toggle = newSelection.GetComponent<APEXToggle>();
            toggle.onValueChanged.AddListener((bool state) => {
				// An off event clears the selection and only an on event stores this toggle.
				_selectedToggle = null;
				if(state) {
					_selectedToggle = toggle;
				}
			});
            toggle.group = toggleGroup;
            // Keys come from a dictionary and _profileList was just cleared, so Add cannot meet a
            // duplicate here.
            _profileList.Add(info.Key, info.Value);
        }
    }

    public GameObject CreateProfileSelection(string profileName, string profilePath)
    {
        GameObject newSelection = Instantiate(togglePrefab);
        APEXToggle toggle = newSelection.GetComponent<APEXToggle>() ;
        Text profileNameLabel = newSelection.GetComponentInChildren<Text>();
        LayoutElement layoutElement = newSelection.GetComponentInChildren<LayoutElement>();

        ColorBlock cb = toggle.colors;
        cb.normalColor = UITheme.sub_nav_bg.color;
        cb.highlightedColor = UITheme.sub_nav_bg_hover.color;
        cb.disabledColor = UITheme.sub_nav_bg_disabled.color;
        cb.pressedColor = UITheme.sub_nav_bg_focus.color;

        toggle.colors = cb;
        toggle.graphic.color = cb.pressedColor; //Overriding selected coloe with pressed color

        ColorBlock tcb = toggle.textColorBlk;
        tcb.normalColor = UITheme.sub_nav_text.color;
        tcb.highlightedColor = UITheme.sub_nav_text_hover.color;
        tcb.disabledColor = UITheme.sub_nav_text_disabled.color;
        tcb.pressedColor = UITheme.sub_nav_text_focus.color;

        toggle.textColorBlk = tcb;
        //to override unity theme when clicked
        toggle.SetNavigationMode(Navigation.Mode.None); 
        
        profileNameLabel.text = profileName;
        ApplyTextTheme.ApplyB2(profileNameLabel);
        profileNameLabel.fontSize = 18;
        layoutElement.minHeight = 35f;
        toggle.ForceStateUpdate(APEXSelectState.Normal);
        return newSelection;
    }

    public void ClearProfileSelection() {
        _selectedToggle = null;
        _profileList.Clear();
        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }
    }

    void Update() {
        bool hasFilesSelected =  _selectedToggle != null;
        // The property is written only when it has to change.
        if(hasFilesSelected != applyButton.IsInteractable()) {
            applyButton.interactable = hasFilesSelected;
        }

        ResizeProfileSelection();
    }

    private void ResizeProfileSelection() {
        Vector2 size = parentRect.sizeDelta;
        Vector2 canvasSize = canvasRect.sizeDelta;

        // Example at scale factor 1: canvas 600 high and popup 300 gives 400; canvas 350 gives 350
        // minus 80, which is 270; canvas 450 with popup 500 gives 370 and then 400 on the next
        // frame.
        float padding = 80f * UIHelper.canvasScaleFactor;
        //For smaller screens
        if(size.y > canvasSize.y || (canvasSize.y < MAX_HEIGHT)) {
            size.y = (canvasSize.y - padding);
        } else {
            size.y = MAX_HEIGHT; 
        }

        parentRect.sizeDelta = size;
    }

}
