using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;

// The plan's editing widgets after a new scene, reached as a user reaches them: the corner handles of a tapped wall
// (J33), the dimension edit dialog (J34), a note card dropped on the plan (J36), the place-objects panel (J28) and a room
// label's handles (J35).
[Collection("Host")]
public class PlanWidgetsTests
{
    /// <summary>
    /// World point to screen pixels through the sketch's main camera, so taps land where the plan
    /// actually draws the point.
    /// </summary>
    static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    /// <summary>
    /// The button is held for one frame only, so this reads as a tap; a longer hold makes a label
    /// handle join the selection instead (see the move test). The three frames after release let
    /// the selection and widgets settle before the asserts.
    /// </summary>
    static void Tap(Vector3 screen)
    {
        Input.SetMousePosition(screen);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    /// <summary>
    /// The horizontal wall, with ends within 1 cm in z, that lies below z = 1. For a room at the
    /// origin that is the z = 0 wall. First throws if the room has none.
    /// </summary>
    static Wall South(SketchStructure sketch) =>
        sketch.walls.Select(r => r.wall).First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);

    // J33: a tap on the south wall of a 4 m x 3 m room selects it; the sketch shows a handle (Minimap/JointHandlePrefab)
    // on each of its two corners. The selection menu's "WallResize" item (SelectElementData/ViewHandlers/WallResize)
    // then shows the wall height indicators A and B (Minimap/WallHeightIndicatorPrefab) on the wall's ends.
    [Fact]
    public void TappingAWallShowsAHandleOnEachCorner()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            SketchStructure sketch = cc.sketch.structure;
            Wall south = South(sketch);
            // 15 % along the wall, 0.6 m from its start on the 4 m wall.
            Tap(Screen(cc, Vector3.Lerp(south.startPt, south.endPt, 0.15f)));

            Selectable selected = Assert.Single(sketch.selectedObjects);
            Assert.Same(south, selected.entity.GetComponent<WallReference>().wall);
            Widget[] handles = sketch.widgets.Where(w => w.type == WidgetType.JointHandle).ToArray();
            Assert.Equal(2, handles.Length);
            Assert.All(handles, h => Assert.True(h.isShown && h.collider != null));
            // Null joints are dropped, and both sides are sorted as (x, z) pairs, so the handles
            // may come in any order.
            Assert.Equal(south.GetJoints().Where(j => j != null).Select(j => (j.pt.x, j.pt.z)).OrderBy(p => p),
                handles.Select(h => (h.GetPos().x, h.GetPos().z)).OrderBy(p => p));

            SelectElementViewHandler wallResize = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("WallResize");
            Assert.True(wallResize.openerToggle.gameObject.activeInHierarchy);
            SelectionMenuTests.Press("WallResize");
            Assert.Same(wallResize, SelectionMenuManager.Instance.currentViewHandler);
            Widget[] indicators = sketch.widgets.Where(w => w.type == WidgetType.WallHeightIndicator).ToArray();
            Assert.Equal(new[] { "A", "B" }, indicators.Select(i => i.go.GetComponentInChildren<TMPro.TextMeshPro>().text));
            // Order matters here: A sits on the start point and B on the end point.
            Assert.Equal(new[] { (south.startPt.x, south.startPt.z), (south.endPt.x, south.endPt.z) },
                indicators.Select(i => (i.GetPos().x, i.GetPos().z)));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J34: a tap on the room side's dimension of the south wall opens the edit dialog (UI/DimensionEditView) with the
    // side's length; typing 5 and choosing a direction makes that side 5 m long and closes the dialog.
    [Fact]
    public void TappingADimensionOpensTheEditDialogAndTheTypedLengthApplies()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South(cc.sketch.structure);
            // Only the side facing the room's interior carries the room-side dimension.
            WallSide inner = south.GetSide(0).room.isInterior ? south.GetSide(0) : south.GetSide(1);
            // Excludes the rise or run measurement of the same side, leaving its length.
            DimensionObject dim = DimensionObject.pool.GetAllActiveItems()
                .First(d => d.metaData.measurable is WallsideMeasurable m && m.wallSide == inner && !m.isRiseOrRun);
            dim.OnPointerClick(new PointerEventData(EventSystem.current));
            Host.Step(2);

            DimensionEditHandler handler = cc.dimensionEditHandler;
            Transform view = cc.newCanvas.transform.Find("DimensionEditView(Clone)");
            Assert.True(handler.IsEditingDimension);
            Assert.True(view.gameObject.activeInHierarchy);
            UnityEngine.UI.InputField field = view.GetComponentInChildren<APEXInputField>().inputField;
            Assert.Equal(3.9f, float.Parse(field.text), 3);
            APEXToggle[] directions = view.GetComponentsInChildren<APEXToggle>();
            Assert.Equal(3, directions.Length);

            // The typed length is in metres; the third toggle sets which direction the wall grows.
            AppRun.Type(field, "5");
            AppRun.Click(directions[2].gameObject);
            Host.Step(5);
            Assert.Equal(5f, inner.Length(), 3);
            Assert.False(handler.IsEditingDimension);
            Assert.False(view.gameObject.activeSelf);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J36: a note card (DragNote, as the notes panel makes them) dragged onto the room and dropped there: the sketch
    // makes the note with its plan view (UI/SceneNote) showing the card's text, related to the storey and the room.
    [Fact]
    public void NoteDroppedOnThePlanShowsItsView()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            GameObject cardGo = new GameObject("NoteCard", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            cardGo.transform.SetParent(cc.newCanvas.transform, false);
            ((RectTransform)cardGo.transform).sizeDelta = new Vector2(200f, 200f);
            ((RectTransform)cardGo.transform).anchoredPosition = new Vector2(-700f, 0f);     // left of the plan, off the room
            DragNote card = cardGo.AddComponent<DragNote>();
            card.noteData = new NoteInfo(false, "Custom", "Boiler", "Check the flue", "#000000", "#FFFF00");

            // pressed on the card, dragged onto the room, released there
            Vector3 from = cardGo.transform.position, to = Screen(cc, new Vector3(0.6f, 0f, 0.2f));     // an overlay canvas: world is screen
            Input.SetMousePosition(from);
            Input.SetMouseButton(0, true);
            Host.Step(1);
            // Three one-frame moves at 1/3, 2/3 and the full way, so the card is dragged across
            // rather than jumping to the drop point.
            for (int i = 1; i <= 3; i++)
            {
                Input.SetMousePosition(Vector3.Lerp(from, to, i / 3f));
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            Host.Step(2);

            Note note = Assert.Single(MainSystem.sceneNotes.Notes);
            Assert.NotNull(note.notes2DView);
            Assert.Equal("Check the flue", note.notes2DView.noteContent.text);
            Assert.True(note.notes2DView.gameObject.activeInHierarchy);
            Assert.Same(cc.currentStorey, note.storey);
            // With a single room, ForEachRoom(null, false) returns that room.
            Assert.Same(cc.ForEachRoom(null, false), note.room);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J28: the toolbar's "Place Objects" menu opens the place-objects panel with its tabs (UI_v2/PlaceObjects/POUI/POTab).
    [Fact]
    public void PlaceObjectsMenuOpensThePanelWithItsTabs()
    {
        AppRun.Started((cc, log) =>
        {
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);

            // Inactive children are searched too; the next assert still needs one tab that is on
            // and active.
            APEXToggle[] tabs = cc.newCanvas.GetComponentsInChildren<APEXToggle>(true).Where(t => t.name.StartsWith("POTab")).ToArray();
            Assert.NotEmpty(tabs);
            Assert.Contains(tabs, t => t.isOn && t.gameObject.activeInHierarchy);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // A room whose label is at the middle of the screen; the sketch preference a signed-in user has gives the room
    // types that the label's "RoomType" panel lists.
    static RoomLabel LabelOfSmallRoom(CameraController cc)
    {
        // Cleared before the run as well, so grids left by an earlier run are not reused.
        ClearEmptyGridPool();
        // One room type, "Living", with the names "Lounge" and "Kitchen".
        MainSystem.userPrefs.GetDataFromJSONString("{\"RoomTypes\":[{\"RoomTypeName\":\"Living\",\"RoomNames\":[\"Lounge\",\"Kitchen\"]}]}");
        // Centred on the origin: x from -1 to 1 and z from -0.8 to 0.8, which puts the label at
        // the middle of the screen.
        AppRun.Room(-1f, -0.8f, 2f, 1.6f);
        // Single fails unless the sketch holds exactly one room label.
        return cc.sketch.structure.selectables.Select(s => s.select).OfType<SelectRoomLabel>()
            .Select(s => s.iRoomLabel).OfType<RoomLabel>().Single();
    }

    // The selection menu pools its empty grids in a static that outlives an app run; the test host destroys them.
    static void ClearEmptyGridPool() =>
        typeof(SelectElementViewHandler).GetField("_emptyGridPool", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    // J35: a tap on a room's label selects it; the sketch shows its rotate, move and resize handles
    // (Minimap/LabelRotateWidget, LabelMoveWidget, LabelResizeWidget) and the room type panel.
    [Fact]
    public void TappingARoomLabelSelectsItAndShowsItsHandles()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                RoomLabel label = LabelOfSmallRoom(cc);
                SketchStructure sketch = cc.sketch.structure;
                Tap(Screen(cc, label.GetTransform().position));

                Selectable selected = Assert.Single(sketch.selectedObjects);
                Assert.Same(label, ((SelectRoomLabel)selected.select).iRoomLabel);
                // Distinct keeps each widget once, so the order check below sees one widget per
                // type.
                Widget[] handles = sketch.widgets.Where(w => w.type == WidgetType.Rotate || w.type == WidgetType.Move || w.type == WidgetType.Resize).Distinct().ToArray();
                Assert.Equal(new[] { WidgetType.Rotate, WidgetType.Move, WidgetType.Resize }, handles.Select(h => h.type));
                Assert.All(handles, h => Assert.True(h.isShown && h.collider != null));
                // Left to right: rotate, then move, then resize.
                Assert.True(handles[0].GetPos().x < handles[1].GetPos().x && handles[1].GetPos().x < handles[2].GetPos().x);
                Assert.Equal("RoomType", SelectionMenuManager.Instance.currentViewHandler.viewHandlerName);
                AppRun.NoException(log);
            }
            finally { MainSystem.userPrefs.GetDataFromJSONString("{}"); ClearEmptyGridPool(); }
        }, newScene: true);
    }

    // J35: with the label selected, pressing and holding its move handle, then dragging it 150 px (0.28 m) east moves
    // the label there and records its new place in the room.
    [Fact]
    public void DraggingTheMoveHandleMovesTheLabel()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                RoomLabel label = LabelOfSmallRoom(cc);
                SketchStructure sketch = cc.sketch.structure;
                Vector3 before = label.GetTransform().position;
                Tap(Screen(cc, before));
                Vector3 from = Screen(cc, sketch.widgets.First(w => w.type == WidgetType.Move).GetPos());

                Input.SetMousePosition(from);
                Input.SetMouseButton(0, true);
                Host.Step(20);      // held: the handle joins the selection
                // Five 30 px steps make 150 px in all.
                for (int i = 1; i <= 5; i++)
                {
                    Input.SetMousePosition(from + new Vector3(30f * i, 0f, 0f));
                    Host.Step(1);
                }
                Input.SetMouseButton(0, false);
                Host.Step(3);

                // Pixels per metre come from how far 1 m spans on screen. At about 536 px per
                // metre, 150 px is 0.28 m.
                float metres = 150f / (Screen(cc, Vector3.right).x - Screen(cc, Vector3.zero).x);
                Vector3 after = label.GetTransform().position;
                Assert.Equal(before.x + metres, after.x, 2);
                Assert.Equal(before.z, after.z, 1);
                // roomLabelPlacement is a 2D point whose y holds the plan's z.
                Assert.Equal(after.x, label.room.roomLabelPlacement.x, 3);
                Assert.Equal(after.z, label.room.roomLabelPlacement.y, 3);
                AppRun.NoException(log);
            }
            finally { MainSystem.userPrefs.GetDataFromJSONString("{}"); ClearEmptyGridPool(); }
        }, newScene: true);
    }
}
