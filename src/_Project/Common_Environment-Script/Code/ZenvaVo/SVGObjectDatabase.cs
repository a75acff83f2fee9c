/*
 * Maps object unique IDs to their SVG group and to a drawable set. Both lookups are built once,
 * when the shared instance is first loaded from Resources.
 */
using UnityEngine;

using System.Collections.Generic;

[CreateAssetMenu(fileName = "Object2DDatabase", menuName = "Object2DDatabase")]
public class SVGObjectDatabase : ScriptableObject
{
	public int[] drawables;
	public SVGObjectGroup[] groups;

	private Dictionary<int, SVGObjectGroup> _relatedGroups;
	private HashSet<int> _drawableObjects;
	private static SVGObjectDatabase _shared;
	public static SVGObjectDatabase shared
	{
		get
		{
			// Loads and indexes only on first access; later calls reuse the cached instance.
			if (_shared == null)
			{
				_shared = Resources.Load<SVGObjectDatabase>("Object2DDatabase");
				_shared.InitializePairs();
			}
			return _shared;
		}
	}

	public int FindGroupIndex(SVGObjectGroup group)
	{
		for (int i = 0; i < groups.Length; i++)
		{
			if (group == groups[i])
				return i;
		}
		return -1;
	}

	public bool IsObjectDrawable(ObjectInfo info)
	{
		// Throws if InitializePairs has not run, because the set is still null then.
		return _drawableObjects.Contains(info.uniqueId);
	}

	public SVGObjectGroup FindSVG(ObjectInfo info)
	{
		SVGObjectGroup group = null;
		if (_relatedGroups.TryGetValue(info.uniqueId, out group))
			return group;
		return null;
	}
	public void InitializePairs()
	{
		_relatedGroups = GetObjectGroupRelation();
		_drawableObjects = new HashSet<int>(drawables);
	}
	public Dictionary<int, SVGObjectGroup> GetObjectGroupRelation()
	{
		Dictionary<int, SVGObjectGroup> dict = new Dictionary<int, SVGObjectGroup>();

		foreach (var group in groups)
		{
			// An ID listed in two groups makes Add throw, so each ID must belong to only one
			// group.
			foreach (var objId in group.relatedObjIDs)
				dict.Add(objId, group);
		}
		return dict;
	}
}
