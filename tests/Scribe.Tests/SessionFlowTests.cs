using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LoginTests;
using Object = UnityEngine.Object;

// J2, J3 from the start with the server stand-in running: the session's turns (logout, guest, login in a guest
// session) through the login view and the site menu, and the profile choice of a stub sketch from the scene browser.
[Collection("Host")]
public class SessionFlowTests
{
    // J2: logged in, Site > Logout, then Guest opens the scene browser and leaves no blocker; Site > New opens the sketch.
    [Fact]
    public void GuestAfterLogoutOpensTheSceneBrowser()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                // LogIn is handed a session the server reports as valid as its condition, so the
                // steps below start from a real logged-in session.
                LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                Synced(log, 1);
                SiteMenu("Logout");
                StepUntil(() => Object.FindObjectOfType<LoginView>().popup.isShown);
                AsGuest();
                // The scene browser is known only by the top queued popup's instance name; Unity
                // adds "(Clone)" to prefab instances, so renaming the prefab breaks this wait.
                StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                SiteMenu("New");
                StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                // A Blocker object left behind from the logout or guest steps fails the test here,
                // even though the sketch opened.
                Assert.Null(GameObject.Find("Blocker"));
                Assert.False(Object.FindObjectOfType<LoginView>().popup.isShown);
                AppRun.NoException(log);
            });
    }

    // J2, J3: a guest's Site > Login as demo applies the user's sketch preference (its room types).
    [Fact]
    public void LoginInAGuestSessionAppliesTheUsersPreference()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                AsGuest();
                StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                SiteMenu("Login");
                LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                Synced(log, 1);
                // The wait ends only once roomTypes is non-null, so the assert below never reads a
                // missing list.
                StepUntil(() => MainSystem.userPrefs.roomTypes != null);
                // Assert.Equal compares sequences in order, so the preference's room types must
                // also keep this order.
                Assert.Equal(new[] { "Bedroom", "Kitchen", "Living", "Bathroom" }, MainSystem.userPrefs.roomTypes.Select(t => t.name));
                Assert.DoesNotContain("Setting of user preference failed", log.ToString());
                AppRun.NoException(log);
            });
    }

    // J3: a stub sketch of the user's server folder, opened from the scene browser, asks for a profile; the one
    // chosen is applied to the blank sketch it opens.
    [Fact]
    public void StubSketchFromTheBrowserAsksForAProfile()
    {
        using (ServerRun server = ServerRun.Start())
        {
            // The files are written before the app starts, so they already sit in the user's
            // server folder when login lists it.
            string user = Path.Combine(server.DataPath, "Users", "1");
            // The sketch file holds only a stub text and no saved sketch; opening it must lead to
            // the profile choice, not a loaded plan.
            File.WriteAllText(Path.Combine(user, "Sketches", "New Plot.apex3d"), "STUB~~~");
            // A profile with a single room type, "Office"; its file name matches the label the
            // selection popup shows.
            File.WriteAllText(Path.Combine(user, "Profiles", "Office.json"), "{\"RoomTypes\": [{ \"RoomTypeName\": \"Office\", \"RoomNames\": [\"Office\"] }]}");
            AppRun.Started((cc, log) =>
            {
                LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                Synced(log, 1);
                Text plot = null;
                // The assignment inside the condition keeps the "New Plot" entry's label for the
                // click below; Peak() may be null while no popup is queued.
                StepUntil(() => (plot = QueuedPopupViews.Peak()?.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == "MainName" && t.text == "New Plot")) != null);
                plot.GetComponentInParent<APEXButton>().onClick.Invoke();
                StepUntil(() => QueuedPopupViews.Peak()?.name == "ProfileSelectionPopup(Clone)");
                ProfileSelectionView view = Object.FindObjectOfType<ProfileSelectionView>();
                // The labels are sorted before comparing, so only the set of profiles is checked
                // and not their order; "Residential" is not written by this test.
                Assert.Equal(new[] { "Office", "Residential" }, view.GetComponentsInChildren<Text>().Where(t => t.name == "Label").Select(t => t.text).OrderBy(t => t));
                view.GetComponentsInChildren<Toggle>().Single(t => t.GetComponentInChildren<Text>().text == "Office").isOn = true;
                Host.Step(2);
                view.GetComponentsInChildren<APEXButton>().Single(b => b.name == "ApplyButton").onClick.Invoke();
                // sceneName ties the opened sketch to the stub file and not to any other blank
                // sketch.
                StepUntil(() => cc.sketchMode && cc.sketch.isActive && cc.sceneName == "New Plot");
                Assert.Equal(new[] { "Office" }, MainSystem.userPrefs.roomTypes.Select(t => t.name));
                AppRun.NoException(log);
            });
        }
    }
}

