using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The settings panel's values typed in feet, and the quit of the offline first run.
[Collection("Host")]
public class SettingsUnitsTests
{
    // J4: as a guest, Settings > Advanced Setting, unit Feet: a cut height beyond the metre clamp, an indoor wall
    // thickness and a min. room area typed in their fields apply in feet on close, the fields show feet, and the
    // next start shows and applies the same values.
    [Fact]
    public void LengthsAndAreaTypedInFeetApplyOnCloseAndAtTheNextStart()
    {
        // minSignificantRoomArea is static and outlives this app run; it is restored in finally
        // even when an assert fails.
        float oldMinArea = ArchRoom.minSignificantRoomArea;
        try
        {
            using (ServerRun server = ServerRun.Start())
                AppRun.Started((cc, log) =>
                {
                    LoginTests.AsGuest();
                    SettingsPopup panel = LoginTests.OpenAdvancedSettings();
                    LoginTests.SettingView(panel, "Unit of Measurement").GetComponentInChildren<Dropdown>().value = 3;     // Feet (ft)
                    // 4 ft is 4 × 0.3048 = 1.2192 m, which is above a 1 m clamp.
                    LoginTests.Type(Field(panel, "Cut Wall Height"), "4");
                    LoginTests.Type(Field(panel, "Indoor wall thickness"), "0.5");
                    LoginTests.Type(Field(panel, "Min. Room Area"), "3.5");
                    // The fields must already show feet before the panel closes.
                    Shown(panel);
                    LoginTests.CloseSettings(panel);
                    // The values are checked only after the close, which is when they apply.
                    Applied();

                    // After the restart, the same values must come back from what was kept, not
                    // from this run's memory.
                    LoginTests.Restart();
                    LoginTests.AsGuest();
                    Applied();
                    Shown(LoginTests.OpenAdvancedSettings());
                    AppRun.NoException(log);
                });
        }
        finally
        {
            // The statics this test sets are put back so later tests in the "Host" collection
            // start from a 1 m cut height.
            Wall.SetCutHeight(1f);
            ArchRoom.minSignificantRoomArea = oldMinArea;
        }
    }

    // J2, J11: the offline first run (the README's start without the server): "No Internet Connection"'s own OK
    // quits the app, and the quit keeps the default scene and logs no error.
    [Fact]
    public void OfflineFirstRunsOkQuitsWithoutAnError()
    {
        try
        {
            AppRun.Started((cc, log) =>
            {
                Assert.Contains(PopupUtility.instance.GetComponentsInChildren<Text>(), t => t.text == "No Internet Connection");
                // Only the log written after the OK click is searched for errors; anything logged
                // during start-up is left out.
                int before = log.ToString().Length;
                SceneFilesTests.ClickText(PopupUtility.instance, "OK");
                Assert.True(Host.quitRequested);
                Assert.DoesNotContain("[Error]", log.ToString().Substring(before));
                Assert.True(System.IO.File.Exists(CameraController.GetDefaultSceneFile()));     // the scene the quit keeps
                AppRun.NoException(log);
            }, offlineModal: true);
        }
        finally
        {
            // The quit leaves these statics set, and the next test in the shared host would
            // inherit them.
            FullScreenModeButtons.quitConfirmation = false;
            UnitConversionController.applicationIsQuitting = false;    // set by SettingsController.OnApplicationQuit
        }
    }

    static InputField Field(SettingsPopup panel, string name)
    {
        return LoginTests.SettingView(panel, name).GetComponentInChildren<InputField>();
    }

    static void Shown(SettingsPopup panel)
    {
        Assert.Equal("4ft", Field(panel, "Cut Wall Height").text);
        Assert.Equal("0.5ft", Field(panel, "Indoor wall thickness").text);
        Assert.Equal("3.5ft²", Field(panel, "Min. Room Area").text);
    }

    static void Applied()
    {
        // 4 ft = 1.2192 m, 0.5 ft = 0.1524 m, and 3.5 ft² = 3.5 × 0.3048² ≈ 0.3252 m², each
        // compared to 4 decimals.
        Assert.Equal(4 * 0.3048f, Wall.cutHeight, 4);
        Assert.Equal(0.5f * 0.3048f, CameraController.self.innerWallThickness, 4);
        Assert.Equal(3.5f * 0.3048f * 0.3048f, ArchRoom.minSignificantRoomArea, 4);
    }
}
