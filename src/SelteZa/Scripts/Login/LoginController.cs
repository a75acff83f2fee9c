/*
 * Runs the app's login flow and connects a LoginAPI to a LoginView. TryStartupLogin starts a
 * coroutine that waits for any pending connection check and loads the stored session. It then asks
 * a first-run offline user to connect and quits, or shows the login UI, caching assets first
 * unless it follows a logout. A remembered session shows a loader and logs in after a delay. The
 * API callbacks update the view, the menu button and the prefs. Two flags, isStartup and
 * isFromLogoutEvent, carry state between the startup coroutine and these callbacks.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class LoginController : MonoBehaviour, LoginView.IEvent, LoginAPI.IEvent {


	/// <summary>
	/// if String.Empty or Null then user is guest or ANON
	/// </summary>
	public string userPath {
		get {
			// The path only exists while a session is active, for example user 42 gives the
			// persistent data path plus "/Users/42"; otherwise the caller gets null.
			if (_api.isActiveSession) {
				return Application.persistentDataPath + "/Users/" + currentUserId;
			}
			return null;
		}
	}
	
    /// <summary>
    /// Holds the login username, password and userid if its a valid user. If not, this will be the default cred. string empties.
    /// </summary>
    public UserSession currentSession { get { return _api.currentSession; } }
    /// <summary>
    /// userid in db
    /// </summary>
    public int currentUserId {
		get {
            // -1 means there is no session object at all, as opposed to a guest session.
            if (currentSession == null)
                return -1;
            return currentSession.userid;
		}
	}

    private LoginAPI _api = new LoginAPI();
    private LoginView _view;
    private LoginView view {
        get {
            // The view is looked up in the scene first. Failing that, the prefab is instantiated,
            // parented under the queued popups, centred and its popup closed, so it stays hidden
            // until ShowLoginUI queues it.
            if (_view == null) _view = FindObjectOfType<LoginView>();
            if (_view == null) {
                GameObject make = Resources.Load<GameObject>("UI/Popups/Login/LoginView");
                _view = Instantiate(make).GetComponent<LoginView>();
                QueuedPopupViews.SetChild(_view.transform);
                _view.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
                _view.popup.Close(false);
            }
            return _view;
        }
    }

    public LoginAPI API { get { return _api; } }
	private LoadSceneController sceneLoader { get { return MainSystem.shared.loadSceneController; } }

    public BackgroundRoutines connection { get { return BackgroundRoutines.instance; } }
    private CameraController cameraController { get { return MainSystem.shared; } }

	//Needs mentioning if this action is from Log out Event.
	private bool isFromLogoutEvent = false;

    private MenuHelper.ItemView siteMenuButton;

	/// <summary>
	/// This runs after a real login and also when a remembered session cannot auto-login. Only the
	/// first call after startup loads the scene list; later calls just notify.
	/// </summary>
	private void OnLoginSuccessFeedback() {
		QueuedPopupViews.CloseAll();
        if (isStartup) {
            LoadStartupSceneList();
            isStartup = false;
        } else {
            NotificationController.ShowWithInfoIcon("You are now logged in", -1);
        }
        
        // close the loading pop up after settings are correctly applied.
        StartCoroutine(WaitToEndOfImportantIntialisation(() =>
        {
            PopupUtility.HideLoader();
        }));

        view.HideError();
	}

	// The scene list once the login view is passed: the start's ready event opens it the first time, later it opens at once.
	private void LoadStartupSceneList() {
		if (sceneLoader.hasOnLoadSceneReadyEvent) {
			cameraController.BrowseToLoadScene();
			PopupUtility.ShowBackground();
		} else {
			sceneLoader.LoadStartupSceneList();
		}
	}

	//What to do when Login is done, Loading Manager, settings?
	public IEnumerator WaitToEndOfImportantIntialisation(UnityAction onFinished) {

		// Polls once per frame, so onFinished runs on the first frame after the settings report
		// themselves applied.
		yield return new WaitUntil(() => MainSystem.shared.settings.isApplied);
        onFinished();
	}
    
    void LoginAPI.IEvent.OnInvalidConnection() {
        NotificationController.ShowWithInfoIcon("Invalid Connection for Login", -1);
    }
    void LoginAPI.IEvent.OnLoginSuccess() {
        // The loading state stops before the success feedback closes all queued popups. The prefs
        // are loaded only after the session is active.
        view.StopLoginLoading();
        OnLoginSuccessFeedback();
        UpdateLogInButtonStatus();
		MainSystem.userPrefs.LoadJSON();
		MainSystem.userDataPrefs.LoadUserDataJSON();
        view.SetRememberMe();
    }

    void LoginAPI.IEvent.OnLoginError(string message, bool showNotif) {
        view.StopLoginLoading();
        // An empty message stops the loading state but shows no error.
        if (!message.Equals(string.Empty)) {
            view.ShowError(message, showNotif);
        }
	}

	void LoginAPI.IEvent.OnLogoutSuccess() {
		// The user data is saved here before TryStartupLogin restarts the login flow.
		MainSystem.userDataPrefs.SaveUserDataJSON();	// on logout this will save not on consequent login
		// This tells DelayedStartupLogin to skip asset caching and go straight to the login UI.
		isFromLogoutEvent = true;
		UpdateLogInButtonStatus();
		NotificationController.ShowWithInfoIcon("Logged Out Successfully", -1);
		TryStartupLogin();
    }

    void LoginView.IEvent.OnClickForgotPassword() {
        Application.OpenURL("https://portal.example/portal/Login?returnurl=%2fportal%2fRegister");
    }
    void LoginView.IEvent.OnClickCreateAccount() {
        Application.OpenURL("https://portal.example/portal/Register?returnurl=http%3a%2f%2fportal.example%2fportal%2f");
    }


	public void TryStartupLogin() {
		// The popup layer and background are shown right away, before the coroutine waits for the
		// connection.
		QueuedPopupViews.SetBackgroundActive(true);
		QueuedPopupViews.SetActive(true);
		PopupUtility.ShowBackground();
		
		StartCoroutine( DelayedStartupLogin() );
    }
    
    private bool isStartup = false;

    //Login Loading and chceking of Connection Works
	private IEnumerator DelayedStartupLogin() {
        
        // The wait only happens when offline; an online client moves on in the same frame.
        if (connection.isOffline) {
            connection.RequestConnectionCheck();

            while (connection.isCheckingConnection) {
                yield return null;
            }
        }
		// Set before the session loads, so the first success feedback takes the startup branch.
		isStartup = true;
		LoadSceneController.onInit = true;
        //load the stored user session
        _api.InitializeAPI();
        UpdateLogInButtonStatus();

        //check if portal is online
        bool isSessionAnonymous = connection.isOffline && _api.isAnonymousUser ? true : PortalHandler.instance.IsPortal;


		// Check for First Run and Offline status to avoid accessing DB
		bool isFirstLoad = connection.isFirstLoad;

        // A first run with no connection cannot continue, so the close button is hidden and OK is
        // the only way out.
        if( isFirstLoad && connection.isOffline ){
            PopupUtility.instance.closeButton.gameObject.SetActive(false);
            PopupUtility.Show("No Internet Connection", "Connect to the internet to use the App for the first time.", "OK", () => {
                cameraController.ApplyUserSettings();   // no login applied them, and the quit saves them and the scene
                Application.Quit();
            }, 475);
		} else if (isFromLogoutEvent) {
			// The flag is cleared so that a later startup caches assets again.
			AddLoginUIListener();
			isFromLogoutEvent = false;
        } else {
            // The notification lasts 4 seconds; first loads say "Downloading", later ones say
            // "Loading".
            NotificationController.ShowWithInfoIcon(isFirstLoad ? "Downloading Assets..." : "Loading Assets...", 4f);
			MainSystem.shared.poController.pouiHandler.CachedAssetBundles();
			AddLoginUIListener();
		}
	}

	//Try to run login and shows Splash screen.
	private void AddLoginUIListener() {
        
		connection.RequestConnectionCheck();

		BackgroundRoutines.instance.HasUseTheApp();
        HandleStartupLoginUI();
		// The controller becomes the API listener only after the startup UI has been decided.
		_api.SetListener(this);
	}

    private void HandleStartupLoginUI() {
        UserSession storedSession = _api.currentSession;
        
        // A remembered session hides the login form behind the loader; otherwise the form is shown
        // and reset.
        if (!storedSession.isRemembered) {
            ShowLoginUI();
        } else {
            PopupUtility.ShowLoader();
        }

        if (storedSession.isRemembered) {
            view.ApplySession(storedSession);
            // Auto-login runs ExecuteLogin after a delay of 1. Without it, the stored session
            // counts as logged in and goes straight to success feedback.
            if (_api.canAutoLogin) {
                Utils.CallMethodAfterDelay(MainSystem.shared, ExecuteLogin, 1);
            } else {
                OnLoginSuccessFeedback();
            }
        } else {
            view.Reset();
        }
    }

    public void OnMenuLoginClicked() {
        ShowLoginUI();
    }

    public void CreateButtonEntry(MenuHelper siteMenu) {
        string desc = _api.isActiveSession ? "Logout" : "Login";
        // The label and icon follow isActiveSession at the moment the entry is created.
        siteMenuButton = siteMenu.AddItem(desc, _api.isActiveSession ? UITheme.multiplayer_joined.sprite : UITheme.multiplayer_left.sprite, OnUserLoginOutClick);
    }

    private void UpdateLogInButtonStatus(){
        // This does nothing until CreateButtonEntry has stored the menu item.
        if( siteMenuButton != null){
            siteMenuButton.ChangeText( _api.isActiveSession ? "Logout" : "Login" );
            siteMenuButton.ChangeIcon( _api.isActiveSession ? UITheme.multiplayer_joined.sprite : UITheme.multiplayer_left.sprite );
        }
    }

    private void OnUserLoginOutClick() {
        // The button toggles between states: logout when a session is active, the login popup
        // otherwise.
        if (_api.isActiveSession) {
            _api.Logout();
            return;
        }
        ShowLoginUI();
    }

    private void ShowLoginUI(){
        QueuedPopupViews.ShowTarget(view.popup, false);
        view.SetListener(this);
    }

	#region Login Button Clicked Listeners

	#region Connection

	void LoginView.IEvent.OnLoginClicked(UserSession session) {
        ExecuteLogin(session);
    }

    /// <summary>
    /// This parameterless overload exists so the delayed auto-login can call it; it reuses the
    /// stored session.
    /// </summary>
    private void ExecuteLogin() {
        ExecuteLogin(_api.currentSession);
    }

    private void ExecuteLogin(UserSession session) {
        _api.Login(session);
        view.ShowLoginLoading();
    }

    #endregion

    void LoginView.IEvent.OnLoginAsGuest() {
        // Guest mode makes no API login call, so no OnLoginSuccess follows and the scene list is
        // opened directly.
        _api.SetAsGuestSession();
        view.popup.Close();
        LoadStartupSceneList();
	}

	#endregion

}
