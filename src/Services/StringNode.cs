/*
 * Holds one named string in the data tree: CreateStringNode sets key and value, and ToString
 * prints "key = value", with a null value printing as empty.
 */
using System;

/// <summary>
/// DataNode holding a string.
/// </summary>
[Serializable]
public class StringNode : DataNode {
    public string StrValue;

    public static StringNode CreateStringNode(string key, string value) {
        return new StringNode() { key = key, StrValue = value };
    }

    public override string ToString() {
        return key + " = " + StrValue;
    }
}
