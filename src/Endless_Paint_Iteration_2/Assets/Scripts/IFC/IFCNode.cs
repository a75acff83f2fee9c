using System;
using UnityEngine;

using Object = UnityEngine.Object;
using Walkthrough2D;
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class IFCNode : IComparable<IFCNode> {
    public int id = 0;      // ID within the .ifc file (#X)
    public string cmd;      // The command it contains (e.g. IFCCARTESIANPOINT)
    public string[] args;   // Its command arguments

    public int CompareTo(IFCNode node) {
        if (node == null) return 1;
        return (id.CompareTo(node.id));
    }
}

public class IFCDoorParams {
    public Door.Type type;
    public int numPanels1 = 1;
    public int numPanels2 = 0;
    public float openness = 0.0f;
}

public class IFCRoomName {
    public int storeyIdx;
    public string name;
    public Vector2 pt;
}
