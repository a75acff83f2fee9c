/*
 * Handles a property address looked up through LoqateUtility. Events from the popup view (postcode
 * typed, find, save, country changed) are passed to the Loqate component that Awake creates, and
 * the IResponse callbacks either fill the view's address list or store the retrieved address. The
 * stored response sets hasAssignedAddress. That flag chooses between Add and Edit mode, and Update
 * uses it to show or hide the edit menu button while the site dropdown is open. The address is
 * saved and loaded as raw XML through Write and Read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class AddressPropertyController : MonoBehaviour, AddressPopupModelView.IEvent, LoqateUtility.IResponse
{
    /// <summary>
    /// The PlayerPrefs key that holds the last country the user chose, so the popup opens on it
    /// next time.
    /// </summary>
    private const string COUNTRY_PREFERENCE_KEY = "COUNTRY_PREFERENCE_KEY";

    private LoqateUtility loqate;

    private LoqateUtility.RetrieveResponse _property;
    /// <summary>
    /// Every assignment goes through this setter, which keeps _hasAssignedAddress equal to "a
    /// response is stored".
    /// </summary>
    private LoqateUtility.RetrieveResponse property
    {
        get
        {
            return _property;
        }
        set
        {
            _property = value;
            _hasAssignedAddress = _property != null;
        }
    }

    #region ModelView
    private AddressPopupModelView _view;

    private PopupView popup
    {
        get
        {
            return view.popup;
        }
    }

    /// <summary>
    /// Uses an existing view in the scene if there is one. Otherwise it creates one from the
    /// prefab, and only in that case registers this as the listener and fills the country list.
    /// </summary>
    private AddressPopupModelView view
    {
        get
        {
            if (_view == null)
            {
                if ((_view = GameObject.FindObjectOfType<AddressPopupModelView>()) == null)
                {
                    var folderPrefab = Resources.Load<GameObject>("UI/Popups/AddressPropertyPopup");
                    var popupObj = Instantiate(folderPrefab);

                    _view = popupObj.GetComponent<AddressPopupModelView>();
                    _view.SetListener(this);

                    List<string> allCountries = CountryDatabase.GetNameList(true);
                    // The search runs from the end of the list. If no name matches, the loop ends
                    // with the index at -1, and that value is passed to PopulateCountryList.
                    int initCountryIndex = allCountries.Count - 1;

                    string countryText = PlayerPrefs.GetString(COUNTRY_PREFERENCE_KEY, null);
                    if (string.IsNullOrEmpty(countryText))
                    {
                        countryText = "united kingdom";
                    }
                    countryText = countryText.ToLower();
                    // Matching is a case-insensitive substring test, so a saved "France" matches
                    // any name that contains "france", and the entry nearest the end of the list
                    // wins.
                    for (; initCountryIndex >= 0; initCountryIndex--)
                    {
                        if (allCountries[initCountryIndex].ToLower().Contains(countryText))
                        {
                            break;
                        }
                    }
                    _view.PopulateCountryList(allCountries, initCountryIndex);

                    // The popup is parented under the queued popup container and centred by
                    // zeroing its anchored position.
                    QueuedPopupViews.SetChild(_view.transform);
                    _view.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                }
            }
            return _view;
        }
    }
    #endregion

    private bool _hasAssignedAddress;
    public bool hasAssignedAddress
    {
        get { return _hasAssignedAddress; }
    }

    private GameObject editMenuButton;

    private void Awake()
    {
        loqate = gameObject.AddComponent<LoqateUtility>();
        loqate.SetResponseListener(this);
    }

    public void SetMenuEditReference(GameObject go)
    {
        editMenuButton = go;
    }

    public void ShowEditAddress()
    {
        ShowPopup();
    }

    public void ShowAddAddress(Action onFinished)
    {
        // The wrapper removes itself the first time the popup closes, so onFinished runs once for
        // each ShowAddAddress call. It is declared as null first so the lambda can refer to
        // itself.
        var localOnFinished = onFinished;
        Action onFinishContainer = null;
        onFinishContainer = () =>
        {
            popup.onFinishClose -= onFinishContainer;
            localOnFinished();
        };
        popup.onFinishClose += onFinishContainer;

        ShowPopup();
    }

    private void ShowPopup()
    {
        var type = hasAssignedAddress ? "Edit Address" : "Add Address";
        // In Edit mode the popup is pre-filled with the stored raw address. In Add mode it gets
        // null.
        var rawText = hasAssignedAddress ? property.rawAddress : null;

        view.ChangeViewState(type, rawText);
        QueuedPopupViews.ShowTarget(popup);
    }

    public void ResetProperty()
    {
        property = null;
    }

    #region LoqateUtility.IResponse
    /// <summary>
    /// Also lets callers set an address directly, for example null to clear it, with no lookup.
    /// </summary>
    public void SetPropertyResponse(LoqateUtility.RetrieveResponse response)
    {
        property = response;
    }

    void LoqateUtility.IResponse.OnFindResponseSuccess(List<LoqateUtility.FindResponse> responses)
    {
        Debug.Log("Received Response success " + responses.Count);
        view.PopulateAddress(responses);
    }

    void LoqateUtility.IResponse.OnRetrieveResponseSuccess(LoqateUtility.RetrieveResponse response)
    {
        Debug.Log("Retrieve Responese succcess");
        SetPropertyResponse(response);

        // The address is stored before the popup closes, so hasAssignedAddress is already true
        // when the popup is dismissed.
        QueuedPopupViews.CloseCurrent();
    }

    void LoqateUtility.IResponse.OnResponseError(LoqateUtility.ErrorResponse response)
    {
        Debug.LogWarning("Received LoqateError" + response.error + ": " + response.cause);
        NotificationController.ShowWithInfoIcon("Loqate Error: " + response.description);
    }
    #endregion

    #region AddressPopupModelView.IEvent
    void AddressPopupModelView.IEvent.OnFindClicked(AddressPropertyParameter parameter)
    {
        var entry = CountryDatabase.GetCountryFromName(parameter.countryName);
        loqate.Find(parameter.postCode, entry);
    }
    void AddressPopupModelView.IEvent.OnSaveClicked(LoqateUtility.FindResponse selectedResponse)
    {
        Debug.Log("CALL RETRIEVE" + selectedResponse.text);
        loqate.CaptureInteractiveRetrievev100(selectedResponse);
    }

    void AddressPopupModelView.IEvent.OnPostCodeTextChanged(AddressPropertyParameter parameter)
    {
        // An empty postcode clears the result list instead of sending a real-time query.
        if (string.IsNullOrEmpty(parameter.postCode))
        {
            view.ClearAddress();
        }
        else
        {
            var entry = CountryDatabase.GetCountryFromName(parameter.countryName);
            loqate.FindRealTime(parameter.postCode, entry, this);
        }
    }

    void AddressPopupModelView.IEvent.OnCountryChanged(AddressPropertyParameter parameter)
    {
        PlayerPrefs.SetString(COUNTRY_PREFERENCE_KEY, parameter.countryName);
    }
    #endregion

    /// <summary>
    /// With no address an empty string is written, so the saved layout is always the token followed
    /// by one string. Read does not read the token back.
    /// </summary>
    public void Write(ApexFormat io)
    {
        io.WriteToken(Token.AddressProperty);

        var xml = property != null ? property.rawXML : "";
        io.WriteString(xml);
    }

    public void Read(ApexFormat io)
    {
        string rawXML = io.ReadString("Raw XML");
        // If ParseXML returns null, the stored address is cleared and hasAssignedAddress becomes
        // false.
        property = LoqateUtility.RetrieveResponse.ParseXML(rawXML);
        if (property != null)
        {
            Debug.Log("Read address: " + property.rawXML);
        }
    }

    /// <summary>
    /// Runs every frame while the site dropdown is active. It fixes the width at 215, sets up item
    /// 0, sizes the height to the item count, and then syncs the edit button with
    /// hasAssignedAddress.
    /// </summary>
    private void Update()
    {
        var helper = Toolbar.siteMenu;
        if (!helper.dropDownMenuGO.activeInHierarchy)
        {
            return;
        }

        helper.dropDownMenuGO.GetComponent<RectTransform>().sizeDelta = new Vector2(215f, 0f);
        helper.SetMenuItemProperty(0);
        helper.SetDropdownHeight(helper.itemCount);

        if (editMenuButton == null)
        {
            return;
        }

        var hasAddress = this.hasAssignedAddress;
        // SetActive is called only when the state actually differs, not on every frame.
        if (editMenuButton.activeSelf != hasAddress)
        {
            editMenuButton.SetActive(hasAssignedAddress);
        }
    }
}
