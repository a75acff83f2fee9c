using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Xunit;

// J10: the portal page drives the app by SendMessage to the "PortalHandler" object and hears it through
// Application.ExternalCall (logged by the stand-in): it opens a sketch sent as base64, saves it and exports it.
[Collection("Host")]
public class PortalTests
{
    /// <summary>
    /// Area calculation is on, with one NIA measurement type and two area types in the "Floor
    /// Areas" layer. That layer name is what the exported JSON must contain.
    /// </summary>
    const string Prefs = "{\"GlobalSetting\":[{\"AreaCalculationCheckbox\":\"Yes\"}],\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"},"
        + "{\"AreaName\":\"Gross Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"2\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"Floor Areas\",\"AreaTypes\":[\"Net Internal Area\",\"Gross Internal Area\"]}]}";

    /// <summary>
    /// Message for failed asserts. It keeps ExternalCall lines, errors other than the "Variable:"
    /// and "Standard Area" ones, and stack frames, each cut to 200 characters and 40 lines at most.
    /// </summary>
    static string Errors(StringWriter log) => string.Join("\n", log.ToString().Split((char)10).Where(l => l.Contains("ExternalCall") || (l.StartsWith("[Error]") && !l.Contains("Variable:") && !l.Contains("Standard Area")) || l.StartsWith("   at")).Select(l => l.Substring(0, Math.Min(200, l.Length))).Take(40));

    internal static void Page(string method, string value)
    {
        // Find returns null when no "PortalHandler" exists, and SendMessage then throws.
        GameObject.Find("PortalHandler").SendMessage(method, value);
        // 300 frames give the app time to act on the message and answer.
        Host.Step(300);
    }

    [Fact]
    public void PageOpensSavesAndExportsASketch()
    {
        // Kept so the finally block can restore it for the other tests.
        string oldPlatform = Environment.GetEnvironmentVariable("SCRIBE_PLATFORM");
        Environment.SetEnvironmentVariable("SCRIBE_PLATFORM", "WebGLPlayer");     // the app in the portal's page
        try
        {
            // Carries the saved sketch from the first app run into the second.
            byte[] sketch = null;
            AppRun.Started((cc, log) =>
            {
                // the sketch the page holds: a room, its area calculation marked for export, a window
                MainSystem.userPrefs.GetDataFromJSONString(Prefs);
                AppRun.Room(0f, 0f, 4f, 3f);
                QueuedPopupViews.CloseAll();
                Toolbar.self.calculateModeButton.button.onClick.Invoke();
                Host.Step(200);
                AreaEntryView nia = MainSystem.area2D.sideBar.GetComponentsInChildren<AreaEntryView>().First();
                nia.toggle.isOn = true;
                Host.Step(2);
                cc.ForEachRoom(null, false).SelectRelatedAreas(nia.group, false, true, false);
                Host.Step(5);
                MainSystem.area2D.sideBar.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "ToggleExport").isOn = true;
                Toolbar.self.sketchModeButton.button.onClick.Invoke();
                Host.Step(200);
                OpeningsCatalogueTests.Insert(cc, Wall.ForEachWall(null), POType.WINDOW, "!res-windows/window");
                string path = Path.Combine(Application.persistentDataPath, "sketch.apex3d");
                Assert.True(cc.SaveScene(path));
                sketch = File.ReadAllBytes(path);
            }, newScene: true);
            // Preferences are cleared between the runs, so the second run does not start with the
            // first run's preferences already loaded.
            MainSystem.userPrefs.Clear();
            MainSystem.userPrefs.SetFileName(null);
            MainSystem.userPrefs.prefsLoadedFrame = 0;

            // The server lives only for the second run and is disposed after it.
            using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                // Log offset where this run's checks begin; NoException below sees only what
                // follows it.
                int start = log.ToString().Length;      // (the start logs the missing Resources of the login view: another issue's)
                Host.Step(2);       // CameraController's Start (AppRun's newScene comes a frame early after a server's answer)
                cc.ApplyUserSettings();
                cc.StartNewScene();
                Host.Step(60);
                Page("ReceivedCheckIfPortal", "true");
                Page("ReceivedPortalUserPROD", "1~false~false");     // the portal's user 1 (the server's sample user)
                // The page sends the file name and the base64 of the bytes saved in the first run.
                Page("OpenSketchFileBase64", "{\"Filename\":\"Sample House.apex3d\",\"Base64\":\"" + Convert.ToBase64String(sketch) + "\"}");
                // The scene takes the file name without its extension.
                Assert.True("Sample House" == cc.sceneName, Errors(log));     // a sketch of the portal, with a backup there
                Assert.NotNull(cc.ForEachRoom(null, false));

                Page("ExternalSaveScene", "0,0");
                Assert.Contains("Application.ExternalCall: SendSketchToServer(" + cc.GetSceneFile("Sample House") + ", ", log.ToString());

                Page("ExternalExportPreview", "0");
                Assert.Contains("Application.ExternalCall: SendExportImageToServer(", log.ToString());
                Page("RequestExportAreaCalculationJSON", "");
                Assert.True(File.Exists(JSONExporter.exportFilePath));
                Assert.Contains("Floor Areas", File.ReadAllText(JSONExporter.exportFilePath));
                Assert.True(log.ToString().Contains("Application.ExternalCall: ExportComplete(" + JSONExporter.exportFilePath + ", "), Errors(log));
                // Only the log after the start offset is checked for exceptions.
                AppRun.NoException(new StringWriter(new System.Text.StringBuilder(log.ToString().Substring(start))));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("SCRIBE_PLATFORM", oldPlatform);
            MainSystem.userPrefs.Clear();
            MainSystem.userPrefs.SetFileName(null);
            MainSystem.userPrefs.prefsLoadedFrame = 0;
        }
    }
}
