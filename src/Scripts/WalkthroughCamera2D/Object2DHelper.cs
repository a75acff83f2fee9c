/*
 * Extension check that decides whether to build a 2D view: the component must be non-null and
 * active in the hierarchy, and its scene element must exist without 2D yet.
 */
namespace Walkthrough2D
{
    using UnityEngine;

    public static class Object2DHelper
    {
        public static bool CanCreate2D<T>(this T target, SceneElement sceneElement) where T : Component
        {
            if (target == null)
                return false;

            if (!target.gameObject.activeInHierarchy)
                return false;

            if (sceneElement == null)
                return false;

            if (sceneElement.Has2D)
                return false;

            return true;
        }
    }
}
