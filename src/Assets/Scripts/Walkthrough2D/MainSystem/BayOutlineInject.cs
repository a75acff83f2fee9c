using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Adds the floor of the bay windows that open from a room (bays standing on the floor) to the outline
/// of the room's wall side, so that the room's outline and area take the bay in.
/// Bays above the floor are counted apart (FloatingbayMesh).
/// </summary>
public class BayOutlineInject
{
    const float eps = 0.0001f;

    public List<Vector3> IncludeBayOutline(List<Vector3> sideOutline, WallSide side, bool withHeight)
    {
        if (sideOutline == null || sideOutline.Count < 2 || side == null || side.room == null)
            return sideOutline;
        Wall wall = side.wall;
        if (wall == null || wall.openings == null)
            return sideOutline;

        Vector3 first = sideOutline[0];
        Vector3 last = sideOutline[sideOutline.Count - 1];
        Vector3 dir = last - first;
        dir.y = 0f;
        float length = dir.magnitude;
        if (length < eps)
            return sideOutline;
        dir /= length;

        // the bays of this side, each as its points in the order of the side, keyed by where it starts
        List<KeyValuePair<float, List<Vector3>>> bays = new List<KeyValuePair<float, List<Vector3>>>();
        foreach (Opening opening in wall.openings)
        {
            BayWindow3DBuilder bay = opening == null ? null : opening.bay;
            if (bay == null || !bay.isOnFloor || bay.sourceRoom != side.room || bay.areaPanel.Count == 0)
                continue;

            List<Vector3> pts = new List<Vector3>();
            foreach (BayWindow3DBuilder.SubPanel panel in bay.areaPanel)
            {
                AddDistinct(pts, panel.noWallInternalSide.startPt);
                AddDistinct(pts, panel.noWallInternalSide.endPt);
            }
            if (pts.Count < 2)
                continue;
            if (Vector3.Dot(pts[pts.Count - 1] - pts[0], dir) < 0f)
                pts.Reverse();

            float d0 = Along(pts[0], first, dir);
            float d1 = Along(pts[pts.Count - 1], first, dir);
            if (d0 < -eps || d1 > length + eps)
                continue;       // the bay is not on this part of the wall

            List<Vector3> bayPts = new List<Vector3>(pts.Count + 2);
            bayPts.Add(first + dir * d0);
            bayPts.AddRange(pts);
            bayPts.Add(first + dir * d1);
            for (int i = 0; i < bayPts.Count; i++)
            {
                Vector3 p = bayPts[i];
                float t = Mathf.Clamp01(Along(p, first, dir) / length);
                p.y = withHeight ? Mathf.Lerp(first.y, last.y, t) : first.y;
                bayPts[i] = p;
            }
            bays.Add(new KeyValuePair<float, List<Vector3>>(d0, bayPts));
        }
        if (bays.Count == 0)
            return sideOutline;
        bays.Sort((a, b) => a.Key.CompareTo(b.Key));

        // insert each bay between the outline points that enclose it
        List<Vector3> result = new List<Vector3>(sideOutline.Count + bays.Count * 8);
        int next = 0;
        for (int i = 0; i < sideOutline.Count; i++)
        {
            float d = Along(sideOutline[i], first, dir);
            while (next < bays.Count && bays[next].Key < d - eps)
                result.AddRange(bays[next++].Value);
            result.Add(sideOutline[i]);
        }
        return result;
    }

    static float Along(Vector3 p, Vector3 origin, Vector3 dir)
    {
        Vector3 v = p - origin;
        v.y = 0f;
        return Vector3.Dot(v, dir);
    }

    static void AddDistinct(List<Vector3> pts, Vector3 p)
    {
        if (pts.Count == 0 || (pts[pts.Count - 1] - p).sqrMagnitude > eps * eps)
            pts.Add(p);
    }
}
