using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;
using Xunit;

// J18: a sloped wall: after Site > New as a guest, one end of the south wall of a 4 m x 3 m room drawn in the plan
// raised by typing 3 in the selection menu's "WallResize" row "Height A", as a user does. The room's ceiling is no
// longer flat, so it is split (ArchRoom.CleverCeilingSplit, as showLowCeilingHeight asks) into flat pieces along
// diagonals; the app goes on. Then 0.3 typed as its thickness; WallResize opened again shows both; Ctrl+Z undoes the thickness.
[Collection("Host")]
public class SlopedWallTests
{
    // The WallResize row of that name, shown.
    static InputField Row(string name) =>
        UnityEngine.Object.FindObjectsOfType<InputField>().Single(f => f.transform.parent.name == name);

    [Fact]
    public void RaisingOneEndOfAWallSplitsTheCeilingAndTheAppGoesOn()
    {
        // An exception on the worker thread is kept here and rethrown after Join, because left
        // unhandled on that thread it would end the whole test process instead of failing this
        // test.
        Exception failure = null;
        // run on a thread of its own, so a split that never ends fails the test instead of stopping the suite
        Thread run = new Thread(() =>
        {
            try
            {
                FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
                {
                    PlanSketchEditTests.DrawRoom(cc);
                    SketchStructure sketch = cc.sketch.structure;
                    // This picks the south wall: both ends share one z (within 0.01 m) and that z
                    // is under 1 m, which rules out the north wall.
                    Wall south = sketch.walls.Select(r => r.wall).First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
                    SelectionMenuTests.TapAt(cc, south, 0.15f);
                    SelectionMenuTests.Press("WallResize");
                    AppRun.Type(Row("StartHeight"), "3");
                    Host.Step(5);

                    // Only the typed end rises to 3 m; the other end keeps the room's 2.4 m.
                    Assert.Equal(3f, south.startHeight, 3);
                    Assert.Equal(2.4f, south.endHeight, 3);
                    ArchRoom room = cc.ForEachRoom(null, false);
                    Vector3[] ceiling = Utils.GetObjectMesh(room.ceilingObj).vertices;
                    // the room's ceiling (inside the 0.2 m walls) rises to the raised end and stays 2.4 m at the far side
                    Assert.Contains(ceiling, v => Mathf.Abs(v.x - 0.1f) < 0.01f && Mathf.Abs(v.z - 0.1f) < 0.01f && v.y > 2.9f);
                    Assert.Contains(ceiling, v => Mathf.Abs(v.x - 3.9f) < 0.01f && Mathf.Abs(v.z - 2.9f) < 0.01f && Mathf.Abs(v.y - 2.4f) < 0.01f);

                    // the thickness typed too; WallResize closed and opened again shows both; Ctrl+Z takes the thickness back (a typed
                    // height records no undo step: ApplyToStartHeight)
                    AppRun.Type(Row("Thickness"), "0.3");
                    Host.Step(5);
                    Assert.Equal(0.3f, south.thickness, 3);
                    // Pressing WallResize twice closes the rows and opens them again, so the text
                    // below is read back from the wall and not from what was typed.
                    SelectionMenuTests.Press("WallResize");
                    SelectionMenuTests.Press("WallResize");
                    Assert.Equal(("3.00", "0.30"), (Row("StartHeight").textComponent.text, Row("Thickness").textComponent.text));
                    AppRun.Key(KeyCode.Z, KeyCode.LeftControl);
                    // This is checked before any Host.Step, so the undo must take effect within
                    // the key press itself.
                    Assert.Equal((0.2f, 3f), (south.thickness, south.startHeight));
                    Host.Step(5);
                    AppRun.NoException(log);
                });
            }
            catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        run.Start();
        // The thread is a background one, so if it is still running when this 90 s limit passes it
        // does not keep the test process alive.
        Assert.True(run.Join(TimeSpan.FromSeconds(90)), "the app did not go on after one end of the wall was raised");
        if (failure != null)
            throw new Exception("the run failed", failure);
    }
}
