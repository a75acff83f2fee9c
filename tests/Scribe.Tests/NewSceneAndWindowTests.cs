using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// Site > New after a scene, the window bar's buttons and the portal's save, from the start with the server stand-in.
[Collection("Host")]
public class NewSceneAndWindowTests
{
    // J5: as a guest, "Sample House" opened from the scene browser, then Site > New: a room drawn with strokes in the new scene.
    [Fact]
    public void RoomDrawnAfterSiteNewReplacesAnOpenedScene()
    {
        // The using block stops the server even when an assert fails.
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                LoginTests.AsGuest();
                // A guest login opens the scene browser as a queued popup.
                LoginTests.StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                Text row = null;
                // The rows come from the server, so wait until the Sample House row exists; the
                // assignment inside the lambda keeps it.
                LoginTests.StepUntil(() => (row = Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.name == "MainName" && t.text == "Sample House")) != null);
                row.GetComponentInParent<APEXButton>().onClick.Invoke();
                LoginTests.StepUntil(() => cc.sceneName == "Sample House" && Walls().Count > 0);
                Host.Step(30);

                LoginTests.SiteMenu("New");
                // New must clear the opened scene's walls and come back to an active sketch.
                LoginTests.StepUntil(() => cc.sketchMode && cc.sketch.isActive && Walls().Count == 0);
                PlanSketchEditTests.DrawRoom(cc);
                Assert.Equal(4, Walls().Count);
                Assert.NotNull(cc.ForEachRoom(null, false));
                AppRun.NoException(log);
            });
    }

    // J42: as a guest, a room drawn and saved with its address, then Site > New: Save asks for the address again and
    // the new scene's file holds the address picked for it, not the last one's.
    [Fact]
    public void SiteNewAsksForANewAddress()
    {
        WithVariable("LOQATE_KEY", LoqateKey, () =>
            FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
            {
                PlanSketchEditTests.DrawRoom(cc);
                Click("Save");
                SceneFilesTests.PickAddress("EX1 2AB", "1 Acacia Avenue");
                SceneFilesTests.SaveAs(cc, "first");

                LoginTests.SiteMenu("New");
                LoginTests.StepUntil(() => Walls().Count == 0);
                // New resets the address, so Save has to ask for it again.
                Assert.False(MainSystem.addressProperty.hasAssignedAddress);
                PlanSketchEditTests.DrawRoom(cc);
                Click("Save");
                SceneFilesTests.PickAddress("EX1 3CD", "14 Mill Lane");
                SceneFilesTests.SaveAs(cc, "second");
                string second = System.IO.File.ReadAllText(cc.GetSceneFile("second"));
                Assert.Contains("14 Mill Lane", second);
                // No trace of the first address shows it was not carried into the new scene.
                Assert.DoesNotContain("Acacia", second);
                AppRun.NoException(log);
            }));
    }

    // J11: as a guest in a new scene, the window bar's Maximise leaves full screen: the bar lays the toolbar out for a window.
    [Fact]
    public void WindowBarMaximiseSwitchesFullScreen()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            Transform bar = Object.FindObjectsOfType<RectTransform>().Single(t => t.name == "FullScreenButtons(Clone)");
            // The app starts full screen here, so Maximise turns it off.
            Assert.True(Screen.fullScreen);
            bar.Find("MaximizeButton").GetComponent<APEXButton>().onClick.Invoke();
            Host.Step(5);
            Assert.False(Screen.fullScreen);
            // In a window the bar lays the toolbar out with no top padding.
            Assert.Equal(0, FullScreenModeButtons.cachedToolbarGo.GetComponent<HorizontalLayoutGroup>().padding.top);
            AppRun.NoException(log);
        });
    }

    // J10: in the portal's page, its user (1) sent by the page, a room drawn after Site > New and saved by the page's
    // ExternalSaveScene: the sketch goes to the page and the clean-up of its (absent) auto-saves is no error.
    [Fact]
    public void PortalSaveOfANewSceneCleansItsAutoSaves()
    {
        WithVariable("SCRIBE_PLATFORM", "WebGLPlayer", () => WithVariable("LOQATE_KEY", LoqateKey, () =>     // the app in the portal's page
        {
            using (ServerRun server = ServerRun.Start())
                AppRun.Started((cc, log) =>
                {
                    PortalTests.Page("ReceivedCheckIfPortal", "true");
                    PortalTests.Page("ReceivedPortalUserPROD", "1~false~true");
                    LoginTests.SiteMenu("New");
                    LoginTests.StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                    PlanSketchEditTests.DrawRoom(cc);
                    PortalTests.Page("ExternalSaveScene", "1,1");
                    SceneFilesTests.PickAddress("EX1 2AB", "1 Acacia Avenue");
                    SceneFilesTests.SaveAs(cc, "Garden Flat");
                    Host.Step(60);
                    // The sketch goes to the page through ExternalCall, the saved file's path
                    // first.
                    Assert.Contains("Application.ExternalCall: SendSketchToServer(" + cc.GetSceneFile("Garden Flat") + ", ", log.ToString());
                    // The scene name is URL-encoded in the request: the space becomes %20.
                    Assert.Contains("GET /API/Users/1/Revisions/Delete/Garden%20Flat -> 200", server.Log);
                    AppRun.NoException(log);
                });
        }));
    }

    const string LoqateKey = "SC11-RB22-DE33-MO44";     // the server's Loqate/Keys.txt

    static void WithVariable(string name, string value, System.Action body)
    {
        // Kept for the restore; SetEnvironmentVariable with null deletes the variable, so one that
        // was unset is unset again.
        string old = System.Environment.GetEnvironmentVariable(name);
        System.Environment.SetEnvironmentVariable(name, value);
        // finally restores it even when the body throws, as later tests read the same process
        // environment.
        try { body(); }
        finally { System.Environment.SetEnvironmentVariable(name, old); }
    }
}
