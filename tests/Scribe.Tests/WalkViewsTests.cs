using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// The 3D views (J13, J16, J12, J14) with two rooms side by side (the second drawn against the first's east wall), as a
// user works them: the walk keys, the bottom bar's wall toggle, taps and drags on the 3D view, the mode menu, debug keys.
[Collection("Host")]
public class WalkViewsTests
{
    // Room A (0..4 m) and room B (4..8 m) sharing A's east wall; the rooms from west to east.
    static ArchRoom[] TwoRooms(CameraController cc)
    {
        // Room A spans 0..4 m in x and 0..3 m in z.
        AppRun.Room(0f, 0f, 4f, 3f);
        Vector3[] c = { new Vector3(4f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(8f, 0f, 3f), new Vector3(4f, 0f, 3f) };
        // Room B gets three walls (south, east, north) from consecutive corners; its west side is
        // A's east wall, which both snapped ends join.
        for (int i = 0; i < 3; i++)
            Assert.NotNull(Wall.CreateWall(c[i], c[i + 1], 0.1f, 2.4f, null, Wall.Option_SnapBoth | Wall.Option_FixNeighbouringLocks));
        Host.Step(5);
        var rooms = new List<ArchRoom>();
        // ForEachRoom starts from null and ends with null.
        for (ArchRoom r = cc.ForEachRoom(null, false); r != null; r = cc.ForEachRoom(r, false))
            rooms.Add(r);
        Assert.Equal(2, rooms.Count);
        // Sorting on a point inside each room puts A first and B second.
        return rooms.OrderBy(r => r.GetPtInRoom().x).ToArray();
    }

    // A single door in the shared wall, put in from the plan as the selection menu's "Add door" does (the Doors tab's item).
    static Door DoorBetween(CameraController cc)
    {
        // The shared wall is found by its ends lying at x 4.1 (within 0.1 m).
        Wall wall = Walls().Single(w => Mathf.Abs(w.startPt.x - 4.1f) < 0.1f && Mathf.Abs(w.endPt.x - 4.1f) < 0.1f);
        SketchStructure sketch = cc.sketch.structure;
        Selectable selectable = sketch.walls.First(r => r.wall == wall).GetSelectable();
        // The drop point is the wall's midpoint, so the door is set in the middle of the wall.
        selectable.SetSelectWorldPosition(Vector3.Lerp(wall.startPt, wall.endPt, 0.5f));
        sketch.selectedObjects.Clear();
        // The selection is exactly this wall, as a tap in the plan would leave it.
        sketch.selectedObjects.Add(selectable);
        cc.poController.RequestSketchTapOpeningDrop(POType.DOOR, sketch);
        Host.Step(3);
        // Releasing the pointer on the single-door item drops it into the selected wall.
        Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == "!res-doors/single").OnPointerUp(new PointerEventData(EventSystem.current));
        Host.Step(5);
        return Assert.Single(wall.openings).door;
    }

    // Turns with the arrow key until the heading is the given one (within 2 degrees).
    internal static void TurnTo(CameraController cc, float yaw, KeyCode key)
    {
        Input.SetKey(key, true);
        // This turns for at most 400 frames. DeltaAngle handles the wrap, so 359° against 1°
        // counts as 2° apart.
        for (int n = 0; n < 400 && Mathf.Abs(Mathf.DeltaAngle(cc.transform.eulerAngles.y, yaw)) > 2f; n++)
            Host.Step(1);
        Input.SetKey(key, false);
        Host.Step(2);
    }

    // J13: in Walk, turned to the door with the Right key, W walks the player (its rigidbody) through the doorway:
    // the door opens as the player comes near and closes behind, and the current room follows, from A to B.
    [Fact]
    public void WalkingThroughTheDoorOpensItAndTheCurrentRoomFollows()
    {
        AppRun.Started((cc, log) =>
        {
            ArchRoom[] rooms = TwoRooms(cc);
            Door door = DoorBetween(cc);
            Click(Toolbar.self.walkModeButton);
            Assert.Same(rooms[0], cc.currentRoom);
            // A heading of 90 faces +x, from A towards B.
            TurnTo(cc, 90f, KeyCode.RightArrow);
            bool opened = false;
            Input.SetKey(KeyCode.W, true);
            // This walks for at most 200 frames until x 6.5, well past the doorway at x 4.1.
            for (int n = 0; n < 200 && cc.transform.position.x < 6.5f; n++)
            {
                Host.Step(1);
                // The door is open only while the player passes, so any frame with it open counts.
                opened |= door.isOpen;
            }
            Input.SetKey(KeyCode.W, false);
            // These frames give the door time to close behind the player.
            Host.Step(60);
            Assert.True(cc.transform.position.x >= 6.5f);
            Assert.True(opened);
            Assert.Same(rooms[1], cc.currentRoom);
            Assert.True(door.isClosed);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J13: the bottom bar's wall toggle: its toggler opens the options, an option cuts the walls down (their sides hidden,
    // the cut-down copies shown); the other way back shows the whole walls again.
    [Fact]
    public void WallToggleCutsTheWallsDownAndBack()
    {
        AppRun.Started((cc, log) =>
        {
            TwoRooms(cc);
            Click(Toolbar.self.aerialModeButton);
            WallToggleViewModel view = cc.bottomUIController.WallToggleView;
            // The sides are gathered once, so the same objects are checked in both views.
            WallSide[] sides = cc.currentStorey.GetComponentsInChildren<WallSide>();
            void Choose(int index)
            {
                // The toggler sits among the inactive children too, hence includeInactive.
                view.GetComponentsInChildren<APEXToggle>(true).First().OnPointerClick(new PointerEventData(EventSystem.current));
                Host.Step(30);
                // The option is picked by its icon being the index-th sprite of WallViewIcons,
                // among the active buttons under "Options".
                view.GetComponentsInChildren<APEXButton>().Single(b => b.transform.parent.name == "Options" && b.gameObject.activeSelf
                    && b.transform.Find("Icon").GetComponent<UnityEngine.UI.Image>().sprite == Resources.LoadAll<Sprite>("WallViewIcons")[index]).onClick.Invoke();
                Host.Step(5);
            }
            Choose(WallToggleViewModel.ALL_DOWN_VIEW);
            Assert.Equal(Wall.RenderMethod.AllDown, Wall.GetRenderMethod());
            Assert.All(sides, s => Assert.False(s.GetComponent<MeshRenderer>().enabled));
            Assert.All(sides, s => Assert.True(Utils.FindChildWithTag(s.gameObject, "CutShort").activeSelf));
            // A cut-down copy must have a mesh, not just be shown.
            Assert.All(sides, s => Assert.True(Utils.FindChildWithTag(s.gameObject, "CutShort").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0));
            Choose(WallToggleViewModel.ALL_UP_VIEW);
            Assert.Equal(Wall.RenderMethod.AllUp, Wall.GetRenderMethod());
            Assert.All(sides, s => Assert.True(s.GetComponent<MeshRenderer>().enabled));
            Assert.All(sides, s => Assert.False(Utils.FindChildWithTag(s.gameObject, "CutShort").activeSelf));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J15: in Walk, the first tap on the door's leaf selects the door (its highlight made), the next opens it (into
    // room B, the leaf against B's face of the wall); walked into B and turned back to the leaf, two taps close it.
    [Fact]
    public void TappingTheDoorInWalkOpensAndClosesIt()
    {
        AppRun.Started((cc, log) =>
        {
            TwoRooms(cc);
            Door door = DoorBetween(cc);
            Click(Toolbar.self.walkModeButton);
            TurnTo(cc, 90f, KeyCode.RightArrow);
            Collider leaf = door.GetComponentsInChildren<Collider>().First(c => c.name == "Panel");
            // The first tap only selects; the door must stay closed.
            Tap(leaf.bounds.center);
            Assert.Same(door.gameObject, cc.selectedObj);
            Assert.True(door.isClosed);
            Tap(leaf.bounds.center);
            Host.Step(60);      // the swing
            Assert.True(door.isOpen);
            Assert.True(leaf.bounds.min.x > 4.1f);      // the open leaf lies in room B, not in the wall
            Input.SetKey(KeyCode.W, true);
            for (int n = 0; n < 200 && cc.transform.position.x < 6f; n++)
                Host.Step(1);
            Input.SetKey(KeyCode.W, false);
            // The player turns back west (250) to face the leaf that lies in B.
            TurnTo(cc, 250f, KeyCode.RightArrow);
            Tap(leaf.bounds.center);
            Assert.Same(door.gameObject, cc.selectedObj);
            Tap(leaf.bounds.center);
            Host.Step(60);
            Assert.True(door.isClosed);
            Assert.Equal(4.1f, leaf.bounds.center.x, 1);        // swung back into the doorway
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J16: in Aerial, a tap selects room B's east wall and shows its move widget; dragging the widget 1 m east moves the wall.
    [Fact]
    public void DraggingTheMoveWidgetMovesTheWall()
    {
        AppRun.Started((cc, log) =>
        {
            TwoRooms(cc);
            Click(Toolbar.self.aerialModeButton);
            Wall east = Walls().Single(w => w.startPt.x > 7.9f && w.endPt.x > 7.9f);
            // The tap lands on the east wall's face at 1.2 m up, halfway along it.
            Tap(new Vector3(8f, 1.2f, 1.5f));
            Assert.Same(east, cc.GetSelectedWall());
            Assert.True(cc.moveWallWidget.activeSelf);
            Vector3 widget = cc.moveWallWidget.transform.position;
            // The widget sits at the wall's midpoint.
            Assert.Equal(east.midpoint.x, widget.x, 1);
            float x = east.midpoint.x;
            Drag(widget, widget + Vector3.right);
            // A 1 m drag may move the wall between 0.8 and 1.1 m.
            Assert.InRange(east.midpoint.x - x, 0.8f, 1.1f);
            Assert.Equal(east.midpoint.x, cc.moveWallWidget.transform.position.x, 2);      // the widget follows
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J29: in Aerial, a placed catalogue object (its placeholder box) is tapped and dragged 0.5 m across room B; while
    // held, its dimension labels show its distances to the walls.
    [Fact]
    public void DraggingAPlacedObjectShowsItsDimensionLabels()
    {
        AppRun.Started((cc, log) =>
        {
            // Id 900 is registered so that importing "objects/furniture/box" resolves; the finally
            // removes it so later tests never see it.
            ObjectIdMap.objectIDMap[900] = new SharedObjectInfo { uniqueId = 900, url = "objects/furniture/box", geomType = ObjectGeomType.Normal,
                extents = new Vector3(0.4f, 0.4f, 0.4f), centre = new Vector3(0f, 0.4f, 0f) };
            try
            {
                TwoRooms(cc);
                Click(Toolbar.self.aerialModeButton);
                GameObject box = cc.StartImportingObject("objects/furniture/box", null, null, cc.currentStorey.transform, false);
                box.transform.position = new Vector3(6f, 0f, 1.5f);
                Host.Step(5);
                ObjectInfo info = box.GetComponent<ObjectInfo>();
                // The tap at 0.5 m up lands inside the box.
                Tap(new Vector3(6f, 0.5f, 1.5f));
                Assert.Same(box, cc.selectedObj);
                string[] labels = null;
                // The drag moves 0.5 m in x. The labels are read by the callback while the box is
                // still held, because that is when they show.
                Drag(new Vector3(5.75f, 0.15f, 1.1f), new Vector3(6.25f, 0.15f, 0.8f),     // (clear of the selection menu by the box)
                    () => labels = info.dimensionLines.lineMeasurements.Select(l => l.text.text).ToArray());
                // The box should end near 6 + 0.5 = 6.5.
                Assert.InRange(box.transform.position.x, 6.3f, 6.6f);
                Assert.Equal(2, labels.Length);
                // Each label is a distance such as "1.25m".
                Assert.All(labels, l => Assert.Matches(@"^\d+\.\d+m$", l));
                AppRun.NoException(log);
            }
            finally { ObjectIdMap.objectIDMap.Remove(900); }
        }, newScene: true);
    }

    // J16: in Aerial, Shift and a drag across room A's floor draw a wall there.
    [Fact]
    public void ShiftDragAcrossAFloorDrawsAWall()
    {
        AppRun.Started((cc, log) =>
        {
            TwoRooms(cc);
            Click(Toolbar.self.aerialModeButton);
            int walls = Walls().Count;
            Input.SetKey(KeyCode.LeftShift, true);
            // A drag from x 1 to x 3 at z 1.5 should give a wall 2 m long with its midpoint at z
            // 1.5.
            Drag(new Vector3(1f, 0f, 1.5f), new Vector3(3f, 0f, 1.5f));
            Input.SetKey(KeyCode.LeftShift, false);
            Host.Step(5);
            Assert.Equal(walls + 1, Walls().Count);
            Wall drawn = cc.GetSelectedWall();
            Assert.NotNull(drawn);
            Assert.Equal(2f, drawn.Length(), 1);
            Assert.Equal(1.5f, drawn.midpoint.z, 1);
            AppRun.NoException(log);
        }, newScene: true);
    }

    /// <summary>
    /// This is the least preference a Calculate mode needs: one measurement type, one area type
    /// using it, and one layer holding that area type.
    /// </summary>
    const string Prefs = "{\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"Floor Areas\",\"AreaTypes\":[\"Net Internal Area\"]}]}";

    // J12: each item of the mode menu opens its mode, and the menu's label names it (Calculate and Preview included).
    [Fact]
    public void ModeMenuShowsEachModeAndItsName()
    {
        AppRun.Started((cc, log) =>
        {
            MainSystem.userPrefs.GetDataFromJSONString(Prefs);      // the portal's sketch preference, as after a login
            try
            {
                TwoRooms(cc);
                Toolbar bar = Toolbar.self;
                // Preview comes twice, first entered from Calculate and then from Walk. The
                // numbers are the modeStatus values each mode sets.
                var items = new (MenuHelper.ItemView item, int mode, string name)[] {
                    (bar.calculateModeButton, 5, "Calculate"), (bar.previewModeButton, 4, "Preview"), (bar.sketchModeButton, 1, "Sketch"),
                    (bar.aerialModeButton, 0, "Aerial"), (bar.walkModeButton, 2, "Walk"), (bar.previewModeButton, 4, "Preview"),
                    (bar.vrModeButton, 3, "VR") };
                foreach (var (item, mode, name) in items)
                {
                    Click(item);
                    Assert.Equal(mode, cc.modeStatus);
                    string label = Toolbar.modeMenu.mainTextDisplay.text;      // shortened with "..." to the menu's width
                    // A label such as "Calcu..." is accepted for "Calculate".
                    Assert.True(label == name || (label.EndsWith("...") && name.StartsWith(label.Substring(0, label.Length - 3))), label);
                }
                // After leaving for VR, neither the Calculate view nor the preview stays active.
                Assert.True(MainSystem.area2D.isActive == false && cc.preview.isActive == false);
                AppRun.NoException(log);
            }
            finally
            {
                // The preferences are emptied so that later tests in the collection start as if no
                // login had loaded them.
                MainSystem.userPrefs.GetDataFromJSONString("{}");
                MainSystem.userPrefs.Clear();
                MainSystem.userPrefs.SetFileName(null);
                MainSystem.userPrefs.prefsLoadedFrame = 0;
            }
        }, newScene: true);
    }

    // J14: with a wall selected, F11 moves it 1 m along its normal and Shift+F11 sets its thickness to 0.8 m less it
    // (T first turns the automatic wall thickness off, which would put it back); Ctrl+Right then names a recorded state of
    // the joint solver.
    [Fact]
    public void DebugKeysMoveAndThickenTheSelectedWall()
    {
        AppRun.Started((cc, log) =>
        {
            TwoRooms(cc);
            Click(Toolbar.self.aerialModeButton);
            Wall east = Walls().Single(w => w.startPt.x > 7.9f && w.endPt.x > 7.9f);
            Tap(new Vector3(8f, 1.2f, 1.5f));
            Assert.Same(east, cc.GetSelectedWall());
            Vector3 mid = east.midpoint;
            Key(KeyCode.F11);
            // F11 moves the wall 1 m.
            Assert.Equal(1f, Vector3.Distance(mid, east.midpoint), 2);
            Key(KeyCode.T);
            // T toggles the automatic thickness, so it must now be off.
            Assert.False(cc.enableAutoWallThickness);
            float thickness = east.thickness;
            Key(KeyCode.F11, KeyCode.LeftShift);
            Host.Step(5);
            // With a 0.1 m wall the new thickness is 0.8 - 0.1 = 0.7 m.
            Assert.Equal(0.8f - thickness, east.thickness, 3);
            Key(KeyCode.RightArrow, KeyCode.LeftControl);
            Assert.Matches(@"\[Log\] JointNode state \d+/\d+: ", log.ToString());
            AppRun.NoException(log);
        }, newScene: true);
    }
}
