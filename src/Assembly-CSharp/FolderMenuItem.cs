/// <summary>
/// Holds a menu entry's name, path and POType, and treats two entries as equal when all three
/// values match.
/// </summary>
public class FolderMenuItem : System.IEquatable<FolderMenuItem> {
    public string path = string.Empty;
    public string name = string.Empty;
    public POType type = POType.NONE;
    public FolderMenuItem(string _name, string _path, POType _type) {
        name = _name;
        path = _path;
        type = _type;
    }
    public bool Equals(FolderMenuItem other) {
        // String == compares the text ordinally, so case differences make entries unequal.
        return name == other.name && path == other.path && type == other.type;
    }
}
