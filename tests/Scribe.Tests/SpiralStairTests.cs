using System.Linq;
using UnityEngine;
using Xunit;
using static AppRun;

// The spiral stair from the catalogue, from the start with the server running (guest, Site > New).
[Collection("Host")]
public class SpiralStairTests
{
    // J24: a spiral stair dragged from the Stairs tab into the aerial view of a room (a 2.7 m storey) is built with its
    // steps turning round its centre up to the storey; back in the plan it is drawn, and a tap there selects it.
    [Fact]
    public void ASpiralStairDroppedInAerialIsBuiltAndDrawnInThePlan()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Click(Toolbar.self.aerialModeButton);
            // This opens the catalogue panel; the same button closes it again further down.
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            GameObject obj = FloorsAndPartsTests.DragFromPanel(cc, POType.STAIRS, "stairs/spiral stair", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 1.5f)));
            Host.Step(2);
            Stairs stairs = obj.GetComponent<ObjectInfo>().GetStairs();
            Assert.Equal(StairType.Spiral, stairs.type);
            Assert.Equal(12, stairs.numSteps);
            Assert.Equal(2.7f, stairs.overallHeight, 2);
            // the steps' corners turn round the centre on their walking line's side of it, the top step below the storey's height
            Vector3 centre = stairs.transform.TransformPoint(stairs.curve.arcCentre);
            // This is the offset from the stair's centre in the horizontal plane, with heights
            // ignored.
            Vector3 Flat(Vector3 v) => new Vector3(v.x - centre.x, 0f, v.z - centre.z);
            Vector3[] steps = stairs.transform.Find("Steps").GetComponent<MeshFilter>().sharedMesh.vertices.Select(stairs.transform.TransformPoint).ToArray();
            float top = steps.Max(v => v.y);
            Assert.InRange(top, 2.2f, 2.7f);
            Assert.All(steps, v =>
            {
                // A vertex's step index comes from its height: at the top it is 12 - 1 = 11, at
                // half the top it is 6 - 1 = 5, and vertices near the floor clamp to 0.
                int i = Mathf.Clamp(Mathf.RoundToInt(v.y / top * 12) - 1, 0, 11);
                // This is the walking line's point in the middle of step i, e.g. ratio 1/24 for
                // step 0.
                Vector3 walk = stairs.transform.TransformPoint(stairs.curve.GetPtAtRatio((i + 0.5f) / 12));
                // A positive dot product means the vertex and the walking line lie less than 90°
                // apart round the centre.
                Assert.True(Vector3.Dot(Flat(v), Flat(walk)) > 0f, "step " + i + " crosses the centre");
                Assert.InRange(Flat(v).magnitude, 0.1f, 1.1f);
            });
            float[] a = steps.Select(v => Mathf.Atan2(v.z - centre.z, v.x - centre.x) * Mathf.Rad2Deg).OrderBy(x => x).ToArray();
            // The angles are sorted and the largest gap between neighbours (wrapping by +360) is
            // the part not swept. A 60° gap gives a 300° turn.
            Assert.InRange(360f - a.Zip(a.Skip(1).Append(a[0] + 360f), (p, q) => q - p).Max(), 270f, 360f);      // the turn swept

            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();       // the panel closed
            Host.Step(2);
            Click(Toolbar.self.sketchModeButton);
            Walkthrough2D.Stairs2D plan = Assert.Single(cc.sketch.structure.stairs);
            Assert.Same(stairs, plan.stairs3D);
            // Two points per line across each of the 12 steps give at least 24.
            Assert.True(plan.lines["StepLine"].points3.Count >= 24);      // a line across each step
            PlanSketchEditTests.Tap(PlanSketchEditTests.Screen(cc, stairs.transform.TransformPoint(stairs.curve.GetPtAtRatio(0.3f))));
            Assert.Single(cc.sketch.structure.selectedObjects);
            AppRun.NoException(log);
        });
    }
}
