using System;
using UnityEngine;

// The material sets of an object's mesh, one per variant (ObjectInfo.ApplyVariant copies variants[i].materials onto the renderer).
public class MeshVariants : MonoBehaviour
{
	[Serializable]
	public class Variant
	{
		public Material[] materials;
	}

	public Variant[] variants;
}
