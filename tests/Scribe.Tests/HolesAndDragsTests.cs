using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// Holes in a room's floor and ceiling cut, moved and turned in 3D and kept in a saved scene; a window
// dragged and resized in 3D; F8 on stairs and doors; skirting and cornices through the selection menu.
[Collection("Host")]
public class HolesAndDragsTests
{
    /// <summary>
    /// Two decimals, so outlines compare equal before and after the save despite float noise.
    /// </summary>
    static string Outline(HoleObject hole) => string.Join(" ", hole.GetOutline().Select(p => p.ToString("F2")));

    // J25, J5-J7: in Aerial, a tap on the room's floor and H cut a hole there; the hole is turned by the rotation widget
    // and dragged by its body; in Walk, the same on the ceiling; after a mode switch the scene (with a door and a
    // window) is saved in Aerial and opened again from the scene browser, both holes where they were left.
    [Fact]
    public void HolesCutInFloorAndCeilingMovedTurnedSavedAndReopened()
    {
        bool oldOpenLocal = MainSystem.hasOpenLocal;
        // A static flag that outlives the test, restored in the finally; the Open Local item used
        // below depends on it.
        MainSystem.hasOpenLocal = true;
        try
        {
            AppRun.Started((cc, log) =>
            {
                AppRun.Room(0f, 0f, 4f, 3f);
                Wall south = Walls().First(w => w.startPt.z < 1f && w.endPt.z < 1f);
                Wall north = Walls().First(w => w.startPt.z > 2f && w.endPt.z > 2f);
                OpeningsCatalogueTests.Insert(cc, south, POType.DOOR, "!res-doors/single");
                OpeningsCatalogueTests.Insert(cc, north, POType.WINDOW, "!res-windows/window");
                QueuedPopupViews.CloseAll();
                ArchRoom room = cc.ForEachRoom(null, false);

                Click(Toolbar.self.aerialModeButton);
                Tap(new Vector3(1.5f, 0f, 1.5f));
                Assert.Same(room, cc.GetSelectedRoom());
                Key(KeyCode.H);
                HoleObject floorHole = Assert.Single(room.customFloorHoles);
                Assert.Same(floorHole.gameObject, cc.selectedObj);
                Assert.True(cc.rotationWidget.activeSelf);
                // About the hole's centre (1.5, 1.5), from +x to 45 degrees towards +z: a negative
                // turn about y, so it reads as 315.
                Drag(new Vector3(2.35f, 0f, 1.5f), new Vector3(2.1f, 0f, 2.1f));
                Assert.Equal(315f, floorHole.transform.eulerAngles.y, 1);      // turned by 45 degrees
                Vector3 rim = new Vector3(1.15f, -0.25f, 1.85f);                 // on the inside of its north-west side
                Drag(rim, rim + new Vector3(0.5f, 0f, 0f));
                // 0.5 m east: the centre moves from x 1.5 to 2.
                Assert.True(Vector3.Distance(new Vector3(2f, 0f, 1.5f), floorHole.GetWorldCentre()) < 0.01f, floorHole.GetWorldCentre().ToString("F3"));

                Click(Toolbar.self.walkModeButton);
                Input.SetKey(KeyCode.S, true);      // steps back to see the ceiling's middle
                // At most 100 frames, stopping once z reaches 0.8.
                for (int n = 0; n < 100 && cc.transform.position.z > 0.8f; n++)
                    Host.Step(1);
                Input.SetKey(KeyCode.S, false);
                Host.Step(30);
                // The ceiling is at 2.4 m.
                Tap(new Vector3(2f, 2.4f, 1.8f));
                Assert.Same(room, cc.GetSelectedRoom());
                Key(KeyCode.H);
                HoleObject ceilingHole = Assert.Single(room.customCeilingHoles);
                Assert.True(Vector3.Distance(new Vector3(2f, 2.4f, 1.8f), ceilingHole.GetWorldCentre()) < 0.01f);
                // The outlines are kept as text before the save to compare with the reopened
                // scene.
                string[] holes = { Outline(floorHole), Outline(ceilingHole) };

                Click(Toolbar.self.sketchModeButton);
                Click(Toolbar.self.aerialModeButton);
                Click("Save");
                SceneFilesTests.SaveAs(cc, "holes");
                Click("New");
                // After New there is no room, so the room checked after opening comes from the
                // saved file.
                Assert.Null(cc.ForEachRoom(null, false));
                Click("Open Local");
                cc.loadSceneController.modelView.GetComponentsInChildren<Text>().Single(t => t.name == "MainName" && t.text == "holes")
                    .GetComponentInParent<APEXButton>().onClick.Invoke();
                Host.Step(60);
                room = cc.ForEachRoom(null, false);
                Assert.Equal(holes, new[] { Outline(Assert.Single(room.customFloorHoles)), Outline(Assert.Single(room.customCeilingHoles)) });
                // The door and the window came back with the scene.
                Assert.Equal(2, Walls().Sum(w => w.openings.Count));
                Assert.DoesNotContain("Failed to load", log.ToString());
                AppRun.NoException(log);
            }, newScene: true);
        }
        finally { MainSystem.hasOpenLocal = oldOpenLocal; }
    }

    // J16/J22: in Walk, a tap on the window selects it; dragged by the scale widget's right handle, it widens; dragged by
    // its pane, it slides along its wall.
    [Fact]
    public void AWindowIsDraggedAlongItsWallAndResizedByItsHandlesIn3D()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall north = Walls().First(w => w.startPt.z > 2f && w.endPt.z > 2f);
            Opening window = OpeningsCatalogueTests.Insert(cc, north, POType.WINDOW, "!res-windows/window");
            QueuedPopupViews.CloseAll();
            Click(Toolbar.self.walkModeButton);
            Vector3 pane = (window.GetWorldStartPt() + window.GetWorldEndPt()) / 2f + Vector3.up * 0.5f;
            Tap(pane);
            Assert.Same(window.window.gameObject, cc.selectedObj);
            Assert.True(cc.scaleWidget.gameObject.activeSelf);
            Vector3 handle = cc.scaleWidget.faces[(int)ScaleFace.Right].transform.position;      // at the window's end, to the west
            Drag(handle, handle + Vector3.left * 0.3f);
            Assert.Equal(1.3f, window.ArcWidth(), 1);
            float x = window.GetWorldStartPt().x;
            Drag(pane, pane + Vector3.left * 0.5f);
            // The slide may fall short of the 0.5 m drag; the width and the wall stay as they
            // were.
            Assert.InRange(x - window.GetWorldStartPt().x, 0.3f, 0.55f);      // westwards, along the wall
            Assert.Equal(1.3f, window.ArcWidth(), 1);
            Assert.Same(north, window.wall);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J20/J24: in Aerial, straight stairs from the catalogue tapped and F8 pressed: F8 takes the next support, Ctrl+F8
    // the next style under the stairs, Shift+F8 toggles the risers; in Walk, the single door tapped: Shift+F8 makes it
    // the next type (double, then bifold), F8 adds a panel to each side, Ctrl+F8 takes them away again.
    [Fact]
    public void F8ChangesTheSelectedStairsAndDoor()
    {
        try
        {
            AppRun.Started((cc, log) =>
            {
                // the catalogue entry of straight stairs, as the .ids object list gives it
                ObjectIdMap.objectIDMap[900] = new SharedObjectInfo { uniqueId = 900, url = "objects/stairs/straight", geomType = ObjectGeomType.Stairs,
                    snapSides = (int)(SnapSides.ObjectBack | SnapSides.ObjectFront), extents = new Vector3(1.5f, 1f, 0.45f) };
                AppRun.Room(0f, 0f, 4f, 3f);
                Wall south = Walls().First(w => w.startPt.z < 1f && w.endPt.z < 1f);
                Door door = OpeningsCatalogueTests.Insert(cc, south, POType.DOOR, "!res-doors/single").door;
                QueuedPopupViews.CloseAll();
                Click(Toolbar.self.aerialModeButton);
                GameObject obj = cc.StartImportingObject("objects/stairs/straight", null, null, cc.currentStorey.transform, false);
                obj.transform.position = new Vector3(2f, 0f, 2f);
                Host.Step(5);
                Stairs stairs = obj.GetComponentInChildren<Stairs>();
                Tap(new Vector3(2f, 1.35f, 2f));
                Assert.Same(stairs, CameraController.GetStairs(cc.selectedObj));
                StairSupport support = stairs.supportType;
                UnderStairs under = stairs.underType;
                bool risers = stairs.hasRisers;
                Key(KeyCode.F8);
                // Expected without wrap-around, so the starting support must not be the last one;
                // the under-stairs style wraps over 3 values.
                Assert.Equal((int)support + 1, (int)stairs.supportType);
                Key(KeyCode.F8, KeyCode.LeftControl);
                Assert.Equal(((int)under + 1) % 3, (int)stairs.underType);
                Key(KeyCode.F8, KeyCode.LeftShift);
                Assert.Equal(!risers, stairs.hasRisers);

                Click(Toolbar.self.walkModeButton);
                Input.SetKey(KeyCode.LeftArrow, true);      // turns to face the door
                // At most 400 frames, until within 2 degrees of yaw 180, facing -z towards the
                // south wall.
                for (int n = 0; n < 400 && Mathf.Abs(Mathf.DeltaAngle(cc.transform.eulerAngles.y, 180f)) > 2f; n++)
                    Host.Step(1);
                Input.SetKey(KeyCode.LeftArrow, false);
                Host.Step(2);
                Tap(door.GetComponentsInChildren<Collider>().First(c => c.name == "Panel").bounds.center);
                Assert.Same(door.gameObject, cc.selectedObj);
                Assert.Equal((Door.Type.Single, 1, 0), (door.type, door.numPanels1, door.numPanels2));
                Key(KeyCode.F8, KeyCode.LeftShift);
                Assert.Equal((Door.Type.Double, 1, 1), (door.type, door.numPanels1, door.numPanels2));
                Key(KeyCode.F8, KeyCode.LeftShift);
                Assert.Equal((Door.Type.Bifold, 1, 1), (door.type, door.numPanels1, door.numPanels2));
                Key(KeyCode.F8);
                Assert.Equal((2, 2), (door.numPanels1, door.numPanels2));
                // Two panels on each side, each with its own Panel collider.
                Assert.Equal(4, door.GetComponentsInChildren<Collider>().Count(c => c.name == "Panel"));
                Key(KeyCode.F8, KeyCode.LeftControl);
                Assert.Equal((1, 1), (door.numPanels1, door.numPanels2));
                AppRun.NoException(log);
            }, newScene: true);
        }
        finally { ObjectIdMap.objectIDMap.Remove(900); }
    }

    // J18/J24: in Walk, a tap on the north wall and the menu's Skirting item, for the room: its show toggle, on as the
    // wall's skirting is shown, takes the skirting off every inner side of the room; the Cornice item's puts cornices on.
    [Fact]
    public void SkirtingOffAndCornicesOnForARoomThroughTheSelectionMenu()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            QueuedPopupViews.CloseAll();
            Click(Toolbar.self.walkModeButton);
            Tap(new Vector3(2f, 1.2f, 2.95f));
            WallSide side = cc.selectedObj.GetComponent<WallSide>();
            Assert.NotNull(side);
            SelectElementViewHandler handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Skirting");
            handler.openerToggle.isOn = true;
            Host.Step(3);
            APEXDropdown dropdown = SelectionMenuManager.Instance.selectionView.applyToDropdownSelection;
            dropdown.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            // "Room" applies the change to every inner side of the room, not only the tapped one.
            dropdown.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "Room").onClick.Invoke();
            Host.Step(3);
            // Caps are left out, so a rectangular room has its four inner sides.
            WallSide[] inner = Object.FindObjectsOfType<WallSide>().Where(ws => ws.room == side.room && !ws.isCap).ToArray();
            Assert.Equal(4, inner.Length);
            bool shown = Skirting.IsEnabled(side.skirting);
            APEXSlideToggle show = handler.showToggleReference;
            Assert.True(show.gameObject.activeInHierarchy);
            // RIGHT means shown.
            Assert.Equal(shown, show.CurrentDirection == APEXSlideToggle.Direction.RIGHT);
            show.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Host.Step(3);
            Assert.All(inner, ws => Assert.Equal(!shown, Skirting.IsEnabled(ws.skirting)));

            handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Cornice");
            handler.openerToggle.isOn = true;
            Host.Step(3);
            Assert.False(Skirting.IsEnabled(side.cornice));
            // The same toggle object now shows the cornice, which starts off.
            Assert.Equal(APEXSlideToggle.Direction.LEFT, show.CurrentDirection);
            show.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Host.Step(3);
            Assert.All(inner, ws => Assert.True(Skirting.IsEnabled(ws.cornice)));
            Host.Step(5);
            Assert.All(inner, ws => Assert.True(ws.cornice.GetSkirtingObjects.Sum(o => Utils.GetObjectMesh(o, false)?.vertexCount ?? 0) > 0));   // built
            // The skirting keeps the state from the first change.
            Assert.All(inner, ws => Assert.Equal(!shown, Skirting.IsEnabled(ws.skirting)));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J24: in Walk, a tap on the north wall, the menu's Skirting item for the room, its Skirting section opened by its
    // header and the grid's second cell: every inner side of the room gets the second profile, its board rebuilt lower.
    [Fact]
    public void SkirtingStyleOfARoomSetThroughTheSelectionMenusGrid()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            QueuedPopupViews.CloseAll();
            Click(Toolbar.self.walkModeButton);
            Tap(new Vector3(2f, 1.2f, 2.95f));
            WallSide side = cc.selectedObj.GetComponent<WallSide>();
            SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Skirting").openerToggle.isOn = true;
            Host.Step(3);
            APEXDropdown dropdown = SelectionMenuManager.Instance.selectionView.applyToDropdownSelection;
            dropdown.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            dropdown.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == "Room").onClick.Invoke();
            Host.Step(3);
            Button header = SelectionMenuManager.Instance.selectionView.GetComponentsInChildren<Button>().Single(b => b.name == "Header" && b.GetComponentInChildren<Text>().text == "Skirting");
            header.onClick.Invoke();
            Host.Step(3);
            Button[] cells = header.transform.parent.Find("Body").GetComponentsInChildren<Button>();
            Assert.Equal(2, cells.Length);
            WallSide[] inner = Object.FindObjectsOfType<WallSide>().Where(ws => ws.room == side.room && !ws.isCap).ToArray();
            Assert.All(inner, ws => Assert.Equal("Profiles/Skirting/Skirting", ws.skirting.profileAssetPath));
            cells[1].onClick.Invoke();
            Host.Step(5);
            Assert.All(inner, ws => Assert.Equal("Profiles/Skirting/Square", ws.skirting.profileAssetPath));
            // The square profile's board is 0.07 m high.
            Assert.Equal(0.07f, side.skirting.GetSkirtingObjects.Max(o => Utils.GetObjectMesh(o, false).bounds.size.y), 3);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
