using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static PlanSketchEditTests;

// From the start with the server stand-in running: the login view's Guest at the first start
// and after a logout, and keys pressed while a wall's length is being typed.
[Collection("Host")]
public class LoginViewAndKeysTests
{
    // Item 2 (J2): the login view's own Guest, at the first start and after Site > Logout (from a new scene as demo),
    // closes the login view and leaves the scene browser alone on top; Site > New then opens the sketch.
    [Fact]
    public void GuestFromTheLoginViewLeavesOnlyTheSceneBrowser()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                // Run twice: at the first start and after Logout from a new scene.
                void GuestThenNew()
                {
                    LoginTests.AsGuest();
                    LoginTests.StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                    Assert.False(Object.FindObjectOfType<LoginView>().popup.isShown);
                    LoginTests.SiteMenu("New");
                    LoginTests.StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                    // After New no popup is left queued, so the scene browser was the only one on
                    // top.
                    Assert.True(QueuedPopupViews.isPopupEmpty);
                }
                GuestThenNew();
                LoginTests.SiteMenu("Login");
                LoginTests.LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                LoginTests.Synced(log, 1);
                LoginTests.SiteMenu("New");
                // New before Logout, so the logout happens from a new scene.
                LoginTests.SiteMenu("Logout");
                GuestThenNew();
                AppRun.NoException(log);
            });
    }

    // Item 5 (J34): the east wall tapped, then its length label: with the dimension edit view's field focused, A held
    // and Delete pressed (as typed into the field) neither pan the plan nor delete the wall; after a tap beside the room
    // ends the edit, the wall tapped again, A pans the plan and Delete deletes the wall.
    [Fact]
    public void KeysTypedIntoTheDimensionFieldNeitherPanNorDelete()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            // Five points closing on the first draw a 4 m x 3 m room of four walls.
            Drag(cc, new Vector3(4f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(8f, 0f, 3f), new Vector3(4f, 0f, 3f), new Vector3(4f, 0f, 0f));
            Wall east = AppRun.Walls().Single(w => w.startPt.x > 7.5f && w.endPt.x > 7.5f);
            Transform plan = cc.sketch.structure.mainCamera.transform;
            bool KeysAct()
            {
                Vector3 at = plan.position;
                Input.SetKey(KeyCode.A, true);
                // A is also sent as typed text, as a focused field would receive it.
                Input.SetInputString("a");
                Host.Step(10);
                Input.SetKey(KeyCode.A, false);
                Host.Step(30);
                AppRun.Key(KeyCode.Delete);
                // A pan counts only past 1 unit of camera movement; a deleted wall leaves 3 of the
                // four.
                bool panned = (plan.position - at).magnitude > 1f, deleted = AppRun.Walls().Count == 3;
                // Both keys act or neither does; a mixed result fails here.
                Assert.Equal(panned, deleted);
                return panned;
            }
            SelectionMenuTests.TapAt(cc, east, 0.5f);
            // The east wall's length label is the one active dimension between x 7 and 8, inside
            // the wall at x 8.
            Tap(Screen(cc, DimensionObject.pool.GetAllActiveItems().Single(d => d.transform.position.x > 7f && d.transform.position.x < 8f).transform.position));
            InputField field = cc.newCanvas.transform.Find("DimensionEditView(Clone)").GetComponentInChildren<APEXInputField>().inputField;
            Assert.True(field.isFocused);
            Assert.False(KeysAct());
            // z 9 is 6 beyond the room's far side at z 3, a tap on the empty plan.
            Tap(Screen(cc, new Vector3(8f, 0f, 9f)));
            Assert.False(field.isFocused);
            SelectionMenuTests.TapAt(cc, east, 0.3f);
            Assert.True(KeysAct());
            AppRun.NoException(log);
        });
    }
}
