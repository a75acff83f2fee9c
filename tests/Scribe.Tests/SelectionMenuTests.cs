using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;

// Issue 13: the selection menu's actions, reached as a user reaches them: a tap on the element in the plan (or in 3D),
// then the menu's own opener toggle (the view handlers under Resources/SelectElementData/ViewHandlers).
[Collection("Host")]
public class SelectionMenuTests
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

    static void TapAt(CameraController cc, Wall wall, float t) => Tap(Screen(cc, Vector3.Lerp(wall.startPt, wall.endPt, t)));

    // The menu's opener toggle of that name, as the user sees it beside the selection.
    static void Press(string name)
    {
        SelectElementViewHandler handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName(name);
        Assert.NotNull(handler);
        Assert.True(handler.openerToggle.gameObject.activeInHierarchy, name + " is not shown");
        handler.openerToggle.isOn = true;
        Host.Step(3);
    }

    static Wall[] Walls()
    {
        List<Wall> walls = new List<Wall>();
        for (Wall w = Wall.ForEachWall(null); w != null; w = Wall.ForEachWall(w))
            walls.Add(w);
        return walls.ToArray();
    }

    static Wall South() => Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
    static Wall North() => Walls().First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z > 2f);

    // Taps the catalogue panel's item of that path.
    static Opening PickItem(Wall wall, string path)
    {
        DragAndDropUI item = Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == path);
        List<Opening> before = wall.openings.ToList();
        item.OnPointerUp(new PointerEventData(EventSystem.current));
        Host.Step(5);
        return Assert.Single(wall.openings.Except(before));
    }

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
            Tap(new Vector3(50f, 50f, 0f));
            Tap(Screen(cc, window.GetCenter()));      // a tap on the window selects it
            Assert.Same(window.window, Assert.Single(cc.sketch.structure.selectedObjects).sceneElement.window);
            AppRun.NoException(log);
        }, newScene: true);
    }

    [Fact]
    public void OneWallGetsItsCurveHandleFromTheMenuAndAnotherIsHidden()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = South(), north = North();
            SketchStructure sketch = cc.sketch.structure;
            TapAt(cc, south, 0.5f);
            Press("WallCurve");
            Widget handle = Assert.Single(sketch.widgets, w => w.type == WidgetType.CurveHandle);
            Assert.Same(handle.GetSelectable(), Assert.Single(sketch.selectedObjects));
            TapAt(cc, north, 0.5f);
            Press("WallHide");
            Assert.All(north.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            AppRun.NoException(log);
        }, newScene: true);
    }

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
            bool swing = door.door.swingLeft, hinge = door.door.hingeAtStart;
            Press("Swing");
            Assert.NotEqual(swing, door.door.swingLeft);
            Press("Hinge");
            Assert.NotEqual(hinge, door.door.hingeAtStart);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
