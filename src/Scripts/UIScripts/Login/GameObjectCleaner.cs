/*
 * Destroys extra objects when a GameObject is destroyed. GameObjectCleaner asks, for its own
 * transform or for every transform under it, which object to destroy. A subclass override is asked
 * first and the optional fallBack delegate second. The three small cleaners at the end hand their
 * whole hierarchy to Utils helpers when destroyed.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class GameObjectCleaner : MonoBehaviour {
	public delegate UnityEngine.Object FallbackOnGetObjectToDestroy(Transform tr);
	public bool						   includeChildren = true, immediate = false;

	/// <summary>
	/// Adds and configures a cleaner of type T. With immediate set, OnDestroy uses DestroyImmediate
	/// instead of Destroy.
	/// </summary>
	public static T Create<T>( GameObject go, bool includeChildren, bool immediate = false, FallbackOnGetObjectToDestroy fallBack = null ) where T : GameObjectCleaner {
		T 		t = go.AddComponent<T>();
		t.includeChildren = includeChildren; t.immediate = immediate;
		t.fallBack = fallBack;
		return t;
	}

	public event FallbackOnGetObjectToDestroy			   fallBack;

	/// <summary>
	/// The base version returns null, so without an override or fallBack, children mode collects
	/// nothing.
	/// </summary>
	protected virtual UnityEngine.Object OnGetObjectToDestroy( Transform tr ) {
		return null;
	}

	void OnDestroy() {
		List<UnityEngine.Object> objects = OnGetObjectsToDestroy();
		int count = objects.Count;
		for(int i = 0; i < count; i++) {
			if(immediate) 	DestroyImmediate( objects[i] );
			else 			Destroy( objects[i] );
		}
	}
	UnityEngine.Object OnGetObjectToDestroyAndFallBack( Transform tr ) {
		UnityEngine.Object o = OnGetObjectToDestroy(tr);
		if(o != null) 		return o;
		// Reached only when fallBack is non-null, because OnGetObjectsToDestroy picks this method
		// only in that case.
		return fallBack(tr);
	}
	List<UnityEngine.Object> OnGetObjectsToDestroy() {
		FallbackOnGetObjectToDestroy getObjectToDestroy = OnGetObjectToDestroy;
		if(fallBack != null) getObjectToDestroy = OnGetObjectToDestroyAndFallBack;
		List<UnityEngine.Object> objects = new List<UnityEngine.Object>();
		if(includeChildren) {
			// GetComponentsInChildren includes this object's own transform and, by default, skips
			// inactive children.
			Transform[] allTransforms = GetComponentsInChildren<Transform>();
			int n = allTransforms.Length;
			for(int i = 0; i < n; i++) {
				UnityEngine.Object  o = getObjectToDestroy(allTransforms[i]);
				// Null results are dropped here, so each object returned for a transform is
				// destroyed once per time it is returned.
				if(o != null) 		objects.Add(o);
			}
		} else {
			objects.Add( getObjectToDestroy(transform) );
		}
		return objects;
	}
}



public class GameObjectMaterialsCleaner  : MonoBehaviour {
	void OnDestroy() {
		Utils.DestroyHierarchyMaterials(gameObject);
	}
}

public class GameObjectMeshCollidersCleaner : MonoBehaviour {
	void OnDestroy() {
		Utils.DestroyHierarchyMeshCollidersMeshes(gameObject);
	}
}

public class GameObjectMeshFiltersCleaner : MonoBehaviour {
	void OnDestroy() {
		Utils.DestroyHierarchyObjectMeshes(gameObject);
	}
}
