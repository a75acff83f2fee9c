/*
 * Pools Unity GameObjects on top of SimPool, with caller-supplied callbacks for building objects
 * and for hooks run when an object is handed out or returned. Create reuses a queued object when
 * there is one and otherwise builds one, then detaches, activates and tracks it. Destroy reverses
 * this and queues the object for reuse.
 */
using UnityEngine;
using System;

public class GameObjectSimPool : SimPool<GameObject>
{
    public interface IPoolEvent
    {
        GameObject OnCreateNew();
        void OnRecycle(GameObject go);
        void OnDestroy(GameObject go);
    }

    private Action<GameObject> OnRecycle;
    private Func<GameObject> OnCreateNew;
    private Action<GameObject> OnDestroy;
    
    public GameObjectSimPool(IPoolEvent poolEvent)
    {
        Initialize(poolEvent.OnCreateNew, poolEvent.OnRecycle, poolEvent.OnDestroy, "GameObjectSimPool");
    }

    public GameObjectSimPool(Func<GameObject> OnCreateNew, Action<GameObject> OnRecycle, Action<GameObject> OnDestroy, string containerName = "GameObjectSimPool")
    {
        Initialize(OnCreateNew, OnRecycle, OnDestroy, "GameObjectSimPool");
    }

    private void Initialize(Func<GameObject> OnCreateNew, Action<GameObject> OnRecycle, Action<GameObject> OnDestroy, string containerName = "GameObjectSimPool")
    {
        // Create calls this factory whenever the queue is empty, so it is required; the other two
        // callbacks are optional and are invoked with ?.
        if (OnCreateNew == null)
            throw new Exception("Create New Must not be null");
        
        this.OnCreateNew = OnCreateNew;
        this.OnRecycle = OnRecycle;
        this.OnDestroy = OnDestroy;
    }

    public override GameObject Create()
    {
        GameObject target = HasPooledItem ? GetPooledItem() : OnCreateNew();

        target.transform.SetParent(null);
        target.SetActive(true);
        //active object requires invoke of recycle
        OnRecycle?.Invoke(target);

        activeItems.Add(target);

        return target;
    }

    protected override GameObject GetPooledItem()
    {
        // Resets scale so that a reused object does not keep a scale set during its previous use.
        GameObject targetGo = base.GetPooledItem();
        targetGo.transform.localScale = Vector3.one;
        return targetGo;
    }

    public override bool Destroy(GameObject target)
    {
        // Unity's == also reports destroyed objects as null, so those are rejected here without
        // being queued.
        if (target == null)
            return false;

        target.SetActive(false);
        target.transform.SetParent(null);
        OnDestroy?.Invoke(target);

        if (activeItems.Contains(target))
            activeItems.Remove(target);

        inactiveItems.Enqueue(target);

        return true;
    }

    public void Clean()
    {
        // Destroy removes the first item on each pass; when it refuses a null entry, RemoveAt
        // drops that entry so the loop still advances.
        while (activeItems.Count > 0)
            if (!Destroy(activeItems[0]))
                activeItems.RemoveAt(0);

        activeItems.Clear();
    }
}
