/*
 * Declares inclusion and side-type enums, and an internal interface whose implementers report
 * whether they are valid and return an AreaMesh.
 */
using UnityEngine;
using Walkthrough2D.Preview;

namespace Walkthrough2D.AreaModule
{
	public enum Inclusion
	{
		NONE,
		EXCLUDE,
		INCLUDE,
		EXCLUDE_UNUSABLE
	}

	public enum SideType
	{
		NONE,
		DOMINANT,
		INSIDE,
		MIDDLE,
		OUTSIDE
	}

	internal interface IUpdateMeshSource
	{
		bool IsValid();
		AreaMesh Get();
	}
}
