/*
 * Drives a postcode lookup popup in which the user types a postcode, picks a country, chooses one
 * address from a list of toggles and saves it. User edits never query anything here: they are
 * packed into an AddressPropertyParameter and forwarded to the IEvent listener set through
 * SetListener. That listener answers by calling PopulateAddress with FindResponse results. The
 * toggle-to-response dictionary and the selected toggle are the shared state between
 * PopulateAddress, Update and OnSaveClicked. PopulateCountryList must run before any country or
 * postcode change, because GenerateParameter indexes countryOptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fluent value holder. Create() returns an empty instance, and each setter returns the same object
/// so calls can be chained, as GenerateParameter does.
/// </summary>
public sealed class AddressPropertyParameter
{
	public string postCode { get; private set; }

	public AddressPropertyParameter SetPostCode(string postCode)
	{
		this.postCode = postCode;
		return this;
	}

	public string countryName { get; private set; }

	public AddressPropertyParameter SetCountryName(string value)
	{
		this.countryName = value;
		return this;
	}

	public static AddressPropertyParameter Create()
	{
		return new AddressPropertyParameter();
	}
}

public class AddressPopupModelView : MonoBehaviour
{
	/// <summary>
	/// Callbacks through which the view reports user actions. Apart from OnFindClicked, each member
	/// is invoked from this class.
	/// </summary>
	public interface IEvent
	{
		void OnFindClicked(AddressPropertyParameter parameter);
		void OnSaveClicked(LoqateUtility.FindResponse selectedResponse);
		void OnPostCodeTextChanged(AddressPropertyParameter parameter);
		void OnCountryChanged(AddressPropertyParameter parameter);
	}

	private PopupView _popupView;
	public PopupView popup
	{
		get
		{
			// Looks up the PopupView on the same GameObject on first access and caches it.
			_popupView = _popupView ?? GetComponent<PopupView>();
			return _popupView;
		}
	}
	
	[SerializeField] private Text postCodeLabel;
	[SerializeField] private APEXInputField postcodeInput;
	[SerializeField] private Text countryLabel;
	[SerializeField] private Dropdown countryDropdown;
	[SerializeField] private APEXButton save;
	/// <summary>
	/// Maps each address toggle that is built to the FindResponse it shows, so Save can turn the
	/// selected toggle back into its response.
	/// </summary>
	Dictionary<APEXToggle, LoqateUtility.FindResponse> addressToggles = new Dictionary<APEXToggle, LoqateUtility.FindResponse>();
	private IEvent listener;
	[SerializeField] private GameObject togglePrefab;
	[SerializeField] private ToggleGroup addressGroup;
	[SerializeField] private RectTransform addressEntryParent;
	[SerializeField] private Text header;
	[SerializeField] private APEXButton close;
	/// <summary>
	/// Entry GameObjects created by PopulateAddress, kept so ClearAddress can destroy them.
	/// </summary>
	List<GameObject> temporaryInstance = new List<GameObject>();
	[SerializeField] private TextMeshProUGUI retrievedAddress;

	private string selectedCountry;

	private APEXToggle selectedAddressToggle;

	private List<string> countryOptions;

	private VerticalSelection verticalSelection;
	
	private RectTransform rectAddressProperty;
	private RectTransform rectMainCanvas;

	/// <summary>
	/// Upper limit for the popup height, in the same units as the canvas sizeDelta.
	/// </summary>
	private const float MAX_HEIGHT = 800;

	private void Awake()
	{
		// Empties the field before the change listener is attached, so this reset is not reported
		// to the listener.
		postcodeInput.inputField.text = "";
		save.onClick.AddListener(OnSaveClicked);
		postcodeInput.inputField.onValueChanged.AddListener(OnChangePostCodeText);

		close.onClick.AddListener(() =>
		{
			QueuedPopupViews.CloseCurrent();
		});
		
		save.GetComponentInChildren<Text>().text = "Save";
		ColorBlock colorBlk = save.colors;
		// The greyed colour Save shows while Update keeps it disabled because no address is
		// selected.
		colorBlk.disabledColor = new Color32(188, 205, 223, 255);
		save.colors = colorBlk;
		SetAsNullAddress();
		
		verticalSelection = GetComponentInChildren<VerticalSelection>(true);
		VerticalSelection.SetFadeState(verticalSelection, false);

		verticalSelection.SetOption(1);

		rectAddressProperty = GetComponent<RectTransform>();

		// Reads the main canvas size through CameraController.self, so that controller must exist
		// before this Awake runs.
		rectMainCanvas = CameraController.self.newCanvas.GetComponent<RectTransform>();
		ApplyThemes();
	}

	private void ApplyThemes()
	{
		retrievedAddress.fontSize = UITheme.text_h2.size;
		retrievedAddress.color = UITheme.text_color.color;
		
		header.ApplyH1();

		foreach (var eachText in postcodeInput.GetComponentsInChildren<Text>())
		{
			eachText.ApplyB1();
			eachText.ApplyTextColor();
		}
		postCodeLabel.ApplyB1();
		postCodeLabel.ApplyTextColor();
		
		countryLabel.ApplyB1();
		countryLabel.ApplyTextColor();
		save.GetComponentInChildren<Text>(true).ApplyB1();
	}

	public void ChangeViewState(string title, string address)
	{
		header.text = title;
		// A null address is shown as an empty string.
		retrievedAddress.text = address == null ? "" : address;
	}

	public void PopulateCountryList(List<string> countryNames, int initialIndex = -1)
	{
		countryDropdown.ClearOptions();
		countryOptions = countryNames;
		// Listeners are removed before the options and initial value are set, so filling the
		// dropdown does not fire OnCountryChanged. The listener is re-added at the end.
		countryDropdown.onValueChanged.RemoveAllListeners();
		countryDropdown.AddOptions(countryNames);
		// The default of -1 leaves the dropdown's current value unchanged.
		if (initialIndex > -1)
		{
			countryDropdown.value = initialIndex;
		}

		foreach (var eachText in countryDropdown.GetComponentsInChildren<Text>())
		{
			eachText.ApplyB1();
			eachText.ApplyTextColor();
		}

		countryDropdown.onValueChanged.AddListener(OnCountryChanged);
	}

	public void SetListener(IEvent eventListener)
	{
		this.listener = eventListener;
	}

	public void PopulateAddress(IEnumerable<LoqateUtility.FindResponse> addresses)
	{
		// Each call replaces the previous results rather than appending to them.
		ClearAddress();

		foreach (LoqateUtility.FindResponse each in addresses)
		{
			// Only entries whose type is "address", compared case-insensitively, become toggles.
			// Every other type is skipped.
			if (each.type.ToLower() != "address")
			{
				continue;
			}

			string resultText = each.shownAddress;

			GameObject entry = CreateAddressEntry(resultText);
			entry.name = resultText;
			entry.transform.SetParent(addressEntryParent, false);

			var toggle = entry.GetComponent<APEXToggle>();
			toggle.onValueChanged.AddListener((bool state)=>
			{
				// Clears the selection on every change, and sets it again only when this toggle
				// turns on.
				selectedAddressToggle = null;
				if (state)
				{
					selectedAddressToggle = toggle;
				}
			});
			toggle.group = addressGroup;

			// Dictionary.Add throws if the same toggle is added twice. Each toggle is a fresh
			// instance, so that does not happen.
			addressToggles.Add(toggle, each);
			temporaryInstance.Add(entry);
		}
	}

	private GameObject CreateAddressEntry(string address)
	{
		GameObject instance = Instantiate(togglePrefab);

		var aToggle = instance.GetComponent<APEXToggle>();
		var txt = instance.GetComponentInChildren<Text>();

		ColorBlock colorBlk = aToggle.colors;
		colorBlk.normalColor = UITheme.sub_nav_bg.color;
		colorBlk.highlightedColor = UITheme.sub_nav_bg_hover.color;
		colorBlk.disabledColor = UITheme.sub_nav_bg_disabled.color;
		colorBlk.pressedColor = UITheme.sub_nav_bg_focus.color;
		aToggle.colors = colorBlk;
		aToggle.graphic.color = colorBlk.pressedColor;
		
		ColorBlock colorBlk1 = aToggle.textColorBlk;
		colorBlk1.normalColor = UITheme.sub_nav_text.color;
		colorBlk1.highlightedColor = UITheme.sub_nav_text_hover.color;
		colorBlk1.disabledColor = UITheme.sub_nav_text_disabled.color;
		colorBlk1.pressedColor = UITheme.sub_nav_text_focus.color;
		aToggle.textColorBlk = colorBlk1;
			
		aToggle.SetNavigationMode(Navigation.Mode.None);
			
		txt.text = address;
		txt.ApplyB1();
		aToggle.ForceStateUpdate(APEXSelectState.Normal);
		return instance;
	}

	/// <summary>
	/// Destroys the result entries and forgets their mapping. selectedAddressToggle is left
	/// untouched.
	/// </summary>
	public void ClearAddress()
	{
		foreach (var eachInstance in temporaryInstance)
		{
			Destroy(eachInstance);
		}

		temporaryInstance.Clear();
		addressToggles.Clear();
	}

	private void OnCountryChanged(int dropdownIndex)
	{
		if (listener == null)
		{
			Debug.LogWarning("Unable to pass changes to country due to missing listener");
			return;
		}
		listener.OnCountryChanged(GenerateParameter());
	}

	private void OnChangePostCodeText(string text)
	{
		if (listener == null)
		{
			Debug.LogWarning("Unable to pass changes to text due to missing listener");
			return;
		}
		listener.OnPostCodeTextChanged(GenerateParameter());
	}

	private AddressPropertyParameter GenerateParameter()
	{
		// countryDropdown.value is used as an index into countryOptions, which holds the same list
		// given to the dropdown.
		return AddressPropertyParameter.Create()
		                               .SetPostCode(postcodeInput.inputField.text)
		                               .SetCountryName(countryOptions[countryDropdown.value]);
	}

	private void OnSaveClicked()
	{
		// Save is only interactable while a toggle is selected (see Update), and that toggle is a
		// key in addressToggles.
		LoqateUtility.FindResponse selectedResponse = addressToggles[selectedAddressToggle];
		listener.OnSaveClicked(selectedResponse);
	}

	private void SetAsNullAddress()
	{
		selectedAddressToggle = null;
	}

	private void Update()
	{
		var hasSelect = selectedAddressToggle != null;
		// Writes interactable only when the state differs, so the button is not reset every frame.
		if (hasSelect != save.IsInteractable())
		{
			save.interactable = hasSelect;
		}

		ResizeAddressProperty();
	}

	/// <summary>
	/// Fits the popup to the canvas each frame. With scale factor 1 the margin is 80. A canvas 700
	/// high (below 800) gives a height of 620. A canvas 1000 high with a popup of 600 gives 800. A
	/// canvas 1000 high with a popup of 1200 gives 920.
	/// </summary>
	private void ResizeAddressProperty()
	{
		Vector2 sizeDeltaScrollView = rectAddressProperty.sizeDelta;
		Vector2 sizeDeltaCanvas = rectMainCanvas.sizeDelta;
		float posY = 80 * UIHelper.canvasScaleFactor;

		if (sizeDeltaScrollView.y > sizeDeltaCanvas.y || sizeDeltaCanvas.y < MAX_HEIGHT)
		{
			sizeDeltaScrollView.y = sizeDeltaCanvas.y - posY;
		}
		else
		{
			sizeDeltaScrollView.y = MAX_HEIGHT;
		}

		rectAddressProperty.sizeDelta = sizeDeltaScrollView;
	}
}
