using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;

// The plan's editing widgets after a new scene, reached as a user reaches them: the corner handles of a tapped wall
// (J33), the dimension edit dialog (J34), a note card dropped on the plan (J36) and the place-objects panel (J28).
[Collection("Host")]
public class PlanWidgetsTests
{
    static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    static void Tap(Vector3 screen)
    {
        Input.SetMousePosition(screen);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    static Wall South(SketchStructure sketch) =>
        sketch.walls.Select(r => r.wall).First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);

    // J33: a tap on the south wall of a 4 m x 3 m room selects it; the sketch shows a handle (Minimap/JointHandlePrefab)
    // on each of its two corners. (The wall height indicators, Minimap/WallHeightIndicatorPrefab, come from the selection
    // menu's "WallResize" item, whose view handler asset is not under Resources/SelectElementData/ViewHandlers yet: here
    // only the HandleWidget.Create that UpdateSelectionAccordion.ShowWallHeightIndicators makes.)
    [Fact]
    public void TappingAWallShowsAHandleOnEachCorner()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            SketchStructure sketch = cc.sketch.structure;
            Wall south = South(sketch);
            Tap(Screen(cc, Vector3.Lerp(south.startPt, south.endPt, 0.15f)));

            Selectable selected = Assert.Single(sketch.selectedObjects);
            Assert.Same(south, selected.entity.GetComponent<WallReference>().wall);
            Widget[] handles = sketch.widgets.Where(w => w.type == WidgetType.JointHandle).ToArray();
            Assert.Equal(2, handles.Length);
            Assert.All(handles, h => Assert.True(h.isShown && h.collider != null));
            Assert.Equal(south.GetJoints().Where(j => j != null).Select(j => (j.pt.x, j.pt.z)).OrderBy(p => p),
                handles.Select(h => (h.GetPos().x, h.GetPos().z)).OrderBy(p => p));
            HandleWidget indicator = HandleWidget.Create(WidgetType.WallHeightIndicator);
            Assert.NotNull(indicator.go.GetComponent<ObjectScalerByCameraSize>());
            Assert.NotNull(indicator.go.GetComponentInChildren<TMPro.TextMeshPro>());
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
            WallSide inner = south.GetSide(0).room.isInterior ? south.GetSide(0) : south.GetSide(1);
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

            field.text = "5";
            directions[2].isOn = true;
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
            DragNote card = cardGo.AddComponent<DragNote>();
            card.noteData = new NoteInfo(false, "Custom", "Boiler", "Check the flue", "#000000", "#FFFF00");
            PointerEventData drag = new PointerEventData(EventSystem.current);

            // pressed on the card, dragged onto the room, released there
            Input.SetMousePosition(cardGo.transform.position);      // an overlay canvas: world is screen
            Input.SetMouseButton(0, true);
            Host.Step(1);
            card.OnBeginDrag(drag);
            Host.Step(1);
            Input.SetMousePosition(Screen(cc, new Vector3(0.6f, 0f, 0.2f)));
            card.OnDrag(drag);
            Host.Step(1);
            card.OnDrag(drag);
            Host.Step(1);
            Input.SetMouseButton(0, false);
            card.OnEndDrag(drag);
            Host.Step(2);

            Note note = Assert.Single(MainSystem.sceneNotes.Notes);
            Assert.NotNull(note.notes2DView);
            Assert.Equal("Check the flue", note.notes2DView.noteContent.text);
            Assert.True(note.notes2DView.gameObject.activeInHierarchy);
            Assert.Same(cc.currentStorey, note.storey);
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

            APEXToggle[] tabs = cc.newCanvas.GetComponentsInChildren<APEXToggle>(true).Where(t => t.name.StartsWith("POTab")).ToArray();
            Assert.NotEmpty(tabs);
            Assert.Contains(tabs, t => t.isOn && t.gameObject.activeInHierarchy);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
