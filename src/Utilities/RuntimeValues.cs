/*
 * Keeps a static tree of watched values grouped under a root node named "General". StartGroup
 * moves a shared cursor (currentParent) to a named child group, creating that group if it is
 * missing, and EndGroup moves the cursor back up through parent. Calls must therefore pair. Each
 * Watch overload looks up a node of its type by key under the cursor, creates one if none is
 * found, and then writes the value. The composite overloads wrap their fields in their own group.
 */
using UnityEngine;
using Walkthrough2D;

public static class RuntimeValues {
    public class RuntimeGroup : DataNode {
        internal RuntimeGroup(string name) {
            key = name;
        }
    }
    static DataNode main = new RuntimeGroup("General");
    /// <summary>
    /// Static initializers run in textual order, so main is already set when this reads Main.
    /// Declaring it above main would leave the cursor null.
    /// </summary>
    static DataNode currentParent = Main;
    public static DataNode Main {
        get {
            return main;
        }
    }

    /// <summary>
    /// A missing group is created and attached to the group that was current before the lookup.
    /// </summary>
    public static void StartGroup(string group) {
        DataNode previousGroup = currentParent;
        currentParent = GetNode<RuntimeGroup>(group);
        if (currentParent == null) {
            currentParent = new RuntimeGroup(group);
            previousGroup.AddChild(currentParent);
        }
    }

    /// <summary>
    /// Each EndGroup must match an earlier StartGroup, otherwise the cursor ends up above the
    /// intended level.
    /// </summary>
    public static void EndGroup() {
        currentParent = currentParent.parent;
    }

    public static void WatchMeshGroup(string key, params Walkthrough2D.AreaModule.AreaMesh[] meshes) {
        StartGroup(key + "-AreaMeshes");
        int count = meshes.Length;
        for (int i = 0; i < count; ++i) {
            // Element keys are the indices "0", "1" and so on, under a "-AreaMeshes" group.
            Watch(i.ToString(), meshes[i]);
        }
        EndGroup();
    }

    public static void WatchSet(string key, params Object[] objs) {
        StartGroup(key + "-Objects");
        int count = objs.Length;
        for (int i = 0; i < count; ++i) {
            Watch(i.ToString(), objs[i]);
        }
        EndGroup();
    }

    public static void Watch(string key, Object value) {
        UnityObjectNode node = GetNode<UnityObjectNode>(key);
        if (node == null) {
            node = UnityObjectNode.Create(key, value);
            AddNode(key, node);
        }
        node.unityObj = value;
    }

    public static void Watch(string key, Opening opening) {
        StartGroup(key + "Opening");
        Watch("Top", opening.top);
        Watch("Bottom", opening.bottom);
        Watch("Start", opening.startDist);
        Watch("End", opening.endDist);    
        EndGroup();
}

    public static void WatchRectMinMax(string key, Rect rect) {
        StartGroup(key + "RectMinMax");
        Watch("XMin", rect.xMin);
        Watch("XMax", rect.xMax);
        Watch("YMin", rect.yMin);
        Watch("YMax", rect.yMax);
        EndGroup();
    }

    /// <summary>
    /// When the array lengths differ, no floats are recorded. A single "Error" string node is
    /// written in the group instead.
    /// </summary>
    public static void WatchFloatGroup(string key, string[] name, float[] values) {
        bool equalCount = name.Length == values.Length;
        StartGroup(key + "FloatGroup");
        if (!equalCount) {
            Watch("Error", "Unable to Decode Float Group");
        }
        else {
            for (int i = 0; i < name.Length; ++i) {
                Watch(name[i], values[i]);
            }
        }
        EndGroup();
    }

    /// <summary>
    /// The counts are cast to float so the float overload records them.
    /// </summary>
    public static void Watch(string key, ComponentTracker<SceneElement> tracker) {
        StartGroup(key + "Tracker");
        Watch("Added", (float) tracker.addedItems.Count);
        Watch("Alive", (float) tracker.alive.Count);
        Watch("Removed", (float) tracker.removeItem.Count);
        EndGroup();
    }

    public static void Watch(string key, string value) {
        StringNode node = GetNode<StringNode>(key);
        if (node == null) {
            node = StringNode.CreateStringNode(key, value);
            AddNode(key, node);
        }
        node.StrValue = value;
    }

    /// <summary>
    /// A new node is created with the value. Later calls reuse the node and only overwrite its
    /// value.
    /// </summary>
    public static void Watch(string key, float value) {
        FloatNode node = GetNode<FloatNode>(key);
        if (node == null) {
            node = FloatNode.CreateFloatNode(key, value);
            AddNode(key, node);
        }
        node.FloatValue = value;
    }

    public static void Watch(string key, bool value) {
        BoolNode node = GetNode<BoolNode>(key);
        if (node == null) {
            node = BoolNode.CreateBoolNode(key, value);
            AddNode(key, node);
        }
        node.BoolValue = value;
    }

    static void AddNode(string key, DataNode node) {

    }

    /// <summary>
    /// Searches only the current group's children. It returns null when HasChild reports no child
    /// of type T with that key.
    /// </summary>
    static T GetNode<T>(string key) where T : DataNode {
        if (currentParent.HasChild<T>(key)) return currentParent.FindChild<T>(key);
        else return null;
    }
}
