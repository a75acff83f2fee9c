using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where a tap on the floor takes the walking camera (CameraController.ClickOnFloor / StandAt): near a closed door,
/// to the tapped point facing the door, which opens on arrival (OpenDoors); near a wall, standing back from it and
/// facing it; else to the tapped point, looking as before.
/// </summary>
public class HotspotHandler : MonoBehaviour
{
	const float DOOR_HOTSPOT_RADIUS = 1.0f;
	const float WALL_HOTSPOT_DISTANCE = 0.75f;
	const float STAND_BACK_DISTANCE = 1.5f;

	public bool willOpenDoors { get; private set; }
	public bool willFaceWall { get; private set; }
	public Vector3 finalPosition { get; private set; }
	public Vector3 finalRotation { get; private set; }		// Euler angles

	readonly List<Door> doorsToOpen = new List<Door>();

	public void EvaluatePosition(Vector3 position, Vector3 eulerAngles, GameObject floorObj)
	{
		finalPosition = position;
		finalRotation = eulerAngles;
		willOpenDoors = false;
		willFaceWall = false;
		doorsToOpen.Clear();

		ArchRoom room = FindRoom(position, floorObj);
		if (room == null)
			return;

		if (!EvaluateDoors(room, position))
			EvaluateWalls(room, position);
	}

	public void ResetWillFaceWallValues()
	{
		willFaceWall = false;
	}

	public void OpenDoors()
	{
		foreach (Door door in doorsToOpen) {
			if (door != null && door.isClosed)
				door.Open();
		}
		doorsToOpen.Clear();
		willOpenDoors = false;
	}

	// closed doors of the room near the point: face the nearest
	bool EvaluateDoors(ArchRoom room, Vector3 position)
	{
		Opening opening = null;
		WallSide side = null;
		float nearestDist = float.MaxValue;
		Vector3 nearestCentre = position;

		while ((opening = room.ForEachOpening(opening, ref side)) != null) {
			Door door = opening.door;
			if (door == null || !door.isClosed || !door.AutoOpenEnabled || doorsToOpen.Contains(door))
				continue;
			Vector3 centre = opening.GetCenter();
			float dist = DistXZ(centre, position);
			if (dist > DOOR_HOTSPOT_RADIUS)
				continue;
			doorsToOpen.Add(door);
			if (dist < nearestDist) {
				nearestDist = dist;
				nearestCentre = centre;
			}
		}

		if (doorsToOpen.Count == 0)
			return false;

		willOpenDoors = true;
		finalRotation = FacingRotation(position, nearestCentre, finalRotation);
		return true;
	}

	// a wall of the room near the point: stand back from it (staying in the room) and face it
	void EvaluateWalls(ArchRoom room, Vector3 position)
	{
		WallSide side = null;
		float nearestDist = WALL_HOTSPOT_DISTANCE;
		Vector3 nearestPt = position;
		bool found = false;

		while ((side = room.ForEachWallSide(side)) != null) {
			if (side.isCap)
				continue;
			Vector3 pt = side.GetNearestPt(position);
			float dist = DistXZ(pt, position);
			if (dist < nearestDist) {
				nearestDist = dist;
				nearestPt = pt;
				found = true;
			}
		}

		Vector3 away = position - nearestPt;
		away.y = 0.0f;
		if (!found || away.sqrMagnitude < 1e-6f)
			return;

		Vector3 standAt = nearestPt + away.normalized * STAND_BACK_DISTANCE;
		standAt.y = position.y;
		if (!room.IsPointInRoom(standAt))
			standAt = position;

		willFaceWall = true;
		finalPosition = standAt;
		finalRotation = FacingRotation(standAt, nearestPt, finalRotation);
	}

	static ArchRoom FindRoom(Vector3 position, GameObject floorObj)
	{
		ArchRoom room = floorObj != null ? floorObj.GetComponentInParent<ArchRoom>() : null;
		if (room == null) {
			Storey storey = CameraController.self.currentStorey;
			if (storey != null)
				room = storey.FindRoom(position);
		}
		return room;
	}

	// Euler angles looking level from one point to another (the pitch and roll are kept)
	static Vector3 FacingRotation(Vector3 from, Vector3 to, Vector3 eulerAngles)
	{
		Vector3 dir = to - from;
		dir.y = 0.0f;
		if (dir.sqrMagnitude < 1e-6f)
			return eulerAngles;
		eulerAngles.y = Quaternion.LookRotation(dir).eulerAngles.y;
		return eulerAngles;
	}

	static float DistXZ(Vector3 a, Vector3 b)
	{
		a.y = b.y = 0.0f;
		return Vector3.Distance(a, b);
	}
}
