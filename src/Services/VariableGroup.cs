/*
 * Keeps a named set of typed setting nodes (float, int, bool) in a Unity ScriptableObject and
 * saves them as a Base64 string of a BinaryFormatter-serialized node dictionary.
 * CreateUserSettingInstance builds the default set and calls UpdateData, which stores a snapshot
 * in existingData. OnEnable rebuilds the live dictionary through LoadData. Loading merges a saved
 * snapshot (from PlayerPrefs or a passed string) with the existingData defaults: keys missing from
 * the save are added with their default nodes, keys no longer among the defaults are dropped, and
 * the merged saved nodes become the live set. Callers read nodes with GetDataNode, change them
 * through SetDataNode's delegate, and write them back with SaveData.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Flat key/type/value record produced for drawing. value holds a boxed float, int or bool that
/// matches type.
/// </summary>
[System.Serializable]
public struct VariableMetaData {
    public string key;
    public VAR_TYPE type;
    public object value;

    /// <summary>
    /// Copies the three arguments as given. Nothing checks that value matches type.
    /// </summary>
    public static VariableMetaData CreateInstance(string key, VAR_TYPE type, object value) {
        VariableMetaData data = new VariableMetaData() {
            key = key,
            type = type,
            value = value
        };

        return data;
    }
}

public class VariableGroup : ScriptableObject {
    [System.Serializable]
    sealed class Data : ISerializable {
        internal Dictionary<string, DataNode> nodes;
        const string NODES = "NODES";

        internal Data() {
            // nodes is always null when this runs, so the constructor always allocates an empty
            // dictionary.
            nodes = nodes ?? new Dictionary<string, DataNode>();
        }

        //Serialization
        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue(NODES, nodes, typeof(Dictionary<string, DataNode>));
        }

        /// <summary>
        /// Deserialization constructor. If the NODES entry is missing or of the wrong type, it logs
        /// and falls back to an empty dictionary instead of throwing.
        /// </summary>
        public Data(SerializationInfo info, StreamingContext context) {
            try {
                nodes = (Dictionary<string, DataNode>) info.GetValue(NODES, typeof(Dictionary<string, DataNode>));
            }
            catch (Exception e) {
                Debug.Log(e);
                nodes = new Dictionary<string, DataNode>();
            }
        }

        public static Data Empty {
            get {
                return new Data() {
                    nodes = new Dictionary<string, DataNode>()
                };
            }
        }
    }

    /// <summary>
    /// A single formatter is shared by every VariableGroup instance because the field is static.
    /// </summary>
    static BinaryFormatter binaryFormatter = new BinaryFormatter();

    /// <summary>
    /// Live node set. OnEnable rebuilds it, and each load replaces its dictionary.
    /// </summary>
    Data data;
    /// <summary>
    /// Base64 snapshot of data. Loads use it as the reference set of keys, and SaveData overwrites
    /// it with the current values.
    /// </summary>
    public string existingData;

    /// <summary>
    /// data must exist before LoadData runs. LoadData returns early when existingData is null, and
    /// every other member dereferences data.nodes.
    /// </summary>
    void OnEnable() {
        data = new Data();

        //Perform Intiial DataLoad
        LoadData();
    }

    /// <summary>
    /// A null delegate, a missing key and a type mismatch each log an error and change nothing.
    /// Otherwise the delegate mutates the stored node in place, and the change persists only after
    /// SaveData or UpdateData.
    /// </summary>
    public void SetDataNode<T>(string nodeKey, Action<T> changeDelegate) where T : DataNode {
        if (changeDelegate == null) {
            Debug.LogError("Change Delegate must not be null");
            return;
        }

        if (!data.nodes.ContainsKey(nodeKey)) {
            Debug.LogError("Unable to Find Node Type");
            return;
        }

        // as T yields null on a type mismatch. For example, asking for a FloatNode under
        // "GRAPHICS_QUALITY", which holds an IntNode, logs "Unable to Cast Node".
        T nodeData = data.nodes[nodeKey] as T;
        if (nodeData == null) {
            Debug.LogError("Unable to Cast Node");
        }
        else {
            changeDelegate(nodeData);
        }
    }

    /// <summary>
    /// On a duplicate key the first node is kept and an error is logged. The Add*Node wrappers
    /// still return their new node, which is then not in the set.
    /// </summary>
    void AddDataNode(DataNode dataNode) {
        if (!data.nodes.ContainsKey(dataNode.key)) data.nodes.Add(dataNode.key, dataNode);
        else Debug.LogError("Unable to add due to existing node");
    }

    public FloatNode AddFloatNode(string key, float val) {
        FloatNode node = FloatNode.CreateFloatNode(key, val);
        AddDataNode(node);
        return node;
    }

    public IntNode AddIntNode(string key, int val) {
        IntNode node = IntNode.CreateIntNode(key, val);
        AddDataNode(node);
        return node;
    }

    public BoolNode AddBoolNode(string key, bool val) {
        BoolNode node = BoolNode.CreateBoolNode(key, val);
        AddDataNode(node);
        return node;
    }

    //Getter
    public T GetDataNode<T>(string nodeKey) where T : DataNode {
        if (!data.nodes.ContainsKey(nodeKey)) {
            Debug.Log("Does not contain " + nodeKey);
            return null;
        }
        
        return data.nodes[nodeKey] as T;
    }

    /// <summary>
    /// Adds one entry per node in dictionary order. A node of any other type still gets an entry,
    /// with type BOOL and a null value.
    /// </summary>
    void GenerateVariableMetaDataSet(ref List<VariableMetaData> dataSet) {
        foreach (var item in data.nodes) {
            var dataItem = new VariableMetaData();
            dataItem.key = item.Key;
            dataItem.type = VAR_TYPE.BOOL;

            if (item.Value is FloatNode) {
                dataItem.value = ((FloatNode) item.Value).FloatValue;
                dataItem.type = VAR_TYPE.FLOAT;
            }
            else if (item.Value is BoolNode) {
                dataItem.value = ((BoolNode) item.Value).BoolValue;
                dataItem.type = VAR_TYPE.BOOL;
            }
            else if (item.Value is IntNode) {
                dataItem.value = ((IntNode) item.Value).IntValue;
                dataItem.type = VAR_TYPE.INT;
            }
            else Debug.Log("Invalid Data Type");
            dataSet.Add(dataItem);
        }
    }

    public List<VariableMetaData> GenerateDrawData() {
        List<VariableMetaData> dataSet = new List<VariableMetaData>();
        GenerateVariableMetaDataSet(ref dataSet);
        return dataSet;
    }

    /// <summary>
    /// Serializes the whole Data object, including the node objects, and Base64-encodes the bytes.
    /// </summary>
    void SetExistingData() {
        MemoryStream memoryStream = new MemoryStream();
        binaryFormatter.Serialize(memoryStream, data);
        existingData = Convert.ToBase64String(memoryStream.ToArray());
    }

    /// <summary>
    /// After this call existingData holds the current values rather than the values it held before.
    /// </summary>
    public void SaveData(string playerPrefKey) {
        SetExistingData();
        PlayerPrefs.SetString(playerPrefKey, existingData);
    }

    public void SendDataToServer() {

    }

    public void UpdateData() {
        existingData = null;
        SetExistingData();
    }

    /// <summary>
    /// Fixed resource path string exposed for runtime lookup.
    /// </summary>
    public static string RuntimeResourcePath {
        get {
            return "GameData/Variables/UserSetting";
        }
    }

    /// <summary>
    /// Leaves data untouched when there is no snapshot, as on the first OnEnable of a new instance.
    /// When a key is given, the save is read from PlayerPrefs and falls back to existingData if the
    /// key is absent. Without a key, existingData is merged with itself.
    /// </summary>
    public void LoadData(string savedPlayerPrefKey = null) {
		bool isPreviewPortal = false;
        var portal = PortalHandler.instance;
        if (existingData == null) return;
        
        //Read existing
        MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(existingData));
        // This decode sits outside the try, so a malformed existingData throws out of LoadData.
        // Only a malformed save falls back to Data.Empty.
        Data existingUserSettingData = (Data) binaryFormatter.Deserialize(memoryStream);

        //Read save
        MemoryStream savedPlayerPrefMemoryStream = new MemoryStream(Convert.FromBase64String(isPreviewPortal && portal.SettingsData != null ? portal.SettingsData : savedPlayerPrefKey != null ? PlayerPrefs.GetString(savedPlayerPrefKey, existingData) : existingData));
        Data savedUserSettingData = null;
        try {
            savedUserSettingData = (Data) binaryFormatter.Deserialize(savedPlayerPrefMemoryStream);
        }
        catch (Exception e) {
            Debug.Log(e);
            // With an empty save, the merge adds every default, so the result equals the defaults.
            savedUserSettingData = Data.Empty;
        }

        //Compare
        var result = FixDictionaryConflict(existingUserSettingData, savedUserSettingData);

        // Example: defaults {A, B} and save {B, C}. A is added to give {B, C, A}, then C is
        // removed to give {B, A}. B keeps its saved value.
        data.nodes = result.nodes;
    }

    /// <summary>
    /// Builds a fresh default group, with SHOW_USER_SETTING set to 1, and loads it. Then, for each
    /// key in this group's own nodes, it copies the value of the same key and type from the default
    /// group.
    /// </summary>
    public void ResetValuesFromDefault() {
        var portal = PortalHandler.instance;
        VariableGroup defaultData = CreateUserSettingInstance(true);
        defaultData.LoadData();

        List<VariableMetaData> defaultDataSet = new List<VariableMetaData>();
        GenerateVariableMetaDataSet(ref defaultDataSet);

        foreach (var item in defaultDataSet) {
            switch (item.type) {
                case VAR_TYPE.BOOL:
                    var boolData = defaultData.GetDataNode<BoolNode>(item.key);
                    SetDataNode<BoolNode>(item.key, (node) => node.BoolValue = boolData.BoolValue);
                    break;
                case VAR_TYPE.FLOAT:
                    var floatData = defaultData.GetDataNode<FloatNode>(item.key);
                    SetDataNode<FloatNode>(item.key, (node) => node.FloatValue = floatData.FloatValue);
                    break;
                case VAR_TYPE.INT:
                    var intData = defaultData.GetDataNode<IntNode>(item.key);
                    SetDataNode<IntNode>(item.key, (node) => node.IntValue = intData.IntValue);
                    break;
            }
        }
    }

    /// <summary>
    /// Same merge as LoadData, but the save comes from the argument. existingData must already hold
    /// a snapshot, because it is decoded directly.
    /// </summary>
    public void LoadDataFromString(string serializedSring) {
        //Read existing
        MemoryStream localDataSet = new MemoryStream(Convert.FromBase64String(existingData));
        Data localData = (Data) binaryFormatter.Deserialize(localDataSet);

        //Read save
        MemoryStream savedDataSet = new MemoryStream(Convert.FromBase64String(serializedSring));
        Data savedData = null;
        try {
            savedData = (Data) binaryFormatter.Deserialize(savedDataSet);
        }
        catch (Exception e) {
            Debug.Log(e);
            savedData = Data.Empty;
        }

        //Compare
        var result = FixDictionaryConflict(localData, savedData);

        data.nodes = result.nodes;
    }

    /// <summary>
    /// Mutates saved in place. Each added entry is the same node object held by existing, not a
    /// copy.
    /// </summary>
    void AddNewEntriesOnRepo(Dictionary<string, DataNode> existing, Dictionary<string, DataNode> saved) {
        foreach (var existItem in existing) {
            if (!saved.ContainsKey(existItem.Key)) {
                Utils.Log(string.Format("Variable '{0}' is missing from saved data, Variable will be added with value {1}", existItem.Key, existItem.Value));
                saved.Add(existItem.Key, existItem.Value);
            }
        }
    }

    /// <summary>
    /// Keys are gathered first because removing from a Dictionary while enumerating it throws
    /// InvalidOperationException.
    /// </summary>
    void RemoveOldEntries(Dictionary<string, DataNode> existing, Dictionary<string, DataNode> saved) {
        List<string> toDelete = new List<string>();
        foreach (var savedItem in saved) {
            if (!existing.ContainsKey(savedItem.Key)) {
                Utils.Log(string.Format("Variable '{0}' is not being tracked on existing value, Variable will be deleted", savedItem.Key));
                toDelete.Add(savedItem.Key);
            }
        }

        foreach(var del in toDelete){
            saved.Remove(del);
        }
    }

    /// <summary>
    /// Afterwards saved has exactly existing's keys and keeps its own values for shared keys.
    /// existing is not modified.
    /// </summary>
    Data FixDictionaryConflict(Data existing, Data saved) {
        AddNewEntriesOnRepo(existing.nodes, saved.nodes);
        RemoveOldEntries(existing.nodes, saved.nodes);
        return saved;
    }

    public static VariableGroup CreateUserSettingInstance(bool showUserSetting) {
        // CreateInstance runs OnEnable immediately, while existingData is still null, so the nodes
        // added below land in an empty set.
        VariableGroup dataSet = ScriptableObject.CreateInstance<VariableGroup>();

        //ENVIRONMENT TO GRAPHICS QUALITY
        dataSet.AddIntNode("GRAPHICS_QUALITY", (int)UITheme.GRAPHICS_QUALITY_VAR_KEY.value);

        //AERIAL CAMERA HEIGHT
        dataSet.AddFloatNode("AERIAL_CAMERA_HEIGHT_SCALE", UITheme.AERIAL_CAMERA_HEIGHT_SCALE_VAR_KEY.value);

        //CUTAWAY WALL HEIGHT
        dataSet.AddFloatNode("CUT_WALL_HEIGHT", UITheme.CUT_WALL_HEIGHT_VAR_KEY.value);

        //SIGNIFICANT ROOM AREA
        dataSet.AddFloatNode("MIN_SIGNIFICANT_ROOM_AREA", UITheme.MIN_SIGNIFICANT_ROOM_AREA_VAR_KEY.value);

        //VR WALK SPEED FORWARD
        dataSet.AddFloatNode("VR_WALK_SPD_FWD", UITheme.VR_WALK_SPD_FWD_VAR_KEY.value);

        //VR WALK TRIGGER MINIMUM
        dataSet.AddFloatNode("VR_WALK_GO_TRIGGER_TIME", UITheme.VR_WALK_GO_TRIGGER_TIME_VAR_KEY.value);

        //VR STOP TRIGGER MINIMUM
        dataSet.AddFloatNode("VR_WALK_STOP_TRIGGER_TIME", UITheme.VR_WALK_STOP_TRIGGER_TIME_VAR_KEY.value);

        //VR CHARACTER HEIGHT
        dataSet.AddFloatNode("VR_CHAR_HEIGHT", UITheme.VR_CHAR_HEIGHT_VAR_KEY.value);

        //Walk Through Walk Speed Forward
        dataSet.AddFloatNode("WALKTHROUGH_WALK_SPD_FORWARD", UITheme.WALK_SPD_FORWARD_VAR_KEY.value);

        //Walk Through Walk Speed Backward
        dataSet.AddFloatNode("WALKTHOUGH_WALK_SPD_BACKWARD", UITheme.WALK_SPD_BACKWARD_VAR_KEY.value);

        //WALK STRAFE SPD
        dataSet.AddFloatNode("STRAFE_SPD", UITheme.STRAFE_SPD_VAR_KEY.value);

        //Head Level
        dataSet.AddFloatNode("HEAD_HEIGHT", UITheme.HEAD_HEIGHT_VAR_KEY.value);

		//DEFAULT CAMERA ANGLE
		dataSet.AddFloatNode ("CAMERA_DEFAULT_ANGLE", UITheme.CAMERA_DEFAULT_ANGLE_VAR_KEY.value);

        //TURN ANGLE
        dataSet.AddFloatNode("ANGLE_TURN_SPD", UITheme.ANGLE_TURN_SPD_VAR_KEY.value);

        //DOWNLIGHT BRIGHTNESS
        dataSet.AddFloatNode("DOWNLIGHT_BRIGHTNESS", UITheme.DOWNLIGHT_BRIGHTNESS_VAR_KEY.value);

        //SUNLIGHT BRIGHTNESS
        dataSet.AddFloatNode("SUNLIGHT_BRIGHTNESS", UITheme.SUNLIGHT_BRIGHTNESS_VAR_KEY.value);

        //AMBIENT BRIGHTNESS
        dataSet.AddFloatNode("AMBIENT_BRIGHTNESS", UITheme.AMBIENT_BRIGHTNESS_VAR_KEY.value);

        //SHOW USER SETTINGS
        dataSet.AddFloatNode("SHOW_USER_SETTING", showUserSetting ? 1 : 0);

        //MOUSE WHEEL SPEED
        dataSet.AddFloatNode("MOUSE_WHEEL_SPD", UITheme.MOUSE_SPD_WHEEL_VAR_KEY.value);

        //CAMERA ANGLE RAISE
        dataSet.AddFloatNode("CAM_ANGLE_LVL", UITheme.CAMERA_ANGLE_LEVEL_VAR_KEY.value);

        //CAMERA AUTO ANGLE ON LEVEL
        dataSet.AddBoolNode("ALLOW_CAM_AUTO_LVL", UITheme.ALLOW_CAMERA_AUTO_LEVEL.value);

        //TILT ANGLE TO NORMAL ON NO INTERACTION
        dataSet.AddFloatNode("CAM_AUTO_LVL_TIME", UITheme.CAMERA_AUTO_LEVEL_TIME_VAR_KEY.value);

        //INDOOR WALL THICKNESS
        dataSet.AddFloatNode("INDOOR_WALL_THICKNESS", UITheme.INDOOR_WALL_THICKNESS_VAR_KEY.value);

        //OUTDOOR WALL THICKNESS
        dataSet.AddFloatNode("OUTDOOR_WALL_THICKNESS", UITheme.OUTDOOR_WALL_THICKNESS_VAR_KEY.value);

        //ENVIRONMENT 
        dataSet.AddIntNode("ENVIRONMENT", UITheme.SHOWN_ENVIRONMENT_VAR_KEY.value);

        //UnitOfMeasurement
        dataSet.AddIntNode("UNIT_OF_MEASUREMENT", UITheme.SHOWN_UNITMEASUREMENT_VAR_KEY.value);

        //DecimalPlaces
        dataSet.AddIntNode("DECIMAL_PLACES", UITheme.SHOWN_DECIMALPLACES_VAR_KEY.value);

        //AspectRatio
        dataSet.AddIntNode("ASPECTRATIO", UITheme.SHOWN_ASPECTRATIO_VAR_KEY.value);

        //Dimension visibility threshold
        dataSet.AddFloatNode("DIMENSION_VISIBILITY_THRESHOLD", UITheme.DIMENSION_VISIBILITY_THRESHOLD_KEY.value);

        //Update Data
        dataSet.UpdateData();
        
        // UpdateData has already stored the snapshot, so later LoadData calls have their reference
        // key set.
        return dataSet;
    }
}
