using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// The scene-file screens: the scene browser (UI/LoadScenePopup) and the floor popups (UI/AddFloorPopup, UI/ManageFloorPopup).
[Collection("Host")]
public class SceneScreensTests
{
    // J5 + J6: the site menu's "Open Local" lists the saved scenes; a click on one loads it to its end, which closes the browser.
    [Fact]
    public void BrowserListsSavedSceneAndOpensIt()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The save comes first so the browser has a file to list. The new scene then empties
            // the plan, so the four walls seen after the click can only come from the load.
            Assert.True(cc.SaveScene(cc.GetSceneFile("house")));
            cc.StartNewScene();
            Host.Step(5);
            Assert.Empty(Walls());
            QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection"

            cc.loadSceneController.OpenLocalCommand();
            // Thirty frames give the browser time to open before its rows are read.
            Host.Step(30);
            LoadSceneModelView browser = cc.loadSceneController.modelView;
            Assert.True(browser.gameObject.activeInHierarchy);
            // Single fails if any other saved scene has a row, so this must be the only scene file
            // in the run's folder.
            Text name = browser.GetComponentsInChildren<Text>().Single(t => t.name == "MainName");
            Assert.Equal("house", name.text);

            // the object catalogue, which a scene load waits for, comes as an .ids file
            string ids = Path.Combine(Application.persistentDataPath, "catalogue.ids");
            // One object in the catalogue is enough. The file is written before DownloadFile reads
            // it, because the scene load below waits for a catalogue.
            File.WriteAllText(ids, "{\"objects\":[{\"uniqueId\":1,\"url\":\"objects/chair\"}]}");
            cc.DownloadFile(ids);
            Host.Step(5);

            // The row's Text is not the clickable part, so the click goes to the APEXButton found
            // above it.
            name.GetComponentInParent<APEXButton>().onClick.Invoke();
            Host.Step(30);
            // The 4 x 3 room has four walls.
            Assert.Equal(4, Walls().Count);
            Assert.NotNull(cc.ForEachRoom(null, false));
            Assert.Equal("house", cc.sceneName);
            Assert.True(cc.sketchMode);         // the mode it was saved in, restored
            // A scene just loaded counts as unchanged.
            Assert.False(SceneModified.isModified);
            Assert.False(browser.GetComponent<PopupView>().isShown);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J21: from the start, the level menu's "Add Floor" lists the floors with the new one on top under its suggested
    // name; the name typed in its field shows on that row, and Save adds the floor above the ground floor under it. The
    // level menu then lists both floors and its items switch between them.
    [Fact]
    public void AddFloorPopupAddsNamedFloorOnTop()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            Storey ground = cc.currentStorey;
            FloorsAndPartsTests.LevelItem("Add Floor");
            AddFloorModelView popup = cc.addFloorController.modelView;
            Assert.True(popup.gameObject.activeInHierarchy);
            Text[] names = popup.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").ToArray();
            // The rows run top to bottom, so the new floor's row comes before the ground floor's.
            Assert.Equal(new[] { "New Floor", ground.name }, names.Select(t => t.text));
            // The ground floor is selected, so the new floor goes above it.
            Assert.Equal(ground.name, popup.AddFloorBrowser.GetSelectedStorey());
            InputField field = popup.GetComponentsInChildren<InputField>().Single(f => f.name == "InputFieldAddFloor");
            Assert.Equal("New Floor", field.textComponent.text);

            // Typing updates the row's own Text, so names[0], read before the typing, shows the
            // new name.
            Type(field, "First");
            Assert.Equal(("First", "First"), (field.textComponent.text, names[0].text));
            // Buttons without a text are skipped by the null check. The rest are matched by their
            // label "Save".
            Click(popup.GetComponentsInChildren<APEXButton>().Single(b => b.textContent != null && b.textContent.text == "Save").gameObject);
            Host.Step(30);
            Assert.Equal(2, Storey.GetNumStoreys());
            // Storey.lowest and Storey.highest give the floors' order: ground below, the new floor
            // above.
            Assert.Same(ground, Storey.lowest);
            Storey first = Storey.highest;
            Assert.Equal("First", first.name);
            Assert.Same(first, cc.currentStorey);
            Assert.False(popup.GetComponent<PopupView>().isShown);

            // the level menu: its label the current floor; its items both floors, each switching to its floor
            Assert.Equal("First", Toolbar.levelMenu.mainTextDisplay.text);
            // The menu also holds the two command items, which are dropped here to leave only the
            // floors.
            Assert.Equal(new[] { "First", ground.name }, LevelItems().Where(t => t != "Add Floor" && t != "Manage Floor"));
            FloorsAndPartsTests.LevelItem(ground.name);
            Assert.Same(ground, cc.currentStorey);
            Assert.Equal(ground.name, Toolbar.levelMenu.mainTextDisplay.text);
            FloorsAndPartsTests.LevelItem("First");
            Assert.Same(first, cc.currentStorey);
            AppRun.NoException(log);
        });
    }

    // J21: from the start, a floor "First" added by the level menu's Add Floor; in Manage Floor, which lists the floors
    // highest first, the ground floor's name pressed and "Cellar" typed in its row, then Done: the floor is renamed.
    // Manage Floor opened again lists the new name, and the level menu's item of that name switches to the floor.
    [Fact]
    public void ManageFloorPopupRenamesFloor()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            Storey ground = cc.currentStorey;
            FloorsAndPartsTests.AddFloor(cc, "First");
            FloorsAndPartsTests.LevelItem("Manage Floor");
            Text[] names = Names();
            Assert.Equal(new[] { "First", ground.name }, names.Select(t => t.text));

            // The list is highest first, so names[1] is the ground floor's row.
            Click(names[1].gameObject);      // edit
            Host.Step(2);
            // Two parents up from the name is the row; its one InputField is the one opened by the
            // click.
            InputField input = names[1].transform.parent.parent.GetComponentsInChildren<InputField>().Single();
            Assert.Equal(ground.name, input.textComponent.text);
            Type(input, "Cellar");
            Assert.Equal("Cellar", input.textComponent.text);
            Click(input.GetComponentsInChildren<APEXButton>().Single(b => b.name == "Done").gameObject);
            Host.Step(5);
            Assert.Equal("Cellar", ground.name);
            // The same Text object shows the new name, so the row is updated in place, not
            // rebuilt.
            Assert.Equal("Cellar", names[1].text);
            Assert.True(names[1].gameObject.activeInHierarchy);

            FloorsAndPartsTests.LevelItem("Manage Floor");
            Assert.Equal(new[] { "First", "Cellar" }, Names().Select(t => t.text));
            Assert.Contains("Cellar", LevelItems());
            FloorsAndPartsTests.LevelItem("Cellar");
            Assert.Same(ground, cc.currentStorey);
            Assert.Equal("Cellar", Toolbar.levelMenu.mainTextDisplay.text);
            AppRun.NoException(log);
        });
    }

    // The floor names of the Manage Floor popup's rows.
    static Text[] Names() => Object.FindObjectOfType<FloorBrowseView>().GetComponentsInChildren<Text>().Where(t => t.name == "MainName").ToArray();

    // The texts of the level menu's items.
    static string[] LevelItems() =>
        Toolbar.levelMenu.dropDownMenuGO.GetComponentsInChildren<APEXButton>(true).Select(b => b.GetComponentInChildren<Text>(true).text).ToArray();
}
