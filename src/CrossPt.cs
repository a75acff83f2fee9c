using System.Collections.Generic;
using UnityEngine;

// A point where a polygon crosses the cutting plane in Utils.CutPolygon.
public class CrossPt {
	public LinkedListNode<Vector3> mNode;		///<node after which the crossing lies
	public LinkedListNode<Vector3> mExitNode;	///<node of the paired crossing where the cut leaves the polygon
	public int mDirSign;						///<1 when the polygon crosses from the front to the back of the plane, -1 the other way
	public Vector3 mPt;							///<the crossing point
	public float mUpCoord;						///<position of the crossing along the plane's up direction, for sorting
	public bool mDone;							///<set once the crossing has been used
}
