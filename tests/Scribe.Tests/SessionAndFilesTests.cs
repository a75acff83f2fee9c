using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;
using SceneOptionData = SceneFilesBrowseView.SceneOptionData;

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
        InDataFolder(data =>
        {
            argsField.SetValue(null, new[] { "scribe", "-source=" + data + "/in.apex3d", "-output=" + data + "/out", "-sketchID=42", "-width=800", "-height=600" });
            bool walkthrough = false;
            Host.RegisterScene("Walkthrough", () => walkthrough = true);
            GameObject go = new GameObject("SplashScene");
            go.AddComponent<SplashScene>().expiryController = new ExpiryController();
            Host.Step(2);
            CommandLineHandler cl = CommandLineHandler.instance;
            Assert.True(walkthrough);
            Assert.True(cl.hasCommanLineParameter);
            Assert.Equal(data + "/in.apex3d", cl.sourcePath);
            Assert.Equal(data + "/out", cl.outputPath);
            Assert.Equal("42", cl.sketchID);
            Assert.Equal(800, Screen.width);
            Assert.Equal(600, cl.defaultHeight);
        }, () => argsField.SetValue(null, oldArgs));
    }

    // J2: an offline login with the credentials kept in the settings DB gives the user's session.
    [Fact]
    public void OfflineLoginWithKnownUserSucceeds()
    {
        InWalkthrough(() =>
        {
            KeepUser(7, "ann", "pw", DateTime.UtcNow.AddDays(-1));
            var events = new LoginEvents();
            LoginAPI api = MainSystem.login.API;
            api.SetListener(events);
            api.Login(new UserSession("ann", "pw"));
            Host.Step(10);
            Assert.True(events.success);
            Assert.Equal(7, api.currentSession.userid);
            Assert.True(api.isActiveSession);
            Assert.EndsWith("/Users/7", MainSystem.login.userPath);
        });
    }

    // J2 rules: a wrong password is refused; an offline login 7 days or more after the last online one is blocked.
    [Fact]
    public void LoginRefusesWrongPasswordAndExpiredOfflineLogin()
    {
        InWalkthrough(() =>
        {
            LoginAPI api = MainSystem.login.API;
            Assert.False(api.IsLoginExpired(new ScribePortalUser { LastLoginDate = Stamp(DateTime.UtcNow.AddDays(-6)) }));
            Assert.True(api.IsLoginExpired(new ScribePortalUser { LastLoginDate = Stamp(DateTime.UtcNow.AddDays(-8)) }));

            KeepUser(7, "ann", "pw", DateTime.UtcNow.AddDays(-1));
            var events = new LoginEvents();
            api.SetListener(events);
            api.Login(new UserSession("ann", "nope"));
            Host.Step(10);
            Assert.Equal("Wrong username or password", events.error);

            KeepUser(8, "bob", "pw", DateTime.UtcNow.AddDays(-8));
            events = new LoginEvents();
            api.SetListener(events);
            api.Login(new UserSession("bob", "pw"));
            Host.Step(10);
            Assert.False(events.success);
            Assert.Equal("", events.error);
            Assert.True(PopupUtility.instance.isShown);
        });
    }

    // J3: the sketch preference is read from persistentDataPath, and the recent room names survive UserData.json.
    [Fact]
    public void PreferenceProfileLoadsAndUserDataRoundTrips()
    {
        bool oldStartupLogin = MainSystem.isStartupLogin;
        InWalkthrough(() =>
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
        }, () =>
        {
            MainSystem.isStartupLogin = oldStartupLogin;
            ClearPreference();
            SelectRoomTypeDelegatesHandler.SetRecentRoomNameList(new string[0]);
            SelectRoomTypeDelegatesHandler.recentRoomNameDictionary.Clear();
        });
    }

    // J4: the user settings tree is kept in PlayerPrefs "UserSetting" and read back into a new tree at the next start.
    // (SettingsController.Initialize/ApplyUserSettings can't run here: Resources "UI/SettingsCanvas" is not in Resources/.)
    [Fact]
    public void UserSettingIsKept()
    {
        InDataFolder(data =>
        {
            VariableGroup settings = VariableGroup.CreateUserSettingInstance(true);
            settings.LoadData("UserSetting");
            settings.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue = 1.7f;
            settings.GetDataNode<IntNode>("DECIMAL_PLACES").IntValue = 3;
            settings.SaveData("UserSetting");
            PlayerPrefs.Save();
            VariableGroup next = VariableGroup.CreateUserSettingInstance(true);
            next.LoadData("UserSetting");
            Assert.Equal(1.7f, next.GetDataNode<FloatNode>("CUT_WALL_HEIGHT").FloatValue);
            Assert.Equal(3, next.GetDataNode<IntNode>("DECIMAL_PLACES").IntValue);
            Assert.Equal(UITheme.HEAD_HEIGHT_VAR_KEY.value, next.GetDataNode<FloatNode>("HEAD_HEIGHT").FloatValue);
        });
    }

    // J5: the local scene list: loadable files only, .apex3d trimmed, names unescaped, sorted, auto-saves filtered.
    [Fact]
    public void LocalSceneListIsSortedAndFiltered()
    {
        InDataFolder(data =>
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

    // J6: a saved scene file is read back into a freshly started Walkthrough: the building and the scene's name.
    // (LoadSceneCB/DownloadFile stop here before reading: FinishLoadingScene closes the scene browser, whose
    // Resources UI/LoadScenePopup is absent; so the test runs FinishLoadingScene's reading: ReadVersion, Read(Full).)
    [Fact]
    public void SavedSceneLoadsBack()
    {
        InWalkthrough(() =>
        {
            Rectangle(0, 4, 3);
            Host.Step(3);
            string path = CameraController.self.GetSceneFile("house");
            Assert.True(CameraController.self.SaveScene(path));

            StartWalkthrough();
            Assert.Empty(Walls());
            ApexFormat io = new ApexFormat(Vector3.zero);
            Assert.True(io.StartLoad(path));
            Assert.True(io.ReadVersion());
            io.Read(ReadType.Full, new List<string>());   // false here: PostSceneLoad stops at the absent settings popup
            io.Close();
            Host.Step(3);
            Assert.Equal(4, Walls().Count);
            Assert.Single(Rooms());
            Assert.Equal("house", CameraController.self.sceneName);
        });
    }

    // J7: saving writes the named .apex3d in Scenes and clears the modified flag.
    [Fact]
    public void SaveWritesSceneAndClearsModified()
    {
        InWalkthrough(() =>
        {
            Rectangle(0, 4, 3);
            Host.Step(3);
            SceneModified.Set();
            CameraController.self.saveSceneController.SaveBlankScene("plan");
            Host.Step(2);
            Assert.True(File.Exists(CameraController.GetScenesFolder() + "/plan.apex3d"));
            Assert.False(SceneModified.isModified);
        });
    }

    // J7 rules: with the profile's alerts on, the save waits behind a popup naming duplicate and unreachable rooms.
    [Fact]
    public void PreSaveAlertsNameDuplicateAndInaccessibleRooms()
    {
        InWalkthrough(() =>
        {
            MainSystem.userPrefs.GetDataFromJSONString("{\"GlobalSetting\":[{\"DuplicateRoomNameAlert\":\"Yes\",\"InaccessibleRoomAlert\":\"Yes\"}]}");
            Rectangle(0, 4, 3);
            Rectangle(10, 4, 3);
            Host.Step(3);
            List<ArchRoom> rooms = Rooms();
            Assert.Equal(2, rooms.Count);
            foreach (ArchRoom r in rooms)
                r.SetRoomName("Bedroom", false, false);
            bool saved = false;
            CameraController.self.saveSceneController.CheckAlerts(() => saved = true);
            QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection": the alerts wait behind it
            Host.Step(60);
            Assert.False(saved);
            string text = string.Join("|", PopupUtility.instance.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text));
            Assert.Contains("Your scene has the following alerts:", text);
            Assert.Contains(" * 2 rooms have a duplicate name, eg Bedroom", text);
            Assert.Contains(" * 2 rooms are inaccessible, eg ", text);
        }, ClearPreference);
    }

    // J8: the token stream: a group is skipped whole (nested groups included), the data around it reads back.
    [Fact]
    public void ScribeStreamSkipsWholeGroups()
    {
        InWalkthrough(() =>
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
        InDataFolder(data =>
        {
            var db = new ScribeLocalDBHandler(7);
            Assert.False(db.CheckUserDatabase());
            db.PrepareUserDatabase(new List<ScribeSketch>(), new List<ScribeProfile>());
            Assert.True(db.CheckUserDatabase());
            Assert.True(Directory.Exists(data + "/Users/7/Sketches"));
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
        InWalkthrough(() =>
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
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(CameraController.GetScenesFolder() + "/s.apex3d"));
        }, () => PortalHandler.PORTAL_USERID = oldUser);
    }

    // J11: quitting with unsaved changes is refused with the "Hold on!" popup; once clear, the quit goes through
    // and the scene is kept as Default.apex3d.
    [Fact]
    public void QuitWithChangesAsksFirstThenKeepsDefaultScene()
    {
        bool oldStartupLogin = MainSystem.isStartupLogin;
        InWalkthrough(() =>
        {
            MainSystem.isStartupLogin = false;
            MainSystem.userDataPrefs.LoadUserDataJSON();   // where UserData.json goes on quit
            Rectangle(0, 4, 3);
            Host.Step(3);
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
        }, () =>
        {
            MainSystem.isStartupLogin = oldStartupLogin;
            FullScreenModeButtons.quitConfirmation = false;
            FullScreenModeButtons.isModified = false;
            UnitConversionController.applicationIsQuitting = false;    // set by SettingsController.OnApplicationQuit
        });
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

    static void Rectangle(float x, float w, float d)
    {
        Vector3[] c = { new Vector3(x, 0, 0), new Vector3(x + w, 0, 0), new Vector3(x + w, 0, d), new Vector3(x, 0, d) };
        for (int i = 0; i < 4; i++)
            Wall.CreateWall(c[i], c[(i + 1) % 4], 0.2f, 2.4f, null, 7, 0.1f, -1);
    }

    static List<Wall> Walls()
    {
        var walls = new List<Wall>();
        for (Wall w = Wall.ForEachWall(null); w != null; w = Wall.ForEachWall(w))
            walls.Add(w);
        return walls;
    }

    static List<ArchRoom> Rooms()
    {
        var rooms = new List<ArchRoom>();
        for (ArchRoom r = CameraController.self.ForEachRoom(null); r != null; r = CameraController.self.ForEachRoom(r))
            rooms.Add(r);
        return rooms;
    }

    // Runs check in the Walkthrough scene as example/ builds it, in a fresh data folder.
    static void InWalkthrough(Action check, Action restore = null)
    {
        InDataFolder(data =>
        {
            StartWalkthrough();
            check();
        }, restore);
    }

    // Loads the Walkthrough scene as example/ builds it, with what the scene's serialized fields and assets would give
    // and what StartNewScene does (its DeleteBuilding and ApplyUserSettings stop at the settings popup, Resources
    // UI/SettingsCanvas, absent here), as BuildingModelTests does.
    static void StartWalkthrough()
    {
        Host.Reset();
        Scenes.Register();
        SceneManager.LoadScene(Scenes.Walkthrough);
        Host.Step(2);
        ReadIFC.self.skirtingAsset = new TextAsset("") { name = "Skirting" };
        ReadIFC.self.corniceAsset = new TextAsset("") { name = "Cornice" };
        GameObject floor = new GameObject("Floor", typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        floor.transform.SetParent(ReadIFC.self.roomPrefab.transform, false);
        ReadIFC.self.roomPrefab.GetComponent<ArchRoom>().floorObj = floor;
        CameraController.self.headCapsule = new GameObject("HeadCapsule").AddComponent<HeadCapsule>();
        SettingsController settings = CameraController.self.settings;
        try { settings.Initialize(); } catch (Exception) { }
        settings.ApplyWallThicknessSettings();
        WallVec.wallSidesHaveBeenSet = true;
        Storey.ClearList();
        CameraController.self.currentStorey = Storey.newStorey;
        Host.Step(1);
    }

    // Runs body after Host.Reset() with SCRIBE_PERSISTENT_DATA_PATH on a new temp folder; undoes both after.
    static void InDataFolder(Action<string> body, Action restore = null, [CallerFilePath] string here = "")
    {
        Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "../../Resources")));
        AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
        string data = Path.Combine(Path.GetTempPath(), "scribe-session-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        string oldData = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
        Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", data);
        try
        {
            Host.Reset();
            body(data);
        }
        finally
        {
            Host.Reset();
            SceneModified.Clear();
            SceneModified.ClearAutoSave();
            restore?.Invoke();
            Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", oldData);
            try { Directory.Delete(data, true); } catch (IOException) { }
        }
    }
}
