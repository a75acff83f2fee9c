/*
 * Converts arrays to and from JSON through Unity's JsonUtility, which cannot handle a bare
 * top-level array, by placing the array in the Items field of a serializable wrapper object.
 */
using UnityEngine;

public static class ScribeJsonHelper
{
    public static T[] FromJson<T>(string json)
    {
        Wrapper<T> wrapper = JsonUtility.FromJson<Wrapper<T>>(json);
        return wrapper.Items;
    }

    public static string ToJson<T>(T[] array)
    {
        Wrapper<T> wrapper = new Wrapper<T>();
        wrapper.Items = array;
        return JsonUtility.ToJson(wrapper);
    }

    public static string ToJson<T>(T[] array, bool prettyPrint)
    {
        Wrapper<T> wrapper = new Wrapper<T>();
        wrapper.Items = array;
        return JsonUtility.ToJson(wrapper, prettyPrint);
    }

    [System.Serializable]
    private class Wrapper<T>
    {
        /// <summary>
        /// The JSON key is Items, so FromJson returns null when that key is absent.
        /// </summary>
        public T[] Items;
    }
}
