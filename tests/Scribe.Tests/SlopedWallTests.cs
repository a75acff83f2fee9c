using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;
using Xunit;

// A sloped wall: one end of the south wall of a 4 m x 3 m room raised through the selection menu's "WallResize" row
// ("Height A"), as a user does. The room's ceiling is no longer flat, so it is split (ArchRoom.CleverCeilingSplit,
// as showLowCeilingHeight asks) into flat pieces along diagonals; the app goes on.
[Collection("Host")]
public class SlopedWallTests
{
    [Fact]
    public void RaisingOneEndOfAWallSplitsTheCeilingAndTheAppGoesOn()
    {
        Exception failure = null;
        // run on a thread of its own, so a split that never ends fails the test instead of stopping the suite
        Thread run = new Thread(() =>
        {
            try
            {
                AppRun.Started((cc, log) =>
                {
                    AppRun.Room(0f, 0f, 4f, 3f);
                    SketchStructure sketch = cc.sketch.structure;
                    Wall south = sketch.walls.Select(r => r.wall).First(w => Mathf.Abs(w.startPt.z - w.endPt.z) < 0.01f && w.startPt.z < 1f);
                    Vector3 tap = sketch.mainCamera.WorldToScreenPoint(Vector3.Lerp(south.startPt, south.endPt, 0.15f));
                    Input.SetMousePosition(tap);
                    Input.SetMouseButton(0, true);
                    Host.Step(1);
                    Input.SetMouseButton(0, false);
                    Host.Step(3);
                    SelectElementViewHandler wallResize = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("WallResize");
                    wallResize.openerToggle.isOn = true;
                    Host.Step(3);

                    InputField heightA = UnityEngine.Object.FindObjectsOfType<InputField>(true)
                        .First(f => f.transform.parent != null && f.transform.parent.name == "StartHeight");
                    heightA.text = "3.2";
                    heightA.onEndEdit.Invoke(heightA.text);
                    Host.Step(5);

                    Assert.Equal(3.2f, south.startHeight, 3);
                    Assert.Equal(2.4f, south.endHeight, 3);
                    ArchRoom room = cc.ForEachRoom(null, false);
                    Vector3[] ceiling = Utils.GetObjectMesh(room.ceilingObj).vertices;
                    // the room's ceiling (inside the 0.1 m walls) rises to the raised end and stays 2.4 m at the far side
                    Assert.Contains(ceiling, v => Mathf.Abs(v.x - 0.05f) < 0.01f && Mathf.Abs(v.z - 0.05f) < 0.01f && v.y > 3f);
                    Assert.Contains(ceiling, v => Mathf.Abs(v.x - 3.95f) < 0.01f && Mathf.Abs(v.z - 2.95f) < 0.01f && Mathf.Abs(v.y - 2.4f) < 0.01f);
                    Host.Step(5);
                    AppRun.NoException(log);
                }, newScene: true);
            }
            catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        run.Start();
        Assert.True(run.Join(TimeSpan.FromSeconds(90)), "the app did not go on after one end of the wall was raised");
        if (failure != null)
            throw new Exception("the run failed", failure);
    }
}
