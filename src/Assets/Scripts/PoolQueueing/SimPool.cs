/*
 * Base for object pools: returned items wait in a first-in, first-out queue, handed-out items are
 * tracked in a list, and subclasses define Create and Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class SimPool<T>
{
    protected Queue<T> inactiveItems = new Queue<T>();
    protected List<T> activeItems = new List<T>();

    public abstract bool Destroy(T target);
    public abstract T Create();

    protected bool HasPooledItem { get { return InactiveCount > 0; } }
    public int InactiveCount { get { return inactiveItems.Count; } }
    public int ActiveCount { get { return activeItems.Count; } }

    /// <summary>
    /// Dequeue throws on an empty queue, so callers check HasPooledItem first.
    /// </summary>
    protected virtual T GetPooledItem() { return inactiveItems.Dequeue(); }
}
