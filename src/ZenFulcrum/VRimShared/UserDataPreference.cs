/*
 * Reads and writes a per-user UserData.json holding recent room names, recent room notes and
 * per-file attribute settings (disclaimer, logo and watermark layout). LoadUserDataJSON picks the
 * folder, creates the file through SaveUserDataJSON if it is missing, parses it and hands each
 * section to the recent-room handler, the scene notes and an in-memory dictionary of
 * SettingsAttributeData keyed by file name. SaveUserDataJSON goes the other way: it collects those
 * sources, rebuilds the three top-level arrays in one shared JSON object and writes it out. The
 * JSON keys and "x:y" / "Yes"/"No" encodings used by the save methods must match what the load
 * methods expect.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class UserDataPreference {
    /// <summary>
    /// Settings for one file: disclaimer text, position and visibility, the visibility of three
    /// logos and a watermark, and a transform per image ID.
    /// </summary>
    public class SettingsAttributeData {
        private SimpleJSON.JSONNode _jsonNode;

        public bool saveAttributeSettings { get; set; }
        public Vector2 disclaimerPosition { get; set; }
        public string disclaimerText { get; set; }

        public bool showFirstLogo { get; set; }
        public bool showSecondLogo { get; set; }
        public bool showThirdLogo { get; set; }
        public bool showWaterMark { get; set; }
        public bool showDisclaimer { get; set; }

        public Dictionary<string, TransformMeta> imageMetaDictionary { get; set; }

        /// <summary>
        /// Builds the default settings for a file seen for the first time, and also sets the camera
        /// controller's own saveAttributeSettings flag to false. The image transforms start as a
        /// new dictionary filled with the entries of cc.imageReference, so adding or removing keys
        /// here leaves the controller's dictionary unchanged.
        /// </summary>
        public SettingsAttributeData(CameraController cc) {
            cc.saveAttributeSettings = false;
            saveAttributeSettings = false;
            showFirstLogo = false;
            showSecondLogo = false;
            showThirdLogo = false;
            showWaterMark = false;
            showDisclaimer = false;
            disclaimerText = DisclaimerController.DEFAULT_TEXT;
            disclaimerPosition = Vector2.zero;
            imageMetaDictionary = new Dictionary<string, TransformMeta>(cc.imageReference);
        }

        /// <summary>
        /// Builds settings from one saved element of the "AttributeSettings" section. Defaults are
        /// set first, so any key missing from the node keeps its default; a null node leaves every
        /// value at its default.
        /// </summary>
        public SettingsAttributeData(SimpleJSON.JSONNode node) {
            _jsonNode = node;
            Initialize();
            LoadUseSettingValue();
            LoadDisclaimerValue();
            LoadLogosAndWatermarksValue();
        }

        private void Initialize() {
            saveAttributeSettings = false;
            disclaimerPosition = Vector2.zero;
            disclaimerText = DisclaimerController.DEFAULT_TEXT;
            showFirstLogo = false;
            showSecondLogo = false;
            showThirdLogo = false;
            showWaterMark = false;
            showDisclaimer = false;
            imageMetaDictionary = new Dictionary<string, TransformMeta>();
        }

        /// <summary>
        /// Only the exact string "Yes" gives true; any other non-empty value gives false, and a
        /// missing or empty value leaves the default false.
        /// </summary>
        private void LoadUseSettingValue() {
            if (_jsonNode == null) {
                return;
            }

            string useSettingString = (string)_jsonNode["UseSettings"];
            if (!string.IsNullOrEmpty(useSettingString)) {
                bool val = false;
                if (!string.IsNullOrEmpty(useSettingString)) {
                    val = useSettingString.Equals("Yes") ? true : false;
                }

                saveAttributeSettings = val;
            }
        }

        private void LoadDisclaimerValue() {
            if (_jsonNode == null) {
                return;
            }

            // The position is stored as "x:y", for example "0.25:0.8" becomes (0.25, 0.8). Text
            // without a colon makes arr[1] throw, and non-numeric parts make float.Parse throw;
            // both sides use the current culture's number format.
            string positionString = (string)_jsonNode["DisclaimerPosition"];
            if (!string.IsNullOrEmpty(positionString)) {
                String[] arr = positionString.Split(':');
                disclaimerPosition = new Vector2(float.Parse(arr[0]), float.Parse(arr[1]));
            }

            string disclaimerString = (string)_jsonNode["DisclaimerText"];
            if (!string.IsNullOrEmpty(disclaimerString)) {
                disclaimerText = disclaimerString;
            }

            // Unlike UseSettings, this value is always assigned: missing, empty or anything but
            // "Yes" all give false.
            string showDisclaimerString = (string)_jsonNode["ShowDisclaimer"];
            bool showDisclaimerVal = false;
            if (!string.IsNullOrEmpty(showDisclaimerString)) {
                showDisclaimerVal = showDisclaimerString.Equals("Yes") ? true : false;
            }

            showDisclaimer = showDisclaimerVal;
        }

        private void LoadLogosAndWatermarksValue() {
            if (_jsonNode == null) {
                return;
            }

            // Each element looks like {"ID": id, id: [transform], "Visible": "Yes"/"No"}, the
            // shape written by SaveAttributeSettings. The transform is stored under a key equal to
            // the ID itself, so the ID has to be read first.
            SimpleJSON.JSONNode node = _jsonNode["LogosAndWaterMarks"];
            if (node != null) {
                int numNodes = node.Count;
                for (int i = 0; i < numNodes; i++) {
                    string ID = (string)node[i]["ID"];
                    if (!string.IsNullOrEmpty(ID)) {
                        SimpleJSON.JSONNode n = node[i][ID];
                        if (n != null) {
                            TransformMeta meta = GetTransformMetaFromJSON(n);
                            // Dictionary.Add throws if the same ID appears twice in one saved
                            // entry.
                            imageMetaDictionary.Add(ID, meta);
                        }

                        string showImageString = (string)node[i]["Visible"];
                        // Visibility is only applied for the four known image IDs; other IDs still
                        // get their transform but no flag, and an empty "Visible" string (written
                        // for those other IDs) is skipped.
                        if (!string.IsNullOrEmpty(showImageString)) {
                            if (ID.Equals(ImageReference.FIRST_LOGO_STRING)) {
                                showFirstLogo = showImageString.Equals("Yes") ? true : false;
                            }
                            else if (ID.Equals(ImageReference.SECOND_LOGO_STRING)) {
                                showSecondLogo = showImageString.Equals("Yes") ? true : false;
                            }
                            else if (ID.Equals(ImageReference.THIRD_LOGO_STRING)) {
                                showThirdLogo = showImageString.Equals("Yes") ? true : false;
                            }
                            else if (ID.Equals(ImageReference.WATERMARK_STRING)) {
                                showWaterMark = showImageString.Equals("Yes") ? true : false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads Scale, Rotation and Position from every element of the array; if several elements
        /// carry the same key, the last one wins. The saved form has a single element. Position
        /// uses the same "x:y" format as the disclaimer position, and keys that are absent leave
        /// the fields of the new TransformMeta untouched.
        /// </summary>
        private TransformMeta GetTransformMetaFromJSON(SimpleJSON.JSONNode node) {
            TransformMeta t = new TransformMeta();
            int num = node.Count;
            for (int i = 0; i < num; i++) {
                string scale = (string)node[i]["Scale"];
                if (!string.IsNullOrEmpty(scale)) {
                    t.scale = float.Parse(scale);
                }

                string angle = (string)node[i]["Rotation"];
                if (!string.IsNullOrEmpty(angle)) {
                    t.angle = float.Parse(angle);
                }

                string position = (string)node[i]["Position"];
                if (!string.IsNullOrEmpty(position)) {
                    string[] arr = position.Split(':');
                    float x1 = float.Parse(arr[0]);
                    float y1 = float.Parse(arr[1]);
                    t.ratioPosition = new Vector2(x1, y1);
                }
            }
            
            return t;
        }
    }

    private const string USER_DATA_FILENAME = "UserData.json";
    /// <summary>
    /// Raw text and parsed tree of the last loaded UserData.json; a null tree makes every Load
    /// method do nothing.
    /// </summary>
    private string _jsonText;
    private SimpleJSON.JSONNode _jsonNode;

    private string userID;
    /// <summary>
    /// Set by LoadUserDataJSON and reused by SaveUserDataJSON, so a save that runs before any load
    /// builds its path from an empty folder name.
    /// </summary>
    private string currentUserDataPath;
    public NoteInfo[] recentPortalNotes { get; private set; }
    public SettingsAttributeData settingsAttributeData { get; private set; }

    /// <summary>
    /// Chooses the active settings for the current file. The key is the file name without folder or
    /// extension, e.g. "plans/House.json" gives "House". A cached entry is reused; otherwise
    /// defaults are built from CameraController.self and cached. With no file name, existing
    /// settings are kept, or defaults are created without being cached.
    /// </summary>
    public void LoadSettingsAttributeData() {
        string fileName = Path.GetFileNameWithoutExtension(MainSystem.userPrefs.fileName);
        if (!string.IsNullOrEmpty(fileName)) {
            if (settingAttributeDataDictionary.ContainsKey(fileName)) {
                settingsAttributeData = settingAttributeDataDictionary[fileName];
                return;
            }

            settingsAttributeData = new SettingsAttributeData(CameraController.self);
            settingAttributeDataDictionary.Add(fileName, settingsAttributeData);
        }
        else if (settingsAttributeData == null) {
            settingsAttributeData = new SettingsAttributeData(CameraController.self);
        }
    }

    /// <summary>
    /// Writes the active settings back into the cache only when the global flag is on, an entry for
    /// the current file already exists, and that entry has its own saveAttributeSettings flag set.
    /// Remove followed by Add replaces the stored object with settingsAttributeData.
    /// </summary>
    public void SaveSettingsAttributeDataToDictionary() {
        if (!MainSystem.shared.saveAttributeSettings) {
            return;
        }

        string fileName = Path.GetFileNameWithoutExtension(MainSystem.userPrefs.fileName);
        if (!string.IsNullOrEmpty(fileName)
            && settingAttributeDataDictionary.ContainsKey(fileName)
            && settingAttributeDataDictionary[fileName].saveAttributeSettings) {
            settingAttributeDataDictionary.Remove(fileName);
            settingAttributeDataDictionary.Add(fileName, settingsAttributeData);
        }
    }

    /// <summary>
    /// Per-file settings keyed by file name without extension; filled by LoadAttributeSettings and
    /// LoadSettingsAttributeData, and written out whole by SaveAttributeSettings.
    /// </summary>
    private Dictionary<string, SettingsAttributeData> settingAttributeDataDictionary = new Dictionary<string, SettingsAttributeData>();

    /// <summary>
    /// One JSON object reused across saves; each save adds the three section arrays under the same
    /// keys before it is written.
    /// </summary>
    private JSONObject recentDataParent = new JSONObject();
    public void LoadUserDataJSON() {
        // At a startup login the file lives in the logged-in user's folder, otherwise in Unity's
        // persistent data path.
        if (MainSystem.isStartupLogin) {
            currentUserDataPath = MainSystem.login.userPath;
        }
        else {
            currentUserDataPath = Application.persistentDataPath;
        }

        string filePath = currentUserDataPath + "/" + USER_DATA_FILENAME;
        // Writing first means ReadAllText below has a file to read; if that write fails, the error
        // is only logged and the read then throws.
        if (!File.Exists(filePath)) {
            SaveUserDataJSON();
        }

        _jsonText = File.ReadAllText(filePath);
        _jsonNode = JSON.Parse(_jsonText);

        // Recent names and notes are cleared before loading so that the file's contents take the
        // place of what was held before. The attribute settings dictionary is not cleared; loaded
        // entries replace those with the same key and other entries stay.
        SelectRoomTypeDelegatesHandler.ClearRecentRoomNames();
        MainSystem.sceneNotes.ClearRecentRoomNotes();

        LoadRecentRoomNames();
        LoadRecentNotes();
        LoadAttributeSettings();
    }

    public void SaveUserDataJSON() {
        // These two calls run before serialising, so that what they add to the recent-room and
        // recent-note dictionaries ends up in the written file.
        SelectRoomTypeDelegatesHandler.SaveLocalRecentRoomName();
        MainSystem.sceneNotes.SaveLocalRecentNote();

        SaveSettingsAttributeDataToDictionary();

        SaveRecentRoomNameData();
        SaveRecentRoomNoteData();
        // Each Save method adds one top-level array to recentDataParent, so all three must run
        // before the object is turned into text.
        SaveAttributeSettings();

        string filePath = currentUserDataPath + "/" + USER_DATA_FILENAME;

        try {
            File.WriteAllText(filePath, recentDataParent.ToString());
        }
        catch (Exception) {
            Debug.LogError("Something went wrong on writing the JSON File.");
        }
    }

    /// <summary>
    /// Each dictionary entry becomes {"ID": fileName, fileName: [settings]}, with the settings
    /// wrapped in a one-element array, the shape LoadAttributeSettings reads back. Null entries are
    /// skipped.
    /// </summary>
    private void SaveAttributeSettings() {
        var cc = CameraController.self;

        JSONArray array = new JSONArray();
        foreach (KeyValuePair<string, SettingsAttributeData> pair in settingAttributeDataDictionary) {
            SettingsAttributeData settings = pair.Value;
            if (settings != null) {
                JSONObject parent = new JSONObject();
                JSONArray settingsArray = new JSONArray();
                parent.Add("ID", pair.Key);

                JSONObject obj = new JSONObject();
                string val = settings.saveAttributeSettings ? "Yes" : "No";
                obj.Add("UseSettings", val);

                Vector2 position = settings.disclaimerPosition;
                string positionString = string.Format("{0}:{1}", position.x, position.y);
                obj.Add("DisclaimerPosition", positionString);
                obj.Add("DisclaimerText", settings.disclaimerText);

                string showDisclaimerString = settings.showDisclaimer ? "Yes" : "No";
                obj.Add("ShowDisclaimer", showDisclaimerString);

                JSONArray metaArray = new JSONArray();
                foreach (KeyValuePair<string, TransformMeta> meta in settings.imageMetaDictionary) {
                    // The north point transform is never written, so it is not restored from the
                    // file by LoadLogosAndWatermarksValue.
                    if (!meta.Key.Equals(ImageReference.NORTH_POINT_STRING)) {
                        JSONObject metaObj = new JSONObject();
                        JSONObject metaParent = new JSONObject();
                        JSONArray metaParentArr = new JSONArray();

                        // Image IDs other than the three logos and the watermark are written with
                        // an empty "Visible", which the loader ignores.
                        string visibility = string.Empty;
                        if (meta.Key.Equals(ImageReference.FIRST_LOGO_STRING)) {
                            visibility = settings.showFirstLogo ? "Yes" : "No";
                        }
                        else if (meta.Key.Equals(ImageReference.SECOND_LOGO_STRING)) {
                            visibility = settings.showSecondLogo ? "Yes" : "No";
                        }
                        else if (meta.Key.Equals(ImageReference.THIRD_LOGO_STRING)) {
                            visibility = settings.showThirdLogo ? "Yes" : "No";
                        }
                        else if (meta.Key.Equals(ImageReference.WATERMARK_STRING)) {
                            visibility = settings.showWaterMark ? "Yes" : "No";
                        }

                        metaObj.Add("ID", meta.Key);
                        string metaPositionString = string.Format("{0}:{1}", meta.Value.ratioPosition.x, meta.Value.ratioPosition.y);
                        metaParent.Add("Position", metaPositionString);
                        // Scale and rotation are written as JSON numbers; the loader reads them
                        // back as strings and parses them with float.Parse.
                        metaParent.Add("Scale", meta.Value.scale);
                        metaParent.Add("Rotation", meta.Value.angle);
                        metaParentArr.Add(metaParent);
                        // The transform is stored under a key equal to the image ID, matching
                        // node[i][ID] in LoadLogosAndWatermarksValue.
                        metaObj.Add(meta.Key, metaParentArr);
                        metaObj.Add("Visible", visibility);
                        metaArray.Add(metaObj);
                    }
                }

                obj.Add("LogosAndWaterMarks", metaArray);
                settingsArray.Add(obj);
                parent.Add(pair.Key, settingsArray);
                array.Add(parent);
            }
        }

        recentDataParent.Add("AttributeSettings", array);
    }

    /// <summary>
    /// Each room type becomes {"ID": key, key: [names...]}, the shape LoadRecentRoomNames reads
    /// back.
    /// </summary>
    private void SaveRecentRoomNameData() {
        JSONArray array = new JSONArray();
        foreach (KeyValuePair<string, List<string>> pair in SelectRoomTypeDelegatesHandler.recentRoomNameDictionary) {
            JSONArray roomArray = new JSONArray();
            JSONObject parrentObj = new JSONObject();
            string[] roomArr = pair.Value.ToArray();
            for (int i = 0; i < roomArr.Length; i++) {
                roomArray.Add(roomArr[i]);
            }

            parrentObj.Add("ID", pair.Key);
            parrentObj.Add(pair.Key, roomArray);
            array.Add(parrentObj);
        }

        recentDataParent.Add("RecentRoomName", array);
    }

    /// <summary>
    /// Each room type becomes {"ID": key, key: [notes...]}. The "BackroundColor" key is spelled the
    /// same way in LoadRecentNotes and must stay in step with it.
    /// </summary>
    private void SaveRecentRoomNoteData() {
        JSONArray array = new JSONArray();
        foreach (KeyValuePair<string, List<NoteInfo>> pair in MainSystem.sceneNotes.recentNoteDictionary) {
            JSONArray notesArray = new JSONArray();
            JSONObject parrentObj = new JSONObject();
            NoteInfo[] notesArr = pair.Value.ToArray();
            for (int i = 0; i < notesArr.Length; i++) {
                JSONObject noteObj = new JSONObject();
                noteObj.Add("Type", notesArr[i].type);
                noteObj.Add("Title", notesArr[i].title);
                noteObj.Add("Content", notesArr[i].content);
                noteObj.Add("TextColour", notesArr[i].textColour);
                noteObj.Add("BackroundColor", notesArr[i].backgroundColor);
                notesArray.Add(noteObj);
            }

            parrentObj.Add("ID", pair.Key);
            parrentObj.Add(pair.Key, notesArray);
            array.Add(parrentObj);
        }

        recentDataParent.Add("RecentRoomNote", array);
    }

    /// <summary>
    /// For each saved entry, the ID names the key under which its settings array sits. Every
    /// non-null element of that array replaces the dictionary entry for that key, so with several
    /// elements the last one is kept; the writer only ever produces one.
    /// </summary>
    private void LoadAttributeSettings() {
        if (_jsonNode != null) {
            SimpleJSON.JSONNode node = _jsonNode["AttributeSettings"];
            int numRoomTypes = node.Count;
            for (int i = 0; i < numRoomTypes; i++) {
                SimpleJSON.JSONNode outerNode = node[i];
                string roomName = null;
                if (outerNode != null && outerNode["ID"] != null) {
                    roomName = outerNode["ID"].Value;
                }

                SimpleJSON.JSONArray array = null;
                if (roomName != null) {
                    array = outerNode[roomName].AsArray;
                }

                if (array != null) {
                    for (int j = 0; j < array.Count; j++) {
                        SimpleJSON.JSONNode n = array[j];
                        if (n != null) {
                            if (settingAttributeDataDictionary.ContainsKey(roomName)) {
                                settingAttributeDataDictionary.Remove(roomName);
                            }

                            settingAttributeDataDictionary.Add(roomName, new SettingsAttributeData(n));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the recent room names for each room type. One list is reused across room types and
    /// cleared at the top of each pass before being passed to AddToRecentRoomNameDictionary.
    /// </summary>
    private void LoadRecentRoomNames() {
        if (_jsonNode != null) {
            SimpleJSON.JSONNode node = _jsonNode["RecentRoomName"];
            int numRoomTypes = node.Count;

            List<string> roomList = new List<string>();
            for (int i = 0; i < numRoomTypes; i++) {
                roomList.Clear();

                SimpleJSON.JSONNode outerNode = node[i];
                string roomName = null;
                if (outerNode != null) {
                    roomName = outerNode["ID"].Value;
                }

                SimpleJSON.JSONArray array = null;
                // A node without an "ID" gives no room name and is skipped; the names live under a
                // key equal to that ID.
                if (roomName != null) {
                    array = outerNode[roomName].AsArray;
                }

                if (array != null) {
                    for (int j = 0; j < array.Count; j++) {
                        roomList.Add(array[j].Value);
                    }

                    SelectRoomTypeDelegatesHandler.AddToRecentRoomNameDictionary(roomName, roomList);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the recent notes for each room type from the shape written by
    /// SaveRecentRoomNoteData. As with room names, one list is cleared and refilled for each room
    /// type.
    /// </summary>
    private void LoadRecentNotes() {
        if (_jsonNode != null) {
            SimpleJSON.JSONNode node = _jsonNode["RecentRoomNote"];
            int roomTypesNum = node.Count;
            List<NoteInfo> notesList = new List<NoteInfo>();
            for (int i = 0; i < roomTypesNum; i++) {
                notesList.Clear();

                SimpleJSON.JSONNode roomNode = node[i];
                if (roomNode != null) {
                    string roomName = roomNode["ID"].Value;
                    // Entries with an empty ID are skipped, since the notes are stored under a key
                    // equal to that ID.
                    if (!string.IsNullOrEmpty(roomName)) {
                        SimpleJSON.JSONNode noteNode = roomNode[roomName];
                        if (noteNode != null) {
                            for (int j = 0; j < noteNode.Count; j++) {
                                SimpleJSON.JSONNode actualNoteNode = noteNode[j];
                                if (actualNoteNode != null) {
                                    // Each field is passed as a JSON node and converted by
                                    // NoteInfo's parameter types; the keys must match the ones
                                    // written in SaveRecentRoomNoteData.
                                    NoteInfo note = new NoteInfo(true, actualNoteNode["Type"], actualNoteNode["Title"], actualNoteNode["Content"],
                                        actualNoteNode["TextColour"], actualNoteNode["BackroundColor"]);
                                    notesList.Add(note);
                                }
                            }

                            MainSystem.sceneNotes.AddToRecentNoteDictionary(roomName, notesList);
                        }
                    }
                }
            }
        }
    }
}
