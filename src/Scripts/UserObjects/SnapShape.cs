using System.Collections.Generic;
using UnityEngine;

// The snapping outline of an object that joins other objects (stairs, beams, columns, benches): a rectangle in the
// object's local space whose four sides (regions, indexed by SnapRegion.WhichSide) are end sockets that join another
// shape's end socket, or sides that other shapes join in tee. The outline goes round Left, Front, Right, Back.
public class SnapShape : ICurveUser
{
	const float joinEps = 0.01f;        // metres: two edges closer than this are joined
	const float snapDist = 0.3f;        // metres: how far a shape moves to snap without a jump
	static readonly SnapRegion.WhichSide[] outlineOrder = { SnapRegion.WhichSide.Left, SnapRegion.WhichSide.Front, SnapRegion.WhichSide.Right, SnapRegion.WhichSide.Back };

	static List<SnapShape> strayRequests = new List<SnapShape>();
	static List<SnapShape> allShapes = new List<SnapShape>();

	public Transform transform;
	public Transform scaleNode;
	public bool canHaveHoles;
	public List<SnapRegion> regions = new List<SnapRegion>();
	public Vector3 startPt;             // local centre of the left end (bottom of stairs)
	public Vector3 endPt;               // local centre of the right end (top of stairs)
	public Vector2[] origOutline;       // world outline when a move started, or null
	Vector3 min, max;                   // the rectangle, in local space
	Curve ownCurve;

	public SnapShape(Transform transform, Transform scaleNode, bool canHaveHoles)
	{
		this.transform = transform;
		this.scaleNode = scaleNode;
		this.canHaveHoles = canHaveHoles;
		ownCurve = new Curve(this);
		allShapes.Add(this);
	}

	public GameObject gameObject
	{
		get { return transform != null ? transform.gameObject : null; }
	}

	ObjectInfo objInfo
	{
		get { return transform != null ? transform.GetComponent<ObjectInfo>() : null; }
	}

	public Stairs GetStairs() { ObjectInfo info = objInfo; return info != null ? info.GetStairs() : null; }
	public Beam GetBeam() { ObjectInfo info = objInfo; return info != null ? info.GetBeam() : null; }
	public Column GetColumn() { ObjectInfo info = objInfo; return info != null ? info.GetColumn() : null; }

	public Curve GetCurve()
	{
		Stairs stairs = GetStairs();
		return stairs != null ? stairs.curve : ownCurve;
	}

	public Vector3 GetCurveStart() { return startPt; }
	public Vector3 GetCurveEnd() { return endPt; }
	public Vector3 GetChordDirection() { return (endPt - startPt).normalized; }
	public string GetCurveName() { return "SnapShape " + (transform != null ? transform.name : ""); }

	#region Rectangle and regions

	// min, max: the rectangle relative to the scale node; snap: SnapSides bits of the sides that join others
	public void SetRect(Vector3 min, Vector3 max, int snap)
	{
		if (scaleNode != null && scaleNode != transform)
		{
			Vector3 a = transform.InverseTransformPoint(scaleNode.TransformPoint(min));
			Vector3 b = transform.InverseTransformPoint(scaleNode.TransformPoint(max));
			min = Vector3.Min(a, b);
			max = Vector3.Max(a, b);
		}
		this.min = min;
		this.max = max;

		int[] objectBits = { (int)SnapSides.ObjectBack, (int)SnapSides.ObjectRight, (int)SnapSides.ObjectFront, (int)SnapSides.ObjectLeft };
		int[] teeBits = { (int)SnapSides.TeeBack, (int)SnapSides.TeeRight, (int)SnapSides.TeeFront, (int)SnapSides.TeeLeft };
		regions.Clear();
		for (int i = 0; i < 4; i++)
		{
			var side = (SnapRegion.WhichSide)i;
			if (Utils.HasBit(snap, objectBits[i]))
			{
				regions.Add(new SnapSocket(this, side));
			}
			else
			{
				regions.Add(new SnapSide(this, side, Utils.HasBit(snap, teeBits[i])));
			}
		}
		UpdateSnapShape();
	}

	// reads the rectangle again from the object's size
	public void UpdateRect()
	{
		ObjectInfo info = objInfo;
		Vector3 newMin, newMax;
		if (info != null && info.GetLocalBBox(out newMin, out newMax))
		{
			min = newMin;
			max = newMax;
		}
		UpdateSnapShape();
	}

	// places the regions and the end sockets on the rectangle (and its curve)
	public void UpdateSnapShape()
	{
		if (regions.Count < 4)
		{
			return;
		}
		float halfWidth = (max.z - min.z) / 2;
		float midZ = (max.z + min.z) / 2;
		float y = min.y;
		Curve curve = GetCurve();
		bool curved = curve != null && curve.IsCurved();

		Vector3 leftBack, leftFront, rightFront, rightBack;
		if (curved)
		{
			ObjectInfo info = objInfo;
			Vector3 a, b;
			if (info != null)
			{
				info.GetLocalEndpoints(curve, out a, out b);
			}
			else
			{
				a = new Vector3(min.x, 0, midZ);
				b = new Vector3(max.x, 0, midZ);
			}
			startPt = Utils.SetY(a, y);
			endPt = Utils.SetY(b, y);
			Vector3 centre = Utils.SetY(curve.arcCentre, y);
			Vector3 radialStart = RadialTowardsFront(startPt - centre);
			Vector3 radialEnd = RadialTowardsFront(endPt - centre);
			leftFront = startPt + radialStart * halfWidth;
			leftBack = startPt - radialStart * halfWidth;
			rightFront = endPt + radialEnd * halfWidth;
			rightBack = endPt - radialEnd * halfWidth;
		}
		else
		{
			startPt = new Vector3(min.x, y, midZ);
			endPt = new Vector3(max.x, y, midZ);
			leftBack = new Vector3(min.x, y, min.z);
			leftFront = new Vector3(min.x, y, max.z);
			rightFront = new Vector3(max.x, y, max.z);
			rightBack = new Vector3(max.x, y, min.z);
		}

		SetRegion(regions[(int)SnapRegion.WhichSide.Left], leftBack, leftFront, null, false);
		SetRegion(regions[(int)SnapRegion.WhichSide.Front], leftFront, rightFront, curved ? curve : null, false);
		SetRegion(regions[(int)SnapRegion.WhichSide.Right], rightFront, rightBack, null, false);
		SetRegion(regions[(int)SnapRegion.WhichSide.Back], rightBack, leftBack, curved ? curve : null, true);
	}

	// unit vector along the radius, pointing to the front (+z) side
	static Vector3 RadialTowardsFront(Vector3 radial)
	{
		radial.y = 0;
		radial.Normalize();
		return radial.z < 0 ? -radial : radial;
	}

	static void SetRegion(SnapRegion region, Vector3 start, Vector3 end, Curve shapeCurve, bool reversed)
	{
		region.localStartPt = start;
		region.localEndPt = end;
		if (shapeCurve != null)
		{
			Vector3 centre = Utils.SetY(shapeCurve.arcCentre, start.y);
			region.curve.arcCentre = centre;
			region.curve.radius = Utils.To2D(start - centre).magnitude;
			region.curve.arcClockwise = reversed ? !shapeCurve.arcClockwise : shapeCurve.arcClockwise;
		}
		else
		{
			region.curve.radius = -1;
			region.curve.arcCentre = Vector3.zero;
		}
		SnapSocket socket = region as SnapSocket;
		if (socket != null)
		{
			socket.newLocalStartPt = start;
			socket.newLocalEndPt = end;
		}
	}

	public SnapRegion GetLeftRegion() { return regions.Count > 3 ? regions[(int)SnapRegion.WhichSide.Left] : null; }
	public SnapRegion GetRightRegion() { return regions.Count > 3 ? regions[(int)SnapRegion.WhichSide.Right] : null; }

	// the end socket of the left (bottom of stairs) side, or null; connectedOnly: only if it joins another shape
	public SnapSocket GetLeftSocket(bool connectedOnly)
	{
		SnapSocket socket = GetLeftRegion() as SnapSocket;
		return socket != null && connectedOnly && !socket.IsConnected() ? null : socket;
	}

	public SnapSocket GetRightSocket(bool connectedOnly)
	{
		SnapSocket socket = GetRightRegion() as SnapSocket;
		return socket != null && connectedOnly && !socket.IsConnected() ? null : socket;
	}

	// walks every socket: the end sockets, and the sockets along the sides. Start with both indices at -1;
	// on return regionIndex is the socket's region and sideIndex its index along the side (-1 for an end socket).
	public SnapSocket ForEachSocket(ref int regionIndex, ref int sideIndex)
	{
		while (true)
		{
			if (regionIndex < 0)
			{
				regionIndex = 0;
				sideIndex = -1;
			}
			else
			{
				SnapSide current = regionIndex < regions.Count ? regions[regionIndex] as SnapSide : null;
				if (current != null && sideIndex + 1 < current.sockets.Count)
				{
					sideIndex++;
				}
				else
				{
					regionIndex++;
					sideIndex = -1;
				}
			}
			if (regionIndex >= regions.Count)
			{
				sideIndex = -1;
				return null;
			}
			SnapSocket socket = regions[regionIndex] as SnapSocket;
			if (socket != null)
			{
				return socket;
			}
			SnapSide side = (SnapSide)regions[regionIndex];
			if (sideIndex >= 0 && sideIndex < side.sockets.Count && side.sockets[sideIndex] != null)
			{
				return side.sockets[sideIndex];
			}
		}
	}

	#endregion

	#region Outline

	// outline in local space, going round Left, Front, Right, Back; per edge: whether its region joins another shape,
	// and the directions of the edges before and after it
	public Vector3[] GetLocalOutline(out bool[] isConnected, out Vector3[] prevDirs, out Vector3[] nextDirs)
	{
		var pts = new List<Vector3>();
		var connected = new List<bool>();
		var temp = new List<Vector3>();
		for (int i = 0; i < outlineOrder.Length && regions.Count > 3; i++)
		{
			SnapRegion region = regions[(int)outlineOrder[i]];
			temp.Clear();
			if (region.curve.IsCurved())
			{
				region.curve.GetOutline(temp, IncludeEnds.Start, 0, 0, 0, 1, region.localStartPt.y);
			}
			if (temp.Count == 0)
			{
				temp.Add(region.localStartPt);
			}
			bool isRegionConnected = region.IsConnected();
			for (int j = 0; j < temp.Count; j++)
			{
				pts.Add(temp[j]);
				connected.Add(isRegionConnected);
			}
		}

		int n = pts.Count;
		isConnected = connected.ToArray();
		prevDirs = new Vector3[n];
		nextDirs = new Vector3[n];
		for (int i = 0; i < n; i++)
		{
			Vector3 prev = pts[i] - pts[(i - 1 + n) % n];
			Vector3 next = pts[(i + 2) % n] - pts[(i + 1) % n];
			prevDirs[i] = prev.normalized;
			nextDirs[i] = next.normalized;
		}
		return pts.ToArray();
	}

	// cornersOnly: the four corners (left-back, left-front, right-front, right-back) instead of the full curved outline
	public Vector2[] GetOutline2D(bool cornersOnly, bool local = false)
	{
		Vector3[] pts;
		if (cornersOnly)
		{
			pts = new Vector3[outlineOrder.Length];
			for (int i = 0; i < pts.Length && regions.Count > 3; i++)
			{
				pts[i] = regions[(int)outlineOrder[i]].localStartPt;
			}
		}
		else
		{
			pts = GetLocalOutline(out _, out _, out _);
		}
		var outline = new Vector2[pts.Length];
		for (int i = 0; i < pts.Length; i++)
		{
			outline[i] = Utils.To2D(local ? pts[i] : transform.TransformPoint(pts[i]));
		}
		return outline;
	}

	#endregion

	#region Connections

	public bool IsConnected()
	{
		for (int i = 0; i < regions.Count; i++)
		{
			if (regions[i].IsConnected())
			{
				return true;
			}
		}
		return false;
	}

	public bool IsConnected(SnapShape other)
	{
		if (other == null || other == this)
		{
			return false;
		}
		int r = -1, s = -1;
		SnapSocket socket;
		while ((socket = ForEachSocket(ref r, ref s)) != null)
		{
			if (socket.junction == null)
			{
				continue;
			}
			SnapSocket otherSocket = socket.junction.FindSocket(other);
			if (otherSocket != null && otherSocket.IsValid())
			{
				return true;
			}
		}
		return false;
	}

	// joined to other through a joiner (a landing or winder joining two flights)
	public bool IsConnectedViaJoiner(SnapShape other)
	{
		if (other == null)
		{
			return false;
		}
		foreach (SnapShape joiner in GetDirectlyConnected())
		{
			Stairs stairs = joiner.GetStairs();
			if (joiner != other && stairs != null && stairs.IsJoiner() && joiner.IsConnected(other))
			{
				return true;
			}
		}
		return false;
	}

	List<SnapShape> GetDirectlyConnected()
	{
		var shapes = new List<SnapShape>();
		int r = -1, s = -1;
		SnapSocket socket;
		while ((socket = ForEachSocket(ref r, ref s)) != null)
		{
			if (socket.junction == null)
			{
				continue;
			}
			foreach (SnapSocket other in socket.junction.sockets)
			{
				if (other != null && other != socket && other.IsValid() && other.snapShape != this && !shapes.Contains(other.snapShape))
				{
					shapes.Add(other.snapShape);
				}
			}
		}
		return shapes;
	}

	// this shape and every shape joined to it, directly or not, added to shapes (a new list if null)
	public List<SnapShape> GetAllConnected(List<SnapShape> shapes = null)
	{
		if (shapes == null)
		{
			shapes = new List<SnapShape>();
		}
		int first = shapes.Count;
		if (!shapes.Contains(this))
		{
			shapes.Add(this);
		}
		for (int i = first; i < shapes.Count; i++)
		{
			foreach (SnapShape other in shapes[i].GetDirectlyConnected())
			{
				if (!shapes.Contains(other))
				{
					shapes.Add(other);
				}
			}
		}
		return shapes;
	}

	public void Unsnap()
	{
		int r = -1, s = -1;
		SnapSocket socket;
		while ((socket = ForEachSocket(ref r, ref s)) != null)
		{
			if (socket.junction != null)
			{
				socket.Unsnap(true);
			}
		}
	}

	// called when a socket of this shape joins or leaves: the object rebuilds its geometry
	public void OnConnectionChanged()
	{
		RequestStraySocketUpdate();
		ObjectInfo info = objInfo;
		if (info != null)
		{
			info.RequestGeometryUpdate(true);
		}
	}

	public void RequestStraySocketUpdate()
	{
		if (!strayRequests.Contains(this))
		{
			strayRequests.Add(this);
		}
	}

	// drops the side sockets that no longer join anything, and keeps the others in order along their side
	public static void UpdateAllStraySockets()
	{
		for (int i = 0; i < strayRequests.Count; i++)
		{
			SnapShape shape = strayRequests[i];
			if (shape.transform == null)
			{
				continue;
			}
			foreach (SnapRegion region in shape.regions)
			{
				SnapSide side = region as SnapSide;
				if (side == null)
				{
					continue;
				}
				side.sockets.RemoveAll(socket => socket == null || !socket.IsConnected());
				Vector3 start = side.localStartPt;
				side.sockets.Sort((a, b) => (a.newLocalStartPt - start).sqrMagnitude.CompareTo((b.newLocalStartPt - start).sqrMagnitude));
			}
		}
		strayRequests.Clear();
		allShapes.RemoveAll(shape => shape.transform == null);
	}

	// debug view of the shapes and their joins
	public static void ShowOutlines()
	{
		CameraController cc = CameraController.self;
		if (cc == null || !cc.showWallJoints)
		{
			return;
		}
		foreach (SnapShape shape in allShapes)
		{
			if (shape.transform == null)
			{
				continue;
			}
			int r = -1, s = -1;
			SnapSocket socket;
			Vector3[] pts = shape.GetLocalOutline(out bool[] isConnected, out _, out _);
			for (int i = 0; i < pts.Length; i++)
			{
				Debug.DrawLine(shape.transform.TransformPoint(pts[i]), shape.transform.TransformPoint(pts[(i + 1) % pts.Length]), isConnected[i] ? Color.green : Color.yellow);
			}
			while ((socket = shape.ForEachSocket(ref r, ref s)) != null)
			{
				if (socket.IsConnected())
				{
					Debug.DrawLine(socket.newStartPt, socket.newEndPt, Color.red);
				}
			}
		}
	}

	#endregion

	#region Snapping

	public void StartMove()
	{
		foreach (SnapShape shape in GetAllConnected())
		{
			shape.origOutline = shape.GetOutline2D(false);
		}
	}

	public void DiscardOrigOutlines()
	{
		foreach (SnapShape shape in GetAllConnected())
		{
			shape.origOutline = null;
		}
	}

	static bool EdgesMeet(Vector3 start, Vector3 end, Vector3 otherStart, Vector3 otherEnd, float eps)
	{
		return Utils.To2D(start - otherEnd).magnitude < eps && Utils.To2D(end - otherStart).magnitude < eps;
	}

	// checks the joins after this shape moved or changed: a join whose edges came apart is undone
	// (or, with repairUnsnappedObjects, this shape snaps back onto the shape it left)
	public void UpdateSnap(bool repairUnsnappedObjects)
	{
		UpdateSnapShape();
		int r = -1, s = -1;
		SnapSocket socket;
		var lost = new List<SnapShape>();
		while ((socket = ForEachSocket(ref r, ref s)) != null)
		{
			if (socket.junction == null)
			{
				continue;
			}
			for (int i = socket.junction.sockets.Count - 1; i >= 0; i--)
			{
				SnapSocket other = i < socket.junction.sockets.Count ? socket.junction.sockets[i] : null;
				if (other == null || other == socket || !other.IsValid())
				{
					continue;
				}
				if (!EdgesMeet(socket.newStartPt, socket.newEndPt, other.newStartPt, other.newEndPt, joinEps * 5))
				{
					if (!lost.Contains(other.snapShape))
					{
						lost.Add(other.snapShape);
					}
					socket.Unsnap(true);
					break;
				}
			}
		}
		if (repairUnsnappedObjects)
		{
			ObjectInfo info = objInfo;
			foreach (SnapShape other in lost)
			{
				ObjectInfo otherInfo = other.objInfo;
				if (info != null && otherInfo != null)
				{
					info.SnapToObject(otherInfo, true, false);
				}
			}
		}
	}

	// snaps onto the first colliding object that takes it
	public bool SnapToOtherObjects(List<ObjectInfo> objects)
	{
		ObjectInfo info = objInfo;
		if (info == null || objects == null)
		{
			return false;
		}
		for (int i = 0; i < objects.Count; i++)
		{
			ObjectInfo other = objects[i];
			if (other == null || other == info || other.snapShape == null || other.storey != info.storey)
			{
				continue;
			}
			if (info.SnapToObject(other, false, true))
			{
				return true;
			}
		}
		return false;
	}

	// moves this shape so that one of its end sockets meets an end socket of other (end to end) or a side of other
	// (tee), and joins them. allowJump: the shape may move further than the snapping distance.
	// wallNorm: when the object is snapped to a wall (non-zero), only joins that keep its rotation are taken.
	public bool Snap(SnapShape other, bool allowJump, Vector3 wallNorm, bool isInteractive)
	{
		if (other == null || other == this || regions.Count < 4 || other.regions.Count < 4)
		{
			return false;
		}
		UpdateSnapShape();
		other.UpdateSnapShape();

		SnapSocket bestMine = null;
		SnapRegion bestTheirs = null;
		float bestCost = float.MaxValue;
		float bestAngle = 0;
		Vector3 bestMove = Vector3.zero;
		Vector3 bestPivot = Vector3.zero;
		bool keepRotation = wallNorm.sqrMagnitude > 0.0001f;

		foreach (SnapRegion mine in regions)
		{
			SnapSocket mySocket = mine as SnapSocket;
			if (mySocket == null || mySocket.IsConnected())
			{
				continue;
			}
			Vector3 myStart = mySocket.newStartPt;
			Vector3 myEnd = mySocket.newEndPt;
			Vector3 myMid = (myStart + myEnd) / 2;
			Vector3 myNormal = mySocket.normal;
			float myWidth = Utils.To2D(myEnd - myStart).magnitude;

			foreach (SnapRegion theirs in other.regions)
			{
				Vector3 target;
				Vector3 theirNormal;
				SnapSocket theirSocket = theirs as SnapSocket;
				SnapSide theirSide = theirs as SnapSide;
				if (theirSocket != null)
				{
					if (theirSocket.IsConnected())
					{
						continue;
					}
					target = (theirSocket.newStartPt + theirSocket.newEndPt) / 2;
					theirNormal = theirSocket.normal;
				}
				else if (theirSide != null && theirSide.canSnap && !theirSide.curve.IsCurved())
				{
					Vector3 sideStart = other.transform.TransformPoint(theirSide.localStartPt);
					Vector3 sideEnd = other.transform.TransformPoint(theirSide.localEndPt);
					float sideLength = Utils.To2D(sideEnd - sideStart).magnitude;
					if (sideLength < myWidth - joinEps)
					{
						continue;
					}
					Vector3 sideDir = (sideEnd - sideStart) / sideLength;
					float along = Mathf.Clamp(Vector3.Dot(myMid - sideStart, sideDir), myWidth / 2, sideLength - myWidth / 2);
					target = sideStart + sideDir * along;
					theirNormal = new Vector3(-sideDir.z, 0, sideDir.x);
					if (TeeOverlapsSocket(theirSide, other.transform.InverseTransformPoint(target), myWidth))
					{
						continue;
					}
				}
				else
				{
					continue;
				}

				// rotate about the socket's middle so that the normals face each other
				float angle = Vector3.SignedAngle(myNormal, -theirNormal, Vector3.up);
				if (keepRotation && Mathf.Abs(angle) > 0.5f)
				{
					continue;
				}
				Vector3 move = target - myMid;
				move.y = 0;
				float cost = move.magnitude + Mathf.Abs(angle) / 180f * myWidth;
				if (!allowJump && move.magnitude > snapDist)
				{
					continue;
				}
				if (cost < bestCost)
				{
					bestCost = cost;
					bestMine = mySocket;
					bestTheirs = theirs;
					bestAngle = angle;
					bestMove = move;
					bestPivot = myMid;
				}
			}
		}

		if (bestMine == null)
		{
			return false;
		}

		// turn about the socket's middle (SignedAngle about up is the turn that RotateAround makes), then move
		transform.RotateAround(bestPivot, Vector3.up, bestAngle);
		transform.position += bestMove;
		UpdateSnapShape();

		SnapSocket joinTo = bestTheirs as SnapSocket;
		if (joinTo == null)
		{
			SnapSide side = (SnapSide)bestTheirs;
			joinTo = side.NewSideSocket();
			joinTo.newStartPt = bestMine.newEndPt;
			joinTo.newEndPt = bestMine.newStartPt;
			side.sockets.Add(joinTo);
		}
		SnapJunction junction = joinTo.GetOrCreateJunction();
		junction.AddSocket(bestMine);

		RequestStraySocketUpdate();
		other.RequestStraySocketUpdate();
		other.OnConnectionChanged();

		Stairs stairs = GetStairs();
		Beam beam = GetBeam();
		Column column = GetColumn();
		if (stairs != null)
		{
			stairs.InheritProperties(junction, bestMine);
		}
		else if (beam != null)
		{
			beam.InheritProperties(junction, bestMine);
		}
		else if (column != null)
		{
			column.InheritProperties(junction, bestMine);
		}
		return true;
	}

	// true if a tee of the given width centred at localPt would overlap a shape already joined to the side
	static bool TeeOverlapsSocket(SnapSide side, Vector3 localPt, float width)
	{
		Vector3 dir = (side.localEndPt - side.localStartPt).normalized;
		float centre = Vector3.Dot(localPt - side.localStartPt, dir);
		foreach (SnapSocket socket in side.sockets)
		{
			if (socket == null || !socket.IsConnected())
			{
				continue;
			}
			float a = Vector3.Dot(socket.newLocalStartPt - side.localStartPt, dir);
			float b = Vector3.Dot(socket.newLocalEndPt - side.localStartPt, dir);
			if (Mathf.Max(centre - width / 2, Mathf.Min(a, b)) < Mathf.Min(centre + width / 2, Mathf.Max(a, b)) - joinEps)
			{
				return true;
			}
		}
		return false;
	}

	// joins the sockets of this shape whose edges already meet other's (without moving anything)
	bool JoinTouching(SnapShape other)
	{
		bool joined = false;
		foreach (SnapRegion mine in regions)
		{
			SnapSocket mySocket = mine as SnapSocket;
			if (mySocket == null || mySocket.IsConnected())
			{
				continue;
			}
			foreach (SnapRegion theirs in other.regions)
			{
				SnapSocket theirSocket = theirs as SnapSocket;
				SnapSide theirSide = theirs as SnapSide;
				if (theirSocket != null && !theirSocket.IsConnected()
					&& EdgesMeet(mySocket.newStartPt, mySocket.newEndPt, theirSocket.newStartPt, theirSocket.newEndPt, joinEps))
				{
					theirSocket.GetOrCreateJunction().AddSocket(mySocket);
					joined = true;
					break;
				}
				if (theirSide != null && theirSide.canSnap && IsOnSide(theirSide, mySocket))
				{
					SnapSocket sideSocket = theirSide.NewSideSocket();
					sideSocket.newStartPt = mySocket.newEndPt;
					sideSocket.newEndPt = mySocket.newStartPt;
					theirSide.sockets.Add(sideSocket);
					sideSocket.GetOrCreateJunction().AddSocket(mySocket);
					joined = true;
					break;
				}
			}
		}
		if (joined)
		{
			OnConnectionChanged();
			other.OnConnectionChanged();
		}
		return joined;
	}

	// the socket's edge lies along the side, facing it
	static bool IsOnSide(SnapSide side, SnapSocket socket)
	{
		Transform t = side.snapShape.transform;
		Vector2 a = Utils.To2D(t.TransformPoint(side.localStartPt));
		Vector2 b = Utils.To2D(t.TransformPoint(side.localEndPt));
		Vector2 dir = b - a;
		float length = dir.magnitude;
		if (length < joinEps)
		{
			return false;
		}
		dir /= length;
		foreach (Vector3 pt in new[] { socket.newStartPt, socket.newEndPt })
		{
			Vector2 p = Utils.To2D(pt) - a;
			float along = Vector2.Dot(p, dir);
			float across = dir.x * p.y - dir.y * p.x;
			if (along < -joinEps || along > length + joinEps || Mathf.Abs(across) > joinEps)
			{
				return false;
			}
		}
		return Vector2.Dot(Utils.To2D(socket.newEndPt - socket.newStartPt), dir) < 0;
	}

	// joins every pair of objects whose snap shapes already touch (files saved before the joins were saved)
	public static void AutoSnapAllObjects()
	{
		var shapes = new List<ObjectInfo>();
		ObjectInfo objInfo = null;
		while ((objInfo = CameraController.self.ForEachObject(objInfo)) != null)
		{
			if (objInfo.snapShape != null)
			{
				objInfo.snapShape.UpdateSnapShape();
				shapes.Add(objInfo);
			}
		}
		for (int i = 0; i < shapes.Count; i++)
		{
			for (int j = 0; j < shapes.Count; j++)
			{
				if (i == j || shapes[i].storey != shapes[j].storey)
				{
					continue;
				}
				if ((shapes[i].GetStairs() != null) != (shapes[j].GetStairs() != null))
				{
					continue;
				}
				shapes[i].snapShape.JoinTouching(shapes[j].snapShape);
			}
		}
		UpdateAllStraySockets();
	}

	#endregion

	#region Walls

	// for each of the (up to) three walls, the side (SnapRegion.WhichSide) of this shape lying flush against it, or -1.
	// independently: each wall is matched on its own; else a side is given to one wall only.
	public int[] GetSnappedSides(WallSide wall1, WallSide wall2, WallSide wall3, bool independently)
	{
		WallSide[] walls = { wall1, wall2, wall3 };
		int[] sides = { -1, -1, -1 };
		var used = new List<int>();
		for (int w = 0; w < walls.Length; w++)
		{
			WallSide wallSide = walls[w];
			if (wallSide == null)
			{
				continue;
			}
			float bestDist = float.MaxValue;
			for (int i = 0; i < regions.Count; i++)
			{
				if (!independently && used.Contains(i))
				{
					continue;
				}
				SnapRegion region = regions[i];
				Vector3 start = transform.TransformPoint(region.localStartPt);
				Vector3 end = transform.TransformPoint(region.localEndPt);
				Vector3 mid = (start + end) / 2;
				Vector3 dir = end - start;
				Vector3 outward = new Vector3(-dir.z, 0, dir.x).normalized;
				Vector3 wallNormal = wallSide.GetNormal(mid);
				// the side faces the wall: its outward normal against the wall's normal
				if (Vector3.Dot(outward, wallNormal) > -0.9f)
				{
					continue;
				}
				float dist = Mathf.Max(Mathf.Abs(wallSide.DistFromWall(start)), Mathf.Abs(wallSide.DistFromWall(end)));
				if (dist < 0.05f && dist < bestDist)
				{
					bestDist = dist;
					sides[w] = (int)region.whichSide;
				}
			}
			if (sides[w] >= 0)
			{
				used.Add(sides[w]);
			}
		}
		return sides;
	}

	// per side (SnapRegion.WhichSide): does it lie flush against one of the object's snapped walls
	public bool[] GetSidesSnappedToWalls(bool independently)
	{
		var flush = new bool[4];
		ObjectInfo info = objInfo;
		if (info == null)
		{
			return flush;
		}
		int[] sides = GetSnappedSides(info.snappedWall, info.snappedWall2, info.snappedWall3, independently);
		for (int i = 0; i < sides.Length; i++)
		{
			if (sides[i] >= 0 && sides[i] < flush.Length)
			{
				flush[sides[i]] = true;
			}
		}
		return flush;
	}

	#endregion
}
