/*
 * Drives the app through its own input to check that area totals stay the same from Calculate
 * mode, through Preview's area table, to the exported images and area JSON. Each test starts a new
 * scene, draws rooms, opens Calculate, and picks or adds groups through the side bar. It then taps
 * the rooms through the main camera, switches to Preview, and picks a layer in the room-label
 * panel's dropdown. The helpers below press, click and step frames through Host, so each assertion
 * reads UI text only after the app has had frames to update it. The area groups outlive
 * Host.Reset, so each test's finally block puts back the preview layer and the preferences.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Preview;
using Xunit;
using static AppRun;

// J40, J41: two rooms assigned to NIA, GIA and GEA by taps in Calculate, a custom group added from the side bar,
// then Preview's area table and the export's images and area JSON with the same numbers.
[Collection("Host")]
public class AreaPreviewTests
{
    /// <summary>
    /// Three measurement types, one area type for each (ordered by OrderId 1 to 3), and one layer
    /// per area type named after its measurement type. The side bar order and the dropdown items
    /// asserted below follow from this.
    /// </summary>
    const string Prefs = "{\"MeasurementTypes\":[{\"TypeName\":\"NIA\"},{\"TypeName\":\"GIA\",\"PerimeterWalls\":\"Inside\"},"
        + "{\"TypeName\":\"GEA\",\"PerimeterWalls\":\"Outside\",\"IncludedWalls\":\"Include\"}],"
        + "\"AreaTypes\":[{\"AreaName\":\"Net Internal Area\",\"MeasurementType\":\"NIA\",\"OrderId\":\"1\"},"
        + "{\"AreaName\":\"Gross Internal Area\",\"MeasurementType\":\"GIA\",\"OrderId\":\"2\"},"
        + "{\"AreaName\":\"Gross External Area\",\"MeasurementType\":\"GEA\",\"OrderId\":\"3\"}],"
        + "\"LayerNames\":[{\"LayerName\":\"NIA\",\"AreaTypes\":[\"Net Internal Area\"]},"
        + "{\"LayerName\":\"GIA\",\"AreaTypes\":[\"Gross Internal Area\"]},{\"LayerName\":\"GEA\",\"AreaTypes\":[\"Gross External Area\"]}]}";

    /// <summary>
    /// Presses and releases the left button at the screen point of a world position. The press is
    /// held for one frame and then released, followed by three more frames, so the app sees a down,
    /// an up and time to react.
    /// </summary>
    static void Tap(Camera cam, Vector3 world)
    {
        Input.SetMousePosition(cam.WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    [Fact]
    public void RoomsAssignedInCalculateShowTheirTotalsInPreviewAndTheExport()
    {
        AppRun.Started((cc, log) =>
        {
            try
            {
                MainSystem.userPrefs.GetDataFromJSONString(Prefs);
                AppRun.Room(0f, 0f, 4f, 3f);
                AppRun.Room(6f, 0f, 3f, 3f);
                // 3.9 × 2.9 + 2.9 × 2.9 = 11.31 + 8.41 = 19.72 m².
                const float floors = 3.9f * 2.9f + 2.9f * 2.9f;     // inside the walls (on the lines, 0.1 m in)
                // 4.3 × 3.3 + 3.3 × 3.3 = 14.19 + 10.89 = 25.08 m².
                const float outside = 4.3f * 3.3f + 3.3f * 3.3f;    // to the outer faces of the 0.2 m outer walls
                // Indexed like the groups asserted just below: NIA, GIA, GEA.
                float[] totals = { floors, floors, outside };

                // Calculate: each group picked in the side bar, then both rooms tapped
                Toolbar bar = Toolbar.self;
                Click(bar.calculateModeButton);
                AreaSideBar side = MainSystem.area2D.sideBar;
                Camera cam = MainSystem.area2D.structure.mainCamera;
                AreaEntryView[] groups = side.GetComponentsInChildren<AreaEntryView>();
                // Fixes the order, so groups[i] and totals[i] refer to the same area type inside
                // the loop.
                Assert.Equal(new[] { "Net Internal Area", "Gross Internal Area", "Gross External Area" }, groups.Select(g => g.GetShownName()));
                for (int i = 0; i < groups.Length; i++)
                {
                    // Selecting the group before tapping makes the taps assign both rooms to that
                    // group alone.
                    Click(groups[i].toggle.gameObject);
                    Host.Step(2);
                    Tap(cam, new Vector3(2f, 0f, 1.5f));
                    Tap(cam, new Vector3(7.5f, 0f, 1.5f));
                    // The side bar label is the total to two decimals plus "m²", e.g. "19.72m²"
                    // for NIA and "25.08m²" for GEA.
                    Assert.Equal(totals[i].ToString("0.00") + "m²", groups[i].transform.Find("Toggle/Area").GetComponent<TMPro.TextMeshProUGUI>().text);
                }
                StandardArea standard = MainSystem.areaGroups.standardArea;
                // Compared to two decimal places, the same rounding the labels show.
                Assert.Equal(floors, standard.NIA, 2);
                Assert.Equal(floors, standard.GIA, 2);
                Assert.Equal(outside, standard.GEA, 2);

                // a custom group: the GEA layer picked, Add, a name typed, Save: it shows in the side bar under that layer
                AddGroup(side, "GEA", "Garden Room");
                // The new group is listed after the three standard ones.
                AreaEntryView[] listed = side.GetComponentsInChildren<AreaEntryView>();
                Assert.Equal(new[] { "Net Internal Area", "Gross Internal Area", "Gross External Area", "Garden Room" }, listed.Select(g => g.GetShownName()));
                // it shares its layer with GEA: a room already in GEA is refused
                Click(listed[3].toggle.gameObject);
                Host.Step(2);
                Tap(cam, new Vector3(2f, 0f, 1.5f));
                // The refusal shows up only in the log, and the new group's total stays at zero.
                Assert.Contains("Element is already assigned on Gross External Area", log.ToString());
                Assert.Equal(0f, listed[3].group.totalArea);
                AppRun.NoException(log);

                // Preview: the "Show Area Calculation" choice of the room-label panel shows the NIA layer's table
                Click(bar.previewModeButton);
                // Preview's property area panel shows the standard NIA and GEA totals, formatted
                // like the side bar.
                Assert.Equal(floors.ToString("0.00") + "m²", SetupPropertyAreaValues.MonoPropertyAreaUIHandler.instance.netInternalAreaText.text);
                Assert.Equal(outside.ToString("0.00") + "m²", SetupPropertyAreaValues.MonoPropertyAreaUIHandler.instance.grossExternalAreaText.text);
                // The edit button opens the room-label settings panel that holds the area
                // dropdown.
                cc.newCanvas.transform.Find("EditButton(Clone)").GetComponent<APEXButton>().onClick.Invoke();
                Host.Step(2);
                // "None" followed by the layer names from the preference, in that order.
                Assert.Equal(new[] { "None", "NIA", "GIA", "GEA" }, AreaChoiceItems(cc));
                PickArea(cc, "NIA");
                // Inactive children are included so the lookup succeeds whatever the table's
                // state, and the next line asserts that it is active.
                PreviewAreaTable table = cc.aspectRationHandler.aspectRationRect.GetComponentInChildren<PreviewAreaTable>(true);
                Assert.True(table.gameObject.activeInHierarchy);
                Assert.Equal("NIA", table.transform.Find("Layer/Name").GetComponent<TMPro.TextMeshProUGUI>().text);
                Assert.Equal(floors.ToString("0.00") + "m²", table.transform.Find("Layer/Area").GetComponent<TMPro.TextMeshProUGUI>().text);
                AppRun.NoException(log);

                // Ctrl+J: an image per area layer and the area JSON, with the same numbers
                Input.SetKey(KeyCode.LeftControl, true);
                // LeftControl is already down, so this frame sees Ctrl+J.
                Input.SetKey(KeyCode.J, true);
                Host.Step(1);
                Input.SetKey(KeyCode.J, false);
                Input.SetKey(KeyCode.LeftControl, false);
                // The export gets 120 frames to write its files before anything is read.
                Host.Step(120);
                // File names are appended straight onto this path.
                string folder = ScreenshotHandler.EXPORTED_PATH;
                string[] layers = { "NIA", "GIA", "GEA" };
                foreach (string layer in layers)
                    Assert.True(System.IO.File.Exists(folder + layer + ".jpg"), layer);
                var json = SimpleJSON.JSON.Parse(System.IO.File.ReadAllText(folder + JSONExporter.AREA_FILE_NAME));
                Assert.Equal(3, json["layers"].Count);
                // The JSON's layer order is not assumed. Each entry's name is looked up in layers
                // to get its expected total, e.g. "GEA" gives index 2 and 25.08, rounded to two
                // decimals.
                for (int i = 0; i < 3; i++)
                    Assert.Equal(System.Math.Round(totals[System.Array.IndexOf(layers, (string)json["layers"][i]["name"])], 2), json["layers"][i]["total"].AsFloat, 2);
                AppRun.NoException(log);
            }
            finally
            {
                MainSystem.areaGroups.previewLayerName = null;       // the area groups outlive Host.Reset
                // Empty JSON, a cleared store, no file name and a zero loaded frame leave no
                // preference for the next test.
                MainSystem.userPrefs.GetDataFromJSONString("{}");
                MainSystem.userPrefs.Clear();
                MainSystem.userPrefs.SetFileName(null);
                MainSystem.userPrefs.prefsLoadedFrame = 0;
            }
        }, newScene: true);
    }

    // A new scene without a sketch preference: Calculate offers the default layer, where a group added by name takes
    // the room; Preview shows the property areas (none standard) and the default layer's table.
    [Fact]
    public void NewSceneWithoutPreferenceShowsACustomGroupInPreview()
    {
        AppRun.Started((cc, log) =>
        {
          try
          {
            AppRun.Room(0f, 0f, 4f, 3f);
            Toolbar bar = Toolbar.self;
            Click(bar.calculateModeButton);
            AreaSideBar side = MainSystem.area2D.sideBar;
            // With no preference loaded, the side bar offers exactly one layer, "Default", and no
            // groups.
            Assert.Equal("Default", Assert.Single(side.GetComponentsInChildren<LayerEntryView>()).layer.shownName);
            Assert.Empty(side.GetComponentsInChildren<AreaEntryView>());
            AddGroup(side, "Default", "Office");
            AreaEntryView office = Assert.Single(side.GetComponentsInChildren<AreaEntryView>());
            Click(office.toggle.gameObject);
            Host.Step(2);
            Tap(MainSystem.area2D.structure.mainCamera, new Vector3(2f, 0f, 1.5f));
            // 3.9 × 2.9 = 11.31 m², to two decimals.
            Assert.Equal(3.9f * 2.9f, office.group.totalArea, 2);

            Click(bar.previewModeButton);
            // Office is not a standard group, so the NIA property area stays at zero.
            Assert.Equal("0.00m²", SetupPropertyAreaValues.MonoPropertyAreaUIHandler.instance.netInternalAreaText.text);
            cc.newCanvas.transform.Find("EditButton(Clone)").GetComponent<APEXButton>().onClick.Invoke();
            Host.Step(2);
            PickArea(cc, "Default");
            // Called without includeInactive, so it finds the table only if picking "Default" made
            // it active.
            PreviewAreaTable table = cc.aspectRationHandler.aspectRationRect.GetComponentInChildren<PreviewAreaTable>();
            Assert.Equal((3.9f * 2.9f).ToString("0.00") + "m²", table.transform.Find("Layer/Area").GetComponent<TMPro.TextMeshProUGUI>().text);
            // The table lists the group by name under "Areas".
            Assert.Equal("Office", table.transform.Find("Areas").GetComponentInChildren<AreaEntryView>().GetShownName());
            AppRun.NoException(log);
          }
          finally { MainSystem.areaGroups.previewLayerName = null; }     // the area groups outlive Host.Reset
        }, newScene: true);
    }

    /// <summary>
    /// Picks the layer by its shown name (Single throws if no layer or more than one matches),
    /// presses AddArea, types the name into the popup and saves. There is a step after each click
    /// so the next lookup finds what the click created.
    /// </summary>
    static void AddGroup(AreaSideBar side, string layer, string name)
    {
        Click(side.GetComponentsInChildren<LayerEntryView>().Single(l => l.layer.shownName == layer).toggle.gameObject);
        Host.Step(2);
        Click(side.transform.Find("AddArea").gameObject);
        Host.Step(2);
        // Takes whichever CreateNewView exists, so only one popup should be open at this point.
        CreateNewView popup = Object.FindObjectOfType<CreateNewView>();
        TMPro.TMP_InputField field = popup.transform.Find("Field").GetComponent<TMPro.TMP_InputField>();
        Type(field, name);
        // Confirms the typed text reached the displayed component before Save reads it.
        Assert.Equal(name, field.textComponent.text);
        Click(popup.transform.Find("Save").gameObject);
        Host.Step(2);
    }

    /// <summary>
    /// Opens the area dropdown with one left click, reads the text of its list items in hierarchy
    /// order, then clicks again and steps a frame to close it before returning.
    /// </summary>
    static string[] AreaChoiceItems(CameraController cc)
    {
        APEXDropdown choice = AreaChoice(cc);
        choice.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        string[] items = choice.transform.Find("Dropdown List").GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
        choice.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        Host.Step(1);
        return items;
    }

    // The room-label panel's "Show Area Calculation" dropdown, opened and the layer's item clicked
    static void PickArea(CameraController cc, string layer)
    {
        APEXDropdown choice = AreaChoice(cc);
        choice.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        // Invokes the one list button whose label equals the layer name. The three following
        // frames let Preview build the table.
        choice.transform.Find("Dropdown List").GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == layer).onClick.Invoke();
        Host.Step(3);
    }

    /// <summary>
    /// Searches every dropdown in the room-label panel, including inactive ones, for the one whose
    /// parent also holds a Text reading "Show Area Calculation". Single throws if there is none or
    /// more than one.
    /// </summary>
    static APEXDropdown AreaChoice(CameraController cc) => cc.newCanvas.transform.Find("RoomlabelSettingPanel").GetComponentsInChildren<APEXDropdown>(true)
        .Single(d => d.transform.parent.GetComponentsInChildren<Text>(true).Any(t => t.text == "Show Area Calculation"));

}
