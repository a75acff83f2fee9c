/*
 * Holds one polygon vertex: a position, an original-edge flag, a used flag and an optional array
 * of per-point values. The constructors copy the values array through Utils.CopyArray, and the
 * copy constructor also marks its source as used. The static helpers build arrays of default
 * points or wrap new points in LinkedListNode instances for linked-list polygons.
 */
using System.Collections.Generic;
using UnityEngine;

public class PolygonPt {
    public Vector3 pt;
    public bool isOrigEdge; ///<false value means it belongs to a fake edge
    public bool isUsed; ///<set when this point has been copied, here for consistency with IntPoly
    public float[] values; ///<user-defined values

    #region pt conveniences
    public float x { get { return pt.x; } set { pt.x = value; } }
    public float y { get { return pt.y; } set { pt.y = value; } }
    public float z { get { return pt.z; } set { pt.z = value; } }
    /// <summary>
    /// Reads and writes position components through Vector3's indexer, where 0 is x, 1 is y and 2
    /// is z.
    /// </summary>
    public float this[int index] { get { return pt[index]; } set { pt[index] = value; } }
    #endregion
    public PolygonPt() {
        pt = Vector3.zero;
        isOrigEdge = true;
        isUsed = false;
        values = null;
    }
    public PolygonPt(Vector3 _pt, bool _isOrigEdge = true, float[] _values = null) {
        pt = _pt;
        isOrigEdge = _isOrigEdge;
        isUsed = false;
        values = Utils.CopyArray(_values);
    }
    public PolygonPt(PolygonPt _from) {
        pt = _from.pt;
        isOrigEdge = _from.isOrigEdge;
        isUsed = false;
        values = Utils.CopyArray(_from.values);
        // Copying marks the source, not the new point, as used, so NewNode(PolygonPt) also marks
        // its argument.
        _from.isUsed = true;
    }
    public static PolygonPt[] CreateArray(int len) {
        var ret = new PolygonPt[len];
        for (int i = 0; i < len; i++) {
            ret[i] = new PolygonPt();
        }
        return ret;
    }
    public static LinkedListNode<PolygonPt> NewNode(Vector3 _pt, bool _isOrigEdge = true, float[] _values = null) {
        return new LinkedListNode<PolygonPt>(new PolygonPt(_pt, _isOrigEdge, _values));
    }
    public static LinkedListNode<PolygonPt> NewNode(PolygonPt _pt) {
        return new LinkedListNode<PolygonPt>(new PolygonPt(_pt));
    }
}
