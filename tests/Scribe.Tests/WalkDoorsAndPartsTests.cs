using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// Issue 25: doors, bay windows, stairs, floors and hidden walls, from the start with the server running (guest, Site >
// New), the rooms drawn with strokes in the plan.
[Collection("Host")]
public class WalkDoorsAndPartsTests
{
    // J14: the north wall tapped in the plan and hidden by the selection menu's WallHide is hidden in 3D (the wall and its
    // sides); U shows it again.
    [Fact]
    public void AWallHiddenFromTheMenuComesBackWithU()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Wall north = Walls().Single(w => w.startPt.z > 2f && w.endPt.z > 2f);
            var renderers = new System.Collections.Generic.List<Renderer>(north.GetComponentsInChildren<Renderer>(true));
            for (WallSide side = north.ForEachWallSide((WallSide)null); side != null; side = north.ForEachWallSide(side))
                renderers.Add(side.GetComponent<Renderer>());
            SelectionMenuTests.TapAt(cc, north, 0.5f);
            SelectionMenuTests.Press("WallHide");
            Click(Toolbar.self.aerialModeButton);
            Assert.All(renderers, r => Assert.False(r.enabled && r.gameObject.activeInHierarchy));
            Key(KeyCode.U);
            Assert.All(renderers, r => Assert.True(r.enabled && r.gameObject.activeInHierarchy));
            Assert.Contains("All walls unhidden", log.ToString());
            AppRun.NoException(log);
        });
    }
}
