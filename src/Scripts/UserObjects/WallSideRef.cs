using UnityEngine;

/// <summary>
/// A saveable reference to a WallSide: its wall and its index in the wall's list of sides, so it survives the
/// sides being rebuilt. The SideRefType says which kind of side is meant.
/// </summary>
public class WallSideRef
{
	Wall wall;
	int indexWithinWall = -1;
	SideRefType type;

	public WallSideRef(WallSide side, SideRefType type)
	{
		this.type = type;
		Set(side);
	}

	public void Set(WallSide side)
	{
		if (side == null || side.wall == null)
		{
			wall = null;
			indexWithinWall = -1;
			return;
		}
		wall = side.wall;
		indexWithinWall = side.GetIndexWithinWall();
	}

	public void SetByIndexWithinWall(Wall newWall, int index)
	{
		wall = newWall;
		indexWithinWall = index;
	}

	public int GetIndexWithinWall()
	{
		return indexWithinWall;
	}

	public WallSide Get()
	{
		if (wall == null || wall.isBeingDeleted || indexWithinWall < 0)
			return null;
		int index = 0;
		WallSide side = null;
		while ((side = wall.ForEachWallSide(side)) != null)
		{
			if (index++ == indexWithinWall)
				return side;
		}
		return null;
	}

	public void Write(ApexFormat io)
	{
		io.WriteByte((byte)type);
		io.WriteObjectRef(wall == null ? null : wall.gameObject);
		io.WriteInt(indexWithinWall);
	}

	public void Read(ApexFormat io)
	{
		type = (SideRefType)io.ReadByte("sideRefType");
		GameObject obj;
		io.ReadObjectRef(out obj, "WallSideRef");
		wall = obj == null ? null : obj.GetComponent<Wall>();
		indexWithinWall = io.ReadInt("sideIndex");
	}
}
