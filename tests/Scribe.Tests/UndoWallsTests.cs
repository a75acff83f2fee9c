using System.Linq;
using UnityEngine;
using Xunit;
using static AppRun;

// Walls brought back by undo in the plan, after the login as a guest and Site > New.
[Collection("Host")]
public class UndoWallsTests
{
    // Every wall's plan collider has a shape; taps on the south pieces and on the dividing wall select those walls.
    static void TapEachWall(CameraController cc)
    {
        // There are 7 walls: the south and north walls are each split in two by the divider's T
        // joints, plus the east, the west and the divider.
        Assert.Equal(7, Walls().Count);
        Assert.All(cc.sketch.structure.walls, r => Assert.True(r.wall2DCollider.sharedMesh.vertexCount > 0, r.wall.description));
        // These are the midpoints of the two south pieces and of the divider.
        foreach (Vector3 mid in new[] { new Vector3(2f, 0f, 0f), new Vector3(6f, 0f, 0f), new Vector3(4f, 0f, 1.5f) })
        {
            // A tap at screen point (50, 50) first drops the previous selection, so the Single
            // below sees only this tap's wall.
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(SelectionMenuTests.Screen(cc, mid - new Vector3(0f, 0f, mid.z / 3f)));   // (4, 1) is off the divider's length label
            Wall w = Assert.Single(cc.sketch.structure.selectedObjects).sceneElement.wall;
            Assert.True(((w.startPt + w.endPt) / 2f - mid).magnitude < 0.1f, "tap near " + mid + " selected " + w.description);
        }
    }

    // J19/J31/J37/J39: an 8 m x 3 m room drawn in one stroke and a dividing stroke from (4, 0) to (4, 3) (its T joints
    // split the south and north walls): the divider tapped, deleted by the Delete key and brought back by Ctrl+Z, then
    // deleted by the menu's Delete and brought back by the toolbar's Undo: each time the restored walls can be tapped,
    // and the undo logs no "Room has no sides".
    [Fact]
    public void WallsBroughtBackByUndoCanBeTapped()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.Drag(cc, new Vector3(0f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(8f, 0f, 3f), new Vector3(0f, 0f, 3f), new Vector3(0f, 0f, 0f));
            PlanSketchEditTests.Drag(cc, new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f));
            // The divider's screen point is taken once and reused for the second round.
            Vector3 divider = SelectionMenuTests.Screen(cc, new Vector3(4f, 0f, 1f));
            SelectionMenuTests.Tap(divider);
            Key(KeyCode.Delete);
            // Without the divider only the room's four walls are left, so the split pieces have
            // joined again.
            Assert.Equal(4, Walls().Count);
            Key(KeyCode.Z, KeyCode.LeftControl);
            TapEachWall(cc);

            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(divider);
            SelectionMenuTests.Press("Delete");
            Assert.Equal(4, Walls().Count);
            Object.FindObjectsOfType<APEXButton>().Single(b => b.name == "UndoButton").onClick.Invoke();
            Host.Step(3);
            TapEachWall(cc);
            Assert.DoesNotContain("Room has no sides", log.ToString());
            AppRun.NoException(log);
        });
    }
}
