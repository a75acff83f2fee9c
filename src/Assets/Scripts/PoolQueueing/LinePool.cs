/*
 * Pools Vectrosity lines by hiding and showing each line's GameObject instead of creating new
 * lines.
 */
using System.Collections.Generic;
using Vectrosity;
using UnityEngine;

internal class LinePool : SimPool<VectorLine>
{
    private static List<Vector3> EMPTY_LIST = new List<Vector3>();

    public override VectorLine Create()
    {
        // New lines start with the shared empty point list and a width of 1.
        VectorLine vl = HasPooledItem ? GetPooledItem() : new VectorLine("PooledLine", EMPTY_LIST, 1f);

        vl.rectTransform.gameObject.SetActive(true);
        activeItems.Add(vl);
        return vl;
    }

    public override bool Destroy(VectorLine target)
    {
        target.rectTransform.gameObject.SetActive(false);
        activeItems.Remove(target);
        inactiveItems.Enqueue(target);

        return true;
    }

    public void Clear()
    {
        // Destroy removes the first item on each pass, so the loop ends once the list is empty.
        while (activeItems.Count > 0)
            Destroy(activeItems[0]);

        activeItems.Clear();
    }
}
