using UnityEngine;
using Xunit;

// After the start: the user settings applied, a new scene, four walls of a 4 m x 3 m room, then the sketch mode's 2D plan.
[Collection("Host")]
public class NewSceneTests
{
    [Fact]
    public void NewSceneWithFourWallsMakesOneRoomAndShowsThePlan()
    {
        AppRun.Started((cc, log) =>
        {
            Assert.True(cc.settings.isApplied);
            Assert.NotNull(cc.currentStorey);
            Assert.True(cc.sketchMode);
            Assert.True(cc.sketch.isActive);

            AppRun.Room(0f, 0f, 4f, 3f);
            // ForEachRoom(null, false) gives the first room; asked for the one after it, null:
            // exactly one room.
            ArchRoom room = cc.ForEachRoom(null, false);
            Assert.NotNull(room);
            Assert.Null(cc.ForEachRoom(room, false));
            Assert.InRange(room.area, 11f, 12.5f);      // 3.9 m x 2.9 m inside 0.1 m walls on the 4 m x 3 m lines

            // out of the sketch mode and back in, as the toolbar's mode menu does: the plan shows the four walls
            cc.SetSketchActive(false);
            Host.Step(5);
            Assert.False(cc.sketch.isActive);
            cc.SetAreaActive(false);
            cc.SetPreviewActive(false);
            // The same order as the mode menu: area and preview off, the sketch on, then the mode
            // itself.
            cc.SetSketchActive(true, false);
            cc.OnSketchMode();
            Host.Step(60);
            Assert.True(cc.sketchMode);
            Assert.True(cc.sketch.isActive);
            Assert.Equal(4, cc.sketch.structure.walls.Count);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
