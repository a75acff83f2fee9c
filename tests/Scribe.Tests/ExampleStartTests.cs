using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The program's start as example/ runs it: the splash scene, the trial check, then the Walkthrough scene.
[Collection("Host")]
public class ExampleStartTests
{
    [Fact]
    public void SplashSceneLoadsWalkthroughAndCameraControllerStarts()
    {
        RunStart(null, log =>
        {
            Assert.Equal(Scenes.Walkthrough, SceneManager.GetActiveScene().name);
            // Loading Walkthrough replaced the splash scene rather than adding to it.
            Assert.Null(Object.FindObjectOfType<SplashScene>());
            CameraController cc = CameraController.self;
            Assert.NotNull(cc);
            Assert.Same(cc, Object.FindObjectOfType<CameraController>());
            Assert.NotNull(cc.sketch);      // Awake
            Assert.NotNull(cc.preview);
            Assert.NotNull(cc.settings);
            Assert.NotNull(cc.cam);         // Start
            Assert.NotNull(UndoManager.instance);   // Start: toolbar.Init()
            // the startup login, offline on a first run, asks for a connection
            Assert.True(PopupUtility.instance.isShown, log);
            Assert.Contains(PopupUtility.instance.GetComponentsInChildren<Text>(true), t => t.text == "No Internet Connection");
            // Multiline lets ^ match each line, so any line such as "[Error]
            // System.NullReferenceException" fails the test; the backtick allows generic type
            // names.
            Assert.DoesNotMatch(new Regex(@"^\[Error\] [\w.`]+Exception\b", RegexOptions.Multiline), log);
        });
    }

    // The trial check stays in force: 90 days after the first run the app does not go past the splash scene.
    [Fact]
    public void EndedTrialStaysOnTheSplashScene()
    {
        RunStart(DateTime.UtcNow.AddDays(-91), log =>
        {
            Assert.Equal(Scenes.Splash, SceneManager.GetActiveScene().name);
            Assert.Null(Object.FindObjectOfType<CameraController>());
            Assert.NotNull(PopupUtility.instance);
            Assert.True(PopupUtility.instance.isShown);
            Assert.Contains(PopupUtility.instance.GetComponentsInChildren<Text>(true), t => t.text == "End of trial");
        });
    }

    // Runs the start for a few frames in a fresh data folder (firstRun: an earlier first run of the app there).
    static void RunStart(DateTime? firstRun, Action<string> check)
    {
        // Each run gets its own folder (32 hex digits, no hyphens), so no first-run state from
        // another run or test is read.
        string data = Path.Combine(Path.GetTempPath(), "scribe-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        string oldData = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
        string oldResources = Environment.GetEnvironmentVariable("SCRIBE_RESOURCES_PATH");
        if (string.IsNullOrEmpty(oldResources))     // the build output may be outside the repo (--artifacts-path)
            Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", RepoResources());
        // The start's console output is captured into log, so the check can search it for the
        // popup and for exceptions.
        TextWriter oldOut = Console.Out;
        StringWriter log = new StringWriter();
        Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", data);
        Console.SetOut(log);
        try
        {
            Host.Reset();
            if (firstRun.HasValue)
                PlayerPrefs.SetString("TRIAL_FIRST_RUN_UTC", firstRun.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            Scenes.Register();
            SceneManager.LoadScene(Scenes.Splash);
            Assert.NotNull(Object.FindObjectOfType<SplashScene>());
            Host.Step(5);
            // Restored before the check, so the log is complete and anything the check writes
            // stays out of it; the finally restores it again when an earlier step throws.
            Console.SetOut(oldOut);
            check(log.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Host.Reset();
            Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", oldData);
            Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", oldResources);
            // A folder still held open is left behind rather than failing the test.
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }

    // The repo's Resources/ folder: two levels up from this file.
    static string RepoResources([CallerFilePath] string thisFile = "")
    {
        // CallerFilePath is filled in at compile time, so this is the source folder
        // tests/Scribe.Tests, and ../.. is the repo root wherever the build output lies.
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "Resources"));
    }
}
