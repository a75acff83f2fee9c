using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;

// J22/J23: a door and a window put into the walls of the plan as the selection menu's "Add door" / "Add window" and
// the place-objects panel do it (POController.RequestSketchTapOpeningDrop, then a tap on the item of the Doors or
// Windows tab), from the catalogues under Resources/Openings; the door and window models are built, and in the walk
// view the architraves, and the window's sill, from the profiles under Resources/Profiles.
[Collection("Host")]
public class OpeningsCatalogueTests
{
    // Selects the wall in the plan, asks for the tab as the selection menu does, and taps the panel's item of that path.
    internal static Opening Insert(CameraController cc, Wall wall, POType tab, string path)
    {
        SketchStructure sketch = cc.sketch.structure;
        Selectable selectable = sketch.walls.First(r => r.wall == wall).GetSelectable();
        // The wall is picked at its midpoint and made the only selected object, which is the state
        // the tab request reads its wall from.
        selectable.SetSelectWorldPosition(Vector3.Lerp(wall.startPt, wall.endPt, 0.5f));
        sketch.selectedObjects.Clear();
        sketch.selectedObjects.Add(selectable);
        cc.poController.RequestSketchTapOpeningDrop(tab, sketch);
        // The panel needs these frames to open and build its items before they are searched for by
        // path.
        Host.Step(3);
        DragAndDropUI item = Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == path);
        // The wall's openings are copied before the tap, so the new one is the only difference;
        // Assert.Single fails if the tap adds none or more than one.
        List<Opening> before = wall.openings.ToList();
        item.OnPointerUp(new PointerEventData(EventSystem.current));
        Host.Step(5);
        return Assert.Single(wall.openings.Except(before));
    }

    /// <summary>
    /// Parts without a mesh count as zero vertices, so the sum never throws on them.
    /// </summary>
    static int Vertices(Skirting skirting) => skirting.GetSkirtingObjects.Sum(o => Utils.GetObjectMesh(o, false)?.vertexCount ?? 0);

    [Fact]
    public void DoorAndWindowFromTheCataloguesGoIntoTheWallsWithArchitravesAndSill()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            List<Wall> walls = new List<Wall>();
            for (Wall w = Wall.ForEachWall(null); w != null; w = Wall.ForEachWall(w))
                walls.Add(w);
            // Both walls run along x; in the 3 m deep room the south one lies near z 0 and the
            // north one near z 3, so thresholds of 1 m and 2 m separate them.
            Wall south = walls.First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
            Wall north = walls.First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z > 2f);

            Opening door = Insert(cc, south, POType.DOOR, "!res-doors/single");
            Opening window = Insert(cc, north, POType.WINDOW, "!res-windows/window");

            // the single swing door of the catalogue: 0.82 m x 2.04 m on the floor, its model built
            Assert.Equal(Door.Type.Single, door.door.type);
            // The width is rounded to three places because the tuple comparison is exact.
            Assert.Equal((0.82f, 0f, 2.04f), ((float)System.Math.Round(door.ArcWidth(), 3), door.bottom, door.top));
            Assert.True(door.door.transform.childCount > 0);
            // the window: 1 m x 1 m, put in 1.1 m up, its top snapped to the door's top (SnapOpening, within 0.5 cm on
            // the screen of the plan's 20 m view); its pane built
            Assert.Equal("window", window.window.type.id);
            // The bottom follows from the snapped top: 2.04 - 1 = 1.04.
            Assert.Equal((1f, 1.04f, 2.04f), ((float)System.Math.Round(window.ArcWidth(), 3), (float)System.Math.Round(window.bottom, 3), (float)System.Math.Round(window.top, 3)));
            Assert.Single(window.window.panels);

            // the walk view makes the architraves around both, and the sill under the window, on both sides
            cc.SetSketchActive(false);
            Host.Step(5);
            cc.WalkthroughMode();
            // The walk view builds the architraves and sills over these frames.
            Host.Step(60);
            // Index 0 and 1 are the two sides of each opening.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("Profiles/Skirting/DoorArchitrave", door.arch[i].profileAssetPath);
                Assert.Equal(0.066f, door.arch[i].GetHeight(), 3);
                Assert.True(Vertices(door.arch[i]) > 0);
                Assert.Null(door.sill[i]);
                Assert.Equal("Profiles/Skirting/WindowArchitrave", window.arch[i].profileAssetPath);
                Assert.True(Vertices(window.arch[i]) > 0);
                Assert.Equal("Profiles/Sill/Sill", window.sill[i].profileAssetPath);
                Assert.Equal(0.025f, window.sill[i].GetHeight(), 3);
                Assert.True(Vertices(window.sill[i]) > 0);
                Assert.Equal("Profiles/Skirting/Apron", window.apron[i].profileAssetPath);
            }
            AppRun.NoException(log);
        }, newScene: true);
    }
}
