using System.Linq;
using UnityEngine;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;
using Xunit;
using static Walkthrough2D.Preview.SetupPropertyAreaValues;

// J40, J41: the Calculate and Preview modes, opened from the toolbar's mode menu on a 4 m x 3 m room, with the
// portal's sketch preference (one layer of two area types) loaded as after a login.
[Collection("Host")]
public class ModeScreensTests
{
    const string Prefs = "{\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"},"
        + "{\"AreaName\":\"Gross Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"2\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"Floor Areas\",\"AreaTypes\":[\"Net Internal Area\",\"Gross Internal Area\"]}]}";

    [Fact]
    public void CalculateListsAreaGroupsAndRoomsAndPreviewShowsThePropertyAreas()
    {
        AppRun.Started((cc, log) =>
        {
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
                LayerEntryView layer = Assert.Single(area.sideBar.GetComponentsInChildren<LayerEntryView>());
                Assert.Equal("Floor Areas", layer.layer.shownName);
                AreaEntryView[] groups = area.sideBar.GetComponentsInChildren<AreaEntryView>();
                Assert.Equal(new[] { "Net Internal Area", "Gross Internal Area" }, groups.Select(g => g.GetShownName()));

                // a group picked, the room tapped (what FindNearestSelection calls on a tap): the room is listed under it
                AreaEntryView nia = groups[0];
                nia.toggle.isOn = true;
                Host.Step(2);
                Assert.Same(nia.group, MainSystem.areaGroups.selected);
                room.SelectRelatedAreas(nia.group, false, true, false);
                Host.Step(5);
                Assert.InRange(nia.group.totalArea, 11f, 12.5f);     // 3.9 m x 2.9 m inside the walls
                ContainedAreaView listed = Assert.Single(nia.roomContainer.GetComponentsInChildren<ContainedAreaView>());
                Assert.Equal(cc.GetRoomName(room), ((RoomGroup)listed.areaGroup).roomName);
                AppRun.NoException(log);

                // J41: Preview: the storey laid out, the property-area panel with the group's area as the net internal area.
                // (The room-label settings panel that the preview opens once its camera has arrived still lacks its
                // Resources UI_v2/DraggableUI/RoomLabelSetting/ToggleDefault, APEXDropDown, ... : not asserted here.)
                Click(bar.previewModeButton);
                Assert.True(cc.preview.isActive);
                Assert.True(cc.preview.isOnPreviewMode);
                GameObject holder = GameObject.Find("Preview-Holder");
                Assert.Contains(holder.GetComponentsInChildren<Transform>(true), t => t.name == "Storey-Holder-Ground");
                MonoPropertyAreaUIHandler panel = MonoPropertyAreaUIHandler.instance;
                Assert.NotNull(panel);
                Assert.Equal(nia.group.totalArea.ToString("0.00") + "m²", panel.netInternalAreaText.text);
                Assert.Equal("0.00m²", panel.grossInternalAreaText.text);
            }
            finally
            {
                MainSystem.userPrefs.GetDataFromJSONString("{}");      // no area types left for the next tests
                MainSystem.userPrefs.Clear();
                MainSystem.userPrefs.SetFileName(null);
                MainSystem.userPrefs.prefsLoadedFrame = 0;
            }
        }, newScene: true);
    }

    static void Click(MenuHelper.ItemView item)
    {
        item.button.onClick.Invoke();
        Host.Step(200);     // the items' next-frame calls and the camera's move to the plan
    }
}
