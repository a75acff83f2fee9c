/*
 * Wraps scene objects as entities and draws a flat minimap outline for each one. Create makes an
 * entity whose core is the target object. CreateMinimapObjects gives each reference a following
 * View2D under a single "ObjectHolder", drawn with one shared green unlit material. Each view gets
 * a rectangle mesh sized from the object's total bounds and is placed at the object's local
 * position.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Walkthrough2D
{
    sealed class ObjectReference : BaseComponent
    {
        static Material mSharedMaterial;
        public static Material sharedMaterial
        {
            get
            {
                // The material is created on first access and then reused by every minimap view,
                // so changing it affects all of them.
                mSharedMaterial = mSharedMaterial ?? W2DUtils.CreateUnlitMaterial(Color.green);
                return mSharedMaterial;
            }
        }

        public static bool IsValidObject(GameObject target)
        {
            // Validity depends only on the tag, not on components or geometry.
            return target.CompareTag("Swapped");
        }

        public static ObjectReference Create(GameObject target)
        {
            var entity = BaseEntity.Create();
            var objectReference = entity.cached.objectReference = BaseEntity.AddComponent<ObjectReference>(entity);
            entity.core.SetCore(target);
            return objectReference;
        }

        public static GameObject CreateMinimapObjects(ICollection<ObjectReference> objects)
        {
            var holderGO = new GameObject("ObjectHolder");
            holderGO.transform.position = Vector3.zero;

            foreach (var objReference in objects)
            {
                var view2D = View2D.CreateNew(holderGO.transform, objReference.entity, sharedMaterial);
                view2D.isFollowing = true;

                var worldPoints = new Vector3[4];
                var bounds = Utils.GetTotalBounds(objReference.entity.core.transform);
                var extents = bounds.extents;

                // The corners form a rectangle centred on the view's origin with Y flattened to 0;
                // extents (2, 1, 3) give (2,0,3), (2,0,-3), (-2,0,-3), (-2,0,3).
                worldPoints[0] = new Vector3(extents.x, 0, extents.z);
                worldPoints[1] = new Vector3(extents.x, 0, -extents.z);
                worldPoints[2] = new Vector3(-extents.x, 0, -extents.z);
                worldPoints[3] = new Vector3(-extents.x, 0, extents.z);

                var mesh = Utils.CreatePolygon(worldPoints);

                view2D.visible.filter.mesh = mesh;

                var objLocalPosition = objReference.GetTransform().localPosition;
                view2D.GetTransform().localPosition = objLocalPosition;
            }

            return holderGO;
        }
    }
}
