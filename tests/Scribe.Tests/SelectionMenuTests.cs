using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// The selection menu's actions, reached as a user reaches them: a tap on the element in the plan (or in 3D),
// then the menu's own opener toggle (the view handlers under Resources/SelectElementData/ViewHandlers).
[Collection("Host")]
public class SelectionMenuTests
{
    /// <summary>
    /// This converts a world point to a screen point through the plan's camera, the one the taps go
    /// through.
    /// </summary>
    internal static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    /// <summary>
    /// A tap is the button held for one frame, then released, with three frames for the release to
    /// be handled.
    /// </summary>
    internal static void Tap(Vector3 screen)
    {
        Input.SetMousePosition(screen);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    /// <summary>
    /// t is the fraction along the wall from startPt: 0 is its start, 1 its end.
    /// </summary>
    internal static void TapAt(CameraController cc, Wall wall, float t) => Tap(Screen(cc, Vector3.Lerp(wall.startPt, wall.endPt, t)));

    // Clicks the menu's opener toggle of that name, as the user sees it beside the selection (the stand-in's toggle
    // refuses the click while it or a CanvasGroup above it is not interactable).
    internal static void Press(string name)
    {
        SelectElementViewHandler handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName(name);
        Assert.NotNull(handler);
        // A hidden toggle fails here with its name, before the click could go nowhere.
        Assert.True(handler.openerToggle.gameObject.activeInHierarchy, name + " is not shown");
        handler.openerToggle.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        Host.Step(3);
    }

    /// <summary>
    /// A wall counts as horizontal when its ends differ by under 1 cm in z. In a room from z 0 to z
    /// 3, the south wall lies under z 1 and the north wall above z 2.
    /// </summary>
    static Wall South() => Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
    static Wall North() => Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z > 2f);

    // Taps the catalogue panel's item of that path.
    internal static Opening PickItem(Wall wall, string path)
    {
        // If several items share the path, the first one is taken. Its pointer-up is the tap.
        DragAndDropUI item = Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == path);
        // The openings are copied before the tap, so Except leaves only the added one. Single
        // fails on none or on two.
        List<Opening> before = wall.openings.ToList();
        item.OnPointerUp(new PointerEventData(EventSystem.current));
        Host.Step(5);
        return Assert.Single(wall.openings.Except(before));
    }

    // J31/J22: a tapped wall's AddDoor and AddWindow items open the catalogue panel on their tab; its item goes into the
    // wall where it was tapped. A tap on the window then selects the window.
    [Fact]
    public void AWallTappedInThePlanTakesADoorAndThenAWindowThroughTheMenu()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South();
            TapAt(cc, south, 0.3f);
            Press("AddDoor");
            Opening door = PickItem(south, "!res-doors/single");
            Assert.Equal(Door.Type.Single, door.door.type);
            TapAt(cc, south, 0.75f);
            TapAt(cc, south, 0.75f);     // the first tap clears the new door's selection
            Press("AddWindow");
            Opening window = PickItem(south, "!res-windows/window");
            Assert.Equal("window", window.window.type.id);
            // The screen point (50, 50) is taken as empty plan. A tap there clears the selection.
            Tap(new Vector3(50f, 50f, 0f));
            Tap(Screen(cc, window.GetCenter()));      // a tap on the window selects it
            Assert.Same(window.window, Assert.Single(cc.sketch.structure.selectedObjects).sceneElement.window);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J31/J33: the south wall's WallCurve item shows its curve handle (Minimap/CurvingWallHandlePrefab), selected;
    // pressed, held and dragged 60 px south it curves the wall out to there. The north wall's WallHide item hides it.
    [Fact]
    public void OneWallIsCurvedByItsMenuHandleAndAnotherIsHidden()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South(), north = North();
            SketchStructure sketch = cc.sketch.structure;
            TapAt(cc, south, 0.5f);
            Press("WallCurve");
            // The wall shows exactly one curve handle, and it is the one selection.
            Widget handle = Assert.Single(sketch.widgets, w => w.type == WidgetType.CurveHandle);
            Assert.Same(handle.GetSelectable(), Assert.Single(sketch.selectedObjects));
            Vector3 from = Screen(cc, handle.GetPos());
            Input.SetMousePosition(from);
            Input.SetMouseButton(0, true);
            Host.Step(20);      // held, then dragged 60 px south
            // Five moves of 12 px reach 60 px. Screen y falls going down, which is south in the
            // plan.
            for (int i = 1; i <= 5; i++)
            {
                Input.SetMousePosition(from + new Vector3(0f, -12f * i, 0f));
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            Host.Step(3);
            // This gives metres per 60 px: 60 divided by the pixels that one world metre spans on
            // screen. At 50 px a metre it is 1.2 m.
            float metres = 60f / (Screen(cc, Vector3.right).x - Screen(cc, Vector3.zero).x);
            Assert.True(south.IsCurved());
            Assert.Equal(handle.GetPos().z, south.wallVecs[0].arcMidPt.z, 1);    // the handle follows the curve's middle
            // The middle is expected 0.1 m south of z 0 plus the dragged distance, to one decimal
            // place: with 1.2 m that is -1.3.
            Assert.Equal(-0.1f - metres, south.wallVecs[0].arcMidPt.z, 1);
            TapAt(cc, north, 0.5f);
            Press("WallHide");
            // activeSelf checks the wall's own object, which WallHide switches off.
            Assert.False(north.gameObject.activeSelf);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J31/J23: a tap on the door (after a tap on empty plan) selects it; the menu's Swing flips the side it opens to, Hinge
    // its hinge end (and so its swing).
    [Fact]
    public void ADoorTappedInThePlanFlipsItsSwingAndItsHinge()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South();
            SketchStructure sketch = cc.sketch.structure;
            TapAt(cc, south, 0.3f);
            Press("AddDoor");
            Opening door = PickItem(south, "!res-doors/single");
            Tap(new Vector3(50f, 50f, 0f));
            Assert.Empty(sketch.selectedObjects);
            Tap(Screen(cc, door.GetCenter()));
            Assert.Same(door.door, Assert.Single(sketch.selectedObjects).sceneElement.door);
            // The values are kept before the presses, so each assertion sees a change.
            bool swing = door.door.swingLeft, hinge = door.door.hingeAtStart;
            Press("Swing");
            Assert.NotEqual(swing, door.door.swingLeft);
            Press("Hinge");
            Assert.NotEqual(hinge, door.door.hingeAtStart);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // Picks the option of that text in the selection menu's apply-to dropdown, as a user clicks it open and on the item.
    static void ApplyTo(string option)
    {
        APEXDropdown dropdown = SelectionMenuManager.Instance.selectionView.applyToDropdownSelection;
        Assert.True(dropdown.gameObject.activeInHierarchy, "the apply-to dropdown is not shown");
        // The dropdown is clicked open first, so its item buttons exist to be found by their text.
        dropdown.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        dropdown.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == option).onClick.Invoke();
        Host.Step(3);
    }

    // J15/J18: in the walk view a tap on the north wall selects its side and shows the 3D wall group's items; the wall
    // item's material grid and colour picker, for the room, change all four inner sides; a second tap on the wall deselects.
    [Fact]
    public void AWallTappedIn3DTakesAColourAndAMaterialForTheRoomAndATapElsewhereDeselects()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The sketch is switched off before the walk view starts. Sixty frames let the walk
            // camera settle before it is used for the tap point.
            cc.SetSketchActive(false);
            Host.Step(5);
            cc.WalkthroughMode();
            Host.Step(60);
            Camera cam = cc.mCamera;
            // This point is the north wall's middle, 1.2 m up and 5 cm inside z 3, so the tap hits
            // its inner side.
            Tap(cam.WorldToScreenPoint(new Vector3(2f, 1.2f, 2.95f)));
            WallSide side = cc.selectedObj.GetComponent<WallSide>();
            Assert.Same(North(), side.wall);
            Assert.Equal(SelectionGroupType.WALL, SelectionMenuManager.Instance.currentGroup);

            Press("Material");
            ApplyTo("Room");
            // the grid's cells, in the order of the handler's textures: Paint, Timber, Tiles, Concrete, Carpet
            Button timber = SelectionMenuManager.Instance.GetComponentsInChildren<Button>().Where(b => b.transform.parent.name == "SelectElementGrid").ElementAt(1);
            timber.onClick.Invoke();
            Host.Step(3);
            // The inner sides are the ones of the tapped side's room, one per wall of the 4 x 3
            // room.
            WallSide[] inner = Object.FindObjectsOfType<WallSide>().Where(ws => ws.room == side.room).ToArray();
            Assert.Equal(4, inner.Length);
            Assert.All(inner, ws => Assert.Equal("Timber", ws.GetComponent<Renderer>().sharedMaterial.name));
            // Sides of other rooms must keep their material. The ?. covers a side with no
            // material.
            Assert.All(Object.FindObjectsOfType<WallSide>().Except(inner), ws => Assert.NotEqual("Timber", ws.GetComponent<Renderer>().sharedMaterial?.name));
            // the colour section of the same item: its red slider at half
            SelectionMenuManager.Instance.GetComponentsInChildren<AccordionUI.AccordionViewSection>()
                .First(a => a.data.headerText == "Colour").Header.onClick.Invoke();
            Host.Step(10);
            Slider red = SelectionMenuManager.Instance.GetComponentsInChildren<Slider>().First(sl => sl.name == "R");
            // Setting value fires the slider's change event, as a drag would.
            red.value = 0.5f;
            Host.Step(3);
            // The red channel is compared to two decimal places.
            Assert.All(inner, ws => Assert.Equal(0.5f, ws.GetComponent<Renderer>().sharedMaterial.color.r, 2));

            Tap(cam.WorldToScreenPoint(new Vector3(2f, 1.2f, 2.95f)));     // the selected wall again (above it, the ceiling is there to tap)
            Assert.Null(cc.selectedObj);
            Assert.False(SelectionMenuManager.Instance.hasGroup);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J35: with a sketch preference of room types loaded, a tap on a room's label shows the room type list; pressing
    // "Lounge" names the room so.
    [Fact]
    public void ARoomIsRenamedFromTheRoomTypeList()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                // The preference file is written before LoadJSON, which reads it.
                System.IO.File.WriteAllText(Application.persistentDataPath + "/SketchPreference.json",
                    "{\"RoomTypes\":[{\"RoomTypeName\":\"Living\",\"RoomNames\":[\"Lounge\",\"Kitchen\"]}]}");
                // The flag is kept and put back, so only this load reads from the data folder.
                bool startupLogin = MainSystem.isStartupLogin;
                MainSystem.isStartupLogin = false;      // no login: the preference of the data folder
                MainSystem.userPrefs.LoadJSON();
                MainSystem.isStartupLogin = startupLogin;
                AppRun.Room(-1f, -0.8f, 2f, 1.6f);
                ArchRoom room = cc.ForEachRoom(null, false);
                // The one room's label is reached through the selectables. Single fails if another
                // label exists.
                RoomLabel label = cc.sketch.structure.selectables.Select(x => x.select).OfType<SelectRoomLabel>().Select(x => x.iRoomLabel).OfType<RoomLabel>().Single();
                Tap(Screen(cc, label.GetTransform().position));
                Host.Step(30);      // the menu's window opens
                SelectionMenuManager.Instance.GetComponentsInChildren<AccordionUI.AccordionViewSection>()
                    .First(a => a.data.headerText == "Living").Header.onClick.Invoke();
                Host.Step(10);
                Button lounge = SelectionMenuManager.Instance.GetComponentsInChildren<Button>().First(b => b.name == "Lounge");
                lounge.onClick.Invoke();
                Host.Step(3);
                Assert.Equal("Lounge", room.name);
                AppRun.NoException(log);
            }
            finally     // static state that outlives the run: the preference, the recent names, the grid pool
            {
                MainSystem.userPrefs.GetDataFromJSONString("{}");
                SelectRoomTypeDelegatesHandler.ClearRecentRoomNames();
                // The private static pool is set to null through reflection, so the next test
                // starts without grids left by this one.
                typeof(SelectElementViewHandler).GetField("_emptyGridPool", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }, newScene: true);
    }

    // J37: the door, then the north wall, tapped and deleted by the menu's Delete item.
    [Fact]
    public void AWallAndADoorAreDeletedThroughTheMenu()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South(), north = North();
            TapAt(cc, south, 0.3f);
            Press("AddDoor");
            Opening door = PickItem(south, "!res-doors/single");
            Tap(new Vector3(50f, 50f, 0f));
            Tap(Screen(cc, door.GetCenter()));
            Press("Delete");
            Host.Step(3);
            Assert.Empty(south.openings);
            Assert.True(door.door == null);
            TapAt(cc, north, 0.5f);
            Press("Delete");
            Host.Step(3);
            Assert.DoesNotContain(north, Walls());
            // The remaining walls are the three others of the room.
            Assert.Equal(3, Walls().Count);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J38: the door tapped and copied by the menu; a tap on the north wall 2.8 m east, then the menu's Paste, puts a
    // copy of the door there.
    [Fact]
    public void ADoorIsCopiedAndPastedOntoAnotherWallAtTheTappedPoint()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South(), north = North();
            TapAt(cc, south, 0.3f);
            Press("AddDoor");
            Opening door = PickItem(south, "!res-doors/single");
            Tap(new Vector3(50f, 50f, 0f));
            Tap(Screen(cc, door.GetCenter()));
            Press("Copy");
            Tap(new Vector3(50f, 50f, 0f));
            // North runs from x 4 to x 0, so 0.3 along it is 4 − 0.3 · 4 = 2.8.
            Vector3 at = Vector3.Lerp(north.startPt, north.endPt, 0.3f);      // 2.8 m east
            Tap(Screen(cc, at));
            Press("Paste");
            Host.Step(5);
            Opening pasted = Assert.Single(north.openings);
            Assert.NotNull(pasted.door);
            // The pasted door's centre is compared to the tapped x to one decimal place.
            Assert.Equal(at.x, pasted.GetCenter().x, 1);
            // Paste adds a copy; the original stays, alone on the south wall.
            Assert.Same(door, Assert.Single(south.openings));
            AppRun.NoException(log);
        }, newScene: true);
    }
}
