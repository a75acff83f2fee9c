/*
 * Wraps a SimpleJSON node for one floor. It exposes its "FloorName" and "OrderOfCreation" fields
 * and gives raw access to any other key.
 */
using UnityEngine;
using SimpleJSON;

public class FloorName
{
    JSONNode _jNode;
    public string name {
        get {
            return (string)_jNode["FloorName"];
        }
    }
    public int index {
        get {
            return (int)_jNode["OrderOfCreation"];
        }
    }

    public FloorName(JSONNode node) {
        _jNode = node;
    }

    public string GetValue(string key) {
        return _jNode[key];
    }
}
