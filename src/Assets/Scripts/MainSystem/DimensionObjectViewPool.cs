/*
 * Pools DimensionObject instances so that views can be reused instead of being instantiated again.
 * Create takes the next usable object from the inactive queue, or instantiates the prefab on the
 * "Dimension" layer when none is left, and records it as active. Destroy and DestroyAll deactivate
 * objects and put them back in the queue. The active list and the inactive queue move objects
 * between them, so an object should sit in only one of the two.
 */
using System.Collections.Generic;
using UnityEngine;

public class DimensionObjectViewPool : SimPool<DimensionObject>
{
    public override DimensionObject Create()
    {
        DimensionObject target = null;

        // Entries that Unity has destroyed compare equal to null, so the loop throws them away and
        // keeps dequeuing until it finds a live one or the pool reports no more items.
        while (target == null && HasPooledItem)
        {
            target = inactiveItems.Dequeue();
        }

        if (target != null)
        {
            target.gameObject.SetActive(true);
        }
        else
        {
            var gameObject = Object.Instantiate(DimensionObject.dimensionObjectPrefab);
            target = gameObject.GetComponent<DimensionObject>();

            gameObject.layer = LayerMask.NameToLayer("Dimension");
        }

        if (target == null)
        {
            Debug.LogError("Something went wrong with the creation");
        }
        else
        {
            activeItems.Add(target);
        }


        return target;
    }

    public override bool Destroy(DimensionObject target)
    {
        // An object that is already inactive is treated as already pooled. Returning false here
        // stops it from being queued twice.
        if (!target.gameObject.activeSelf)
        {
            return false;
        }

        activeItems.Remove(target);
        inactiveItems.Enqueue(target);
        target.gameObject.SetActive(false);
        return true;
    }

    public void DestroyAll()
    {
        // The objects are queued without a per-item removal, and the list is emptied once after
        // the loop.
        foreach (var active in activeItems)
        {
            inactiveItems.Enqueue(active);
            active.gameObject.SetActive(false);
        }

        activeItems.Clear();
    }

    /// <summary>
    /// This returns the live list and not a copy, so callers that change it change the pool's
    /// bookkeeping.
    /// </summary>
    public List<DimensionObject> GetAllActiveItems()
    {
        return activeItems;
    }

    public void SetActiveItems(DimensionObject[] dimensions)
    {
        // The given objects go straight into the inactive queue and are not activated or added to
        // the active list.
        foreach (var dimension in dimensions)
        {
            inactiveItems.Enqueue(dimension);
        }
    }

    public void Clear()
    {
        activeItems.Clear();
        inactiveItems.Clear();

    }
}
