using System.Linq;
using UnityEngine;
using Xunit;
using static PlanSketchEditTests;

// The arrow keys in the plan, and ordinary taps, deletes and pastes in the plan without error
// lines, from the start (a drop onto the plan: DownloadedObjectsTests).
[Collection("Host")]
public class PlanDropsAndKeysTests
{
    // J30: Site > New as a guest, a room drawn; Right held for a second, then Up, each pan the plan by 5 m (the
    // camera moves left, then down the plan); the room stays as drawn.
    [Fact]
    public void ArrowKeysPanThePlan()
    {
        // The whole test runs in the callback, once the new scene is open as a guest.
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            Transform cam = cc.sketch.structure.mainCamera.transform;
            Vector3 start = cam.position;
            // Each key is held 30 frames, the second of the header, then released for 5 frames
            // before the next key.
            foreach (KeyCode key in new[] { KeyCode.RightArrow, KeyCode.UpArrow })
            {
                Input.SetKey(key, true);
                Host.Step(30);
                Input.SetKey(key, false);
                Host.Step(5);
            }
            // 5 m a second each, the view following the key (the camera the other way)
            Vector3 moved = cam.position - start;
            // Rounded to 2 decimals so that small frame-timing drift does not fail the test. Right
            // moves the camera -x and Up moves it -z, 5 m each; y stays put.
            Assert.Equal((-5f, 0f, -5f), ((float)System.Math.Round(moved.x, 2), (float)System.Math.Round(moved.y, 2), (float)System.Math.Round(moved.z, 2)));
            // Panning edits nothing: the 4 walls are still there.
            Assert.Equal(4, AppRun.Walls().Count);
            AppRun.NoException(log);
        });
    }

    // J31/J37/J21/J30: Site > New as a guest, a room drawn; a door put into the south wall with the menu's AddDoor,
    // copied with Copy, a tap on the floor, and pasted into the north wall with Paste; the east wall tapped and deleted
    // with Delete; a window put into the west wall and tapped; then, the pointer pressed on the toolbar (which clears the
    // plan's selection), Walk, Sketch and Add Floor: no exception, no "Room has no sides" or "Unable to Generate Rect" line.
    [Fact]
    public void TapsDeletesPastesAndModeSwitchesLogNoErrors()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            // Walls are told apart by which side of the 4 m x 3 m room both their ends lie on. The
            // 0.5 m margins absorb the wall-thickness offsets of the ends.
            Wall south = AppRun.Walls().First(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f), north = AppRun.Walls().First(w => w.startPt.z > 2.5f && w.endPt.z > 2.5f);
            Wall east = AppRun.Walls().First(w => w.startPt.x > 3.5f && w.endPt.x > 3.5f), west = AppRun.Walls().First(w => w.startPt.x < 0.5f && w.endPt.x < 0.5f);
            SelectionMenuTests.TapAt(cc, south, 0.3f);
            SelectionMenuTests.Press("AddDoor");
            Opening door = SelectionMenuTests.PickItem(south, "!res-doors/single");
            // A tap near the screen corner, away from the room, comes before each new selection.
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(Screen(cc, door.GetCenter()));
            SelectionMenuTests.Press("Copy");
            // The floor is tapped between Copy and Paste, so the copy must outlive a change of
            // selection.
            SelectionMenuTests.Tap(Screen(cc, new Vector3(0.6f, 0f, 0.6f)));      // the floor
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.TapAt(cc, north, 0.5f);
            SelectionMenuTests.Press("Paste");
            // The paste leaves exactly one opening on the north wall, and it is a door.
            Assert.True(Assert.Single(north.openings).isDoor);
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.TapAt(cc, east, 0.5f);
            AppRun.Key(KeyCode.Delete);
            // Delete removed only the selected east wall.
            Assert.Equal(3, AppRun.Walls().Count);
            SelectionMenuTests.TapAt(cc, west, 0.5f);
            SelectionMenuTests.Press("AddWindow");
            Opening window = SelectionMenuTests.PickItem(west, "!res-windows/window");
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(Screen(cc, window.GetCenter()));
            // The window tapped on its centre is the only selected object.
            Assert.Single(cc.sketch.structure.selectedObjects);

            SelectionMenuTests.Tap(Toolbar.levelMenu.apexButton.transform.position);     // the pointer on the toolbar
            // The press on the toolbar alone emptied the selection, before any mode button.
            Assert.Empty(cc.sketch.structure.selectedObjects);
            AppRun.Click(Toolbar.self.walkModeButton);      // (the stand-in's toolbar buttons overlap: their handlers fired)
            Assert.False(cc.sketchMode);
            AppRun.Click(Toolbar.self.sketchModeButton);
            AddFloor(cc);
            Assert.Equal(2, Storey.GetNumStoreys());
            // Both lines are searched for in the whole log, which covers every step above.
            foreach (string line in new[] { "[Error] Room has no sides", "Unable to Generate Rect" })
                Assert.DoesNotContain(line, log.ToString());
            AppRun.NoException(log);
        });
    }

    // J21/J37: Site > New as a guest, a room drawn, a window put into the south wall and tapped; Walk then Sketch, the
    // window tapped again, then the level menu's Add Floor, each fired by its handler with the window selected (no
    // pointer press on the toolbar): the rebuilt plan logs no "Unable to Generate Rect" for the old selection.
    [Fact]
    public void ModeSwitchAndAddFloorWithAWindowSelectedLogNoRectError()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            Opening window = FloorsAndPartsTests.AddWindow(cc, AppRun.Walls().First(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f), "!res-windows/window");
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(Screen(cc, window.GetCenter()));
            AppRun.Click(Toolbar.self.walkModeButton);
            AppRun.Click(Toolbar.self.sketchModeButton);
            // Checked once after Walk and Sketch, and again after Add Floor while the window is
            // selected.
            Assert.DoesNotContain("Unable to Generate Rect", log.ToString());
            SelectionMenuTests.Tap(Screen(cc, window.GetCenter()));
            Assert.Single(cc.sketch.structure.selectedObjects);
            AddFloor(cc);
            Assert.Equal(2, Storey.GetNumStoreys());
            Assert.DoesNotContain("Unable to Generate Rect", log.ToString());
            AppRun.NoException(log);
        });
    }

    // The level menu's Add Floor, saved as the popup offers it.
    static void AddFloor(CameraController cc)
    {
        // This opens the level menu. Single fails the test if no item, or more than one, reads
        // "Add Floor".
        Toolbar.levelMenu.apexButton.onClick.Invoke();
        Toolbar.levelMenu.dropDownMenuGO.GetComponentsInChildren<APEXButton>().Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>(true).text == "Add Floor").onClick.Invoke();
        Host.Step(30);
        // The null check skips buttons without a text component.
        cc.addFloorController.modelView.GetComponentsInChildren<APEXButton>().Single(b => b.textContent != null && b.textContent.text == "Save").onClick.Invoke();
        Host.Step(30);
    }
}
