using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;

// Issue 19: jobs of the sketch and the 3D view reached as a user reaches them.
[Collection("Host")]
public class SketchGapsTests
{
    static void Tap(Camera cam, Vector3 world)
    {
        Input.SetMousePosition(cam.WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(30);
    }

    static void Keys(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys)
            Input.SetKey(k, true);
        Host.Step(1);
        foreach (KeyCode k in keys)
            Input.SetKey(k, false);
        Host.Step(3);
    }

    static Wall[] Walls()
    {
        List<Wall> walls = new List<Wall>();
        for (Wall w = Wall.ForEachWall(null); w != null; w = Wall.ForEachWall(w))
            walls.Add(w);
        return walls.ToArray();
    }

    // 19.5: in the aerial view, a lone wall 3 m high tapped and copied with Ctrl+F4, the room's east wall (2.4 m)
    // tapped and Shift+F4 pressed: the east wall takes the copied heights and stays where it was; the copied wall too.
    [Fact]
    public void WallPropertiesCopiedInTheAerialViewGoOntoTheSelectedWall()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall.CreateWall(new Vector3(1f, 0f, 5f), new Vector3(3f, 0f, 5f), 0.3f, 3f, null, Wall.Option_SnapBoth);
            Host.Step(5);
            Toolbar.self.aerialModeButton.button.onClick.Invoke();
            Host.Step(60);
            Wall lone = Walls().Single(w => w.startPt.z > 4f);
            Wall east = Walls().Single(w => w.startPt.x > 4f && w.endPt.x > 4f);
            (Vector3, Vector3) eastEnds = (east.startPt, east.endPt);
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
                Assert.Equal(3.9f * 2.9f + 2.9f * 2.9f, nia.group.totalArea, 2);
                side.transform.Find("Export/ToggleExport").GetComponent<APEXToggle>().isOn = true;
                Host.Step(2);
                Assert.True(cc.exportFile);
                Assert.DoesNotContain("You don't have any Area Calculation details", log.ToString());
                AppRun.NoException(log);
            }
            finally
            {
                MainSystem.userPrefs.GetDataFromJSONString("{}");
                MainSystem.userPrefs.Clear();
                MainSystem.userPrefs.SetFileName(null);
                MainSystem.userPrefs.prefsLoadedFrame = 0;
            }
        }, newScene: true);
    }
}
