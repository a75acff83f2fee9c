using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// Editing a plan drawn in the sketch as a user draws it (press, hold and drag), after a new scene: a corner handle
// (J33), dimension labels (J34), room labels (J35), notes (J36), undo of a delete (J37/J38) and drawing after a door.
[Collection("Host")]
public class PlanSketchEditTests
{
    internal static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    static bool Has(Wall w, float x0, float z0, float x1, float z1) =>
        (w.startPt - new Vector3(x0, 0f, z0)).magnitude < 0.02f && (w.endPt - new Vector3(x1, 0f, z1)).magnitude < 0.02f;

    internal static void Tap(Vector3 screen)
    {
        Input.SetMousePosition(screen);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    // Presses on the plan at the first point, holds it for about half a second, drags through the others and lets go.
    internal static void Drag(CameraController cc, params Vector3[] points)
    {
        Input.SetMousePosition(Screen(cc, points[0]));
        Input.SetMouseButton(0, true);
        Host.Step(20);
        for (int i = 1; i < points.Length; i++)
            for (int k = 1; k <= 10; k++)
            {
                Input.SetMousePosition(Screen(cc, Vector3.Lerp(points[i - 1], points[i], k / 10f)));
                Host.Step(1);
            }
        Input.SetMouseButton(0, false);
        Host.Step(5);
    }

    // A 4 m x 3 m room drawn in one stroke from (0, 0) round its corners.
    internal static void DrawRoom(CameraController cc) =>
        Drag(cc, new Vector3(0f, 0f, 0f), new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f), new Vector3(0f, 0f, 3f), new Vector3(0f, 0f, 0f));

    // J33: the east wall tapped, its north corner handle held and dragged 1 m east: that corner and the ends of the
    // east and north walls move there; the other corners stay and the room stays closed (a trapezoid, larger).
    [Fact]
    public void DraggingTheCornerHandleOfADrawnRoomMovesBothItsWalls()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            float area = cc.ForEachRoom(null, false).area;
            Tap(Screen(cc, new Vector3(4f, 0f, 0.6f)));
            Widget handle = cc.sketch.structure.widgets.Single(w => w.type == WidgetType.JointHandle && w.GetPos().z > 2f);
            Drag(cc, handle.GetPos(), new Vector3(5f, 0f, 3f));

            List<Wall> walls = Walls();
            Assert.Equal(4, walls.Count);
            Assert.Contains(walls, w => Has(w, 0f, 0f, 4f, 0f));
            Assert.Contains(walls, w => Has(w, 4f, 0f, 5f, 3f));
            Assert.Contains(walls, w => Has(w, 5f, 3f, 0f, 3f));
            Assert.Contains(walls, w => Has(w, 0f, 3f, 0f, 0f));
            ArchRoom room = Assert.Single(cc.ForEachRoom(null, false) is ArchRoom r ? new[] { r } : new ArchRoom[0]);
            Assert.InRange(room.area - area, 1.3f, 1.5f);       // half of 1 m x 2.8 m inside
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J34: the east wall tapped, held and dragged 1 m east: the labels of the south and north walls' sides read their
    // new lengths (outer 5.20 m, inner 4.80 m; the drawn walls are 0.2 m thick) at their new middles.
    [Fact]
    public void MovingAWallUpdatesItsNeighboursDimensionLabels()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            Tap(Screen(cc, new Vector3(4f, 0f, 0.6f)));
            Drag(cc, new Vector3(4f, 0f, 0.6f), new Vector3(5f, 0f, 0.6f));

            DimensionObject[] labels = DimensionObject.pool.GetAllActiveItems()
                .Where(d => Mathf.Abs(d.transform.position.z - 1.5f) > 1f).ToArray();     // those of the south and north walls
            Assert.Equal(4, labels.Length);
            Assert.Equal(new[] { "4.80m", "4.80m", "5.20m", "5.20m" }, labels.Select(d => d.unitText.text).OrderBy(t => t));
            Assert.All(labels, d => Assert.Equal(2.5f, d.transform.position.x, 2));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J34: a tap on the label of the south wall's room side (3.80 m) opens the dimension editor (UI/DimensionEditView)
    // with that length; 5 typed and a direction clicked make that side 5 m long and close the editor.
    [Fact]
    public void TappingADimensionLabelEditsTheLength()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            DimensionObject label = DimensionObject.pool.GetAllActiveItems().Single(d => d.unitText.text == "3.80m" && d.transform.position.z < 1f);
            WallSide side = ((WallsideMeasurable)label.metaData.measurable).wallSide;
            Tap(Screen(cc, label.transform.position));

            DimensionEditHandler editor = cc.dimensionEditHandler;
            Assert.True(editor.IsEditingDimension);
            Transform view = cc.newCanvas.transform.Find("DimensionEditView(Clone)");
            UnityEngine.UI.InputField field = view.GetComponentInChildren<APEXInputField>().inputField;
            Assert.Equal("3.800", field.text);
            AppRun.Type(field, "5");
            ExecuteEvents.Execute(view.Find("DimensionPanel/ToggleEnd").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Host.Step(5);

            Assert.Equal(5f, side.Length(), 3);
            Assert.False(editor.IsEditingDimension);
            Assert.False(view.gameObject.activeSelf);
            Assert.DoesNotContain("DimensionEditView.prefab.json", log.ToString());
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J35: a room drawn 2.63 m x 3.2 m (0.2 m walls): its label reads the inside, 2.43 m x 3.00 m, and in feet and
    // inches 8' 0" x 9' 10" (2.43 m is 7' 11.7", which rounds up into the feet).
    [Fact]
    public void RoomLabelShowsMetricAndImperialSizes()
    {
        AppRun.Started((cc, log) =>
        {
            Drag(cc, new Vector3(0f, 0f, 0f), new Vector3(2.63f, 0f, 0f), new Vector3(2.63f, 0f, 3.2f), new Vector3(0f, 0f, 3.2f), new Vector3(0f, 0f, 0f));
            RoomLabel label = cc.sketch.structure.selectables.Select(s => s.select).OfType<SelectRoomLabel>()
                .Select(s => s.iRoomLabel).OfType<RoomLabel>().Single();

            Assert.Equal("2.43m x 3.00m", label.metricLabel.labelTMP.text);
            Assert.Equal("8' 0\" x 9' 10\"", label.imperialLabel.labelTMP.text);
            AppRun.NoException(log);
        }, newScene: true);
    }

    static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        Host.Step(1);
        Input.SetKey(key, false);
        Host.Step(3);
    }

    // J37/J38: the east wall tapped and deleted with the Delete key, then Ctrl+Z: the wall is back, in the plan too,
    // and the room is closed again.
    [Fact]
    public void CtrlZBringsBackADeletedWall()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            float area = cc.ForEachRoom(null, false).area;
            Tap(Screen(cc, new Vector3(4f, 0f, 0.6f)));
            Press(KeyCode.Delete);
            Assert.Equal(3, Walls().Count);
            Assert.Null(cc.ForEachRoom(null, false));

            Input.SetKey(KeyCode.LeftControl, true);
            Press(KeyCode.Z);
            Input.SetKey(KeyCode.LeftControl, false);
            Host.Step(5);

            Wall east = Assert.Single(Walls(), w => Has(w, 4f, 0f, 4f, 3f));
            Assert.Equal(4, Walls().Count);
            Assert.Contains(cc.sketch.structure.walls, r => r.wall == east);
            Assert.Equal(area, cc.ForEachRoom(null, false).area, 3);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J28/J29: the single door of the place-objects panel (Doors tab) dragged onto the south wall and dropped there
    // (the panel's item gets the pointer's drag events, as the card in PlanWidgetsTests); then a wall is drawn with
    // press, hold and drag beside the room.
    [Fact]
    public void AWallIsDrawnAfterADoorWasDroppedOnAWall()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            DragAndDropUI item = Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == "!res-doors/single" && b.isActiveAndEnabled);
            PointerEventData drag = new PointerEventData(EventSystem.current);
            Vector3 wall = Screen(cc, new Vector3(0.8f, 0f, 0f));
            Input.SetMousePosition(wall + new Vector3(0f, 200f, 0f));
            Input.SetMouseButton(0, true);
            Host.Step(1);
            item.OnBeginDrag(drag);
            for (int k = 1; k <= 5; k++)
            {
                Input.SetMousePosition(wall + new Vector3(0f, 200f - 40f * k, 0f));
                item.OnDrag(drag);
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            item.OnPointerUp(drag);
            item.OnEndDrag(drag);
            Host.Step(5);
            Assert.Single(Walls().Single(w => Has(w, 0f, 0f, 4f, 0f)).openings);

            Drag(cc, new Vector3(1f, 0f, 5f), new Vector3(3f, 0f, 5f));
            Assert.Equal(5, Walls().Count);
            Assert.Contains(Walls(), w => Has(w, 1f, 5f, 3f, 5f));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J33: the room tapped on its floor (beside its label) and dragged at once 1 m east: the moving-room widget follows
    // and the room's four walls move with it.
    [Fact]
    public void ASelectedRoomDraggedMovesWithItsWalls()
    {
        AppRun.Started((cc, log) =>
        {
            DrawRoom(cc);
            Vector3 from = new Vector3(0.5f, 0f, 0.5f), to = new Vector3(1.5f, 0f, 0.5f);
            Tap(Screen(cc, from));
            Assert.NotNull(Assert.Single(cc.sketch.structure.selectedObjects).entity.GetComponent<RoomReference>());
            Input.SetMousePosition(Screen(cc, from));
            Input.SetMouseButton(0, true);
            Host.Step(1);
            for (int k = 1; k <= 10; k++)
            {
                Input.SetMousePosition(Screen(cc, Vector3.Lerp(from, to, k / 10f)));
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            Host.Step(5);

            List<Wall> walls = Walls();
            Assert.Equal(4, walls.Count);
            Assert.Contains(walls, w => Has(w, 1f, 0f, 5f, 0f));
            Assert.Contains(walls, w => Has(w, 5f, 3f, 1f, 3f));
            Assert.DoesNotContain("MoveRooms:", log.ToString());
            AppRun.NoException(log);
        }, newScene: true);
    }

    // The selection menu pools its empty grids in a static that outlives an app run; the test host destroys them.
    internal static void ClearEmptyGridPool() =>
        typeof(SelectElementViewHandler).GetField("_emptyGridPool", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

    // J35: the room's label tapped twice opens its name for editing (with the tick and cross buttons of
    // UI/TickCrossButtons); "Den" typed and a tap beside the room: the room and its label are named Den. Then its
    // metric size (shown in the sketch by the user's sketch preference) tapped twice: 3.5, Tab, 4.2, Tab typed (Tab adds
    // the units and the " x ") and a tap beside: the room's size is 3.5 m x 4.2 m.
    [Fact]
    public void TappingARoomLabelTwiceRenamesTheRoomAndSetsItsSize()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                ClearEmptyGridPool();       // the room types and room size display a signed-in user's sketch preference gives
                MainSystem.userPrefs.prefsLoadedFrame = 0;      // the frame of a load in an earlier app run
                MainSystem.userPrefs.GetDataFromJSONString("{\"GlobalSetting\":[{\"DisplayRDSketchMode\":\"Yes\",\"RoomDimensionMeasurementType\":\"Metres\"}]," +
                    "\"RoomTypes\":[{\"RoomTypeName\":\"Living\",\"RoomNames\":[\"Lounge\",\"Study\"]}]}");
                // the room right of the plan's centre, clear of the selection menu's window that opens there
                Drag(cc, new Vector3(4f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(8f, 0f, 3f), new Vector3(4f, 0f, 3f), new Vector3(4f, 0f, 0f));
                RoomLabel label = cc.sketch.structure.selectables.Select(s => s.select).OfType<SelectRoomLabel>()
                    .Select(s => s.iRoomLabel).OfType<RoomLabel>().Single();
                Tap(Screen(cc, label.GetTransform().position));
                Tap(Screen(cc, label.GetTransform().position));

                Assert.True(label.isEditing);
                Assert.NotNull(label.GetTickButton());
                Assert.NotNull(label.GetCrossButton());
                UnityEngine.UI.InputField field = label.editLabelInputField.inputField;
                Assert.Equal("Room", field.text);
                AppRun.Type(field, "Den");       // no room type's name: a room type could hide the room's size
                Host.Step(10);
                Tap(Screen(cc, new Vector3(8f, 0f, 8f)));
                Assert.False(label.isEditing);
                Assert.Equal("Den", label.room.roomName);
                Assert.Equal("Den", label.labelTMP.text);

                MetricLabel size = label.metricLabel;
                Vector3 sizeEnd = new Vector3(7f, 0f, 1.5f);     // on the size's text, right of the shorter name
                Tap(Screen(cc, sizeEnd));
                Tap(Screen(cc, sizeEnd));
                Assert.True(size.isEditing);
                field = size.editLabelInputField.inputField;
                Assert.Equal("3.80m x 2.80m", field.text);
                AppRun.Type(field, "3.5", enter: false);
                Press(KeyCode.Tab);
                AppRun.Type(field, "4.2", enter: false);
                Host.Step(2);
                Press(KeyCode.Tab);
                Assert.Equal("3.5m x 4.2m", field.text);
                Host.Step(10);
                Tap(Screen(cc, new Vector3(8f, 0f, 8f)));

                Assert.False(size.isEditing);
                Assert.Equal((3.5f, 4.2f), (label.room.metricDimension.width, label.room.metricDimension.height));
                Assert.Equal("3.50m x 4.20m", size.labelTMP.text);

                // a two-word name that a zoom wraps opens unwrapped, and stays the room's name when left unchanged
                Tap(Screen(cc, label.GetTransform().position));
                Tap(Screen(cc, label.GetTransform().position));
                AppRun.Type(label.editLabelInputField.inputField, "Dining Hall");
                Host.Step(10);
                Tap(Screen(cc, new Vector3(8f, 0f, 8f)));
                Input.SetMousePosition(new Vector3(1500f, 900f, 0f));
                Input.SetMouseScrollDelta(new Vector2(0f, 0.2f));
                Host.Step(2);
                Input.SetMouseScrollDelta(Vector2.zero);
                Host.Step(30);
                Assert.Equal("Dining\nHall", label.labelTMP.text);
                Tap(Screen(cc, label.GetTransform().position));
                Tap(Screen(cc, label.GetTransform().position));
                Assert.Equal("Dining Hall", label.editLabelInputField.inputField.text);
                Host.Step(10);
                Tap(Screen(cc, new Vector3(8f, 0f, 8f)));
                Assert.Equal("Dining Hall", label.room.roomName);
                AppRun.NoException(log);
            }
            finally { MainSystem.userPrefs.prefsLoadedFrame = 0; MainSystem.userPrefs.GetDataFromJSONString("{}"); ClearEmptyGridPool(); }
        }, newScene: true);
    }

    // The Notes panel's "New Custom Note" card clicked, the title and text typed in its popup (UI_v2/EditCustomNote)
    // and applied: a card of that note joins the panel.
    static DragNote NewCustomNote(RoomNoteSettings panel, string title, string content)
    {
        panel.transform.Find("NewCustomNote").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Host.Step(10);
        EditCustomNote popup = Object.FindObjectsOfType<EditCustomNote>().Last(e => e.transform.localScale != Vector3.zero);
        APEXInputField[] fields = popup.GetComponentsInChildren<APEXInputField>();
        AppRun.Type(fields[0].inputField, title);
        AppRun.Type(fields[1].inputField, content);
        popup.transform.Find("Apply").GetComponent<APEXButton>().onClick.Invoke();
        Host.Step(10);
        return panel.GetComponentsInChildren<DragNote>().Single(d => d.noteData.title == title);
    }

    // A card pressed, dragged onto the plan and let go there (the card gets the pointer's drag events).
    static void DropCard(CameraController cc, DragNote card, Vector3 at)
    {
        PointerEventData drag = new PointerEventData(EventSystem.current);
        Input.SetMousePosition(card.transform.position);        // an overlay canvas: world is screen
        Input.SetMouseButton(0, true);
        Host.Step(1);
        card.OnBeginDrag(drag);
        Host.Step(1);
        Input.SetMousePosition(Screen(cc, at));
        card.OnDrag(drag);
        Host.Step(1);
        card.OnDrag(drag);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        card.OnEndDrag(drag);
        Host.Step(3);
    }

    // J36: from the toolbar's Notes menu two custom notes are made and dragged onto the room; the first tapped (selected)
    // and tapped again opens its text in the edit popup, where a new text is applied; the second tapped and deleted with
    // the Delete key. Saved to a local file, a new scene, and the file read back: the edited note is there, alone.
    [Fact]
    public void NotesDraggedFromTheNotesPanelAreEditedDeletedAndSaved()
    {
        AppRun.Started((cc, log) =>
        {
            // Note2DView keeps the prefab it loaded in a static that outlives an app run; the test host destroys it.
            typeof(Note2DView).GetField("_prefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            DrawRoom(cc);
            QueuedPopupViews.CloseAll();        // the first run's "No Internet Connection"
            Host.Step(10);
            Toolbar.roomNoteMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            RoomNoteSettings panel = RoomNoteSettings.instance;
            Assert.True(panel.gameObject.activeInHierarchy);
            DropCard(cc, NewCustomNote(panel, "Boiler", "Check the flue"), new Vector3(0.8f, 0f, 0.8f));
            DropCard(cc, NewCustomNote(panel, "Window", "Cracked pane"), new Vector3(3.2f, 0f, 2.2f));
            Assert.Equal(2, MainSystem.sceneNotes.Notes.Count());

            Tap(Screen(cc, new Vector3(0.8f, 0f, 0.8f)));
            Assert.Equal("Boiler", MainSystem.sceneNotes.selectedNote.info.title);
            Tap(Screen(cc, new Vector3(0.8f, 0f, 0.8f)));
            Host.Step(10);
            EditCustomNote popup = Object.FindObjectsOfType<EditCustomNote>().Last(e => e.transform.localScale != Vector3.zero);
            APEXInputField content = popup.GetComponentsInChildren<APEXInputField>().Last();
            Assert.Equal("Check the flue", content.inputField.text);
            AppRun.Type(content.inputField, "Flue replaced");
            AppRun.Click(popup.transform.Find("Apply").gameObject);
            Host.Step(10);

            Tap(Screen(cc, new Vector3(3.2f, 0f, 2.2f)));
            Assert.Equal("Window", MainSystem.sceneNotes.selectedNote.info.title);
            Press(KeyCode.Delete);
            Note kept = Assert.Single(MainSystem.sceneNotes.Notes);
            Assert.Equal("Flue replaced", kept.notes2DView.noteContent.text);

            cc.saveSceneController.SaveBlankScene("notes");     // the local save (no server)
            Host.Step(2);
            cc.StartNewScene();
            Host.Step(5);
            Assert.Empty(MainSystem.sceneNotes.Notes);
            ApexFormat io = new ApexFormat(Vector3.zero);
            Assert.True(io.StartLoad(CameraController.GetScenesFolder() + "/notes.apex3d"));
            Assert.True(io.ReadVersion());
            Assert.True(io.Read(ReadType.Full, new List<string>()));
            io.Close();
            Host.Step(3);
            Note read = Assert.Single(MainSystem.sceneNotes.Notes);
            Assert.Equal(("Boiler", "Flue replaced"), (read.info.title, read.info.content));
            Assert.NotNull(read.room);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
