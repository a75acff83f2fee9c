/*
 * Plain data containers for a wall being moved: its lengths and directions, plus lists of objects
 * mounted on or snapped to it.
 */
using UnityEngine;
using System.Collections.Generic;

public class MovingWallObject
{
    public ObjectInfo objInfo;
    public float dist;
    public float snapAngle;
}

public class MovingWallInfo
{
    public WallVec wallVec;

    public float origLength;
    public float prevLength;

    public Vector3 origDir;
    public Vector3 dir;

    public List <MovingWallObject> mountedObjs;
    public List <MovingWallObject> snappedObjs;
}
