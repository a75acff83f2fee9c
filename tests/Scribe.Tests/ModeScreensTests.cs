using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;
using Xunit;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;
using static AppRun;

// J40, J41: the Calculate and Preview modes, opened from the toolbar's mode menu on a 4 m x 3 m room, with the
// portal's sketch preference (one layer of two area types) loaded as after a login.
[Collection("Host")]
public class ModeScreensTests
{
    /// <summary>
    /// One measurement type, two area types under it and one layer holding both, which is what the
    /// side bar is expected to list.
    /// </summary>
    const string Prefs = "{\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"},"
        + "{\"AreaName\":\"Gross Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"2\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"Floor Areas\",\"AreaTypes\":[\"Net Internal Area\",\"Gross Internal Area\"]}]}";

    [Fact]
    public void CalculateListsAreaGroupsAndRoomsAndPreviewShowsThePropertyAreas()
    {
        AppRun.Started((cc, log) =>
        {
            // MainSystem.userPrefs outlives the test, so the finally clears the loaded preference
            // even when an assert fails.
            try
            {
                MainSystem.userPrefs.GetDataFromJSONString(Prefs);
                AppRun.Room(0f, 0f, 4f, 3f);
                ArchRoom room = cc.ForEachRoom(null, false);
                Toolbar bar = Toolbar.self;

                // J40: Calculate: the side bar lists the layer and its area groups, the legends show
                Click(bar.calculateModeButton);
                AreaModuleController area = MainSystem.area2D;
                Assert.True(area.isActive);
                Assert.True(area.sideBar.gameObject.activeInHierarchy);
                Assert.True(area.legends.gameObject.activeInHierarchy);
                // Assert.Single fails unless the side bar shows exactly one layer.
                LayerEntryView layer = Assert.Single(area.sideBar.GetComponentsInChildren<LayerEntryView>());
                Assert.Equal("Floor Areas", layer.layer.shownName);
                AreaEntryView[] groups = area.sideBar.GetComponentsInChildren<AreaEntryView>();
                Assert.Equal(new[] { "Net Internal Area", "Gross Internal Area" }, groups.Select(g => g.GetShownName()));

                // a group picked, the room tapped (what FindNearestSelection calls on a tap): the room is listed under it
                AreaEntryView nia = groups[0];
                // Setting isOn sends the toggle's change; the group's selection is checked after
                // two frames.
                nia.toggle.isOn = true;
                Host.Step(2);
                Assert.Same(nia.group, MainSystem.areaGroups.selected);
                room.SelectRelatedAreas(nia.group, false, true, false);
                Host.Step(5);
                // 3.9 × 2.9 = 11.31 m² inside the walls; the range reaches past the room's full 4
                // × 3 = 12 m².
                Assert.InRange(nia.group.totalArea, 11f, 12.5f);     // 3.9 m x 2.9 m inside the walls
                ContainedAreaView listed = Assert.Single(nia.roomContainer.GetComponentsInChildren<ContainedAreaView>());
                Assert.Equal(cc.GetRoomName(room), ((RoomGroup)listed.areaGroup).roomName);
                AppRun.NoException(log);

                // J41: Preview: the storey laid out, the property-area panel with the group's area as the net internal area,
                // and the room-label settings panel built once its camera has arrived.
                Click(bar.previewModeButton);
                Assert.True(cc.preview.isActive);
                Assert.True(cc.preview.isOnPreviewMode);
                GameObject holder = GameObject.Find("Preview-Holder");
                Assert.Contains(holder.GetComponentsInChildren<Transform>(true), t => t.name == "Storey-Holder-Ground");
                MonoPropertyAreaUIHandler panel = MonoPropertyAreaUIHandler.instance;
                Assert.NotNull(panel);
                // The net area is the group's total with two decimals, e.g. 11.31 gives "11.31m²";
                // gross shows 0.00 since the room was put only in the net group.
                Assert.Equal(nia.group.totalArea.ToString("0.00") + "m²", panel.netInternalAreaText.text);
                Assert.Equal("0.00m²", panel.grossInternalAreaText.text);
                // The dropdown is present only once the room-label settings panel has been built.
                Assert.NotNull(cc.newCanvas.transform.Find("RoomlabelSettingPanel/Content/ContentPanel/APEXDropDown(Clone)"));
                AppRun.NoException(log);
            }
            finally
            {
                ForgetPrefs();
            }
        }, newScene: true);
    }

    // J35 in Preview: the room-label settings panel, opened with its edit button, lists the room on its "Room Labels"
    // tab; unticking the room's dimension toggle hides the area on the room's label and leaves its name.
    [Fact]
    public void RoomLabelSettingsHideTheRoomsAreaOnItsLabel()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                MainSystem.userPrefs.GetDataFromJSONString(Prefs);
                AppRun.Room(0f, 0f, 4f, 3f);
                ArchRoom room = cc.ForEachRoom(null, false);
                Click(Toolbar.self.previewModeButton);

                Transform canvas = cc.newCanvas.transform;
                canvas.Find("EditButton(Clone)").GetComponent<APEXButton>().onClick.Invoke();
                Transform panel = canvas.Find("RoomlabelSettingPanel");
                Assert.True(panel.gameObject.activeSelf);
                panel.Find("TabPanel").GetComponentsInChildren<APEXToggle>().Single(t => t.GetComponentInChildren<Text>().text == "Room Labels").isOn = true;
                Host.Step(2);
                // The room's name is matched only in a row holding a ToggleDimension, so other
                // texts with the same name are passed over.
                Transform row = panel.GetComponentsInChildren<Text>().Single(t => t.text == cc.GetRoomName(room) && t.transform.parent.Find("ToggleDimension") != null).transform.parent;
                // The room's label is the first child under the ground storey's RoomNameHolder.
                Transform label = GameObject.Find("Preview-Holder").transform.Find("Storey-Holder-Ground/RoomNameHolder").GetChild(0);
                Assert.True(label.Find("Metric_Dimension").gameObject.activeSelf);

                row.Find("ToggleDimension").GetComponent<APEXToggle>().isOn = false;
                Host.Step(5);
                Assert.False(room.isToggleDimension);
                Assert.False(label.Find("Metric_Dimension").gameObject.activeSelf);
                // Both the metric and the imperial dimension are hidden, not only the one shown.
                Assert.False(label.Find("Imperial_Dimension").gameObject.activeSelf);
                Assert.True(label.Find("Room_Name").gameObject.activeSelf);
                AppRun.NoException(log);
            }
            finally
            {
                ForgetPrefs();
            }
        }, newScene: true);
    }

    static void ForgetPrefs()
    {
        MainSystem.userPrefs.GetDataFromJSONString("{}");      // no area types left for the next tests
        MainSystem.userPrefs.Clear();
        MainSystem.userPrefs.SetFileName(null);
        MainSystem.userPrefs.prefsLoadedFrame = 0;
    }
}
