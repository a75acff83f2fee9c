using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Walkthrough2D
{
    /// <summary>
    /// Helpers over the UI event system's raycasts.
    /// </summary>
    public static class UIHelperExtensions
    {
        /// <summary>
        /// Whether one of the hit UI objects (or one of its parents) carries a component of type T.
        /// </summary>
        public static bool HasComponent<T>(this List<RaycastResult> results)
        {
            if (results == null)
                return false;

            foreach (var result in results)
            {
                var go = result.gameObject;
                if (go != null && go.GetComponentInParent<T>() != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The UI objects under the pointer, the pointer being at the current mouse position.
        /// </summary>
        public static List<RaycastResult> RaycastAll(this EventSystem eventSystem, PointerEventData pointer)
        {
            var results = new List<RaycastResult>();
            if (eventSystem == null)
                return results;

            if (pointer == null)
                pointer = new PointerEventData(eventSystem);
            pointer.position = Input.mousePosition;

            eventSystem.RaycastAll(pointer, results);
            return results;
        }
    }
}
