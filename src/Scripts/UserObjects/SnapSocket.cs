using UnityEngine;

// A place where a SnapShape joins others: a whole side of the shape (end socket), or the part of a SnapSide
// where another shape joins it in tee (side socket, snapSide set). Its edge runs from newStartPt to newEndPt.
public class SnapSocket : SnapRegion
{
	public SnapJunction junction;
	public SnapSide snapSide;           // the side holding this socket, or null for an end socket
	public Vector3 newLocalStartPt;     // the joined edge in the shape's local space
	public Vector3 newLocalEndPt;

	public SnapSocket(SnapShape snapShape, WhichSide whichSide, SnapSide snapSide = null) : base(snapShape, whichSide)
	{
		this.snapSide = snapSide;
	}

	// the joined edge in world space
	public Vector3 newStartPt
	{
		get { return snapShape.transform.TransformPoint(newLocalStartPt); }
		set { newLocalStartPt = snapShape.transform.InverseTransformPoint(value); }
	}

	public Vector3 newEndPt
	{
		get { return snapShape.transform.TransformPoint(newLocalEndPt); }
		set { newLocalEndPt = snapShape.transform.InverseTransformPoint(value); }
	}

	// outward normal of the edge, in world space
	public Vector3 normal
	{
		get
		{
			Vector3 dir = newEndPt - newStartPt;
			Vector3 norm = new Vector3(-dir.z, 0, dir.x);
			return norm.normalized;
		}
	}

	public override bool IsConnected()
	{
		if (junction == null)
		{
			return false;
		}
		for (int i = 0; i < junction.sockets.Count; i++)
		{
			SnapSocket other = junction.sockets[i];
			if (other != null && other != this && other.IsValid())
			{
				return true;
			}
		}
		return false;
	}

	public bool IsValid()
	{
		if (snapShape == null || snapShape.transform == null)
		{
			return false;
		}
		return snapSide == null || snapSide.sockets.Contains(this);
	}

	// the top of stairs is the right end of their shape
	public bool IsAtTop()
	{
		return snapSide == null && whichSide == WhichSide.Right;
	}

	public bool IsFrontOrBack()
	{
		return whichSide == WhichSide.Front || whichSide == WhichSide.Back;
	}

	public Stairs GetConnectedStairs(out SnapSocket otherSocket)
	{
		otherSocket = null;
		if (junction == null)
		{
			return null;
		}
		for (int i = 0; i < junction.sockets.Count; i++)
		{
			SnapSocket other = junction.sockets[i];
			if (other == null || other == this || !other.IsValid())
			{
				continue;
			}
			Stairs stairs = other.snapShape.GetStairs();
			if (stairs != null)
			{
				otherSocket = other;
				return stairs;
			}
		}
		return null;
	}

	public SnapJunction GetOrCreateJunction()
	{
		if (junction == null)
		{
			new SnapJunction().AddSocket(this);
		}
		return junction;
	}

	// leaves the junction; the junction object stays with the other sockets (it may be given new sockets)
	public void RemoveJunction(bool requestUpdates)
	{
		SnapJunction oldJunction = junction;
		if (oldJunction == null)
		{
			return;
		}
		oldJunction.sockets.Remove(this);
		junction = null;
		if (requestUpdates)
		{
			snapShape.OnConnectionChanged();
			for (int i = 0; i < oldJunction.sockets.Count; i++)
			{
				if (oldJunction.sockets[i] != null && oldJunction.sockets[i].snapShape != null)
				{
					oldJunction.sockets[i].snapShape.OnConnectionChanged();
				}
			}
		}
	}

	public void Unsnap(bool requestUpdates)
	{
		SnapJunction oldJunction = junction;
		RemoveJunction(requestUpdates);
		if (oldJunction == null)
		{
			return;
		}
		// a junction left with a single socket joins nothing any more
		if (oldJunction.sockets.Count == 1)
		{
			SnapSocket last = oldJunction.sockets[0];
			last.RemoveJunction(false);
			if (last.snapShape != null)
			{
				last.snapShape.RequestStraySocketUpdate();
			}
		}
		snapShape.RequestStraySocketUpdate();
	}
}
