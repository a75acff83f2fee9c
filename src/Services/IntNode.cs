/*
 * Holds one named int in the data tree: CreateIntNode sets key and value, and ToString prints them
 * as "key = 3".
 */
using System;

/// <summary>
/// DataNode holding an int.
/// </summary>
[Serializable]
public class IntNode : DataNode {
    public int IntValue;

    public static IntNode CreateIntNode(string key, int value) {
        return new IntNode() { key = key, IntValue = value };
    }

    public override string ToString() {
        return key + " = " + IntValue;
    }
}
