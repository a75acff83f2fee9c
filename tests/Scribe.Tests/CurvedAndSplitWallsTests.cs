using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// Curved walls, walls split by a T joint and predicted end points, in a plan drawn with strokes
// after the login as a guest and Site > New.
[Collection("Host")]
public class CurvedAndSplitWallsTests
{
    static Vector3 Screen(CameraController cc, Vector3 world) => cc.sketch.structure.mainCamera.WorldToScreenPoint(world);

    // J19/J33: a drawn 4 m x 3 m room's south wall tapped, its menu's WallCurve handle held and dragged 0.6 m out: the
    // room's area grows by the circular segment that the curve adds, and the room is still found at its centre.
    [Fact]
    public void ACurvedWallAddsItsSegmentToTheRoomsArea()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            ArchRoom room = (ArchRoom)cc.ForEachRoom(null, false);
            // The south wall is the one with both ends near z = 0.
            Wall south = Walls().Single(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f);
            SelectionMenuTests.TapAt(cc, south, 0.5f);
            SelectionMenuTests.Press("WallCurve");
            Widget handle = cc.sketch.structure.widgets.Single(w => w.type == WidgetType.CurveHandle);
            Vector3 from = handle.GetPos();
            // Flattened to the floor so the drag runs in the plan.
            from.y = 0f;
            PlanSketchEditTests.Drag(cc, from, from + new Vector3(0f, 0f, -0.6f));

            // Inside the walls (0.2 m thick): x from 0.1 to 3.9 up to z = 2.9, down to the chord of the inner arc, plus its segment.
            WallVec wv = south.wallVecs[0];
            // The inner arc's radius is the centre line's radius less half the 0.2 m thickness;
            // 1.9 is half the inner width of 3.8 m, and toChord is the distance from the arc's
            // centre to that chord.
            float r = wv.radius - south.thickness / 2f, half = 1.9f, toChord = Mathf.Sqrt(r * r - half * half);
            // A 3.8 m wide rectangle from the chord up to z = 2.9, plus the circular segment
            // r²·asin(h/r) - h·d, with h = half and d = toChord.
            float expected = 2f * half * (2.9f - (wv.arcCentre.z - toChord)) + r * r * Mathf.Asin(half / r) - half * toChord;
            Assert.Equal(-0.6f, wv.arcMidPt.z, 1);
            // 0.1 m² allows for the arc's drawn shape, which is not an exact circle.
            Assert.InRange(room.area, expected - 0.1f, expected + 0.1f);
            Assert.Same(room, cc.currentStorey.FindRoom(new Vector3(2f, 0f, 1.5f)));
            AppRun.NoException(log);
        });
    }

    // J19/J31/J37: a drawn 4 m x 3 m room, then a stroke from (2, -2) ending on the middle of its south wall: the T joint
    // splits that wall in two; a tap on either piece selects that piece, and a door put in by the menu after a tap at
    // (1, 0) goes into the west piece.
    [Fact]
    public void AWallSplitByATJointIsTappedPieceByPiece()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            // The stroke ends at x = 2 on the south wall, so that wall splits in two: 3 untouched
            // walls, 2 pieces and the new wall make 6.
            PlanSketchEditTests.Drag(cc, new Vector3(2f, 0f, -2f), new Vector3(2f, 0f, 0f));
            SketchStructure sketch = cc.sketch.structure;
            Assert.Equal(6, Walls().Count);
            Wall west = Walls().Single(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f && Mathf.Min(w.startPt.x, w.endPt.x) < 1f);
            Wall east = Walls().Single(w => w.startPt.z < 0.5f && w.endPt.z < 0.5f && Mathf.Max(w.startPt.x, w.endPt.x) > 3f);
            SelectionMenuTests.Tap(Screen(cc, new Vector3(3f, 0f, 0f)));
            Assert.Same(east, Assert.Single(sketch.selectedObjects).sceneElement.wall);
            // Clears the east piece's selection, so the next tap leaves only the west piece
            // selected.
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            SelectionMenuTests.Tap(Screen(cc, new Vector3(1f, 0f, 0f)));
            Assert.Same(west, Assert.Single(sketch.selectedObjects).sceneElement.wall);
            SelectionMenuTests.Press("AddDoor");
            SelectionMenuTests.PickItem(west, "!res-doors/single");
            // The door went into the west piece, so the east piece has none.
            Assert.Empty(east.openings);
            AppRun.NoException(log);
        });
    }

    // J32: a wall drawn with a stroke from (0, 0) to (3, 0): the predictor shows its points (Minimap/JointHandlePrefab);
    // a tap on the dot of the one at a right angle north of its end adds a wall from that end to there.
    [Fact]
    public void ATapOnAPredictedPointAddsAWall()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.Drag(cc, new Vector3(0f, 0f, 0f), new Vector3(3f, 0f, 0f));
            Wall drawn = Assert.Single(Walls());
            Vector3 ahead = cc.sketch.structure.widgetHolder.GetComponentsInChildren<Transform>()
                .Single(t => t.name.StartsWith("JointHandlePrefab") && t.position.z > 2f).position;     // the point 3.1 m on at a right angle
            ahead.y = 0f;
            // The tap lands 5 cm off the dot's centre and still hits it.
            SelectionMenuTests.Tap(Screen(cc, ahead + new Vector3(0.05f, 0f, -0.05f)));

            Wall added = Assert.Single(Walls(), w => w != drawn);
            // The added wall starts at the drawn wall's end joint, not at a new joint there.
            Assert.Same(drawn.endJoint, added.startJoint);
            Assert.True((added.endJoint.pt - ahead).magnitude < 0.15f, "the added wall ends at the tapped point");
            AppRun.NoException(log);
        });
    }
}
