using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static PlanSketchEditTests;

// From the start with the server stand-in running: a room's label tapped by a guest (no sketch preference),
// room names picked from the room-type panel twice as demo, and a wall side's length typed twice.
[Collection("Host")]
public class RoomTypesAndLengthsTests
{
    // A 4 m x 3 m room drawn in one stroke, right of the plan's centre (clear of the selection menu's window), at z.
    static void DrawRoomAt(CameraController cc, float z) =>
        Drag(cc, new Vector3(4f, 0f, z), new Vector3(8f, 0f, z), new Vector3(8f, 0f, z + 3f), new Vector3(4f, 0f, z + 3f), new Vector3(4f, 0f, z));

    /// <summary>
    /// Several selectables can point to one label, hence Distinct. Sorting by z makes index 0 the
    /// room at z = 0 and index 1 the room at z = 4.
    /// </summary>
    static RoomLabel[] Labels(CameraController cc) => cc.sketch.structure.selectables.Select(s => s.select).OfType<SelectRoomLabel>()
        .Select(s => s.iRoomLabel).OfType<RoomLabel>().Distinct().OrderBy(l => l.GetTransform().position.z).ToArray();

    /// <summary>
    /// (8, 0, 9) lies past both rooms, which reach z = 7 at most, so a tap there lands on empty
    /// plan.
    /// </summary>
    static Vector3 Empty(CameraController cc) => Screen(cc, new Vector3(8f, 0f, 9f));

    /// <summary>
    /// The distance in the ground plane, with height ignored.
    /// </summary>
    static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    // J35: as a guest, the room's label tapped, then its floor, each followed by a tap beside the room; then the east wall
    // tapped: the label's handles are gone, the wall shows its two joint handles and its menu items.
    [Fact]
    public void AGuestTapsARoomsLabelAndFloorThenAWallShowsItsHandlesAndMenu()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoomAt(cc, 0f);
            Tap(Screen(cc, Labels(cc)[0].GetTransform().position));
            Tap(Empty(cc));
            Tap(Screen(cc, new Vector3(5f, 0f, 0.5f)));
            Tap(Empty(cc));
            // The earlier taps beside the room must have left no move or rotate handles.
            Assert.DoesNotContain(cc.sketch.structure.widgets, w => w.type == WidgetType.Move || w.type == WidgetType.Rotate);

            // x = 8 is the east wall of the room drawn at z = 0.
            Tap(Screen(cc, new Vector3(8f, 0f, 0.6f)));
            Assert.Equal(2, cc.sketch.structure.widgets.Count(w => w.type == WidgetType.JointHandle));
            Assert.True(SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("WallCurve").openerToggle.gameObject.activeInHierarchy);
            AppRun.NoException(log);
        });
    }

    // The room-type panel's sections as shown, top down: header and the names of its buttons.
    static string[] Panel() => Object.FindObjectsOfType<AccordionUI.AccordionViewSection>().Where(s => s.gameObject.activeInHierarchy)
        .OrderBy(s => s.transform.GetSiblingIndex()).Select(s => s.data.headerText + string.Concat(
            s.BodyContentArea.GetComponentsInChildren<Button>().Select(b => "|" + b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text))).ToArray();

    // J35: logged in as demo (the server's preference), two rooms drawn; the first room's label tapped and Kitchen
    // pressed in its room-type panel, then the second's and Lounge pressed: each panel lists the sections in order,
    // each name once, Recent the names picked; each room takes its name.
    [Fact]
    public void RoomNamesPickedFromTheRoomTypePanelTwice()
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                try
                {
                    // Cleared here and again in finally, so this test neither inherits nor leaves
                    // another test's pool.
                    ClearEmptyGridPool();
                    LoginTests.LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                    LoginTests.Synced(log, 1);
                    // The login shows the scene browser first. New is chosen only after it
                    // appears.
                    LoginTests.StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                    LoginTests.SiteMenu("New");
                    LoginTests.StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                    DrawRoomAt(cc, 0f);
                    DrawRoomAt(cc, 4f);
                    string[] types = { "Bedroom|Bedroom|Master Bedroom|Guest Bedroom", "Kitchen|Kitchen|Kitchenette",
                        "Living|Living Room|Lounge|Family Room", "Bathroom|Bathroom|Ensuite|WC" };
                    // Recent holds only earlier picks: empty on the first round, Kitchen on the
                    // second.
                    foreach ((RoomLabel label, string name, string recent) in new[] { (Labels(cc)[0], "Kitchen", "Recent"), (Labels(cc)[1], "Lounge", "Recent|Kitchen") })
                    {
                        Tap(Screen(cc, label.GetTransform().position));
                        Host.Step(2);
                        Assert.Equal(new[] { recent }.Concat(types), Panel());
                        // Single throws unless exactly one shown button carries the name.
                        Object.FindObjectsOfType<Button>().Single(b => b.name == name && b.gameObject.activeInHierarchy).onClick.Invoke();
                        Host.Step(5);
                        Assert.Equal(name, label.room.roomName);
                        Tap(Empty(cc));
                    }
                    AppRun.NoException(log);
                }
                finally { ClearEmptyGridPool(); SelectRoomTypeDelegatesHandler.ClearRecentRoomNames(); }
            });
    }

    // J34: as a guest, the label of the east wall's room side (2.80 m) tapped, 3.2 typed and the end direction clicked in
    // the dimension edit view, then a tap beside the room; again with 3.6: every wall's plan collider lies on the wall,
    // and every side's label reads its length at its middle (the north wall moved, the west wall grew).
    [Fact]
    public void TypedLengthsMoveTheNeighbouringWallsInThePlan()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoomAt(cc, 0f);
            foreach (string length in new[] { "3.2", "3.6" })
            {
                // The east side's label lies between x = 7 and 8, inside the east wall at x = 8.
                // Exactly one label must match.
                DimensionObject east = DimensionObject.pool.GetAllActiveItems().Single(d => d.transform.position.x > 7f && d.transform.position.x < 8f);
                Tap(Screen(cc, east.transform.position));
                Transform view = cc.newCanvas.transform.Find("DimensionEditView(Clone)");
                AppRun.Type(view.GetComponentInChildren<APEXInputField>().inputField, length);
                // The click goes straight to the end toggle's pointer handler.
                ExecuteEvents.Execute(view.Find("DimensionPanel/ToggleEnd").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
                Host.Step(5);
                Tap(Empty(cc));

                // Matches to three decimal places: 3.2 gives 3.200.
                Assert.Equal(float.Parse(length), ((WallsideMeasurable)east.metaData.measurable).wallSide.Length(), 3);
                foreach (WallReference wall in cc.sketch.structure.walls)
                    Assert.True(Flat(wall.wall2DCollider.bounds.center - wall.wall.midpoint) < 0.01f, wall.wall.description);
                foreach (DimensionObject label in DimensionObject.pool.GetAllActiveItems())
                {
                    WallSide side = ((WallsideMeasurable)label.metaData.measurable).wallSide;
                    // The label's text is the length to two decimals with "m", for example
                    // "3.20m".
                    Assert.Equal(side.Length().ToString("F2") + "m", label.unitText.text);
                    Assert.InRange(Flat(label.transform.position - (side.start + side.end) / 2f), 0f, 0.5f);
                }
            }
            AppRun.NoException(log);
        });
    }
}
