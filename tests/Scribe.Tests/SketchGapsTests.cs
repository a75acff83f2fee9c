using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// Jobs of the sketch and the 3D view reached as a user reaches them.
[Collection("Host")]
public class SketchGapsTests
{
    /// <summary>
    /// The button is down for a single frame, then released. The 30 frames after the release let
    /// the reaction to the tap run before the caller asserts.
    /// </summary>
    static void Tap(Camera cam, Vector3 world)
    {
        Input.SetMousePosition(cam.WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(30);
    }

    /// <summary>
    /// All keys go down in the same frame and come up together, so a chord such as Ctrl+F4 is seen
    /// as one press.
    /// </summary>
    static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys)
            Input.SetKey(k, true);
        Host.Step(1);
        foreach (KeyCode k in keys)
            Input.SetKey(k, false);
        Host.Step(3);
    }

    /// <summary>
    /// Plan points are projected through the sketch's own camera, not cc.mCamera, which is the one
    /// the aerial-view taps use.
    /// </summary>
    static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    // Presses on the plan at one point, holds it for about half a second, drags to the other and lets go.
    static void Drag(CameraController cc, Vector3 from, Vector3 to)
    {
        Input.SetMousePosition(Screen(cc, from));
        Input.SetMouseButton(0, true);
        Host.Step(20);
        // Ten even steps reach exactly the target at k = 10, so the drop point is the one asked
        // for.
        for (int k = 1; k <= 10; k++)
        {
            Input.SetMousePosition(Screen(cc, Vector3.Lerp(from, to, k / 10f)));
            Host.Step(1);
        }
        Input.SetMouseButton(0, false);
        Host.Step(5);
    }

    // A note card (DragNote, as the notes panel makes them) dragged onto the plan and dropped at that point.
    static void DropNote(CameraController cc, string content, Vector3 at)
    {
        // The Image makes the card hittable. The parent is set with worldPositionStays false, so
        // the anchoredPosition below is relative to newCanvas.
        GameObject cardGo = new GameObject("NoteCard", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        cardGo.transform.SetParent(cc.newCanvas.transform, false);
        ((RectTransform)cardGo.transform).sizeDelta = new Vector2(200f, 200f);
        ((RectTransform)cardGo.transform).anchoredPosition = new Vector2(-700f, 0f);     // left of the plan, off the room
        DragNote card = cardGo.AddComponent<DragNote>();
        card.noteData = new NoteInfo(false, "Custom", "Note", content, "#000000", "#FFFF00");
        // The card's transform position is used directly as a screen point, which only holds on a
        // screen-space overlay canvas.
        Vector3 from = cardGo.transform.position, to = Screen(cc, at);
        Input.SetMousePosition(from);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        for (int i = 1; i <= 3; i++)
        {
            Input.SetMousePosition(Vector3.Lerp(from, to, i / 3f));
            Host.Step(1);
        }
        Input.SetMouseButton(0, false);
        Host.Step(2);
        // The card is only a drag source; once it is destroyed, only the note placed on the plan
        // is left.
        Object.Destroy(cardGo);
        Host.Step(1);
    }

    // 19.1, 19.2: two notes dropped in the room; a tap on one shows its move, rotate and resize handles; each dragged
    // moves, turns and scales that note; a tap on its text opens the editor (UI_v2/EditCustomNote), whose typed text
    // and Apply change the note's text.
    [Fact]
    public void ANoteTappedInThePlanIsMovedTurnedScaledAndEditedByItsHandles()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            DropNote(cc, "Check the flue", new Vector3(1f, 0f, 1f));
            DropNote(cc, "Damp patch", new Vector3(3f, 0f, 2f));
            // Single fails if the drop made no note or made two.
            Note note = MainSystem.sceneNotes.Notes.Single(n => n.info.content == "Check the flue");
            SketchStructure sketch = cc.sketch.structure;
            Tap(sketch.mainCamera, note.viewContainer.position);
            Assert.Same(note, MainSystem.sceneNotes.selectedNote);
            // Only an active widget counts, since the sketch also keeps inactive widgets of the
            // same type.
            Widget Handle(WidgetType type) => sketch.widgets.First(w => w.type == type && w.GetGameObject().activeInHierarchy);

            Vector3 at = note.viewContainer.position;
            Drag(cc, Handle(WidgetType.Move).GetTransform().position, Handle(WidgetType.Move).GetTransform().position + new Vector3(1f, 0f, 0.5f));
            // The Move handle dragged by (1, 0, 0.5) must shift ratioPosition to (x + 1, z + 0.5)
            // in plan x/z.
            Assert.True((new Vector2(at.x + 1f, at.z + 0.5f) - note.xformMeta.ratioPosition).magnitude < 0.01f);

            Vector3 centre = note.viewContainer.position;
            Vector3 from = Handle(WidgetType.Rotate).GetTransform().position - centre;
            // The offset is flattened, so the quarter turn about Y below stays in the plan's
            // plane.
            from.y = 0f;
            Drag(cc, centre + from, centre + Quaternion.Euler(0f, 90f, 0f) * from);
            Assert.Equal(90f, note.xformMeta.angle);
            Assert.Equal(90f, note.viewContainer.localEulerAngles.y, 3);
            Tap(sketch.mainCamera, centre);       // let go beside the turned note: it is tapped again

            Vector3 grip = Handle(WidgetType.Resize).GetTransform().position;
            // The grip moved to twice its distance from the centre must give a scale of 2.
            Drag(cc, grip, centre + (grip - centre) * 2f);
            Assert.Equal(2f, note.xformMeta.scale, 3);
            Assert.Equal(2f, note.viewContainer.localScale.x, 3);

            Tap(sketch.mainCamera, note.viewContainer.position);
            EditCustomNote editor = Object.FindObjectOfType<EditCustomNote>();
            Assert.NotNull(editor);
            APEXInputField content = editor.transform.Find("InputFieldContent").GetComponent<APEXInputField>();
            Assert.Equal("Check the flue", content.inputField.text);
            AppRun.Type(content.inputField, "Flue checked");
            editor.transform.Find("Apply").GetComponent<APEXButton>().onClick.Invoke();
            Host.Step(3);
            Assert.Equal("Flue checked", note.info.content);
            Assert.Equal("Flue checked", note.notes2DView.noteContent.text);
            Assert.Equal("Damp patch", MainSystem.sceneNotes.Notes.Single(n => n != note).notes2DView.noteContent.text);
            AppRun.NoException(log);
            // the view's prefab, kept in a static field, does not outlive Host.Reset
            typeof(Note2DView).GetField("_prefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }, newScene: true);
    }

    // 19.3: the south wall tapped, the menu's "WallCurve" pressed: its curve handle (Minimap/CurvingWallHandlePrefab),
    // held and dragged 1 m out from the wall's middle, curves the wall (its straight side is where the curve starts).
    [Fact]
    public void AWallIsCurvedByItsHandle()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            SketchStructure sketch = cc.sketch.structure;
            // The south wall is the horizontal wall (ends within 0.01 in z) lying below z = 1,
            // which is the z = 0 side of Room(0, 0, 4, 3).
            Wall south = Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
            Tap(sketch.mainCamera, Vector3.Lerp(south.startPt, south.endPt, 0.5f));
            Press("WallCurve");
            Widget handle = sketch.widgets.Single(w => w.type == WidgetType.CurveHandle);
            Vector3 from = handle.GetTransform().position;
            from.y = 0f;
            // The drag goes 1 m toward -z, out of the room and away from its inside.
            Drag(cc, from, from + new Vector3(0f, 0f, -1f));

            Assert.True(south.IsCurved());
            Assert.InRange(Mathf.Abs(south.wallVecs[0].arcHeight), 0.8f, 1.2f);     // the handle's 1 m out, about the thickness
            Assert.Equal(4, Walls().Count);
            Vector3 mid = south.wallVecs[0].arcMidPt, now = handle.GetTransform().position;
            Assert.True(new Vector2(mid.x - now.x, mid.z - now.z).magnitude < 0.01f, "the handle stays on the curve's middle");
            AppRun.NoException(log);
        }, newScene: true);
    }

    // The selection menu's opener toggle of that name, as the user sees it beside the selection.
    static void Press(string name)
    {
        SelectElementViewHandler handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName(name);
        Assert.True(handler.openerToggle.gameObject.activeInHierarchy, name + " is not shown");
        handler.openerToggle.isOn = true;
        Host.Step(3);
    }

    // 19.4: a door put on the south wall through the menu, then tapped: it is linked to its plan view, so its end
    // handles (Minimap/JointHandlePrefab) and its width label show; the door dragged along the wall moves there; its
    // end handle dragged along the wall widens it, and tapped again its label reads the new width.
    [Fact]
    public void ADoorTappedInThePlanMovesAlongItsWallAndShowsItsWidth()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            SketchStructure sketch = cc.sketch.structure;
            Wall south = Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
            Tap(sketch.mainCamera, Vector3.Lerp(south.startPt, south.endPt, 0.3f));
            Press("AddDoor");
            // The drop is made by calling OnPointerUp directly on the single-door button, with a
            // fresh event for the current EventSystem.
            Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == "!res-doors/single").OnPointerUp(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Host.Step(5);
            Opening door = Assert.Single(south.openings);
            // A tap far outside the room clears the selection, so the next tap selects the door
            // afresh.
            Tap(sketch.mainCamera, new Vector3(-3f, 0f, -3f));
            Tap(sketch.mainCamera, door.GetCenter());
            Selectable sel = Assert.Single(sketch.selectedObjects);
            Assert.True(sel.sceneElement.HasOpening2D);
            // The width label is the only active dimension south of z = -0.2; Single fails if
            // other labels appear there.
            string Width() => DimensionObject.pool.GetAllActiveItems().Single(d => d.transform.position.z < -0.2f).unitText.text;
            // The label shows the width with two decimals and "m"; a 0.9 m door reads "0.90m".
            Assert.Equal((door.endDist - door.startDist).ToString("0.00") + "m", Width());

            // the door's leaf (inside the room, between its end handles) held and dragged 0.5 m along the wall: it
            // moves there, its width still shown
            float startDist = door.startDist, endDist = door.endDist;
            // The leaf point is 0.2 m into the room from the door's centre, away from its end
            // handles.
            Vector3 Leaf() => door.GetCenter() + new Vector3(0f, 0f, 0.2f);
            Drag(cc, Leaf(), Leaf() + new Vector3(0.5f, 0f, 0f));
            Assert.Equal(startDist + 0.5f, door.startDist, 2);
            Assert.Equal(endDist + 0.5f, door.endDist, 2);
            Assert.Equal((endDist - startDist).ToString("0.00") + "m", Width());

            // its end handle held and dragged 0.5 m along the wall: that end follows
            Widget end = sketch.widgets.Where(w => w.type == WidgetType.JointHandle).OrderBy(w => w.GetTransform().position.x).Last();
            Vector3 grip = end.GetTransform().position;
            grip.y = 0f;
            Drag(cc, grip, grip + new Vector3(0.5f, 0f, 0f));
            Assert.Equal(startDist + 0.5f, door.startDist, 2);
            // endDist grows by 1: 0.5 from the earlier move and 0.5 from this drag, while
            // startDist keeps only the move's 0.5.
            Assert.Equal(endDist + 1f, door.endDist, 2);

            Tap(sketch.mainCamera, new Vector3(-3f, 0f, -3f));
            Tap(sketch.mainCamera, Leaf() + new Vector3(0.5f, 0f, 0f));      // beside the south wall's labels
            Assert.Equal((door.endDist - door.startDist).ToString("0.00") + "m", Width());
            AppRun.NoException(log);
        }, newScene: true);
    }

    // 19.5: in the aerial view, a lone wall 3 m high tapped and copied with Ctrl+F4, the room's east wall (2.4 m)
    // tapped and Shift+F4 pressed: the east wall takes the copied heights and stays where it was; the copied wall too.
    [Fact]
    public void WallPropertiesCopiedInTheAerialViewGoOntoTheSelectedWall()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The lone wall sits at z = 5, outside the room, 0.3 thick and 3 m high.
            Wall.CreateWall(new Vector3(1f, 0f, 5f), new Vector3(3f, 0f, 5f), 0.3f, 3f, null, Wall.Option_SnapBoth);
            Host.Step(5);
            Toolbar.self.aerialModeButton.button.onClick.Invoke();
            Host.Step(60);
            Wall lone = Walls().Single(w => w.startPt.z > 4f);
            Wall east = Walls().Single(w => w.startPt.x > 4f && w.endPt.x > 4f);
            (Vector3, Vector3) eastEnds = (east.startPt, east.endPt);
            // The tap aims just under the 3 m top, so the aerial camera hits the lone wall and not
            // the floor. The east-wall tap below does the same under 2.4 m.
            Tap(cc.mCamera, (lone.startPt + lone.endPt) / 2f + Vector3.up * 2.99f);
            Assert.Same(lone, cc.GetSelectedWall());
            Keys(KeyCode.LeftControl, KeyCode.F4);
            Tap(cc.mCamera, (east.startPt + east.endPt) / 2f + Vector3.up * 2.39f);
            Assert.Same(east, cc.GetSelectedWall());
            Keys(KeyCode.LeftShift, KeyCode.F4);
            Host.Step(5);

            Assert.Equal((3f, 3f), (east.startHeight, east.endHeight));
            Assert.Equal(eastEnds, (east.startPt, east.endPt));
            Assert.Equal((3f, 3f), (lone.startHeight, lone.endHeight));
            Assert.Contains("Notification: Pasting properties", log.ToString());
            AppRun.NoException(log);
        }, newScene: true);
    }

    /// <summary>
    /// One NIA measurement type, area type and layer. "AreaCalculationCheckbox": "Yes" is the
    /// GlobalSetting that asks for the confirmation.
    /// </summary>
    const string AreaPrefs = "{\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"NIA\",\"AreaTypes\":[\"Net Internal Area\"]}],"
        + "\"GlobalSetting\":[{\"AreaCalculationCheckbox\":\"Yes\"}]}";

    // 19.6: with a preference whose GlobalSetting asks for the area-calculation confirmation, the NIA group picked in
    // Calculate's side bar and two rooms tapped: both are assigned; the export toggle then confirms.
    [Fact]
    public void RoomsTappedInCalculateAreAssignedWithTheExportConfirmation()
    {
        AppRun.Started((cc, log) =>
        {
            // The try sits inside the run, so the preferences are reset while the app still runs,
            // even when an assert fails.
            try
            {
                MainSystem.userPrefs.GetDataFromJSONString(AreaPrefs);
                AppRun.Room(0f, 0f, 4f, 3f);
                AppRun.Room(6f, 0f, 3f, 3f);
                Toolbar.self.calculateModeButton.button.onClick.Invoke();
                Host.Step(60);
                AreaSideBar side = MainSystem.area2D.sideBar;
                Camera cam = MainSystem.area2D.structure.mainCamera;
                AreaEntryView nia = side.GetComponentsInChildren<AreaEntryView>().Single();
                nia.toggle.isOn = true;
                Host.Step(2);
                Tap(cam, new Vector3(2f, 0f, 1.5f));
                Tap(cam, new Vector3(7.5f, 0f, 1.5f));
                // The areas are 3.9 × 2.9 + 2.9 × 2.9 = 11.31 + 8.41 = 19.72, each 0.1 less per
                // side than the rooms drawn.
                Assert.Equal(3.9f * 2.9f + 2.9f * 2.9f, nia.group.totalArea, 2);
                side.transform.Find("Export/ToggleExport").GetComponent<APEXToggle>().isOn = true;
                Host.Step(2);
                Assert.True(cc.exportFile);
                Assert.DoesNotContain("You don't have any Area Calculation details", log.ToString());
                AppRun.NoException(log);
            }
            finally
            {
                // userPrefs outlives this run; it is emptied, unnamed and marked not loaded, so
                // the next test starts without this preference.
                MainSystem.userPrefs.GetDataFromJSONString("{}");
                MainSystem.userPrefs.Clear();
                MainSystem.userPrefs.SetFileName(null);
                MainSystem.userPrefs.prefsLoadedFrame = 0;
            }
        }, newScene: true);
    }
}
