/*
 * Saves a scene with one room in the first area group and export switched on. It then resets the
 * host and runs the example program's Main with a forged command line of -source and -output,
 * environment variables pointing at a temporary data folder and the Resources folder, and captured
 * console output. After Main returns 0, it checks the quit log line, one image named after the
 * layer, the layer name in the area JSON and success in the status file. Arguments, environment,
 * console, preferences and the quitting flag are put back, and the temporary folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Xunit;

// J1: the command line -source=<scene> -output=<dir> opens a scene saved with its area calculation marked for export
// (Calculate mode's side bar, "Export"), writes the preview images and the area JSON into the folder, and quits.
[Collection("Host")]
public class CommandLineExportTests
{
    /// <summary>
    /// Area calculation is switched on, and a single layer, "Floor Areas", holds both area types.
    /// That is why exactly one image is expected.
    /// </summary>
    const string Prefs = "{\"GlobalSetting\":[{\"AreaCalculationCheckbox\":\"Yes\"}],\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"},"
        + "{\"AreaName\":\"Gross Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"2\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"Floor Areas\",\"AreaTypes\":[\"Net Internal Area\",\"Gross Internal Area\"]}]}";

    /// <summary>
    /// CallerFilePath fills path with this source file's path, which is used to find the Resources
    /// folder two levels up from the test folder.
    /// </summary>
    static string Here([CallerFilePath] string path = "") { return path; }

    [Fact]
    public void SourceSceneIsExportedToOutputAndTheAppQuits()
    {
        // A fresh folder each run, so older output cannot satisfy the file checks.
        string dir = Path.Combine(Path.GetTempPath(), "scribe-batch-" + Guid.NewGuid().ToString("N"));
        string scene = Path.Combine(dir, "house.apex3d"), output = Path.Combine(dir, "out") + "/";    // the images' names are appended to it
        Directory.CreateDirectory(dir);
        // The non-public static field behind the process's argument list is set to the forged
        // arguments. The current values are kept so they can be restored in the outer finally.
        FieldInfo argsField = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
        string[] oldArgs = Environment.GetCommandLineArgs();
        try
        {
            AppRun.Started((cc, log) =>
            {
                MainSystem.userPrefs.GetDataFromJSONString(Prefs);      // the portal's preference, as after a login
                AppRun.Room(0f, 0f, 4f, 3f);
                QueuedPopupViews.CloseAll();
                Toolbar.self.calculateModeButton.button.onClick.Invoke();
                Host.Step(200);
                AreaEntryView nia = MainSystem.area2D.sideBar.GetComponentsInChildren<AreaEntryView>().First();
                nia.toggle.isOn = true;
                Host.Step(2);
                // Stands in for a tap on the room while the first group is selected.
                cc.ForEachRoom(null, false).SelectRelatedAreas(nia.group, false, true, false);     // the room tapped
                Host.Step(5);
                // Turning the Export toggle on is what sets exportFile, which the scene then
                // saves.
                MainSystem.area2D.sideBar.GetComponentsInChildren<Toggle>(true).Single(t => t.name == "ToggleExport").isOn = true;
                Assert.True(cc.exportFile);
                Assert.True(cc.SaveScene(scene));
            }, newScene: true);
            // Cleared so the command-line run starts without the preference this scene was built
            // with.
            MainSystem.userPrefs.Clear();
            MainSystem.userPrefs.SetFileName(null);
            MainSystem.userPrefs.prefsLoadedFrame = 0;

            // the start as `dotnet run --project example -- 3000 -source=... -output=...` runs it, until the app quits
            string[] args = { "3000", "-source=" + scene, "-output=" + output };
            // The program name comes first, followed by the same arguments passed to Main.
            argsField.SetValue(null, new[] { "scribe" }.Concat(args).ToArray());
            string oldData = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
            string oldResources = Environment.GetEnvironmentVariable("SCRIBE_RESOURCES_PATH");
            // Kept inside the temporary folder, so it is removed with it.
            Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", Path.Combine(dir, "data"));
            Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here()), "..", "..", "Resources")));
            TextWriter oldOut = Console.Out;
            StringWriter log = new StringWriter();
            // Main's console output goes into log, which is checked for the quit line after Main
            // returns.
            Console.SetOut(log);
            try
            {
                // Main starts on a fresh host rather than the scene built above.
                Host.Reset();
                Assert.Equal(0, Scribe.Example.Program.Main(args));
            }
            finally
            {
                Console.SetOut(oldOut);
                Host.Reset();
                Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", oldData);
                Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", oldResources);
            }
            Assert.Contains("[start] the app quit", log.ToString());
            // Exactly one .jpg, named after the only layer and placed in the output folder.
            Assert.Equal(output + "Floor Areas.jpg", Assert.Single(Directory.GetFiles(output, "*.jpg")));     // one image a layer
            Assert.Contains("Floor Areas", File.ReadAllText(Path.Combine(output, JSONExporter.AREA_FILE_NAME)));
            Assert.Contains("\"success\":true", File.ReadAllText(Path.Combine(output, JSONExporter.STATUS_FILE_NAME)));
            AppRun.NoException(log);
        }
        finally
        {
            argsField.SetValue(null, oldArgs);
            UnitConversionController.applicationIsQuitting = false;    // set by SettingsController.OnApplicationQuit
            MainSystem.userPrefs.Clear();
            MainSystem.userPrefs.SetFileName(null);
            MainSystem.userPrefs.prefsLoadedFrame = 0;
            // Recursive, so the scene, data and output folders all go.
            Directory.Delete(dir, true);
        }
    }
}
