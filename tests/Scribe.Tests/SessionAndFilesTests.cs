using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using SceneOptionData = SceneFilesBrowseView.SceneOptionData;
using static AppRun;

// JOBS.md A (session, preferences, settings: J1-J4) and B (scene files: J5-J11).
[Collection("Host")]
public class SessionAndFilesTests
{
    // J1: the command line of a batch export is parsed and the splash scene goes straight to Walkthrough.
    [Fact]
    public void CommandLineBatchGoesToWalkthroughWithItsArguments()
    {
        FieldInfo argsField = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
        string[] oldArgs = Environment.GetCommandLineArgs();
        string dir = Path.GetTempPath();
        argsField.SetValue(null, new[] { "scribe", "-source=" + dir + "in.apex3d", "-output=" + dir + "out", "-sketchID=42", "-width=800", "-height=600" });
        try
        {
            AppRun.Started((cc, log) =>
            {
                CommandLineHandler cl = CommandLineHandler.instance;
                Assert.Equal(Scenes.Walkthrough, SceneManager.GetActiveScene().name);
                Assert.True(cl.hasCommanLineParameter);
                Assert.Equal(dir + "in.apex3d", cl.sourcePath);
                Assert.Equal(dir + "out", cl.outputPath);
                Assert.Equal("42", cl.sketchID);
                Assert.Equal(800, Screen.width);
                Assert.Equal(600, cl.defaultHeight);
            });
        }
        finally { argsField.SetValue(null, oldArgs); }
    }

    // J2: an offline login with the credentials kept in the settings DB gives the user's session; a wrong password is
    // refused; an offline login 7 days or more after the last online one is blocked.
    [Fact]
    public void OfflineLoginChecksPasswordAndLastOnlineLogin()
    {
        AppRun.Started((cc, log) =>
        {
            LoginAPI api = MainSystem.login.API;
            Assert.False(api.IsLoginExpired(new ScribePortalUser { LastLoginDate = Stamp(DateTime.UtcNow.AddDays(-6)) }));
            Assert.True(api.IsLoginExpired(new ScribePortalUser { LastLoginDate = Stamp(DateTime.UtcNow.AddDays(-8)) }));
            KeepUser(7, "ann", "pw", DateTime.UtcNow.AddDays(-1));
            KeepUser(8, "bob", "pw", DateTime.UtcNow.AddDays(-8));

            Assert.Equal("Wrong username or password", Login("ann", "nope").error);
            Assert.False(api.isActiveSession);      // the refused account is not the session
            LoginEvents blocked = Login("bob", "pw");
            Assert.False(blocked.success);
            Assert.Equal("", blocked.error);
            Assert.True(PopupUtility.instance.isShown);
            Assert.Null(UnityEngine.Object.FindObjectOfType<LoadingUtility>());     // the spinner is gone

            Assert.True(Login("ann", "pw").success);
            Assert.Equal(7, api.currentSession.userid);
            Assert.True(api.isActiveSession);
            Assert.EndsWith("/Users/7", MainSystem.login.userPath);
        });
    }

    static LoginEvents Login(string name, string password)
    {
        var events = new LoginEvents();
        MainSystem.login.API.SetListener(events);
        MainSystem.login.API.Login(new UserSession(name, password));
        Host.Step(10);
        return events;
    }

    // J3: the sketch preference is read from persistentDataPath, and the recent room names survive UserData.json.
    [Fact]
    public void PreferenceProfileLoadsAndUserDataRoundTrips()
    {
        bool oldStartupLogin = MainSystem.isStartupLogin;
        try
        {
            AppRun.Started((cc, log) =>
            {
                MainSystem.isStartupLogin = false;
                File.WriteAllText(Application.persistentDataPath + "/SketchPreference.json",
                    "{\"GlobalSetting\":[{\"FloorMaterial\":\"Tiles 1\",\"MVASketch\":\"Yes\",\"MVAWalk\":\"No\",\"DuplicateRoomNameAlert\":\"Yes\",\"metres\":\"No\"}],"
                    + "\"RoomTypes\":[{\"RoomTypeName\":\"Kitchen\"},{\"Name\":\"Bedroom\"}],"
                    + "\"MeasurementTypes\":[{\"TypeName\":\"NIA\"}],"
                    + "\"AreaTypes\":[{\"AreaName\":\"Living\",\"MeasurementType\":\"NIA\",\"OrderId\":\"3\"}]}");
                UserPreference prefs = MainSystem.userPrefs;
                prefs.LoadJSON();
                Assert.Equal(new[] { "Kitchen", "Bedroom" }, prefs.roomTypes.Select(r => r.name));
                Assert.Equal("Living", prefs.areaTypes.Single().model.areaName);
                Assert.Equal(3, prefs.areaTypes.Single().model.orderId);
                Assert.Equal("NIA", prefs.areaTypes.Single().measurement.data.name);
                Assert.Equal("Floor tiles1", prefs.defaultFloorMaterial);
                Assert.True(prefs.isSketchModeAccessible);
                Assert.False(prefs.isWalkModeAccessible);
                Assert.True(prefs.duplicateRoomNameAlert);
                Assert.False(prefs.isMetric);

                UserDataPreference userData = MainSystem.userDataPrefs;
                userData.LoadUserDataJSON();
                SelectRoomTypeDelegatesHandler.SetRecentRoomNameList(new[] { "Den", "Study" });
                userData.SaveUserDataJSON();
                SelectRoomTypeDelegatesHandler.SetRecentRoomNameList(new string[0]);
                SelectRoomTypeDelegatesHandler.recentRoomNameDictionary.Clear();
                userData.LoadUserDataJSON();
                SelectRoomTypeDelegatesHandler.LoadLocalRecentRoomName();
                Assert.Equal(new[] { "Den", "Study" }, SelectRoomTypeDelegatesHandler.recentRoomNameList);
                string json = File.ReadAllText(Application.persistentDataPath + "/UserData.json");
                Assert.Contains("\"RecentRoomName\"", json);
                Assert.Contains("\"AttributeSettings\"", json);
            });
        }
        finally
        {
            MainSystem.isStartupLogin = oldStartupLogin;
            ClearPreference();
            SelectRoomTypeDelegatesHandler.SetRecentRoomNameList(new string[0]);
            SelectRoomTypeDelegatesHandler.recentRoomNameDictionary.Clear();
        }
    }

    // J4: the user settings are kept in PlayerPrefs "UserSetting": a value kept by an earlier run is read and applied
    // by ApplyUserSettings (as after the login); a change applied from the panel is kept for the next start.
    [Fact]
    public void UserSettingIsKeptAndApplied()
    {
        AppRun.Started((cc, log) =>
        {
            VariableGroup earlier = VariableGroup.CreateUserSettingInstance(true);
            earlier.LoadData("UserSetting");
            earlier.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue = 1.7f;
            earlier.GetDataNode<IntNode>("DECIMAL_PLACES").IntValue = 3;
            earlier.SaveData("UserSetting");
            PlayerPrefs.Save();

            cc.ApplyUserSettings();
            VariableGroup settings = cc.settings.variableGroup;
            Assert.Equal(1.7f, settings.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue);
            Assert.Equal(3, settings.GetDataNode<IntNode>("DECIMAL_PLACES").IntValue);
            Assert.Equal(UITheme.HEAD_HEIGHT_VAR_KEY.value, settings.GetDataNode<FloatNode>("HEAD_HEIGHT").FloatValue);
            Assert.Equal(1.7f, Wall.cutHeight, 3);

            settings.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue = 1.2f;
            cc.settings.ApplySettingsChanges();     // the panel closed
            Assert.Equal(1.2f, Wall.cutHeight, 3);
            VariableGroup next = VariableGroup.CreateUserSettingInstance(true);
            next.LoadData("UserSetting");
            Assert.Equal(1.2f, next.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue);
            AppRun.NoException(log);
        });
    }

    // J5: the local scene list: loadable files only, .apex3d trimmed, names unescaped, sorted, auto-saves filtered.
    [Fact]
    public void LocalSceneListIsSortedAndFiltered()
    {
        AppRun.Started((cc, log) =>
        {
            string scenes = CameraController.GetScenesFolder();
            DateTime t = DateTime.Now.AddHours(-3);
            foreach (string f in new[] { "b.apex3d", "a auto-save 1.apex3d", "c.mdl", "notes.txt", "My%20House.apex3d" })
            {
                File.WriteAllText(scenes + "/" + f, "x");
                File.SetLastWriteTime(scenes + "/" + f, t = t.AddMinutes(10));
            }
            List<SceneOptionData> byName = SceneFileHelper.GetLocalSavedSceneFiles(SceneSortOrder.Name);
            Assert.Equal(new[] { "a auto-save 1", "b", "c.mdl", "My House" }, byName.Select(o => o.mainName));
            List<SceneOptionData> recent = SceneFileHelper.GetLocalSavedSceneFiles(SceneSortOrder.Recent);
            Assert.Equal(new[] { "My House", "c.mdl", "a auto-save 1", "b" }, recent.Select(o => o.mainName));
            Assert.Equal(new[] { "a auto-save 1" }, SceneFileHelper.FilterSceneSaveList(byName, true).Select(o => o.mainName));
            Assert.Equal(3, SceneFileHelper.FilterSceneSaveList(byName, false).Count);
            Assert.Equal(new[] { "My House" }, SceneFileHelper.FilterSceneList(byName, "house").Select(o => o.mainName));
        });
    }

    // J6: a saved scene file is read back after a new scene: the building and the scene's name.
    // (LoadSceneCB/DownloadFile stop here before reading: FinishLoadingScene closes the scene browser, whose
    // Resources UI/LoadScenePopup is absent; so the test runs FinishLoadingScene's reading: ReadVersion, Read(Full).
    // Its PostSceneLoad logs an exception: the area plan's Resources AreaModule/Legends is absent too.)
    [Fact]
    public void SavedSceneLoadsBack()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0, 0, 4, 3);
            Wall north = Walls().First(w => w.startPt.z > 2f && w.endPt.z > 2f);
            Vector3 windowStart = OpeningsCatalogueTests.Insert(cc, north, POType.WINDOW, "!res-windows/window").GetWorldStartPt();
            string path = cc.GetSceneFile("house");
            Assert.True(cc.SaveScene(path));

            cc.StartNewScene();
            Host.Step(5);
            Assert.Empty(Walls());
            ApexFormat io = new ApexFormat(Vector3.zero);
            Assert.True(io.StartLoad(path));
            Assert.True(io.ReadVersion());
            Assert.True(io.Read(ReadType.Full, new List<string>()));
            io.Close();
            Host.Step(3);
            Assert.Equal(4, Walls().Count);
            Assert.Single(Rooms());
            Assert.InRange(Vector3.Distance(windowStart, Walls().SelectMany(w => w.openings).Single().GetWorldStartPt()), 0f, 0.001f);   // the window where it was saved
            Assert.Equal("house", cc.sceneName);
        }, newScene: true);
    }

    // J7: saving writes the named .apex3d in Scenes and clears the modified flag.
    [Fact]
    public void SaveWritesSceneAndClearsModified()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0, 0, 4, 3);
            SceneModified.Set();
            cc.saveSceneController.SaveBlankScene("plan");
            Host.Step(2);
            Assert.True(File.Exists(CameraController.GetScenesFolder() + "/plan.apex3d"));
            Assert.False(SceneModified.isModified);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J7 rules: with the profile's alerts on, the save waits behind a popup naming duplicate and unreachable rooms.
    [Fact]
    public void PreSaveAlertsNameDuplicateAndInaccessibleRooms()
    {
        try
        {
            AppRun.Started((cc, log) =>
            {
                MainSystem.userPrefs.GetDataFromJSONString("{\"GlobalSetting\":[{\"DuplicateRoomNameAlert\":\"Yes\",\"InaccessibleRoomAlert\":\"Yes\"}]}");
                AppRun.Room(0, 0, 4, 3);
                AppRun.Room(10, 0, 4, 3);
                List<ArchRoom> rooms = Rooms();
                Assert.Equal(2, rooms.Count);
                foreach (ArchRoom r in rooms)
                    r.SetRoomName("Bedroom", false, false);
                bool saved = false;
                cc.saveSceneController.CheckAlerts(() => saved = true);
                QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection": the alerts wait behind it
                Host.Step(60);
                Assert.False(saved);
                string text = string.Join("|", PopupUtility.instance.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text));
                Assert.Contains("Your scene has the following alerts:", text);
                Assert.Contains(" * 2 rooms have a duplicate name, eg Bedroom", text);
                Assert.Contains(" * 2 rooms are inaccessible, eg ", text);
                AppRun.NoException(log);
        }, newScene: true);
        }
        finally
        {
            ClearPreference();
        }
    }

    // J8: the token stream: a group is skipped whole (nested groups included), the data around it reads back.
    [Fact]
    public void ScribeStreamSkipsWholeGroups()
    {
        AppRun.Started((cc, log) =>
        {
            ApexFormat w = new ApexFormat(Vector3.zero);
            Assert.True(w.StartSave());
            w.WriteString("before");
            w.WriteGroupStart(Token.CurrentRoom, null);
            w.WriteInt(5);
            w.WriteGroupStart(Token.CurrentWallSideIndex, null, 2);
            w.WriteVector3(new Vector3(1, 2, 3));
            w.WriteGroupEnd(Token.CurrentWallSideIndex);
            w.WriteFloat(2.5f);
            w.WriteGroupEnd(Token.CurrentRoom);
            w.WriteString("after");
            byte[] bytes = w.Close();

            ApexFormat r = new ApexFormat(Vector3.zero);
            Assert.True(r.StartLoad(ref bytes));
            Assert.Equal("before", r.ReadString());
            Token token = (Token)r.ReadToken();
            Assert.Equal(Token.CurrentRoom, token);
            r.ReadGroupStart(token);
            r.SkipGroup();
            r.ReadGroupEnd();
            Assert.Equal("after", r.ReadString());
            Assert.True(r.IsEndOfStream());
            r.Close();
        });
    }

    // J9: the user's local sketch DB: created, a saved sketch listed as new, saving it again updates the same row.
    [Fact]
    public void LocalUserDatabaseKeepsSavedSketches()
    {
        AppRun.Started((cc, log) =>
        {
            var db = new ScribeLocalDBHandler(7);
            Assert.False(db.CheckUserDatabase());
            db.PrepareUserDatabase(new List<ScribeSketch>(), new List<ScribeProfile>());
            Assert.True(db.CheckUserDatabase());
            Assert.True(Directory.Exists(Application.persistentDataPath + "/Users/7/Sketches"));
            ScribeSketch saved = db.SaveUserSketch("a.apex3d");
            Assert.NotNull(saved);
            Assert.Equal("a.apex3d", db.GetUserNewSketches().Single().FileName);
            Assert.NotNull(db.SaveUserSketch("a.apex3d"));
            Assert.Equal(new[] { "a.apex3d" }, db.GetUserSketches().Select(s => s.FileName));
        });
    }

    // J10: the portal user's sketch URLs; a base64 sketch from the page is written in Scenes, a "../" name is refused.
    // (ReceivedPortalUser* can't run here: it opens the scene browser, Resources UI/LoadScenePopup, absent.)
    [Fact]
    public void PortalUrlsAndBase64SketchStayInScenes()
    {
        string oldUser = PortalHandler.PORTAL_USERID;
        try
        {
            AppRun.Started((cc, log) =>
            {
                PortalHandler portal = PortalHandler.instance;
                PortalHandler.PORTAL_USERID = "12";
                string site = portal.GetPortalWebsiteURL(portal.releaseType);
                Assert.Equal(site + "12/Sketches/a.apex3d",
                    PortalHandler.GetFileNameFromPortalUser(Application.persistentDataPath + "/Scenes/a.apex3d", false));
                Assert.Equal(site + "12/Revisions/a/a 1.apex3d", PortalHandler.GetFileNameFromPortalUser("a 1.apex3d", true, "a"));
                Assert.Equal(site + "12/SketchPreference.json", portal.GetSketchPrefAPIURL());

                string b64 = Convert.ToBase64String(new byte[] { 1, 2, 3 });
                portal.OpenSketchFileBase64("{\"Filename\":\"../evil.apex3d\",\"Base64\":\"" + b64 + "\"}");
                Assert.False(File.Exists(Application.persistentDataPath + "/evil.apex3d"));
                portal.OpenSketchFileBase64("{\"Filename\":\"s.apex3d\",\"Base64\":\"" + b64 + "\"}");
                // the 3 decoded bytes (the app opens the file, unshared, to load it: only its size can be read)
                Assert.Equal(3, new FileInfo(CameraController.GetScenesFolder() + "/s.apex3d").Length);
            });
        }
        finally
        {
            PortalHandler.PORTAL_USERID = oldUser;
        }
    }

    // J11: quitting with unsaved changes is refused with the "Hold on!" popup; once clear, the quit goes through
    // and the scene is kept as Default.apex3d.
    [Fact]
    public void QuitWithChangesAsksFirstThenKeepsDefaultScene()
    {
        bool oldStartupLogin = MainSystem.isStartupLogin;
        try
        {
            AppRun.Started((cc, log) =>
            {
                MainSystem.isStartupLogin = false;
                MainSystem.userDataPrefs.LoadUserDataJSON();   // where UserData.json goes on quit
                AppRun.Room(0, 0, 4, 3);
                SceneModified.Set();
                Application.Quit();
                Assert.False(Host.quitRequested);
                Assert.True(PopupUtility.instance.isShown);
                Assert.False(File.Exists(CameraController.GetDefaultSceneFile()));

                SceneModified.Clear();
                Application.Quit();
                Assert.True(Host.quitRequested);
                Assert.True(File.Exists(CameraController.GetDefaultSceneFile()));
                Assert.True(File.Exists(Application.persistentDataPath + "/UserData.json"));
                AppRun.NoException(log);
        }, newScene: true);
        }
        finally
        {
            MainSystem.isStartupLogin = oldStartupLogin;
            FullScreenModeButtons.quitConfirmation = false;
            FullScreenModeButtons.isModified = false;
            UnitConversionController.applicationIsQuitting = false;    // set by SettingsController.OnApplicationQuit
        }
    }

    // ---- helpers ----

    sealed class LoginEvents : LoginAPI.IEvent
    {
        public bool success;
        public string error;
        public void OnInvalidConnection() { }
        public void OnLoginSuccess() { success = true; }
        public void OnLoginError(string message, bool showNotif = false) { error = message; }
        public void OnLogoutSuccess() { }
    }

    static void ClearPreference()
    {
        MainSystem.userPrefs.Clear();
        MainSystem.userPrefs.SetFileName(null);
        MainSystem.userPrefs.prefsLoadedFrame = 0;
    }

    static string Stamp(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss.000"); }

    static void KeepUser(int id, string name, string password, DateTime lastLogin)
    {
        new ScribeUserDBHandler().SaveEditNewPortalUser(new ScribePortalUser
        {
            ID = id, Username = name, Password = ScribeDataHelper.SimpleEncrypt(password), LastLoginDate = Stamp(lastLogin),
        });
    }

    static List<ArchRoom> Rooms()
    {
        var rooms = new List<ArchRoom>();
        for (ArchRoom r = CameraController.self.ForEachRoom(null); r != null; r = CameraController.self.ForEachRoom(r))
            rooms.Add(r);
        return rooms;
    }
}
