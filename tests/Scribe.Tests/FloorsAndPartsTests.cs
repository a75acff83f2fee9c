using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Floors, building parts, dampness, regions, the place-objects catalogue and placed objects, from the start.
[Collection("Host")]
public class FloorsAndPartsTests
{
    // J21: a window put into the north wall (the tapped wall's AddWindow); the level menu's Add Floor with "Copy
    // existing" (doors and windows too) makes a second floor, a copy of the ground floor's walls, room and window; the
    // ground floor keeps its name and its window.
    [Fact]
    public void CopiedFloorLeavesTheGroundFloorUnchanged()
    {
        NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Storey ground = cc.currentStorey;
            string groundName = ground.name;
            // Both ends beyond z = 2 picks the far wall only; a side wall running through z = 2
            // has one end below it.
            Wall north = Walls(ground).First(w => w.startPt.z > 2f && w.endPt.z > 2f);
            AddWindow(cc, north, "!res-windows/window");

            AddFloor(cc, "First", "ToggleCopyExisting");        // indoor walls, doors and windows are ticked already

            Assert.Equal(2, Storey.GetNumStoreys());
            // The new floor goes above, so the ground floor stays the lowest.
            Assert.Same(ground, Storey.lowest);
            Assert.Equal(groundName, ground.name);
            Storey first = Storey.highest;
            Assert.Equal("First", first.name);
            foreach (Storey s in new[] { ground, first })
            {
                Assert.Equal(4, Walls(s).Count);
                Assert.NotNull(s.firstRoom);
                // Exactly one window on each storey: the copy duplicated the window rather than
                // moving it, and did not add it twice.
                Assert.Single(Walls(s).SelectMany(w => w.openings), o => o.isWindow);
            }
            AppRun.NoException(log);
        });
    }

    // The level menu opened and its item of that text pressed.
    internal static void LevelItem(string text)
    {
        Toolbar.levelMenu.apexButton.onClick.Invoke();
        // Single throws when no item or two items carry the text; labels of inactive children are
        // included.
        Toolbar.levelMenu.dropDownMenuGO.GetComponentsInChildren<APEXButton>().Single(b => b.GetComponentInChildren<Text>(true).text == text).onClick.Invoke();
        Host.Step(30);
    }

    // The level menu's Add Floor: the name typed into the popup's field, the popup's toggles of those names clicked, Save.
    internal static void AddFloor(CameraController cc, string name, params string[] toggles)
    {
        LevelItem("Add Floor");
        AddFloorModelView popup = cc.addFloorController.modelView;
        AppRun.Type(popup.GetComponentsInChildren<InputField>().Single(f => f.name == "InputFieldAddFloor"), name);
        foreach (string toggle in toggles)
            AppRun.Click(popup.GetComponentsInChildren<Toggle>(true).Single(t => t.name == toggle).gameObject);
        // Buttons without a label are skipped rather than throwing on their null text.
        AppRun.Click(popup.GetComponentsInChildren<APEXButton>().Single(b => b.textContent != null && b.textContent.text == "Save").gameObject);
        Host.Step(30);
    }

    // Presses the mouse on the panel's item of the path, drags it onto the screen point over frames and releases it
    // there; the object being placed is read before the release.
    internal static GameObject DragFromPanel(CameraController cc, POType tab, string path, Vector3 screen)
    {
        // Tabs holds only active POTab toggles, so this index lines up only while every tab item
        // has an active toggle, in the same order.
        APEXToggle tabToggle = Tabs(cc)[cc.poController.pouiHandler.tabItems.FindIndex(t => t.type == tab)];
        // Clicked only when off, so an already open tab is left as it is.
        if (!tabToggle.isOn)
            AppRun.Click(tabToggle.gameObject);
        Host.Step(3);
        Vector3 item = Object.FindObjectsOfType<DragAndDropUI>().Single(b => b.path == path).transform.position;
        Input.SetMousePosition(item);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        // Four moves, at 1/4, 1/2, 3/4 and all of the way, with two frames each; the last lands
        // exactly on the target point.
        for (int i = 1; i <= 4; i++)
        {
            Input.SetMousePosition(Vector3.Lerp(item, screen, i / 4f));
            Host.Step(2);
        }
        GameObject obj = cc.touchingObj;
        Input.SetMouseButton(0, false);
        Host.Step(3);
        return obj;
    }

    // From the start with the server running: the login passed as a guest (or by logIn), then Site > New (which closes
    // the scene browser that the start opens), to the sketch of a new scene.
    internal static void NewSceneAsGuest(System.Action<CameraController, System.IO.StringWriter> body, System.Action<System.IO.StringWriter> logIn = null)
    {
        using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                if (logIn != null) logIn(log); else LoginTests.AsGuest();
                // Peak may return null while the queue is still empty.
                LoginTests.StepUntil(() => QueuedPopupViews.Peak()?.name == "LoadScenePopup(Clone)");
                LoginTests.SiteMenu("New");
                LoginTests.StepUntil(() => cc.sketchMode && cc.sketch.isActive);
                body(cc, log);
            });
    }

    // J28/J24/J29: with the catalogue from the server, the place-objects panel has its Stairs, Pillars and Furniture
    // tabs; straight stairs, a square pillar, a sofa and a bed dragged from them into the aerial view land where they
    // were dropped, the furniture's downloaded models in place of the placeholder cubes. The pillar is then selected,
    // moved, turned with its rotation ring (84 degrees snap to 90) and made wider in the selection menu's Resize.
    [Fact]
    public void CatalogueTabsPlaceStairsColumnAndFurniture()
    {
        NewSceneAsGuest((cc, log) =>
        {
            AppRun.Room(0f, 0f, 6f, 4f);
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            Assert.Contains(POType.STAIRS, cc.poController.pouiHandler.tabItems.Select(t => t.type));
            // A world point on the ground plane (y = 0) turned into a screen point of the aerial
            // camera.
            Vector3 Screen(float x, float z) => cc.cam.WorldToScreenPoint(new Vector3(x, 0f, z));
            GameObject stairs = DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", Screen(1.7f, 2f));
            GameObject column = DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", Screen(5f, 0.5f));
            GameObject sofa = DragFromPanel(cc, POType.FURNITURE, "furniture/sofa", Screen(3.5f, 3f));
            GameObject bed = DragFromPanel(cc, POType.FURNITURE, "furniture/bed", Screen(4f, 1.5f));
            Host.Step(30);
            // each where it was dropped, on the ground floor: the stairs with their steps, the column with its geometry,
            // the furniture's models in place of the placeholder cubes
            var drops = new[] { (stairs, 1.7f, 2f), (column, 5f, 0.5f), (sofa, 3.5f, 3f), (bed, 4f, 1.5f) };
            foreach ((GameObject o, float x, float z) in drops)
            {
                Assert.Same(cc.currentStorey.transform, o.transform.parent);
                // Rounded to 2 decimals so float noise (1.6999 for 1.7) does not break the tuple
                // comparison.
                Assert.Equal((x, 0f, z), ((float)System.Math.Round(o.transform.position.x, 2), (float)System.Math.Round(o.transform.position.y, 2), (float)System.Math.Round(o.transform.position.z, 2)));
            }
            Assert.True(stairs.GetComponent<ObjectInfo>().GetStairs().numSteps > 0);
            Assert.True(Utils.GetObjectMesh(column.GetComponent<ObjectInfo>().GetColumn().transform.GetChild(0).gameObject, false).vertexCount > 0);
            // The model's child named "sofa" stands where the placeholder was.
            Assert.Equal(new[] { "sofa" }, sofa.transform.GetChild(0).Cast<Transform>().Select(t => t.name));

            // the column tapped (selected), then pressed on it and dragged 1 m west
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();       // the panel closed
            Host.Step(2);
            Tap(FreePointOn(cc, column));
            Host.Step(20);
            Assert.Same(column, cc.selectedObj);
            // Ends at x = 4, 1 m west of 5. The range in the check allows for the press being
            // above the column's origin rather than on it.
            Drag(FreePointOn(cc, column), Screen(4.8f, 0.5f), Screen(4.5f, 0.5f), Screen(4.2f, 0.5f), Screen(4f, 0.5f));
            Host.Step(20);
            Assert.InRange(column.transform.position.x, 3.9f, 4.4f);
            Assert.Equal(0.5f, column.transform.position.z, 1);

            // tapped off and on again, its rotation ring dragged round by 84 degrees: turned by a quarter (snapped to 90 degrees)
            for (int i = 0; i < 2; i++)
            {
                Tap(FreePointOn(cc, column));
                Host.Step(20);
            }
            Assert.True(cc.rotationWidget.activeSelf);
            Vector3 c = column.transform.position;
            float y = cc.rotationWidget.transform.position.y;
            // Eight points on a 0.45 m circle at the ring's height, from 90 to 174 degrees in
            // 12-degree steps. This runs from +z towards -x, a negative turn about y in Unity, so
            // the quarter turn reads as 270.
            Drag(Enumerable.Range(0, 8).Select(i => cc.cam.WorldToScreenPoint(new Vector3(c.x + 0.45f * Mathf.Cos(Mathf.Deg2Rad * (90f + 12f * i)), y, c.z + 0.45f * Mathf.Sin(Mathf.Deg2Rad * (90f + 12f * i))))).ToArray());
            Host.Step(5);
            Assert.Equal(270f, column.transform.eulerAngles.y, 1);

            // the selection menu's Resize: 0.5 typed as its width makes the column 0.5 m wide
            SelectElementViewHandler resize = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Resize");
            Assert.True(resize.openerToggle.gameObject.activeInHierarchy);
            resize.openerToggle.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            Host.Step(30);      // the menu's opening animation
            InputField width = Object.FindObjectsOfType<InputField>().Single(f => f.transform.parent.name == "WIDTH");
            // The width before the change; the depth stays 0.3 and the height 2.4 in the
            // dimensions checked below.
            Assert.Equal("0.30", width.text);
            AppRun.Type(width, "0.5");
            Host.Step(5);
            Assert.Equal(new Vector3(0.5f, 2.4f, 0.3f), column.GetComponent<ObjectInfo>().dimensions);
            // The mesh itself is rebuilt, not only the stored dimensions.
            Assert.Equal(0.5f, Utils.GetObjectMesh(column.GetComponent<ObjectInfo>().GetColumn().transform.GetChild(0).gameObject, false).bounds.size.x, 3);
            AppRun.NoException(log);
        });
    }

    // J26: from the Tools tab, a dampness reading dropped on the room's floor and one on a wall; each gets its room as
    // handler, its number and its F / wall label; readings typed in its edit view and saved show it normal, valid or invalid.
    [Fact]
    public void DampnessReadingsOnAFloorAndAWall()
    {
        NewSceneAsGuest((cc, log) =>
        {
            ArchRoom room = AerialOverRoom(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            DragFromPanel(cc, POType.TOOLS, "tools/dampness_data", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 2f)));
            DampnessObject floor = Assert.Single(cc.dampnessHandler.allDampness);
            // 1.2 m up on the inner face of the room's wall at z = 4.
            DragFromPanel(cc, POType.TOOLS, "tools/dampness_data", cc.cam.WorldToScreenPoint(new Vector3(3f, 1.2f, 3.95f)));
            // Exactly one reading besides the floor's, so the second drop added one and only one.
            DampnessObject wall = Assert.Single(cc.dampnessHandler.allDampness, d => d != floor);
            Assert.Same(room, floor.dampnessData.dampHandler);
            Assert.Equal(("1", "F"), (floor.idLabel.text, floor.typeLabel.text));
            Assert.Same(room, ((WallSide)wall.dampnessData.dampHandler).room);
            Assert.Equal(("2", ""), (wall.idLabel.text, wall.typeLabel.text));
            // The room lists its readings in drop order, which matches their numbers 1 and 2.
            Assert.Equal(new[] { floor, wall }, room.dampnessList);

            // the wall's reading, in the edit view that its drop opened: 20 is above the threshold
            EditReading(cc, "20");
            Assert.True(wall.invalidDampObj.activeSelf);
            // a tap on the floor's reading opens its edit view: 10 is valid, then Clear makes it normal
            Tap(cc.cam.WorldToScreenPoint(floor.transform.position));
            EditReading(cc, "10");
            Assert.True(floor.validDampObj.activeSelf);
            Assert.Equal(10f, floor.dampnessData.reading);
            // an emptied reading is not saved: the popup closes, the reading stays and its edit view stays open
            Tap(cc.cam.WorldToScreenPoint(floor.transform.position));
            // A backspace empties the field; EditReading expects an empty text then.
            EditReading(cc, "\b");
            Assert.Equal(10f, floor.dampnessData.reading);
            Assert.True(cc.dampnessHandler.dampnessEditView.gameObject.activeInHierarchy);
            Tap(cc.cam.WorldToScreenPoint(floor.transform.position));
            AppRun.Click(cc.dampnessHandler.dampnessEditView.clearBtn.gameObject);
            Assert.True(floor.normalDampObj.activeSelf && !floor.validDampObj.activeSelf);
            AppRun.NoException(log);
        });
    }

    // J27: logged in as the sample user (building regions on in the server's sketch preference), two rooms drawn; the sketch shows the region panel; two
    // regions made with its New button, each name typed into its field and accepted, listed by its focus list; a tap on
    // each room's floor, then on a wall, shows the panel's link list, where the room (with its walls) is linked to
    // "Building 1" or "Building 2" and the wall to "Building 2" too. In Calculate, both rooms tapped into the net internal area; the side bar's region list focuses "Building 1": the
    // total is its room's alone, and with "All" both again.
    [Fact]
    public void RegionsLinkRoomsAndWallsAndFilterTheAreaTotals()
    {
        NewSceneAsGuest((cc, log) =>
        {
            try
            {
                PlanSketchEditTests.DrawRoom(cc);
                PlanSketchEditTests.Drag(cc, new Vector3(6f, 0f, 0f), new Vector3(9f, 0f, 0f), new Vector3(9f, 0f, 3f), new Vector3(6f, 0f, 3f), new Vector3(6f, 0f, 0f));
                // Inactive objects are included, so the panel is found even when hidden and the
                // active check below is what tests its showing.
                RegionUIView panel = Object.FindObjectOfType<RegionUIView>(true);
                Assert.True(panel.gameObject.activeInHierarchy);
                APEXButton Button(string name) => panel.GetComponentsInChildren<APEXButton>(true).Single(x => x.name == name);
                TMPro.TMP_Dropdown linkList = panel.GetComponentsInChildren<TMPro.TMP_Dropdown>(true).Single(d => d.name == "SelectedRegionLink");
                TMPro.TMP_Dropdown focusList = panel.GetComponentsInChildren<TMPro.TMP_Dropdown>(true).Single(d => d.name == "FocusedRegion");
                foreach (string name in new[] { "Building 1", "Building 2" })
                {
                    AppRun.Click(Button("NewRegion").gameObject);
                    TMPro.TMP_InputField field = panel.GetComponentsInChildren<TMPro.TMP_InputField>().Single(f => f.name == "NameField");
                    AppRun.Type(field, name);
                    Assert.Equal(name, field.textComponent.text);
                    AppRun.Click(Button("AcceptEdit").gameObject);
                    Host.Step(1);
                }
                Assert.Equal(new[] { "NONE", "Building 1", "Building 2" }, focusList.options.Select(o => o.text));
                BuildingRegion one = BuildingRegion.Find("Building 1"), two = BuildingRegion.Find("Building 2");
                ArchRoom a = cc.currentStorey.FindRoom(new Vector3(2f, 0f, 1.5f)), b = cc.currentStorey.FindRoom(new Vector3(7.5f, 0f, 1.5f));
                // x < 5 leaves out the second room's walls, which start at x = 6.
                Wall south = Walls(cc.currentStorey).First(w => w.startPt.x < 5f && w.startPt.z < 0.5f && w.endPt.z < 0.5f);
                Camera plan = cc.sketch.structure.mainCamera;
                // The int is the link list's index: 0 is "SELECT A REGION", 1 "Building 1", 2
                // "Building 2".
                foreach ((Vector3 at, int region) in new[] { (new Vector3(0.6f, 0f, 0.6f), 1), (new Vector3(6.6f, 0f, 0.6f), 2), ((south.startPt + south.endPt) / 2f, 2) })
                {
                    Tap(plan.WorldToScreenPoint(at));
                    Assert.True(linkList.gameObject.activeInHierarchy);
                    Assert.Equal(new[] { "SELECT A REGION", "Building 1", "Building 2", "REMOVE ALL" }, linkList.options.Select(o => o.text));
                    linkList.value = region;
                    Host.Step(2);
                    Tap(new Vector3(50f, 50f, 0f));     // off the plan's elements: nothing selected
                }
                Assert.Equal(new[] { one }, a.GetRegions());
                Assert.Equal(new[] { two }, b.GetRegions());
                // The south wall took "Building 1" with its room and "Building 2" from its own
                // link, so it holds both, in that order.
                Assert.Equal(new[] { one, two }, south.GetRegions());

                // Calculate: the net internal area picked in the side bar, both rooms tapped; then a region focused
                AppRun.Click(Toolbar.self.calculateModeButton);
                AreaEntryView nia = MainSystem.area2D.sideBar.GetComponentsInChildren<AreaEntryView>().Single(g => g.GetShownName() == "Net Internal Area");
                AppRun.Click(nia.toggle.gameObject);
                Host.Step(2);
                foreach (float x in new[] { 2f, 7.5f })
                    Tap(MainSystem.area2D.structure.mainCamera.WorldToScreenPoint(new Vector3(x, 0f, 1.5f)));
                // The 3 m square room gives 2.8 x 2.8 = 7.84; the other gives 3.8 x 2.8 = 10.64;
                // 18.48 in all.
                Assert.Equal(3.8f * 2.8f + 2.8f * 2.8f, nia.group.totalArea, 2);
                TMPro.TMP_Dropdown regions = MainSystem.area2D.sideBar.GetComponentsInChildren<TMPro.TMP_Dropdown>().Single(d => d.name == "Regions");
                Assert.Equal(new[] { "All", "Building 1", "Building 2" }, regions.options.Select(o => o.text));
                // Index 1 is "Building 1"; index 0, used below, is "All".
                regions.value = 1;
                Host.Step(3);
                Assert.Same(one, MainSystem.buildingRegion.current);
                Assert.Equal(3.8f * 2.8f, nia.group.totalArea, 2);
                regions.value = 0;
                Host.Step(3);
                Assert.Equal(3.8f * 2.8f + 2.8f * 2.8f, nia.group.totalArea, 2);
                AppRun.NoException(log);
            }
            finally { MainSystem.userPrefs.Clear(); }     // the preference outlives the app run (showBuildingRegion would stay on)
        }, ReopenAndImportTests.AsDemo);
    }

    // J23: a bay window from the Windows tab (the tapped wall's AddWindow) goes into the south wall of the plan and is built as a bay: its 3D builder
    // with the bay's node under the window and its three sections, its panes and the cap's mesh.
    [Fact]
    public void BayWindowFromTheWindowsTab()
    {
        NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Wall south = Walls(cc.currentStorey).First(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f);
            Opening bay = AddWindow(cc, south, "!res-windows/bay");
            Host.Step(5);
            Assert.Equal("bay", bay.window.type.id);
            BayWindow3DBuilder builder = bay.window.bayWindow;
            Assert.NotNull(builder);
            Assert.Same(bay.window.transform, builder.bayObjectNode.parent);
            Assert.Equal(3, builder.subPanelCount);
            MeshFilter[] parts = Object.FindObjectsOfType<MeshFilter>().Where(m => m.transform.parent?.name == "WindowPanes").ToArray();
            Assert.Equal(5, parts.Count(m => m.name == "Pane"));
            Assert.NotEmpty(parts.Single(m => m.name == "CAP").sharedMesh.vertices);
            AppRun.NoException(log);
        });
    }

    // A tap on the wall in the plan, the selection menu's AddWindow, and a tap on the Windows tab's item of that path.
    internal static Opening AddWindow(CameraController cc, Wall wall, string path)
    {
        SelectionMenuTests.TapAt(cc, wall, 0.5f);
        SelectionMenuTests.Press("AddWindow");
        return SelectionMenuTests.PickItem(wall, path);
    }

    // Types the reading into the edit view and saves it, without a new time stamp ("No" on the popup that asks);
    // "\b" empties the field.
    internal static void EditReading(CameraController cc, string reading)
    {
        DampnessEditView view = cc.dampnessHandler.dampnessEditView;
        Assert.True(view.gameObject.activeInHierarchy);
        AppRun.Type(view.readingInputField.inputField, reading);
        // Trimming the backspaces gives the text the field should show, so "\b" is expected to
        // leave it empty.
        Assert.Equal(reading.Trim('\b'), view.readingInputField.inputField.textComponent.text);
        AppRun.Click(view.saveBtn.gameObject);
        Host.Step(2);
        Assert.Contains(PopupUtility.instance.GetComponentsInChildren<Text>(), t => t.text == "Do you want to update the time stamp");
        AppRun.Click(PopupUtility.instance.GetComponentsInChildren<Text>().Single(t => t.text == "No").GetComponentInParent<Button>().gameObject);
        Host.Step(15);      // the popup's closing animation
    }

    // A screen point on the object that the selection panel beside it leaves free, as a user would press it (above its
    // origin, or above the point offset from it).
    internal static Vector3 FreePointOn(CameraController cc, GameObject obj, Vector3 offset = default) =>
        Enumerable.Range(0, 24).Select(i => cc.cam.WorldToScreenPoint(obj.transform.position + offset + Vector3.up * (0.1f * i)))
            .First(p => UiUnder(p) == "" && Physics.Raycast(cc.cam.ScreenPointToRay(p), out RaycastHit h) && CameraController.GetMainObject(h.collider.gameObject) == obj);

    static string UiUnder(Vector3 p)
    {
        var d = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = p };
        var l = new List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(d, l);
        // Empty only when nothing is under the point; the names are there to read on a failure.
        return string.Join(",", l.Select(r => r.gameObject.name + "<" + r.gameObject.transform.parent?.name + "<" + r.gameObject.transform.parent?.parent?.name));
    }

    // Presses at the first point, held, moves through the others and releases at the last.
    internal static void Drag(params Vector3[] points)
    {
        // Needs at least one point; an empty array throws here.
        Input.SetMousePosition(points[0]);
        Input.SetMouseButton(0, true);
        Host.Step(2);
        foreach (Vector3 p in points.Skip(1))
        {
            Input.SetMousePosition(p);
            Host.Step(2);
        }
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    internal static void Tap(Vector3 screen)
    {
        Input.SetMousePosition(screen);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    // The aerial view over a 6 m x 4 m room, from the toolbar's mode menu.
    static ArchRoom AerialOverRoom(CameraController cc)
    {
        AppRun.Room(0f, 0f, 6f, 4f);
        AppRun.Click(Toolbar.self.aerialModeButton);
        return cc.ForEachRoom(null, false);
    }

    /// <summary>
    /// Only active tabs count, so a hidden tab shifts the indices of the ones after it.
    /// </summary>
    internal static APEXToggle[] Tabs(CameraController cc) =>
        cc.newCanvas.GetComponentsInChildren<APEXToggle>(true).Where(t => t.name.StartsWith("POTab") && t.gameObject.activeInHierarchy).ToArray();

    static List<Wall> Walls(Storey storey)
    {
        var walls = new List<Wall>();
        // The storey's walls are a linked list from firstWall through nextWall, ending at null.
        for (Wall w = storey.firstWall; w != null; w = w.nextWall)
            walls.Add(w);
        return walls;
    }
}
