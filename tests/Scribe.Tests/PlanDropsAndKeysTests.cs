using System.Linq;
using UnityEngine;
using Xunit;
using static PlanSketchEditTests;

// Issue 24 (items 7-9): an object dropped from the place-objects panel onto the plan, the arrow keys in the plan, and
// ordinary taps, deletes and pastes in the plan without error lines, from the start.
[Collection("Host")]
public class PlanDropsAndKeysTests
{
    // J29: Site > New as a guest, a 4 m x 3 m room drawn in one stroke; a round pillar dragged from the place-objects
    // panel's Pillars tab onto the plan lands where it was released, on the ground floor.
    [Fact]
    public void APillarDroppedOnThePlanLandsWhereReleased()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            FloorsAndPartsTests.DragFromPanel(cc, POType.PILLARS, "pillars and beams/round pillar", Screen(cc, new Vector3(1.5f, 0f, 1.5f)));
            Host.Step(10);
            Transform pillar = cc.currentStorey.GetComponentsInChildren<ObjectInfo>().Single(o => o.name == "round pillar").transform;
            Assert.Same(cc.currentStorey.transform, pillar.parent);
            Assert.Equal((1.5f, 1.5f), ((float)System.Math.Round(pillar.position.x, 2), (float)System.Math.Round(pillar.position.z, 2)));
            AppRun.NoException(log);
        });
    }

    // J30: Site > New as a guest, a room drawn; Right held for a second, then Up, each pan the plan by 5 m (the
    // camera moves left, then down the plan); the room stays as drawn.
    [Fact]
    public void ArrowKeysPanThePlan()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            Transform cam = cc.sketch.structure.mainCamera.transform;
            Vector3 start = cam.position;
            foreach (KeyCode key in new[] { KeyCode.RightArrow, KeyCode.UpArrow })
            {
                Input.SetKey(key, true);
                Host.Step(30);
                Input.SetKey(key, false);
                Host.Step(5);
            }
            // 5 m a second each, the view following the key (the camera the other way)
            Vector3 moved = cam.position - start;
            Assert.Equal((-5f, 0f, -5f), ((float)System.Math.Round(moved.x, 2), (float)System.Math.Round(moved.y, 2), (float)System.Math.Round(moved.z, 2)));
            Assert.Equal(4, AppRun.Walls().Count);
            AppRun.NoException(log);
        });
    }
}
