using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// After the start: the user settings applied, a new scene, four walls of a 4 m x 3 m room, then the sketch mode's 2D plan.
[Collection("Host")]
public class NewSceneTests
{
    [Fact]
    public void NewSceneWithFourWallsMakesOneRoomAndShowsThePlan()
    {
        string data = Path.Combine(Path.GetTempPath(), "scribe-newscene-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        string oldData = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
        string oldResources = Environment.GetEnvironmentVariable("SCRIBE_RESOURCES_PATH");
        if (string.IsNullOrEmpty(oldResources))
            Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", RepoResources());
        Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", data);
        TextWriter oldOut = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Host.Reset();
            Scenes.Register();
            SceneManager.LoadScene(Scenes.Splash);
            Host.Step(5);
            CameraController cc = CameraController.self;
            Assert.NotNull(cc);

            // the user settings (the login's next step), then a new scene, which opens the sketch mode
            cc.ApplyUserSettings();
            Assert.True(cc.settings.isApplied);
            Assert.NotNull(cc.settings.innerWallThickness);
            cc.StartNewScene();
            Host.Step(60);      // the camera's move to the plan view
            Assert.NotNull(cc.currentStorey);
            Assert.True(cc.sketchMode);
            Assert.True(cc.sketch.isActive);

            // four walls round a 4 m x 3 m room, each end joined to the wall before
            Vector3[] corners = { new Vector3(0f, 0f, 0f), new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f), new Vector3(0f, 0f, 3f) };
            for (int i = 0; i < 4; i++)
                Assert.NotNull(Wall.CreateWall(corners[i], corners[(i + 1) % 4], 0.1f, 2.4f, null, Wall.Option_SnapBoth | Wall.Option_FixNeighbouringLocks));
            Host.Step(5);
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
            cc.SetSketchActive(true, false);
            cc.OnSketchMode();
            Host.Step(60);
            Assert.True(cc.sketchMode);
            Assert.True(cc.sketch.isActive);
            Assert.Equal(4, cc.sketch.structure.walls.Count);

            Console.SetOut(oldOut);
            Assert.DoesNotMatch(new Regex(@"^\[Error\] [\w.`]+Exception\b", RegexOptions.Multiline), log.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "scribe-newscene.log"), log.ToString());
            Host.Reset();
            Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", oldData);
            Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", oldResources);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    static string RepoResources([CallerFilePath] string thisFile = "")
    {
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "Resources"));
    }
}
