/*
 * Connects the login screen's controls to a listener that implements IEvent. Awake registers the
 * button handlers, sets the placeholders and password masking, and reads the remember-me
 * preference from PlayerPrefs. Each click goes to the current listener, and a login click packs
 * the field text and the remember-me toggle into a UserSession. The caller drives the view back
 * through ApplySession, Reset, ShowError, the loading methods and SetRememberMe.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoginView : MonoBehaviour {

    public interface IEvent {
        void OnClickForgotPassword();
        void OnClickCreateAccount();
        void OnLoginAsGuest();
        void OnLoginClicked(UserSession session);
    }

	/// <summary>
	/// Empty implementation, so the listener is never null and handlers can call it without checks.
	/// </summary>
	private class DefaultEvent : IEvent {
		void IEvent.OnClickCreateAccount() {}
		void IEvent.OnClickForgotPassword() {}
		void IEvent.OnLoginAsGuest() {}
		void IEvent.OnLoginClicked(UserSession session) {}
	}

	private static readonly IEvent NULL_EVENT = new DefaultEvent();

    public PopupView popup { get { return assignedPopup; } }

    [SerializeField] private IconFieldView username;
    [SerializeField] private IconFieldView password;
    [SerializeField] private Toggle passwordHideToggle;
    [SerializeField] private Toggle rememberMe;
    [SerializeField] private APEXButton login;
    [SerializeField] private APEXButton loginAsGuest;
    [SerializeField] private Button createAccount;
    [SerializeField] private Button forgotPassword;
    [SerializeField] private Image loadingBackground;
    [SerializeField] private LoadingCircleHandler loadingCircle;
    [SerializeField] private GameObject lblWrongUserNamePassword;

    [SerializeField] private ExpandPopup assignedPopup;
    private const string REMEMBER_ME_ID = "RememberMeID";

    /// <summary>
    /// Starts as NULL_EVENT, so clicks before SetListener do nothing.
    /// </summary>
    private IEvent listener = NULL_EVENT;

    private bool isLocalRememberMe = false;

    private void Awake() {
        HideError();
        login.onClick.AddListener(OnLoginClicked);
        loginAsGuest.onClick.AddListener(OnGuestLogin);
        createAccount.onClick.AddListener(OnCreateAccount);
        forgotPassword.onClick.AddListener(OnForgotPassword);
        login.BindSelectableColor();
        loginAsGuest.BindSelectableColor();
        SetIconField(username, "Username");
        SetIconField(password, "Password");
        password.field.SetTypeAsPassword();
        
        // When the toggle is on, the password is masked; when it is off, it shows as plain text.
        passwordHideToggle.onValueChanged.AddListener((state) => {
            if (state) {
                password.field.SetTypeAsPassword();
            } else {
                password.field.SetTypeAsStandard();
            }
        });

        // Since playerpref only save string and int this is the best way to check on this one.
        bool rememeber = (PlayerPrefs.GetInt(REMEMBER_ME_ID, 1) == 1); // by default remember
        // A missing key returns 1, so on first launch remember-me counts as on; a stored 0 turns
        // it off. Awake only caches the value here, and Reset is what applies it to the toggle.
        isLocalRememberMe = rememeber;

    }

    private void SetIconField(IconFieldView view, string placeholderText) {
        view.field.SetPlaceHolderText(placeholderText);
    }

    public void ApplySession(UserSession session) {
        username.field.SetText(session.username);
        password.field.SetText(session.password);
        rememberMe.isOn = session.isRemembered;
    }

    public void Reset() {
        username.field.SetText("");
        password.field.SetText("");
        // Sets the toggle back to the last saved preference instead of clearing it.
        rememberMe.isOn = isLocalRememberMe;
    }

    /// <summary>
    /// Set Login events
    /// </summary>
    public void SetListener(IEvent evt) {
        // Passing null restores the no-op listener instead of storing null.
        if (evt == null) {
            listener = NULL_EVENT;
            return;
        }
        listener = evt;
    }

    #region API.IEvent

    //Handles Loading Circle and Error Messages
    public void ShowError(string message, bool showNotif = false) {
        // When showNotif is true, a notification shows the message for 2 seconds. Otherwise the
        // fixed wrong-credentials label is shown and the message text is not used.
        if (showNotif) {
            NotificationController.ShowWithInfoIcon(message, 2f);
        } else {
            lblWrongUserNamePassword.SetActive(true);
        }
    }

	public void ShowLoginLoading() {
		loadingBackground.gameObject.SetActive(true);
		loadingCircle.ShowIndeterminate(1f);
	}

	public void StopLoginLoading() {
		loadingCircle.Hide();
		loadingBackground.gameObject.SetActive(false);
	}

    public void HideError() {
        lblWrongUserNamePassword.SetActive(false);
    }

    /// <summary>
    /// Saves the toggle as 1 or 0 so the next Awake reads it. The view never calls this itself.
    /// </summary>
    public void SetRememberMe() {
        isLocalRememberMe = rememberMe.isOn;
        PlayerPrefs.SetInt(REMEMBER_ME_ID, isLocalRememberMe ? 1 : 0);
    }
    #endregion


    #region Button Clicked Listeners

    private void OnCreateAccount() {
        listener.OnClickCreateAccount();
    }

    private void OnForgotPassword() {
        listener.OnClickForgotPassword();
    }

    private void OnGuestLogin() {
        listener.OnLoginAsGuest();
    }

    private void OnLoginClicked() {
        // A fresh session is built on each click through the two-argument constructor, so its
        // userid stays 0.
        UserSession session = new UserSession(username.resultText, password.resultText);
        session.isRemembered = rememberMe.isOn;
        listener.OnLoginClicked(session);
    }
    #endregion

}
