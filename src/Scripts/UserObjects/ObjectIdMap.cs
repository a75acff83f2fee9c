using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Catalogue of the downloadable objects (filled from the .ids file), keyed by unique id, and of their instances in the scene.
public static class ObjectIdMap
{
	public static Dictionary<int, SharedObjectInfo> objectIDMap = new Dictionary<int, SharedObjectInfo>();

	public static void Init()
	{
		objectIDMap.Clear();
	}

	public static bool HasDownloaded()
	{
		return objectIDMap.Count > 0 || (CameraController.self != null && CameraController.self.isFinishLoadinObjectIDs);
	}

	public static SharedObjectInfo FindByURL(string url)
	{
		if (string.IsNullOrEmpty(url))
		{
			return null;
		}
		foreach (SharedObjectInfo info in objectIDMap.Values)
		{
			if (Utils.StrSame(info.url, url))
			{
				return info;
			}
		}
		return null;
	}

	// The catalogue entry of an object: by the unique id of its ObjectInfo, else by its name
	public static SharedObjectInfo Find(GameObject obj)
	{
		if (obj == null)
		{
			return null;
		}
		ObjectInfo info = obj.GetComponentInParent<ObjectInfo>();
		if (info != null && info.uniqueId >= 0 && objectIDMap.TryGetValue(info.uniqueId, out SharedObjectInfo shared))
		{
			return shared;
		}
		foreach (SharedObjectInfo entry in objectIDMap.Values)
		{
			if (entry.url != null && Utils.StrSame(Path.GetFileNameWithoutExtension(entry.url), obj.name))
			{
				return entry;
			}
			if (entry.instances.Contains(obj))
			{
				return entry;
			}
		}
		return null;
	}

	public static GameObject FindInstanceByURL(string url)
	{
		SharedObjectInfo info = FindByURL(url);
		return info != null ? info.GetInstance() : null;
	}

	public static void AddInstance(GameObject obj)
	{
		SharedObjectInfo info = Find(obj);
		if (info != null && !info.instances.Contains(obj))
		{
			info.instances.Add(obj);
		}
	}

	public static void RemoveInstance(GameObject obj)
	{
		foreach (SharedObjectInfo info in objectIDMap.Values)
		{
			info.instances.Remove(obj);
		}
	}

	public static void RemoveAllInstances()
	{
		foreach (SharedObjectInfo info in objectIDMap.Values)
		{
			info.instances.Clear();
		}
	}
}
