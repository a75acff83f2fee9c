using System.Collections.Generic;

// A side of a SnapShape that other shapes may join in tee: each joined shape has a socket along the side
public class SnapSide : SnapRegion
{
	public List<SnapSocket> sockets = new List<SnapSocket>();
	public bool canSnap;                // the side accepts tees (SnapSides.Tee* bit of its side)

	public SnapSide(SnapShape snapShape, WhichSide whichSide, bool canSnap) : base(snapShape, whichSide)
	{
		this.canSnap = canSnap;
	}

	public SnapSocket NewSideSocket()
	{
		return new SnapSocket(snapShape, whichSide, this);
	}

	public override bool IsConnected()
	{
		for (int i = 0; i < sockets.Count; i++)
		{
			if (sockets[i] != null && sockets[i].IsConnected())
			{
				return true;
			}
		}
		return false;
	}
}
