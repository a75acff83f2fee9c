using System;
using Object = UnityEngine.Object;

/// <summary>
/// DataNode watching a Unity object (runtime values only: the object is not serialised).
/// </summary>
[Serializable]
public class UnityObjectNode : DataNode {
    [NonSerialized] public Object unityObj;

    public static UnityObjectNode Create(string key, Object obj) {
        return new UnityObjectNode() { key = key, unityObj = obj };
    }

    public override string ToString() {
        return key + " = " + (unityObj == null ? "null" : unityObj.name);
    }
}
