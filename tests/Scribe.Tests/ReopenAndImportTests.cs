using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The catalogue's thumbnails, placed objects and dampness readings after a save and a reopen, custom area
// groups, IFC import; each from the start with the server running.
[Collection("Host")]
public class ReopenAndImportTests
{
    // J28: the place-objects panel's first opening, in the sketch, shows the Stairs tab with the server's thumbnails on
    // its buttons; opened again in the aerial view, its Furniture tab's buttons get theirs.
    [Fact]
    public void CatalogueButtonsShowTheServersThumbnails()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Thumbnails("stairs/", 2);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();       // the panel closed
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            // The tab is picked by FURNITURE's index in tabItems, so Tabs(cc) must list its
            // toggles in the same order as tabItems.
            FloorsAndPartsTests.Tabs(cc)[cc.poController.pouiHandler.tabItems.FindIndex(t => t.type == POType.FURNITURE)].isOn = true;
            Thumbnails("furniture/", 3);
            AppRun.NoException(log);
        });
    }

    // The login view's fields filled in as the sample user, and its first sync with the server.
    internal static void AsDemo(System.IO.StringWriter log)
    {
        LoginTests.LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
        LoginTests.Synced(log, 1);
    }

    // J29/J6: logged in as the sample user, a sofa, straight stairs, a square pillar and a beam dropped from the
    // place-objects panel into the aerial view of a drawn room, saved by Site > Save, come back where they were when
    // the next start opens the scene from the scene browser.
    [Fact]
    public void PlacedObjectsComeBackAfterAReopen()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            // Maps a floor point (y = 0) to the screen through the aerial camera, so the drops
            // below land where the camera shows them.
            Vector3 Screen(float x, float z) => cc.cam.WorldToScreenPoint(new Vector3(x, 0f, z));
            FloorsAndPartsTests.DragFromPanel(cc, POType.FURNITURE, "furniture/sofa", Screen(2f, 2.6f));
            FloorsAndPartsTests.DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", Screen(0.8f, 1.5f));
            FloorsAndPartsTests.DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", Screen(3.3f, 1.5f));
            FloorsAndPartsTests.DragFromPanel(cc, POType.PILLARS, "pillars and beams/beam", Screen(2f, 1f));
            // Lets the four drops finish before the objects are counted; fewer than four fails the
            // next assert.
            Host.Step(30);
            string[] objects = Objects(cc);
            Assert.Equal(4, objects.Length);
            // The restart brings a new CameraController, so cc is replaced by the one
            // SaveAndReopen returns, and the old one is not used again.
            cc = SaveAndReopen(cc, log, "objects");
            // Objects is sorted, so this compares paths, positions and parents without depending
            // on load order.
            Assert.Equal(objects, Objects(cc));
            AppRun.NoException(log);
        }, AsDemo);
    }

    // J26: logged in as the sample user, in the aerial view of a drawn room, a dampness reading dropped from the Tools
    // tab on the floor and one on a wall (its reading 20: invalid); saved by Site > Save and opened again from the scene
    // browser at the next start, both come back with their handlers, numbers, readings and states.
    [Fact]
    public void DampnessReadingsComeBackAfterAReopen()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            FloorsAndPartsTests.DragFromPanel(cc, POType.TOOLS, "tools/dampness_data", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 1.5f)));
            // The second drop aims 1.2 above the floor at z = 2.95, on the wall according to the
            // heading above. EditReading then gives a reading of 20, which the second entry below
            // shows as invalid.
            FloorsAndPartsTests.DragFromPanel(cc, POType.TOOLS, "tools/dampness_data", cc.cam.WorldToScreenPoint(new Vector3(2f, 1.2f, 2.95f)));
            FloorsAndPartsTests.EditReading(cc, "20");
            string[] readings = Readings(cc);
            // The wall reading's type label is empty, hence the double space. Sorting by text puts
            // number 1 before number 2.
            Assert.Equal(new[] { "1 F 0 normal ArchRoom", "2  20 invalid WallSide" }, readings);
            cc = SaveAndReopen(cc, log, "dampness");
            Assert.Equal(readings, Readings(cc));
            // A reading that reloads without its handler logs this text, even when nothing throws.
            Assert.DoesNotContain("Does not have an IDampnessHandler", log.ToString());
            AppRun.NoException(log);
        }, AsDemo);
    }

    // Each dampness reading's number, label, reading, state and handler's type.
    static string[] Readings(CameraController cc) =>
        cc.dampnessHandler.allDampness.Select(d => $"{d.idLabel.text} {d.typeLabel.text} {d.dampnessData.reading} " +
            $"{(d.invalidDampObj.activeSelf ? "invalid" : d.validDampObj.activeSelf ? "valid" : "normal")} {d.dampnessData.dampHandler?.GetType().Name}")
            .OrderBy(s => s).ToArray();

    // J40: logged in as the sample user (the server's preference: GIA and NIA), in Calculate a group "Storage" and one
    // with an empty name added to the gross internal area's layer in the side bar; with Storage picked, a tap on a drawn
    // room counts it there. Saved by Site > Save, the scene opens again from the scene browser at the next start, with
    // the room in Storage.
    [Fact]
    public void CustomAreaGroupsTakeRoomsAndReopen()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            AppRun.Click(Toolbar.self.calculateModeButton);
            AreaEntryView gia = Group("Gross Internal Area");
            // Each round adds one group. The second name is a backspace, so that group is saved
            // with a name that shows as empty.
            foreach (string name in new[] { "Storage", "\b" })     // the second name erased (the field keeps the last one)
            {
                // The GIA layer is picked again each round before the add button is looked up.
                AppRun.Click(MainSystem.area2D.sideBar.GetComponentsInChildren<LayerEntryView>().Single(l => l.layer == gia.group.layerGroup).toggle.gameObject);
                Host.Step(2);       // the side bar's add button shows for the picked layer
                // Inactive children are searched too. Single fails unless exactly one button is
                // named AddArea.
                AppRun.Click(MainSystem.area2D.sideBar.GetComponentsInChildren<APEXButton>(true).Single(b => b.name == "AddArea").gameObject);
                Host.Step(30);
                CreateNewView popup = Object.FindObjectOfType<CreateNewView>();
                TMPro.TMP_InputField field = popup.GetComponentInChildren<TMPro.TMP_InputField>();
                AppRun.Type(field, name);
                // Trim drops the backspace, so the second round expects an empty field.
                Assert.Equal(name.Trim('\b'), field.textComponent.text);
                AppRun.Click(popup.GetComponentsInChildren<Button>().Single(b => b.name == "Save").gameObject);
                Host.Step(30);
            }
            // The preference's two groups come first, then the added groups in the order they were
            // added. The empty name shows as "".
            Assert.Equal(new[] { "Gross Internal Area", "Net Internal Area", "Storage", "" }, MainSystem.area2D.sideBar.GetComponentsInChildren<AreaEntryView>().Select(g => g.GetShownName()));
            AppRun.Click(Group("Storage").toggle.gameObject);
            Host.Step(2);
            FloorsAndPartsTests.Tap(MainSystem.area2D.structure.mainCamera.WorldToScreenPoint(new Vector3(2f, 0f, 1.5f)));
            float area = Group("Storage").group.totalArea;
            // Rounding to two places hides float noise in Storage's total. GIA stays at 0, so the
            // tapped room is counted in Storage alone.
            Assert.Equal((10.64, 0f), (System.Math.Round(area, 2), gia.group.totalArea));

            cc = SaveAndReopen(cc, log, "areas");
            // Exact float equality: the saved total must come back unchanged, not merely close.
            Assert.Equal(area, MainSystem.areaGroups.FindGroup("Storage").totalArea);
            AppRun.NoException(log);
        }, AsDemo);
    }

    // J6/J1: the start as `dotnet run --project example -- -source=two-walls.ifc -output=<folder>/` gives it (a storey,
    // wall A (0,0)-(5,0), wall B from (5,0) along y, a wall without a shape): both walls stand, joined at (5,0), and the
    // batch ends.
    [Fact]
    public void IfcWallsOpenFromTheCommandLine()
    {
        // A fresh folder per run keeps runs apart. The finally block deletes it.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "scribe-ifc-" + System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        string ifc = System.IO.Path.Combine(dir, "two-walls.ifc");
        System.IO.File.Copy(Sample, ifc);
        // The arguments are swapped by writing the private static field behind GetCommandLineArgs.
        // The old array is kept so finally can restore it.
        System.Reflection.FieldInfo argsField = typeof(System.Environment).GetField("s_commandLineArgs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        string[] oldArgs = System.Environment.GetCommandLineArgs();
        string[] args = { "3000", "-source=" + ifc, "-output=" + System.IO.Path.Combine(dir, "out") + "/" };
        // Index 0 holds the program name, as in GetCommandLineArgs, so the test's arguments start
        // at index 1.
        argsField.SetValue(null, new[] { "scribe" }.Concat(args).ToArray());
        try
        {
            AppRun.Started((cc, log) =>
            {
                LoginTests.StepUntil(() => Host.quitRequested);      // the batch's images written, the app quits
                // The sample holds a third wall without a shape, yet the log counts 2 walls.
                Assert.Contains("ReadIFC: " + ifc + ": 1 storeys, 2 walls", log.ToString());
                IfcWallsJoined(log);
            });
        }
        finally
        {
            argsField.SetValue(null, oldArgs);
            UnitConversionController.applicationIsQuitting = false;    // set by SettingsController.OnApplicationQuit
            // Runs after the arguments and flag are restored, so an undeletable folder still
            // leaves later tests with the usual arguments.
            System.IO.Directory.Delete(dir, true);
        }
    }

    // J6: the sample two-walls.ifc put among the sample user's sketches on the server before the start; logged in as
    // that user, the login's sync brings it down, and its row is pressed in the scene browser that the login shows.
    [Fact]
    public void IfcWallsOpenFromTheSceneBrowser()
    {
        using (ServerRun server = ServerRun.Start())
        {
            // Copied before the app starts, so the login's first sync finds it among the Users/1
            // sketches.
            System.IO.File.Copy(Sample, System.IO.Path.Combine(server.DataPath, "Users", "1", "Sketches", "two-walls.ifc"));
            AppRun.Started((cc, log) =>
            {
                AsDemo(log);
                Text row = null;
                // The assignment inside the condition keeps the found row for the next line.
                LoginTests.StepUntil(() => (row = Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.name == "MainName" && t.text == "two-walls.ifc")) != null);
                row.GetComponentInParent<APEXButton>().onClick.Invoke();
                // The scene takes the file's name without ".ifc".
                LoginTests.StepUntil(() => cc.sceneName == "two-walls");
                Host.Step(30);
                IfcWallsJoined(log);
            });
        }
    }

    // The sample's two walls stand, joined at (5, 0) (three joints), and nothing threw.
    static void IfcWallsJoined(System.IO.StringWriter log)
    {
        // Sorted text, so the walls' order doesn't matter. Wall B ends at (5, 0, 4): the sample's
        // y runs along the scene's z.
        Assert.Equal("(0.00, 0.00, 0.00)-(5.00, 0.00, 0.00) (5.00, 0.00, 0.00)-(5.00, 0.00, 4.00)",
            string.Join(" ", AppRun.Walls().Select(w => $"{w.startPt:F2}-{w.endPt:F2}").OrderBy(w => w)));
        Assert.Equal(3, AppRun.Walls().SelectMany(w => w.wallVecs).Select(v => v.startJoint).Distinct().Count());
        AppRun.NoException(log);
    }

    /// <summary>
    /// Resolved from this source file's path as recorded when it was built, so the source tree must
    /// be at that path when the tests run.
    /// </summary>
    static string Sample => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Here()), "..", "..", "..", "shared", "samples", "two-walls.ifc");

    static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") { return path; }

    static AreaEntryView Group(string name) =>
        MainSystem.area2D.sideBar.GetComponentsInChildren<AreaEntryView>().Single(e => e.group.areaName == name);

    // Each placed object's catalogue path, position (rounded to the centimetre) and parent (shown or not: the plan hides a beam).
    internal static string[] Objects(CameraController cc) =>
        Object.FindObjectsOfType<ObjectInfo>(true).Where(o => o.GetSharedInfo() != null && !o.transform.parent.CompareTag("ScaleNode"))
            .Select(o => $"{o.GetSharedInfo().url} {o.transform.position:F2} {o.transform.parent?.name}").OrderBy(s => s).ToArray();

    // Site > Save: the property's address found by its postcode, then the scene's name in the save popup; then the next
    // start of the app (the sample user remembered, logged in again) opens the scene from the row of the scene browser
    // that the login shows.
    internal static CameraController SaveAndReopen(CameraController cc, System.IO.StringWriter log, string name)
    {
        // Keeps the old value so finally restores it. If it was null, SetEnvironmentVariable
        // removes the variable.
        string oldKey = System.Environment.GetEnvironmentVariable("LOQATE_KEY");
        System.Environment.SetEnvironmentVariable("LOQATE_KEY", "SC11-RB22-DE33-MO44");     // the server's Loqate/Keys.txt
        try
        {
            LoginTests.SiteMenu("Save");
            Host.Step(30);
            // An empty line matches every listed address, so the first one is picked.
            SceneFilesTests.PickAddress("EX1 2AB", "");
            SceneFilesTests.SaveAs(cc, name);
            Assert.True(System.IO.File.Exists(cc.GetSceneFile(name)));
        }
        finally { System.Environment.SetEnvironmentVariable("LOQATE_KEY", oldKey); }

        LoginTests.Restart();       // the user remembered: logged in again
        // The second sync, after the restart.
        LoginTests.Synced(log, 2);
        cc = CameraController.self;
        // Queried again on each call, because the browser rebuilds its rows and older Text objects
        // go stale.
        System.Func<Text[]> rows = () => Object.FindObjectsOfType<Text>().Where(t => t.name == "MainName" && t.text == name).ToArray();
        LoginTests.StepUntil(() => rows().Length > 0);
        // the row's handler fired (the rows overlap in the stand-in); the newest row, as the browser rebuilds its list
        // when the sync ends
        rows().Last().GetComponentInParent<APEXButton>().onClick.Invoke();
        LoginTests.StepUntil(() => cc.sceneName == name);
        // Gives the opened scene time to finish loading before the caller compares it.
        Host.Step(60);
        return cc;
    }

    // Waits for the panel's count buttons, each of the tab's path, to show its item's thumbnail.
    static void Thumbnails(string tab, int count)
    {
        Image[] icons = null;
        // A button counts once its icon is white. The wait ends only when exactly count buttons
        // are white.
        LoginTests.StepUntil(() => (icons = Object.FindObjectsOfType<DragAndDropUI>().Select(b => b.transform.Find("Icon").GetComponent<Image>()).ToArray())
            .Count(i => i.color == Color.white) == count);
        // Every button on the panel must belong to the tab, so no other tab's buttons may still be
        // present.
        Assert.All(icons, i => Assert.StartsWith(tab, i.GetComponentInParent<DragAndDropUI>().path));
        // The sprite's texture must share the button's name, ignoring case.
        Assert.All(icons, i => Assert.Equal(i.transform.parent.name, i.sprite.texture.name, true));
    }
}
