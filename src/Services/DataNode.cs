using System;
using System.Collections.Generic;

/// <summary>
/// Node of a serialisable settings/data tree: a key, a parent and keyed children.
/// The value nodes (FloatNode, IntNode, BoolNode, StringNode, ...) derive from it.
/// </summary>
[Serializable]
public class DataNode {
    public string key;
    public DataNode parent { get; private set; }

    List<DataNode> children = new List<DataNode>();

    public static DataNode Create(string key) {
        return new DataNode() { key = key };
    }

    /// Adds the child, replacing a child of the same key.
    public void AddChild(DataNode child) {
        if (child == null) return;
        for (int i = 0; i < children.Count; i++) {
            if (children[i].key == child.key) {
                children[i].parent = null;
                children.RemoveAt(i);
                break;
            }
        }
        if (child.parent != null) child.parent.children.Remove(child);
        child.parent = this;
        children.Add(child);
    }

    public bool HasChild<T>(string childKey) where T : DataNode {
        return FindChild<T>(childKey) != null;
    }

    public T FindChild<T>(string childKey) where T : DataNode {
        foreach (DataNode child in children) {
            if (child.key == childKey) return child as T;
        }
        return null;
    }

    public IEnumerable<string> ChildrenKeys {
        get {
            foreach (DataNode child in children) yield return child.key;
        }
    }

    public IEnumerable<DataNode> ChildrenEnumberable() {
        return children.ToArray();
    }

    public override string ToString() {
        return key;
    }
}
