using System;
using System.Collections.Generic;
using UnityEngine;

// Catalogue entry of a downloadable object, shared by all its instances in the scene (see ObjectIdMap).
[Serializable]
public class SharedObjectInfo
{
	public int uniqueId = -1;
	public string url;
	public int version = -1;
	public ObjectGeomType geomType = ObjectGeomType.Normal;
	public Vector3 centre;
	public Vector3 extents;
	public int snapSides = (int)SnapSides.Front;
	public ColumnFlags columnFlags = ColumnFlags.Undefined;
	public StairType stairType;
	public ScaleType scaleType = ScaleType.Free;
	public PlaceOn placement = PlaceOn.Floor;
	public bool ignoreMouldings;
	public string[] categories;
	public string[] canSitOn;			// categories of the objects this one may stand on
	public VariantInfo[] variants;

	// the geometry objects (children of the scale nodes) currently made from this entry
	[NonSerialized] public List<GameObject> instances = new List<GameObject>();

	public GameObject GetInstance()
	{
		instances.RemoveAll(obj => obj == null);
		return instances.Count > 0 ? instances[0] : null;
	}

	// Can this object stand on the given object, on a surface facing 'up'?
	public bool CanSitOn(GameObject parent, Vector3 up)
	{
		if (up.y < 0.5f)
		{
			return false;
		}
		return (Utils.HasBit((int)placement, (int)PlaceOn.Floor) && CameraController.CanStandOn(parent)) || CanSitOn(parent);
	}

	public bool CanSitOn(GameObject parent)
	{
		if (parent == null || canSitOn == null || canSitOn.Length == 0)
		{
			return false;
		}
		ObjectInfo parentInfo = parent.GetComponentInParent<ObjectInfo>();
		if (parentInfo == null)
		{
			return false;
		}
		string[] parentCategories = parentInfo.categories;
		SharedObjectInfo parentShared = ObjectIdMap.Find(parentInfo.gameObject);
		if (parentShared != null && parentShared.categories != null)
		{
			parentCategories = parentShared.categories;
		}
		if (parentCategories == null)
		{
			return false;
		}
		foreach (string category in canSitOn)
		{
			foreach (string parentCategory in parentCategories)
			{
				if (Utils.StrSame(category, parentCategory))
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool IsCeilingObject()
	{
		return Utils.HasBit((int)placement, (int)PlaceOn.Ceiling);
	}

	public bool CanSitOn(RaycastHit hit)
	{
		return hit.collider != null && CanSitOn(hit.collider.gameObject, hit.normal);
	}

	// Snap sides in turn around the object (each a quarter turn on from the last): Back, Left, Front, Right
	static readonly SnapSides[] sideOrder = { SnapSides.Back, SnapSides.Left, SnapSides.Front, SnapSides.Right };

	public static SnapSides GetNextSnapSide(SnapSides side)
	{
		int i = Array.IndexOf(sideOrder, side);
		return i < 0 ? side : sideOrder[(i + 1) % sideOrder.Length];
	}

	public static SnapSides GetPrevSnapSide(SnapSides side)
	{
		int i = Array.IndexOf(sideOrder, side);
		return i < 0 ? side : sideOrder[(i + sideOrder.Length - 1) % sideOrder.Length];
	}
}
