/*
 * Component that hands out pooled sprite GameObjects for objects that have an SVG group in the
 * shared database. CreateSVG looks up the group for an ObjectInfo, creates that group's pool on
 * first use and takes an object from it. The returned SVGInstance remembers the group, so
 * DestroySVG can return the object to the same pool. Awake must run before these calls, because it
 * creates the pool map, fetches the database and loads the highlight and normal 2D materials.
 */
using UnityEngine;

using System.Collections.Generic;

public class SVGObjectController : MonoBehaviour
{
	public sealed class SVGInstance
	{
		internal SVGObjectGroup group { get; private set; }

		/// <summary>
		/// GameObject handled by the game object pool.
		/// </summary>
		internal GameObject pooledObject { get; private set; }

		internal SpriteRenderer spriteView { get; private set; }

		private SVGInstance() { }

		public static SVGInstance Create(SVGObjectGroup group, GameObject go)
		{
			// spriteView is null when the object has no SpriteRenderer.
			return new SVGInstance { group = group, pooledObject = go, spriteView = go.GetComponent<SpriteRenderer>() };
		}
	}
	/// <summary>
	/// These are the pool callbacks: new objects are clones of the group's prefab, and destroy and
	/// recycle do no extra work.
	/// </summary>
	private class SVGPoolAllocator : GameObjectSimPool.IPoolEvent
	{
		private SVGObjectGroup svgGroup;
		public SVGPoolAllocator(SVGObjectGroup objGroup)
		{
			svgGroup = objGroup;
		}

		public GameObject OnCreateNew()
		{
			return GameObject.Instantiate(svgGroup.prefab);
		}

		public void OnDestroy(GameObject go)
		{
		}

		public void OnRecycle(GameObject go)
		{
		}
	}

	private Dictionary<SVGObjectGroup, GameObjectSimPool> cachedSVG;
	private SVGObjectDatabase database;

	public Material highlight2D { get; private set; }
	/// <summary>
	/// Reads the component held by MainSystem.shared, so that component's Awake must already have
	/// loaded the material.
	/// </summary>
	public static Material highlight { get { return MainSystem.shared.svgObject.highlight2D; } }

	public Material normal2D { get; private set; }
	public static Material normal { get { return MainSystem.shared.svgObject.normal2D; } }

	void Awake()
	{
		cachedSVG = new Dictionary<SVGObjectGroup, GameObjectSimPool>();
		database = SVGObjectDatabase.shared;

		highlight2D = Resources.Load<Material>("Object2DHighlight");
		normal2D = Resources.Load<Material>("Object2DNormal");
	}

	public bool HasSVG(ObjectInfo info)
	{
		return database.FindSVG(info) != null;
	}

	public bool IsObjectDrawable(ObjectInfo info)
	{
		return database.IsObjectDrawable(info);
	}

	public GameObject CreateSVG(ObjectInfo info, out SVGInstance instance)
	{
		instance = null;

		if (info == null)
		{
			Utils.LogError("ObjectInfo is invalid for creation");
			return null;
		}

		GameObjectSimPool poolObject = null;
		SVGObjectGroup group = database.FindSVG(info);
		if (group == null)
			return null;

		// There is one pool per group, created lazily on first use and kept for the component's
		// lifetime.
		if (!cachedSVG.TryGetValue(group, out poolObject))
		{
			poolObject = new GameObjectSimPool(new SVGPoolAllocator(group));
			cachedSVG.Add(group, poolObject);
		}

		GameObject svg = poolObject.Create();
		instance = SVGInstance.Create(group, svg);

		return svg;
	}

	public bool DestroySVG(SVGInstance svg)
	{
		if (svg == null)
			return false;

		GameObjectSimPool poolObject = null;

		// Returns false when the instance is null or its group never had a pool here, and
		// otherwise returns the pool's own result.
		if (!cachedSVG.TryGetValue(svg.group, out poolObject))
			return false;

		return poolObject.Destroy(svg.pooledObject);
	}
}
