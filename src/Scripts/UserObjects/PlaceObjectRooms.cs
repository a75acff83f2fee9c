using System.Collections.Generic;
using UnityEngine;

// The rooms of a placed object: the room it stands in, and every room that its outline reaches into
public class PlaceObjectRooms : FindRelatedRooms
{
	private ObjectInfo objInfo;

	public PlaceObjectRooms(ObjectInfo objInfo)
	{
		this.objInfo = objInfo;
	}

	public override List<ArchRoom> FindRooms()
	{
		var rooms = new List<ArchRoom>();
		if (objInfo == null)
		{
			return rooms;
		}

		ArchRoom room = objInfo.GetRoom();
		if (room != null)
		{
			rooms.Add(room);
		}

		Storey storey = objInfo.storey;
		Vector2[] outline = objInfo.GetOutline();
		if (storey == null || outline == null || outline.Length == 0)
		{
			return rooms;
		}

		float y = objInfo.transform.position.y;
		Vector2 centre = Utils.GetCentre(ref outline);
		AddRoomAt(rooms, storey, centre, y);
		for (int i = 0; i < outline.Length; i++)
		{
			// a little inside the corner, so that a corner lying on a wall face still counts for the room beside it
			Vector2 toCentre = centre - outline[i];
			Vector2 pt = outline[i] + toCentre * Mathf.Min(1f, 0.005f / Mathf.Max(toCentre.magnitude, 0.0001f));
			AddRoomAt(rooms, storey, pt, y);
		}
		return rooms;
	}

	private static void AddRoomAt(List<ArchRoom> rooms, Storey storey, Vector2 pt, float y)
	{
		ArchRoom room = storey.FindRoom(Utils.To3D(pt, y));
		if (room != null && !rooms.Contains(room))
		{
			rooms.Add(room);
		}
	}
}
