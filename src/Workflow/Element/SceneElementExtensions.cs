/*
 * Adds the baseObject of each non-null element to a static set shared by all calls, then returns
 * that set through ToCleanArray.
 */
using System.Collections.Generic;
using UnityEngine;

static class SceneElementExtensions
{
    static HashSet<BaseObject> baseObject = new HashSet<BaseObject>();

    public static BaseObject[] GetAllBaseObject(this IEnumerable<SceneElement> elements)
    {
        foreach (var item in elements)
        {
            if (item != null)
            {
                baseObject.Add(item.baseObject);
            }
        }
        return baseObject.ToCleanArray();
    }
}
