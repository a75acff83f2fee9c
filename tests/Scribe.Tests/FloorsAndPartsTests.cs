using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Floors, building parts, dampness, regions, the place-objects catalogue and placed objects (issue 16), from the start.
[Collection("Host")]
public class FloorsAndPartsTests
{
    // J21: Add Floor with "Copy existing" (doors and windows too) makes a second floor, a copy of the ground floor's
    // walls, room and window; the ground floor keeps its name and its window.
    [Fact]
    public void CopiedFloorLeavesTheGroundFloorUnchanged()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Storey ground = cc.currentStorey;
            string groundName = ground.name;
            Wall north = Walls(ground).First(w => w.startPt.z > 2f && w.endPt.z > 2f);
            OpeningsCatalogueTests.Insert(cc, north, POType.WINDOW, "!res-windows/window");
            QueuedPopupViews.CloseAll();

            cc.addFloorController.OpenAddFloorScreen();
            Host.Step(30);
            AddFloorModelView popup = cc.addFloorController.modelView;
            popup.GetComponentsInChildren<InputField>().Single(f => f.name == "InputFieldAddFloor").text = "First";
            foreach (string name in new[] { "ToggleCopyExisting", "ToggleDoors", "ToggleWindows", "ToggleIndoorWalls" })
                popup.GetComponentsInChildren<Toggle>(true).Single(t => t.name == name).isOn = true;
            popup.GetComponentsInChildren<APEXButton>().Single(b => b.textContent != null && b.textContent.text == "Save").onClick.Invoke();
            Host.Step(30);

            Assert.Equal(2, Storey.GetNumStoreys());
            Assert.Same(ground, Storey.lowest);
            Assert.Equal(groundName, ground.name);
            Storey first = Storey.highest;
            Assert.Equal("First", first.name);
            foreach (Storey s in new[] { ground, first })
            {
                Assert.Equal(4, Walls(s).Count);
                Assert.NotNull(s.firstRoom);
                Assert.Single(Walls(s).SelectMany(w => w.openings), o => o.isWindow);
            }
            AppRun.NoException(log);
        }, newScene: true);
    }

    // The object catalogue of the server, read as the app reads it (DownloadFile of Objects.ids → FinishLoadingObjectIds)
    static void LoadCatalogue(CameraController cc)
    {
        cc.DownloadFile(CameraController.webSite + "Objects.ids");
        for (int i = 0; i < 100 && !ObjectIdMap.HasDownloaded(); i++)
            Host.Step(1);
        Host.Step(2);
    }

    // Drags the panel's item of the path onto the screen point and drops it there.
    static GameObject DragFromPanel(CameraController cc, POType tab, string path, Vector3 screen)
    {
        Tabs(cc)[cc.poController.pouiHandler.tabItems.FindIndex(t => t.type == tab)].isOn = true;
        Host.Step(3);
        DragAndDropUI item = Object.FindObjectsOfType<DragAndDropUI>().Single(b => b.path == path);
        var drag = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
        Input.SetMousePosition(item.transform.position);
        Input.SetMouseButton(0, true);
        Host.Step(1);
        item.OnBeginDrag(drag);
        Input.SetMousePosition(screen);
        item.OnDrag(drag);
        Host.Step(2);
        item.OnDrag(drag);
        Host.Step(2);
        GameObject obj = cc.touchingObj;
        Input.SetMouseButton(0, false);
        item.OnEndDrag(drag);
        item.OnPointerUp(drag);
        Host.Step(3);
        return obj;
    }

    [Fact]
    public void CatalogueTabsPlaceStairsColumnAndFurniture()
    {
        AppRun.Started((cc, log) =>
        {
            using ServerRun server = ServerRun.Start();     // after the start: the login view is not there yet
            AppRun.Room(0f, 0f, 6f, 4f);
            cc.SetSketchActive(false);
            Host.Step(5);
            cc.AerialMode();
            Host.Step(60);
            QueuedPopupViews.CloseAll();
            LoadCatalogue(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            Assert.Contains(POType.STAIRS, cc.poController.pouiHandler.tabItems.Select(t => t.type));
            Vector3 Screen(float x, float z) => cc.cam.WorldToScreenPoint(new Vector3(x, 0f, z));
            GameObject stairs = DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", Screen(1f, 2f));
            GameObject column = DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", Screen(5f, 0.5f));
            GameObject sofa = DragFromPanel(cc, POType.FURNITURE, "furniture/sofa", Screen(3.5f, 3f));
            GameObject bed = DragFromPanel(cc, POType.FURNITURE, "furniture/bed", Screen(4f, 1.5f));
            Host.Step(30);
            // each where it was dropped, on the ground floor: the stairs with their steps, the column with its geometry,
            // the furniture's models in place of the placeholder cubes
            var drops = new[] { (stairs, 1f, 2f), (column, 5f, 0.5f), (sofa, 3.5f, 3f), (bed, 4f, 1.5f) };
            foreach ((GameObject o, float x, float z) in drops)
            {
                Assert.Same(cc.currentStorey.transform, o.transform.parent);
                Assert.Equal((x, 0f, z), ((float)System.Math.Round(o.transform.position.x, 2), (float)System.Math.Round(o.transform.position.y, 2), (float)System.Math.Round(o.transform.position.z, 2)));
            }
            Assert.True(stairs.GetComponent<ObjectInfo>().GetStairs().numSteps > 0);
            Assert.True(Utils.GetObjectMesh(column.GetComponent<ObjectInfo>().GetColumn().transform.GetChild(0).gameObject, false).vertexCount > 0);
            Assert.Equal(new[] { "sofa" }, sofa.transform.GetChild(0).Cast<Transform>().Select(t => t.name));
            AppRun.NoException(log);
        }, newScene: true);
    }

    static void Dbg(string s) => System.IO.File.AppendAllText("/tmp/i16-dbg.txt", s + "\n");

    static APEXToggle[] Tabs(CameraController cc) =>
        cc.newCanvas.GetComponentsInChildren<APEXToggle>(true).Where(t => t.name.StartsWith("POTab") && t.gameObject.activeInHierarchy).ToArray();

    static List<Wall> Walls(Storey storey)
    {
        var walls = new List<Wall>();
        for (Wall w = storey.firstWall; w != null; w = w.nextWall)
            walls.Add(w);
        return walls;
    }
}
