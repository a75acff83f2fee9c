/*
 * Holds a menu entry's kind, identifier and display name, and treats two entries as equal only
 * when all three match.
 */
using System;

public class ObjectMenuItem : IEquatable<ObjectMenuItem> {
    public enum Type {Folder, Object, Opening, Tool};

    public Type type;
    public string id;
    public string name;

    public ObjectMenuItem(Type _type, string _id, string _name = "") {
        type = _type;
        id = _id;
        // An omitted or empty name falls back to the id, so an entry built with id "crate" alone
        // shows "crate".
        if (_name == "") {
            name = _id;
        }
        else {
            name = _name;
        }
    }

    public bool Equals(ObjectMenuItem other) {
        return id == other.id && name == other.name && type == other.type;
    }
}
