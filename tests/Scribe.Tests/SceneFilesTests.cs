using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// Scene files from the site menu: Save (the SaveScenePopup), the scene browser (sort, delete, open) and the
// round trip of walls, rooms and openings, Save As, Minimise, and Exit with changes.
[Collection("Host")]
public class SceneFilesTests
{
    internal static void ClickText(Component root, string text)
    {
        // Texts on inactive objects count too. The first button holding such a text is pressed.
        root.GetComponentsInChildren<Button>().First(b => b.GetComponentsInChildren<Text>(true).Any(t => t.text == text)).onClick.Invoke();
        Host.Step(30);
    }

    // Types the postcode into the shown address popup, picks the listed address that starts with the line and saves it.
    internal static void PickAddress(string postcodeText, string line)
    {
        AddressPopupModelView address = UnityEngine.Object.FindObjectOfType<AddressPopupModelView>();
        Assert.True(address.gameObject.activeInHierarchy);
        InputField postcode = address.transform.Find("PostcodeInput").GetComponent<InputField>();
        Type(postcode, postcodeText);
        Assert.Equal(postcodeText, postcode.textComponent.text);
        // Waits for the lookup to list an address that starts with the line.
        LoginTests.StepUntil(() => address.GetComponentsInChildren<Toggle>().Any(t => t.GetComponentInChildren<Text>().text.StartsWith(line)));
        Toggle picked = address.GetComponentsInChildren<Toggle>().First(t => t.GetComponentInChildren<Text>().text.StartsWith(line));
        Click(picked.gameObject);
        Host.Step(2);
        ClickText(address, "Save");
        Host.Step(60);
    }

    // Types the name into the save popup and presses its Save.
    internal static void SaveAs(CameraController cc, string name)
    {
        SaveSceneModelView popup = cc.saveSceneController.modelView;
        Assert.True(popup.gameObject.activeInHierarchy);
        InputField field = popup.transform.Find("TargetFileInputField").GetComponent<InputField>();
        Type(field, name);
        Assert.Equal(name, field.textComponent.text);
        ClickText(popup.transform.Find("Footer"), "Save");
    }

    // Each wall's ends, thickness and heights, and each opening's ends, bottom and top in the world, rounded.
    static List<string> Plan()
    {
        List<string> plan = new List<string>();
        foreach (Wall w in Walls())
        {
            plan.Add($"wall {w.startPt:F3} {w.endPt:F3} {w.thickness:F3} {w.startHeight:F3} {w.endHeight:F3}");
            foreach (Opening o in w.openings)
                plan.Add($"  {(o.isDoor ? "door" : "window")} {o.GetWorldStartPt():F3} {o.GetWorldEndPt():F3} {o.bottom:F3} {o.top:F3}");
        }
        // Sorting puts every opening line, which starts with two spaces, before the wall lines.
        // Line order therefore doesn't pair openings with walls; the door and window are counted
        // by that prefix.
        plan.Sort();
        return plan;
    }

    static List<string> Rooms(CameraController cc)
    {
        List<string> rooms = new List<string>();
        // ForEachRoom(null) gives the first room, and a null result ends the loop.
        for (ArchRoom r = cc.ForEachRoom(null, false); r != null; r = cc.ForEachRoom(r, false))
            rooms.Add(r.area.ToString("F3"));
        rooms.Sort();
        return rooms;
    }

    // J5-J8, J11: from a new scene, two rooms with a door and a window saved as "house", a second scene as "shed";
    // the browser lists both, sorts by name, deletes "shed" after its "Hold On!", opens "house" with everything where
    // it was; Save As writes "house copy"; Minimise; Exit with changes asks first.
    [Fact]
    public void SaveBrowseOpenSaveAsMinimiseAndExit()
    {
        bool oldOpenLocal = MainSystem.hasOpenLocal;
        MainSystem.hasOpenLocal = true;     // DevSettings "HasOpenLocal": the site menu's "Open Local"
        try
        {
            AppRun.Started((cc, log) =>
            {
                AppRun.Room(0f, 0f, 4f, 3f, 2.4f, 0.2f);
                AppRun.Room(6f, 0f, 3f, 3f, 2.4f, 0.2f);
                // Both ends below z = 1 with x < 5 pick the first room's south wall. The next line
                // picks the second room's north wall.
                Wall south = Walls().First(w => w.startPt.z < 1f && w.endPt.z < 1f && w.startPt.x < 5f);
                Wall north = Walls().First(w => w.startPt.z > 2f && w.endPt.z > 2f && w.startPt.x > 5f);
                OpeningsCatalogueTests.Insert(cc, south, POType.DOOR, "!res-doors/single");
                OpeningsCatalogueTests.Insert(cc, north, POType.WINDOW, "!res-windows/window");
                List<string> plan = Plan(), rooms = Rooms(cc);
                Assert.Equal(2, rooms.Count);
                Assert.Equal(2, plan.Count(line => line.StartsWith("  ")));    // the door and the window
                QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection"

                Click("Save");
                SaveAs(cc, "house");
                Assert.True(File.Exists(cc.GetSceneFile("house")));
                // Saving clears the modified flag.
                Assert.False(SceneModified.isModified);

                Click("New");
                AppRun.Room(0f, 0f, 2f, 2f);
                Click("Save");
                SaveAs(cc, "shed");
                Assert.True(File.Exists(cc.GetSceneFile("shed")));

                Click("Open Local");
                LoadSceneModelView browser = cc.loadSceneController.modelView;
                List<Text> Names() => browser.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").ToList();
                APEXDropdown sort = browser.transform.Find("SortDropdown").GetComponent<APEXDropdown>();
                sort.value = (int)SceneSortOrder.Name;
                Host.Step(10);
                Assert.Equal(new[] { "house", "shed" }, Names().Select(t => t.text));

                Text shed = Names().Single(t => t.text == "shed");
                // The row's Delete button sits two parents above its name text.
                shed.transform.parent.parent.Find("Delete").GetComponent<APEXButton>().onClick.Invoke();
                Host.Step(10);
                Assert.True(File.Exists(cc.GetSceneFile("shed")));     // not before the confirmation
                ClickText(PopupUtility.instance, "Delete");
                Host.Step(60);
                Assert.False(File.Exists(cc.GetSceneFile("shed")));
                Assert.Equal(new[] { "house" }, Names().Select(t => t.text));

                Names().Single().GetComponentInParent<APEXButton>().onClick.Invoke();
                Host.Step(60);
                Assert.Equal("house", cc.sceneName);
                Assert.Equal(plan, Plan());
                Assert.Equal(rooms, Rooms(cc));

                Click("Save As");
                SaveAs(cc, "house copy");
                Assert.True(File.Exists(cc.GetSceneFile("house copy")));

                // "house", not the last one listed, deleted: the browser lists "house copy" alone, which opens again
                Click("Open Local");
                // The sort is set again because the browser is opened afresh.
                sort.value = (int)SceneSortOrder.Name;
                Host.Step(10);
                AppRun.Click(Names().Single(t => t.text == "house").transform.parent.parent.Find("Delete").gameObject);
                Host.Step(30);
                // the "Hold On!" popup's Delete pressed where it shows (its dimming background lies under it)
                PlanSketchEditTests.Tap(PopupUtility.instance.GetComponentsInChildren<Button>().First(b => b.GetComponentsInChildren<Text>(true).Any(t => t.text == "Delete")).transform.position);
                Host.Step(60);
                Assert.False(File.Exists(cc.GetSceneFile("house")));
                Assert.Equal(new[] { "house copy" }, Names().Select(t => t.text));
                AppRun.Click(Names().Single().GetComponentInParent<APEXButton>().gameObject);
                Host.Step(60);
                Assert.Equal("house copy", cc.sceneName);

                // The button reads "Minimise" in full screen and "Maximise" otherwise. After the
                // click it must still read what was pressed.
                string window = Screen.fullScreen ? "Minimise" : "Maximise";
                Click(window);
                Assert.Equal(window, Toolbar.siteMenu.GetComponentsInChildren<APEXButton>(true).Single(b => b.name == window).GetComponentInChildren<TextExtension>(true).text);

                // The first room's west wall (x < 1). The added window marks the scene as
                // modified.
                OpeningsCatalogueTests.Insert(cc, Walls().First(w => w.startPt.x < 1f && w.endPt.x < 1f), POType.WINDOW, "!res-windows/window");
                Assert.True(SceneModified.isModified);
                Click("Exit");
                // With changes unsaved, Exit asks first instead of quitting.
                Assert.False(Host.quitRequested);
                Assert.True(PopupUtility.instance.isShown);
                Assert.Contains(PopupUtility.instance.GetComponentsInChildren<Text>(true), t => t.text.Contains("Changes you made will not be saved."));
                AppRun.NoException(log);
            }, newScene: true);
        }
        finally
        {
            // These statics are restored so later tests start with the same defaults.
            MainSystem.hasOpenLocal = oldOpenLocal;
            FullScreenModeButtons.quitConfirmation = false;
            FullScreenModeButtons.isModified = false;
        }
    }
    // J7 + J45 online (the server running): Save asks for the property's address first: a postcode typed into the
    // AddressPropertyPopup lists Loqate's addresses, one picked and saved, then the save popup names the scene.
    [Fact]
    public void SaveOnlineAsksForTheAddressFirst()
    {
        string oldKey = Environment.GetEnvironmentVariable("LOQATE_KEY");
        Environment.SetEnvironmentVariable("LOQATE_KEY", "SC11-RB22-DE33-MO44");     // the server's Loqate/Keys.txt
        try
        {
            using (ServerRun server = ServerRun.Start())
            AppRun.Started((cc, log) =>
            {
                int start = log.ToString().Length;      // (the start logs the missing Resources of the login view: another issue's)
                Host.Step(2);       // CameraController's Start (AppRun's newScene comes a frame early after a server's answer)
                cc.ApplyUserSettings();
                cc.StartNewScene();
                Host.Step(60);
                AppRun.Room(0f, 0f, 4f, 3f);
                QueuedPopupViews.CloseAll();
                Click("Save");
                PickAddress("EX1 2AB", "1 Acacia Avenue");
                Assert.True(MainSystem.addressProperty.hasAssignedAddress);

                SaveAs(cc, "house");
                Assert.True(File.Exists(cc.GetSceneFile("house")));
                // Only the log written after the start is checked.
                AppRun.NoException(new StringWriter(new System.Text.StringBuilder(log.ToString().Substring(start))));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("LOQATE_KEY", oldKey);
        }
    }

    // J7, J5: as the sample user, a drawn room saved under the typed name "kitchen" (its address found by a
    // typed postcode); a second scene's Save popup lists it, and its search, opened by its button, keeps the names
    // that hold the typed text; so does the Open popup's over the user's sketches, the second scene saved as "pantry".
    [Fact]
    public void SavedUnderATypedNameAndFoundByATypedSearch()
    {
        string oldKey = Environment.GetEnvironmentVariable("LOQATE_KEY");
        Environment.SetEnvironmentVariable("LOQATE_KEY", "SC11-RB22-DE33-MO44");     // the server's Loqate/Keys.txt
        try
        {
            FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
            {
                string[] Search(Component popup, string text)
                {
                    Click(popup.transform.Find("SearchBar/SearchButton").gameObject);
                    Host.Step(2);
                    Type(popup.transform.Find("SearchBar/InputHolder/InputField").GetComponent<InputField>(), text);
                    return popup.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").Select(t => t.text).OrderBy(n => n).ToArray();
                }
                PlanSketchEditTests.DrawRoom(cc);
                Click("Save");
                PickAddress("EX1 2AB", "1 Acacia Avenue");
                SaveAs(cc, "kitchen");
                // The scene is saved under persistentDataPath/Scenes as "<name>.apex3d".
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Scenes", "kitchen.apex3d")));

                LoginTests.SiteMenu("New");
                // Waits for New to clear the first room before the second is drawn.
                LoginTests.StepUntil(() => Walls().Count == 0);
                PlanSketchEditTests.DrawRoom(cc);
                Click("Save");
                PickAddress("EX1 3CD", "14 Mill Lane");
                SaveSceneModelView save = cc.saveSceneController.modelView;
                Assert.Contains("kitchen", save.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").Select(t => t.text));
                // The search keeps names containing the typed text: "kit" finds kitchen, and "pan"
                // finds nothing before pantry exists.
                Assert.Equal(new[] { "kitchen" }, Search(save, "kit"));
                Assert.Empty(Search(save, "pan"));
                SaveAs(cc, "pantry");
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Scenes", "pantry.apex3d")));

                LoginTests.SiteMenu("Open");
                LoadSceneModelView open = cc.loadSceneController.modelView;
                // Waits for at least three rows before searching.
                LoginTests.StepUntil(() => open.GetComponentsInChildren<Text>().Count(t => t.name == "MainName") >= 3);
                Assert.Equal(new[] { "pantry" }, Search(open, "pan"));
                AppRun.NoException(log);
            }, log =>
            {
                LoginTests.LogIn(ServerRun.Password, () => MainSystem.login.API.isServerValidSession);
                LoginTests.Synced(log, 1);
            });
        }
        finally { Environment.SetEnvironmentVariable("LOQATE_KEY", oldKey); }
    }
}
