using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// J2, J3, J4 from the start with the server stand-in running: the startup login through the login view's own fields
// and buttons, the user's sketch preference and settings from the server, and the settings panel of the toolbar.
[Collection("Host")]
public class LoginTests
{
    // J2: refused with a wrong password, logged in with the right one; at the next start the remembered user is
    // logged in again; Site > Logout shows the login again, and the user goes on as a guest.
    [Fact]
    public void WrongPasswordIsRefusedRightOneIsRememberedUntilLogoutThenGuest()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                // A wrong password is told by the view's error object turning active; the session
                // flag stays false either way.
                LoginView view = LogIn("wrong", () => Object.FindObjectOfType<LoginView>().transform.Find("WrongUserNamePassword").gameObject.activeSelf);
                Assert.True(view.popup.isShown);
                Assert.False(MainSystem.login.API.isServerValidSession);

                LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                Synced(log, 1);
                Assert.Equal(ServerRun.User, MainSystem.login.currentSession.username);
                Assert.Equal(1, MainSystem.login.currentUserId);
                Assert.False(view.popup.isShown);

                Restart();      // the remembered user is logged in without the view
                StepUntil(() => MainSystem.login.API.isServerValidSession);
                // 2, because the log still holds the first login's sync lines after the restart.
                Synced(log, 2);
                Assert.Equal(1, MainSystem.login.currentUserId);
                Assert.False(Object.FindObjectOfType<LoginView>().popup.isShown);

                SiteMenu("Logout");
                StepUntil(() => Object.FindObjectOfType<LoginView>().popup.isShown);
                Assert.False(MainSystem.login.API.isActiveSession);
                AsGuest();
                Assert.True(MainSystem.login.currentSession.IsEqual(LoginAPI.GUEST));
                Assert.Null(MainSystem.login.userPath);
                SiteMenu("Login");      // the guest's way back to the login
                Host.Step(5);
                Assert.True(Object.FindObjectOfType<LoginView>().popup.isShown);
                AppRun.NoException(log);
            });
    }

    // J3: the login loads the server's sketch preference and applies the user settings; Site > New opens the sketch.
    [Fact]
    public void LoginLoadsTheServersPreferenceAndSettingsThenSiteNewOpensTheSketch()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                Synced(log, 1);
                Assert.True(cc.settings.isApplied);
                UserPreference prefs = MainSystem.userPrefs;
                Assert.Equal(new[] { "Bedroom", "Kitchen", "Living", "Bathroom" }, prefs.roomTypes.Select(t => t.name));
                Assert.Equal(new[] { "Gross Internal Area", "Net Internal Area" }, prefs.areaTypes.Select(t => t.model.areaName));
                Assert.Equal(new[] { "Ground Floor", "First Floor", "Second Floor" }, prefs.floorNames.Select(f => f.name));
                Assert.Equal(cc.settings.outerWallThickness.GetBaseUnitValue(), cc.outerWallThickness);

                SiteMenu("New");
                StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                Assert.NotNull(cc.currentStorey);
                AppRun.NoException(log);
            });
    }

    // J4: as a guest, Settings from the toolbar: the unit (feet) and the cut wall height apply on close, a typed word
    // is refused, and both are kept at the next start.
    [Fact]
    public void SettingsFromTheToolbarApplyOnCloseAndAreKeptAtTheNextStart()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                AsGuest();
                SettingsPopup panel = OpenAdvancedSettings();
                Transform View(string name) => SettingView(panel, name);
                // Setting value sends the dropdown's change at once, so the unit reads ft on the
                // next line.
                View("Unit of Measurement").GetComponentInChildren<Dropdown>().value = 3;     // Feet (ft)
                Assert.Equal("ft", UnitConversionController.Instance.GetCurrentUnit());
                InputField cut = View("Cut Wall Height").GetComponentInChildren<InputField>();
                string shown = cut.text;
                // A word is refused: the field keeps the text it showed and the setting stays at
                // 1.
                Type(cut, "high");
                Assert.Equal(shown, cut.text);
                Assert.Equal(1f, cc.settings.cutWallHeight.FloatValue);
                Type(cut, "1.4");
                Host.Step(5);
                Assert.Equal(1f, Wall.cutHeight);       // not before the panel closes
                CloseSettings(panel);
                Assert.False(cc.settings.isOpen);
                // 1.4 ft in metres: 1.4 × 0.3048 = 0.42672, compared to 4 decimal places.
                Assert.Equal(1.4f * 0.3048f, Wall.cutHeight, 4);

                Restart();
                AsGuest();
                Assert.Equal("ft", UnitConversionController.Instance.GetCurrentUnit());
                Assert.Equal(1.4f * 0.3048f, Wall.cutHeight, 4);
                AppRun.NoException(log);
                // The cut height is static on Wall, so it is put back to 1 for the tests that
                // follow.
                Wall.SetCutHeight(1f);
            });
    }

    // Settings clicked in the toolbar, over the scene browser that the start opens or over the sketch of Site > New,
    // its Advanced Setting section open.
    internal static SettingsPopup OpenAdvancedSettings()
    {
        // Peak may give null with no popup queued; ?. turns that into a false comparison, so the
        // wait goes on.
        StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)" || CameraController.self.sketchMode);     // the scene browser the start opens (its list answers a frame later)
        AppRun.Click(Toolbar.settingMenu.apexButton.gameObject);
        Host.Step(10);
        SettingsPopup panel = Object.FindObjectOfType<SettingsPopup>();
        Assert.True(CameraController.self.settings.isOpen && panel.gameObject.activeInHierarchy);
        AppRun.Click(panel.GetComponentsInChildren<Text>().Single(t => t.text == "Advanced Setting").GetComponentInParent<Button>().gameObject);
        return panel;
    }

    // The settings panel's view of the setting shown under that name.
    internal static Transform SettingView(SettingsPopup panel, string name)
    {
        // Inactive texts count too; exactly one Name text with that caption must exist, and its
        // parent is the setting's row.
        return panel.GetComponentsInChildren<Text>(true).Single(t => t.name == "Name" && t.text == name).transform.parent;
    }

    // Presses the settings panel's close button and waits for the values to apply.
    internal static void CloseSettings(SettingsPopup panel)
    {
        // Single fails the test if the close button is missing or found twice.
        AppRun.Click(panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "CloseButton").gameObject);
        Host.Step(30);
    }

    // Goes on as a guest from the login view.
    internal static void AsGuest()
    {
        LoginView view = null;
        // The assignment keeps the found view for the click, and && keeps isShown from being read
        // on null.
        StepUntil(() => (view = Object.FindObjectOfType<LoginView>()) != null && view.popup.isShown);
        Click(view, "GuestButton");
        StepUntil(() => CameraController.self.settings.isApplied);
    }

    // Types the user's name and the password into the login view's fields, presses Login and waits for the answer.
    internal static LoginView LogIn(string password, Func<bool> answered)
    {
        LoginView view = null;
        StepUntil(() => (view = Object.FindObjectOfType<LoginView>()) != null && view.popup.isShown);
        Type(view, "Username", ServerRun.User);
        Type(view, "Password", password);
        Click(view, "LoginButton");
        StepUntil(answered);
        // Extra frames after the answer, so the view's reaction (its message or its close) has run
        // before the caller asserts.
        Host.Step(10);
        return view;
    }

    static void Type(Component view, string field, string text)
    {
        Type(view.transform.Find(field).GetComponentInChildren<InputField>(), text);
    }

    internal static void Type(InputField input, string text)
    {
        AppRun.Type(input, text);
    }

    static void Click(Component view, string button)
    {
        AppRun.Click(view.GetComponentsInChildren<Button>(true).Single(b => b.name == button).gameObject);
    }

    internal static void SiteMenu(string item)
    {
        Toolbar.siteMenu.apexButton.onClick.Invoke();
        // onClick is invoked directly, and the item is looked up among inactive buttons as well,
        // so the menu need not be laid out yet.
        Toolbar.siteMenu.menuScroll.content.GetComponentsInChildren<APEXButton>(true).Single(b => b.GetComponentInChildren<Text>(true).text == item).onClick.Invoke();
    }

    // The next start of the app, in the same data folder.
    internal static void Restart()
    {
        Host.Reset();
        Scenes.Register();
        SceneManager.LoadScene(Scenes.Splash);
        Host.Step(5);
    }

    // Waits for the end of the n-th sync with the server after a login (what it awaits would outlive the run).
    internal static void Synced(System.IO.StringWriter log, int n)
    {
        // A sync counts only when both the user sync line and the profiles line with its time have
        // been logged n times. The whole log is counted, so the counts add up over the run: the
        // second login waits for 2.
        StepUntil(() => Count(log, "User Sync successfully") >= n && Count(log, @"rofiles[^\n]* time \d") >= n);
    }

    static int Count(System.IO.StringWriter log, string line)
    {
        // The line is a regular expression over everything logged so far; no match counts 0.
        return System.Text.RegularExpressions.Regex.Matches(log.ToString(), line).Count;
    }

    // Runs frames until done (the server answers in real time), at most 20 s.
    internal static void StepUntil(Func<bool> done)
    {
        Stopwatch waited = Stopwatch.StartNew();
        // One frame and a 5 ms sleep per pass give the server's real-time answer room to arrive;
        // after 20 s the loop gives up and the assert below fails instead of hanging.
        while (!done() && waited.Elapsed.TotalSeconds < 20)
        {
            Host.Step(1);
            Thread.Sleep(5);
        }
        // done runs once more here, so a condition that assigns, like the view lookups below,
        // assigns again.
        Assert.True(done());
    }
}
