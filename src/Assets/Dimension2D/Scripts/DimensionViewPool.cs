/*
 * Pools Dimension2D labels so they are reused rather than recreated. Create takes a queued
 * inactive label and reactivates it, or else instantiates the label prefab and adds a Dimension2D.
 * Destroy deactivates a label and queues it for reuse. Labels stay parented to the dimensions
 * panel throughout.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D.Sketch
{
    public sealed class DimensionViewPool : SimPool<Dimension2D>
    {
        private Transform _viewContainer;
        public Transform viewContainer
        {
            get
            {
                _viewContainer = _viewContainer ?? CameraController.self.dimensionsPanel.transform;
                return _viewContainer;
            }
        }

        public Dimension2D[] RequestViews()
        {
            List<Dimension2D> list = new List<Dimension2D>();

            // Enumerating a Transform visits all direct children regardless of whether they are
            // active, so deactivated pooled labels still under the container are returned too.
            foreach (Transform c in viewContainer)
            {
                var v = c.GetComponent<Dimension2D>();
                if (v != null)
                {
                    list.Add(v);
                }
            }

            return list.ToArray();
        }

        public override Dimension2D Create()
        {
            Dimension2D instance = null;
            // The loop skips queued entries that compare as null, such as labels whose GameObject
            // has since been destroyed.
            while (instance == null && HasPooledItem)
            {
                instance = inactiveItems.Dequeue();

            }
            if (instance != null)
            {
                instance.gameObject.SetActive(true);
            }
            else
            {
                GameObject prefab = CameraController.self.prefabDimensionLabel;
                instance = GameObject.Instantiate(prefab).AddComponent<Dimension2D>();
            }

            if (instance == null)
            {
                Debug.LogError("Something went wrong with the creation");
            }
            else
            {
                activeItems.Add(instance);
            }

            return instance;
        }


        public override bool Destroy(Dimension2D target)
        {
            // Only active labels are pooled; an already inactive label returns false, so the same
            // label is never queued twice.
            if (target.gameObject.activeSelf)
            {
                activeItems.Remove(target);
                inactiveItems.Enqueue(target);
                target.gameObject.SetActive(false);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
