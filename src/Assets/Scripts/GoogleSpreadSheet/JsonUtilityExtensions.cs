/*
 * Parses JSON arrays with Unity's JsonUtility, which cannot read a top-level array. FromJsonArray
 * wraps the text in an object whose array field matches Wrapper<T>. FromJsonOverwriteArray splits
 * the array into per-element JSON with SimpleJSON and overwrites existing objects one by one.
 */
using System;
using System.Linq;
using UnityEngine;
using SimpleJSON;

namespace CalvoNex
{
    public static class JsonUtilityExtensions
    {
        public static T[] FromJsonArray<T>(string json)
        {
            Wrapper<T> wrapper = JsonUtility.FromJson<Wrapper<T>>("{ \"array\": " + json + "}");
            return wrapper.array;
        }

        public static void FromJsonOverwriteArray<T>(string json, T[] theArrayToOverwrite)
        {
            string[] objectData = FromJsonArrayString(json);
            // Stops at the shorter length; with 3 elements and 2 targets, only the first 2 are
            // filled and the third is ignored.
            for (int i = 0, minLen = Mathf.Min(objectData.Length, theArrayToOverwrite.Length); i < minLen; i++)
            {
                JsonUtility.FromJsonOverwrite(objectData[i], theArrayToOverwrite[i]);
            }
        }

        public static string[] FromJsonArrayString(string json)
        {
            JSONArray jsonArraySource = JSONNode.Parse(json).AsArray;
            var size = jsonArraySource.Count;
            var resultArray = new string[size];
            for (int i = 0; i < size; i++)
            {
                resultArray[i] = jsonArraySource[i].ToString();
            }
            return resultArray;
        }
    }

    [Serializable]
    class Wrapper<T>
    {
        public T[] array;
    }
}
