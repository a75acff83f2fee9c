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

    static List<Wall> Walls(Storey storey)
    {
        var walls = new List<Wall>();
        for (Wall w = storey.firstWall; w != null; w = w.nextWall)
            walls.Add(w);
        return walls;
    }
}
