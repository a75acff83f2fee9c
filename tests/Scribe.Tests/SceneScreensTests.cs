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
            Assert.True(cc.SaveScene(cc.GetSceneFile("house")));
            cc.StartNewScene();
            Host.Step(5);
            Assert.Empty(Walls());
            QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection"

            cc.loadSceneController.OpenLocalCommand();
            Host.Step(30);
            LoadSceneModelView browser = cc.loadSceneController.modelView;
            Assert.True(browser.gameObject.activeInHierarchy);
            Text name = browser.GetComponentsInChildren<Text>().Single(t => t.name == "MainName");
            Assert.Equal("house", name.text);

            // the object catalogue, which a scene load waits for, comes as an .ids file
            string ids = Path.Combine(Application.persistentDataPath, "catalogue.ids");
            File.WriteAllText(ids, "{\"objects\":[{\"uniqueId\":1,\"url\":\"objects/chair\"}]}");
            cc.DownloadFile(ids);
            Host.Step(5);

            name.GetComponentInParent<APEXButton>().onClick.Invoke();
            Host.Step(30);
            Assert.Equal(4, Walls().Count);
            Assert.NotNull(cc.ForEachRoom(null, false));
            Assert.Equal("house", cc.sceneName);
            Assert.True(cc.sketchMode);         // the mode it was saved in, restored
            Assert.False(SceneModified.isModified);
            Assert.False(browser.GetComponent<PopupView>().isShown);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J21: the level menu's "Add Floor" lists the floors with the new one on top; Save adds it above the ground floor.
    [Fact]
    public void AddFloorPopupAddsNamedFloorOnTop()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Storey ground = cc.currentStorey;
            QueuedPopupViews.CloseAll();

            cc.addFloorController.OpenAddFloorScreen();
            Host.Step(30);
            AddFloorModelView popup = cc.addFloorController.modelView;
            Assert.True(popup.gameObject.activeInHierarchy);
            Assert.Equal(new[] { "New Floor", ground.name }, popup.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").Select(t => t.text));
            Assert.Equal(ground.name, popup.AddFloorBrowser.GetSelectedStorey());

            popup.GetComponentsInChildren<InputField>().Single(f => f.name == "InputFieldAddFloor").text = "First";
            popup.GetComponentsInChildren<APEXButton>().Single(b => b.textContent != null && b.textContent.text == "Save").onClick.Invoke();
            Host.Step(30);
            Assert.Equal(2, Storey.GetNumStoreys());
            Assert.Same(ground, Storey.lowest);
            Assert.Equal("First", Storey.highest.name);
            Assert.Same(Storey.highest, cc.currentStorey);
            Assert.False(popup.GetComponent<PopupView>().isShown);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J21: the level menu's "Manage Floor" lists the floors highest first; a floor's name is edited in its row.
    [Fact]
    public void ManageFloorPopupRenamesFloor()
    {
        AppRun.Started((cc, log) =>
        {
            Storey first = cc.AddStorey("First");
            Host.Step(5);
            QueuedPopupViews.CloseAll();

            cc.manageFloorController.OpenMangeFloorScreen();
            Host.Step(30);
            FloorBrowseView view = Object.FindObjectOfType<FloorBrowseView>();
            Text[] names = view.GetComponentsInChildren<Text>().Where(t => t.name == "MainName").ToArray();
            Assert.Equal(new[] { "First", Storey.lowest.name }, names.Select(t => t.text));

            names[0].GetComponent<APEXButton>().onClick.Invoke();      // edit
            Transform row = names[0].transform.parent.parent;
            InputField input = row.GetComponentsInChildren<InputField>().Single();
            input.text = "Upstairs";
            input.GetComponentsInChildren<APEXButton>().Single(b => b.name == "Done").onClick.Invoke();
            Host.Step(5);
            Assert.Equal("Upstairs", first.name);
            Assert.Equal("Upstairs", names[0].text);
            Assert.True(names[0].gameObject.activeInHierarchy);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
