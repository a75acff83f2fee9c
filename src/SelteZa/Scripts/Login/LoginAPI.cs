/*
 * Manages the app's login state: at startup it restores a remembered user from the local settings
 * database, and on request it checks credentials against that database and reports the outcome to
 * one registered IEvent listener. Login runs asynchronously: HandleSession shows a loading
 * indicator, SessionAsync checks the stored record, online status and how old the last online
 * login is, and then updates currentSession and the stored record. Results reach the listener
 * through Utils.CallMethodAfterDelay rather than being returned. Logout first handles unsaved
 * scene changes and then clears the remembered flag on the stored user.
 */
using UnityEngine;

/// <summary>
/// API that controls login state.
/// </summary>
public sealed class LoginAPI {

    /// <summary>
    /// Sentinel sessions that IsExplicitSession tests against with IsEqual; a session equal to
    /// GUEST or NO_USER counts as anonymous.
    /// </summary>
    public static readonly UserSession GUEST = new UserSession("guest%test", "");

    /// <summary>
    /// No User / No Portal User / Null
    /// Used for the FIRST run.
    /// Can't Sync, Cant Download Rooms
    /// </summary>
    public static readonly UserSession NO_USER = new UserSession("null%user", "");

    /// <summary>
    /// Age limit in days for the last online login, checked with &gt;= in IsLoginExpired, so a
    /// login exactly 7.0 days old already counts as expired.
    /// </summary>
    public static readonly float LOGIN_EXPIRED_DAYS = 7;

    public interface IEvent {
        /// <summary>
        /// Offline mode, could not login
        /// </summary>
        void OnInvalidConnection();
        void OnLoginSuccess();
        void OnLoginError(string message, bool showNotif = false);
        void OnLogoutSuccess();
    }

    /// <summary>
    /// No-op listener, so listener calls never need a null check.
    /// </summary>
    private class DefaultEvent : IEvent {
        void IEvent.OnInvalidConnection() {}
        void IEvent.OnLoginError(string message, bool showNotif) {}
        void IEvent.OnLoginSuccess() {}
        void IEvent.OnLogoutSuccess() {}
    }

	private static readonly IEvent NULL_EVENT = new DefaultEvent();

    /// <summary>
    /// Session 1: Checking if given credentials exists in the settings.db
    /// </summary>
    public UserSession currentSession { get; private set; }
    public bool isActiveSession { get { return IsExplicitSession(currentSession); } }
    public bool isAnonymousUser { get { return !IsExplicitSession(currentSession); } }

    /// <summary>
    /// Session 2: False if had no internet-connection
    /// </summary>
    public bool isServerValidSession { get; private set; }
    
    //local
    private IEvent listener = NULL_EVENT;
    private UserSession forValidateSession;

    /// <summary>
    /// Checks if USER can auto re-login system.
    /// </summary>
    public bool canAutoLogin { get; private set; }

    /// <summary>
    /// Sets canAutoLogin only when a remembered, explicit user is found; OnLoginSuccess clears it
    /// again, so auto-login is offered once per start.
    /// </summary>
    public void InitializeAPI() {
        UserSession session = GetStoredUserSession();
        if (IsExplicitSession(session)) {
            currentSession = session;
            currentSession.isRemembered = true;
            canAutoLogin = true;
        } else {
            // A new instance is assigned rather than NO_USER itself, so later changes made through
            // currentSession, such as Copy, leave the shared constant untouched.
            currentSession = new UserSession(NO_USER.username, NO_USER.password);
        }
    }

    private UserSession GetStoredUserSession() {
        ScribeUserDBHandler dbObj = new ScribeUserDBHandler();
        dbObj.CheckSettingsDatabase();
        ScribePortalUser user = dbObj.GetPortalUserIsRemembered();

        if (user == null)
            return new UserSession(NO_USER.username, NO_USER.password);

        // The database holds the password in SimpleEncrypt form, which SessionAsync compares
        // against, so it is decrypted here before being placed in the session.
        return new UserSession(user.Username, ScribeDataHelper.SimpleDecrypt(user.Password));
    }

	public void SetListener(IEvent evt) {
        if (evt == null) {
            listener = NULL_EVENT;
            return;
        }
        listener = evt;
    }

    public void Login(UserSession session) {
        // Reset so the flag only becomes true again when OnLoginSuccess runs for this attempt.
        isServerValidSession = false;
        HandleSession(session);
    }

    // for debugging purpose.
    private void DoTestSession(UserSession session) {
        if (session.IsEqual(SUCCESS_LOGIN)) {
            Utils.CallMethodAfterDelay(MainSystem.shared, OnLoginSuccess, 2);
        } else if (session.IsEqual(WRONG_USER_LOGIN)) {
            Utils.CallMethodAfterDelay(MainSystem.shared, () => {
                listener.OnLoginError("Wrong username or password");
            }, 2);
        } else {
            Utils.CallMethodAfterDelay(MainSystem.shared, () => {
                listener.OnLoginError("Something Went Wrong", true);
            }, 2);
        }
    }

    private void HandleSession(UserSession session) {
        // Each path in SessionAsync hides this indicator again: the expired-offline return, the
        // normal end and the catch block.
        LoadingUtility.ShowIndeterminate();
        SessionAsync(session);
    }


    /// <summary>
    /// Because this is async void, Login returns before the check finishes, and exceptions from
    /// LoginAsync surface only in the catch below.
    /// </summary>
    private async void SessionAsync(UserSession session) {

        float delayTime = 0.1f;
        try
        {
            ScribeUserDBHandler dbObj = new ScribeUserDBHandler();
            // The returned status decides further down whether the updated record is written back;
            // only "ACCESSED" leads to a save.
            string dbResponse = dbObj.CheckSettingsDatabase();

            ScribePortalUser user = await dbObj.LoginAsync(session.username, session.password);

            bool isOnline = MainSystem.login.connection.isConnectedOnline;
            if (user != null)
            {
                string encryptedPassword = ScribeDataHelper.SimpleEncrypt(session.password);
                //both username and password match
                if (session.username.Equals(user.Username) && encryptedPassword.Equals(user.Password))
                {
                    // Offline logins are allowed only while the last online login is under
                    // LOGIN_EXPIRED_DAYS old; otherwise the popup supplies the text and the
                    // listener gets an empty error message.
                    if (!isOnline && IsLoginExpired(user))
                    {
                        PopupUtility.Show("Warning", "Connect to the internet to sync data.", "Ok", null, 475);
                        LoadingUtility.Hide();
                        Utils.CallMethodAfterDelay(
                            MainSystem.shared, 
                            () => this.listener.OnLoginError(string.Empty), 
                            delayTime);
                        return;
                    }

                    // The new session holds the user ID but an empty password.
                    UserSession tempSession = new UserSession(user.Username, "", user.ID);
                    tempSession.isRemembered = session.isRemembered;
                    // Copying the remember flag onto the record lets GetPortalUserIsRemembered
                    // find this user on the next InitializeAPI.
                    user.IsRemembered = session.isRemembered;

                    currentSession.Copy(tempSession);

                    Utils.CallMethodAfterDelay(MainSystem.shared, OnLoginSuccess, delayTime);

                    if (dbResponse == "ACCESSED")
                    {
                        if (isOnline)
                        {
                            // Only online logins refresh this date, so offline use keeps counting
                            // toward the expiry. Example: last online login 8 days ago, now
                            // offline, gives TotalDays 8 >= 7, and the login is refused.
                            user.LastLoginDate = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.000");
                        }
                        dbObj.SaveEditNewPortalUser(user);
                    }
                }
                else
                {//invalid username or password
                    Utils.CallMethodAfterDelay(
                        MainSystem.shared, 
                        () => this.listener.OnLoginError("Wrong username or password"), 
                        delayTime);
                }
            }
            else
            {//username or password does not exist
                // Unknown user: the reply is delayed by 2, and when online a further delayTime is
                // added, about 2.1 in total. By then LoadingUtility.Hide at the end of the try has
                // already run.
                Utils.CallMethodAfterDelay(MainSystem.shared, () =>
                {
                    if (isOnline)
                    {
                        Utils.CallMethodAfterDelay(MainSystem.shared, () => this.listener.OnLoginError("Wrong username or password"), delayTime);
                    }
                    else
                    {
                        PopupUtility.Show("No Internet Connection", "Connect to the internet to sync your account.", "Ok", null, 475);
                        this.listener.OnLoginError(string.Empty);
                    }
                }, 2);
            }

            LoadingUtility.Hide();
        } catch (System.Exception e) {
            LoadingUtility.Hide();
            Utils.CallMethodAfterDelay(MainSystem.shared, () =>
            {
                this.listener.OnLoginError("Something Went Wrong", true);
            }, delayTime);
            Debug.LogError(e);
        }

    }

    public void Logout() {
		// With unsaved scene changes both popup choices end in OnContinueLogout, which clears the
		// flags and calls Logout again so that the else branch runs.
		if (SceneModified.isModified) {
			if (SceneModified.isModified) {
				PopupUtilityExtensions.ShowSceneHaveChanges(OnContinueLogout, OnSaveAndLeaveButtonClicked);
			}
		} else {
            isServerValidSession = false;
            RemoveStoredUserSession();
			listener.OnLogoutSuccess();
		}
	}

    //If all data changes when asked to save its new file afterwards it resets to normal game data.
	private void OnContinueLogout() {
		SceneModified.Clear();
		SceneModified.ClearAutoSave();
		// Re-entering Logout after 0.5, with isModified now cleared, completes the logout.
		Utils.CallMethodAfterDelay(MainSystem.shared, Logout, 0.5f);
	}

	private void OnSaveAndLeaveButtonClicked() {
		CameraController.self.saveSceneController.CheckAlerts(() => {
			CameraController controller = CameraController.self;
			SaveSceneController c = controller.saveSceneController; 
			string filename = controller.GetSceneFile(null);
			// When the path check returns true the scene is saved in place; otherwise open popups
			// are closed and Save As is used. Either way OnContinueLogout follows.
			if (MainSystem.shared.newSceneController.IsPathNeedsSaveScreen(filename)) {
				c.TrySave( OnContinueLogout );
			} else {
				QueuedPopupViews.CloseAll();
				c.TrySaveAs( OnContinueLogout );
			}
		});
	}

    public void SetAsGuestSession() {
        currentSession = new UserSession(GUEST.username, GUEST.password);
    }

    private void OnLoginSuccess() {
        // Set before notifying, so the listener already sees a server-valid session inside
        // OnLoginSuccess.
        isServerValidSession = true;
        listener.OnLoginSuccess();
        canAutoLogin = false;
    }

    /// <summary>
    /// A null session counts as not explicit, so isAnonymousUser is true for it.
    /// </summary>
    private bool IsExplicitSession(UserSession session) {
        if (session == null)
            return false;
        return !session.IsEqual(GUEST) && !session.IsEqual(NO_USER);
    }

    /// <summary>
    /// Looks up the record by currentSession.userid and clears only its remembered flag, so
    /// GetStoredUserSession no longer returns it; currentSession itself is left as it is.
    /// </summary>
    public void RemoveStoredUserSession() {
        int userid = currentSession.userid;
        ScribeUserDBHandler dbObj = new ScribeUserDBHandler();
        dbObj.CheckSettingsDatabase();
        ScribePortalUser user = dbObj.GetPortalUserByID(userid);
        user.IsRemembered = false;
        dbObj.SaveEditNewPortalUser(user);
    }

    public bool IsLoginExpired(ScribePortalUser user) {
        System.DateTime utcNow = System.DateTime.UtcNow;
        // Parses the stored string written by SessionAsync in "yyyy-MM-dd HH:mm:ss.000" form, a
        // UTC time, so subtracting it from UtcNow gives the real elapsed time.
        System.DateTime lastLoginDate = System.DateTime.Parse(user.LastLoginDate);

        System.TimeSpan timeSpan = utcNow - lastLoginDate;
        return timeSpan.TotalDays >= LOGIN_EXPIRED_DAYS;
    }

#region Test Logins

    public static readonly UserSession SUCCESS_LOGIN = new UserSession("admin", "123");

    public static readonly UserSession WRONG_USER_LOGIN = new UserSession("hacks", "123");

#endregion

}
