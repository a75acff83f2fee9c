/*
 * Collection helpers that copy sets and lists into arrays, optionally emptying the source, and
 * that add items to a set while skipping nulls.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CollectionExtensions
{
	public static T[] ToArray<T>(this HashSet<T> hashSet)
	{
		T[] array = new T[hashSet.Count];
		int index = 0;
		foreach (var e in hashSet)
		{
			array[index] = e;
			index++;
		}
		return array;
	}
	/// <summary>
	/// This consumes the set: nulls are dropped, the remaining items are copied out, and then the
	/// set is cleared.
	/// </summary>
	public static T[] ToCleanArray<T>(this HashSet<T> hashSet) where T : class
	{
		hashSet.RemoveNull();
		T[] array = hashSet.ToArray();
		hashSet.Clear();
		return array;
	}
	public static T[] ToArrayClean<T>(this List<T> collection)
	{
		T[] value = collection.ToArray();
		// The list is emptied after copying, so it can be reused as a buffer.
		collection.Clear();
		return value;
	}
	public static void RemoveNull<T>(this HashSet<T> source) where T : class
	{
		source.Remove(null);
	}
	public static void AddRange<T>(this HashSet<T> source, IEnumerable<T> items)
	{
		foreach (var item in items)
		{
			// Null items are skipped rather than stored in the set.
			if (item == null)
				continue;
			source.Add(item);
		}
	}
}
