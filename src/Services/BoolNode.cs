/*
 * Holds one named bool in the data tree: CreateBoolNode sets key and value, and ToString prints
 * them as "key = True".
 */
using System;

/// <summary>
/// DataNode holding a bool.
/// </summary>
[Serializable]
public class BoolNode : DataNode {
    public bool BoolValue;

    public static BoolNode CreateBoolNode(string key, bool value) {
        return new BoolNode() { key = key, BoolValue = value };
    }

    public override string ToString() {
        return key + " = " + BoolValue;
    }
}
