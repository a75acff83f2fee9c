using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Issue 26: the catalogue's thumbnails, placed objects and dampness readings after a save and a reopen, custom area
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
            FloorsAndPartsTests.Tabs(cc)[cc.poController.pouiHandler.tabItems.FindIndex(t => t.type == POType.FURNITURE)].isOn = true;
            Thumbnails("furniture/", 3);
            AppRun.NoException(log);
        });
    }

    // Waits for the panel's count buttons, each of the tab's path, to show its item's thumbnail.
    static void Thumbnails(string tab, int count)
    {
        Image[] icons = null;
        LoginTests.StepUntil(() => (icons = Object.FindObjectsOfType<DragAndDropUI>().Select(b => b.transform.Find("Icon").GetComponent<Image>()).ToArray())
            .Count(i => i.color == Color.white) == count);
        Assert.All(icons, i => Assert.StartsWith(tab, i.GetComponentInParent<DragAndDropUI>().path));
        Assert.All(icons, i => Assert.Equal(i.transform.parent.name, i.sprite.texture.name, true));
    }
}
