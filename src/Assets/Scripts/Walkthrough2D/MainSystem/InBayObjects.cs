using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Placed objects that stand inside a bay window follow the bay: while the bay's opening is moved,
/// and while its wall is updated, they are parented to the bay's object node and given back to their
/// own parent afterwards. Before a bay is deleted its objects are given back, so they are not deleted with it.
/// </summary>
public class InBayObjects
{
    // object -> the parent it had before it followed a bay
    readonly Dictionary<ObjectInfo, Transform> moving = new Dictionary<ObjectInfo, Transform>();        // until OnEndMove()
    readonly Dictionary<ObjectInfo, Transform> followWall = new Dictionary<ObjectInfo, Transform>();    // until the end of the frame

    public void OnStartMove(BayWindow3DBuilder bay)
    {
        Attach(bay, moving);
    }

    public void OnEndMove()
    {
        Release(moving, null);
    }

    public void OnWallUpdated(Wall wall)
    {
        foreach (BayWindow3DBuilder bay in BaysOf(wall))
            Attach(bay, followWall);
    }

    public void OnWallDeleted(Wall wall)
    {
        foreach (BayWindow3DBuilder bay in BaysOf(wall))
            ReleaseBay(bay);
    }

    public void OnOpeningDelete(Opening opening)
    {
        if (opening != null)
            ReleaseBay(opening.bay);
    }

    public void OnLateUpdate()
    {
        Release(followWall, null);
    }

    public void Clear()
    {
        moving.Clear();
        followWall.Clear();
    }

    static IEnumerable<BayWindow3DBuilder> BaysOf(Wall wall)
    {
        if (wall == null || wall.openings == null)
            yield break;
        foreach (Opening opening in wall.openings.ToArray())
        {
            if (opening != null && opening.bay != null)
                yield return opening.bay;
        }
    }

    void Attach(BayWindow3DBuilder bay, Dictionary<ObjectInfo, Transform> into)
    {
        if (bay == null || bay.bayObjectNode == null || bay.opening == null || bay.opening.wall == null)
            return;
        Storey storey = bay.opening.wall.storey;
        if (storey == null)
            return;

        Vector2[] outline = bay.spaceOutline;
        Transform storeyT = storey.transform;
        foreach (ObjectInfo obj in storeyT.GetComponentsInChildren<ObjectInfo>())
        {
            Transform t = obj.transform;
            if (t.parent != storeyT || moving.ContainsKey(obj) || followWall.ContainsKey(obj))
                continue;
            Vector2 pt = Utils.To2D(storeyT.InverseTransformPoint(t.position));
            if (Utils.PtInPolygon(pt, outline) == InOutEnum.OUT)
                continue;
            into[obj] = t.parent;
            t.SetParent(bay.bayObjectNode, true);
        }
    }

    void ReleaseBay(BayWindow3DBuilder bay)
    {
        if (bay == null || bay.bayObjectNode == null)
            return;
        Release(moving, bay.bayObjectNode);
        Release(followWall, bay.bayObjectNode);
    }

    // Gives the objects back to their parents (only those under 'node' when given)
    static void Release(Dictionary<ObjectInfo, Transform> from, Transform node)
    {
        List<ObjectInfo> done = new List<ObjectInfo>();
        foreach (KeyValuePair<ObjectInfo, Transform> pair in from)
        {
            ObjectInfo obj = pair.Key;
            if (obj == null)
            {
                done.Add(obj);
                continue;
            }
            if (node != null && obj.transform.parent != node)
                continue;
            if (pair.Value != null)
                obj.transform.SetParent(pair.Value, true);
            obj.RequestGeometryUpdate(false);
            done.Add(obj);
        }
        foreach (ObjectInfo obj in done)
            from.Remove(obj);
    }
}
