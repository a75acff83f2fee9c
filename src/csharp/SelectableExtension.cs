/*
 * Extension methods that attach a Selectable to an entity, look it up, unregister it from a
 * structure, and choose which selectable a click hits. Each AddSelectable overload goes through
 * AddOrGetSelectable, which reuses or adds the component and stores it in
 * entity.cached.selectable; GetSelectable and HasSelectable read that cache. The two hit-test
 * methods reuse static buffers that are cleared at the start of every call.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public static class SelectableExtension
    {
        /// <summary>
        /// Buffer reused by GetBestTouchedObject2D; being a set, an object listed twice in the
        /// input is counted once.
        /// </summary>
        private static HashSet<Object2D> validTouchedObjects = new HashSet<Object2D>();
        
        internal static Selectable SetOpeningSceneElement(this Selectable selectable, SceneElement element)
        {
            selectable.SetElement(element);
            // Besides linking the element, the entity's RawOpening component is added to that
            // element.
            RawOpening rawOpening = selectable.entity.GetComponent<RawOpening>();
            element.Add(rawOpening);
            return selectable;
        }

        public static bool HasSelectable(this BaseComponent component)
        {
            // A null component yields false instead of throwing; otherwise the cached selectable
            // decides.
            return component != null && component.GetSelectable() != null;
        }

        public static void RemoveSelectables(this BaseComponent component, W2DStructure structure)
        {
            Selectable selectable = component.GetSelectable();
            // Drops the selectable from both the structure's full list and its current selection.
            structure.selectables.Remove(selectable);
            structure.selectedObjects.Remove(selectable);
        }
        
        public static Selectable GetSelectable(this BaseComponent component)
        {
            return component.entity.cached.selectable;
        }
        
        public static Selectable AddSelectable( this BaseEntity entity, ITouchable touch, IHighlight highlight = null)
        {
            // The highlight is passed on to the highlight overload, which swaps null for the
            // default, so omitting it resets any earlier highlight.
            Selectable selectable = entity.AddOrGetSelectable();
            entity.AddSelectable(highlight);
            selectable.touch = touch;
            return selectable;
        }

        public static Selectable AddSelectable(this BaseEntity entity, IHighlight highlight)
        {
            Selectable selectable = entity.AddOrGetSelectable();
            selectable.highlight = highlight ?? Selectable.defaultHighlight;
            return selectable;
        }

        public static Selectable AddSelectable(this BaseEntity entity, IMovable move)
        {
            Selectable selectable = entity.AddOrGetSelectable();
            selectable.move = move;
            return selectable;
        }

        public static Selectable AddSelectable(this BaseEntity entity, ISelect select)
        {
            Selectable selectable = entity.AddOrGetSelectable();
            selectable.select = select;
            return selectable;
        }

        public static Selectable AddSelectable(this BaseEntity entity, IAccordionInfo accordionInfo)
        {
            Selectable selectable = entity.AddOrGetSelectable();
            selectable.accordionInfo = accordionInfo;
            return selectable;
        }

        public static Selectable AddSelectable(this BaseEntity entity, ScreenBoundable boundable)
        {
            return entity.AddOrGetSelectable().SetScreenBoundable(boundable);
        }

        private static Selectable AddOrGetSelectable(this BaseEntity entity)
        {
            // Keeps an existing Selectable on the entity, so repeated AddSelectable calls
            // configure the same component.
            Selectable selectable = entity.GetOrAddComponent<Selectable>();
            entity.cached.selectable = selectable;
            return selectable;
        }

        /// <summary>
        /// Returns the object that was clicked the furthest back (top) on screen
        /// </summary>
        public static Selectable GetBestTouchedObject2D(this ICollection<Object2D> obj2Ds, Vector3 worldClickPos)
        {
            // With an empty collection the shared buffer is left untouched.
            if (obj2Ds.Count == 0)
                return null;

            validTouchedObjects.Clear();
            foreach (Object2D object2D in obj2Ds)
            {
                if (object2D.HasSelectable() &&
                    object2D.GetSelectable().touch.IsTouched(worldClickPos))
               {
                    validTouchedObjects.Add(object2D);
               }
            }

            // Sort by Y, return the top one
            float highestY = float.NegativeInfinity;
            Object2D bestTouchedObject = null;
            // Strict greater-than keeps the first object found at a tied height, and set
            // enumeration order decides which comes first; e.g. touched objects at y 1.5 and 3.0
            // give the one at 3.0.
            foreach(Object2D object2D in validTouchedObjects)
            {
                float y = object2D.objectInfo.transform.position.y;
                if(y > highestY)
                {
                    highestY = y;
                    bestTouchedObject = object2D;
                }
            }

            if (bestTouchedObject != null)
            {
                return bestTouchedObject.GetSelectable();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Shared list reused by GetBestTouchedObject to collect selectables without allocating on
        /// each call.
        /// </summary>
        static readonly List<Selectable> tempSelectables = new List<Selectable>();
        public static Selectable GetBestTouchedObject<T>(this ICollection<T> entities, Vector3 worldClickPoint) where T : BaseComponent
        {
            if (entities.Count == 0)
                return null;

            tempSelectables.Clear();
            List<Selectable> validHighlights = tempSelectables;
            foreach (T entity in entities)
            {
                if (entity.HasSelectable())
                {
                    validHighlights.Add(entity.GetSelectable());
                }
            }

            int count = validHighlights.Count;
            if (validHighlights.Count == 0)
            {
                return null;
            }

            // Wall priority
            if (validHighlights[0].touch is TouchWall)
            {
                Selectable bestTouchedObject = null;
                float closestDistance = float.MaxValue;
                
                for (int touchIndex = 0; touchIndex < count; touchIndex++)
                {
                    Selectable current = validHighlights[touchIndex];
                    bool currentTouch = current.touch.IsTouched(worldClickPoint);
                    bool currentWithinDistance = current.touch.distance < closestDistance;
                    // Strict less-than keeps the earlier of equal distances; e.g. touched walls at
                    // 0.3, 0.1 and 0.1 give the second one.
                    if(currentTouch && currentWithinDistance )
                    {
                        bestTouchedObject = current;
                        closestDistance = current.touch.distance;
                    }
                }

                return bestTouchedObject;
            }
            else
            {
                // Here touch distance is ignored; the first candidate whose touch reports a hit is
                // returned.
                for (int touchIndex = 0; touchIndex < count; touchIndex++)
                {
                    Selectable current = validHighlights[touchIndex];
                    if (current.touch.IsTouched(worldClickPoint))
                    {
                        return current;
                    }
                }

                return null;
            }

        }
    }
}
