/*
 * A mesh counts as holding a polygon once it has at least three vertices.
 */
using UnityEngine;

public static class ApexMeshExtension
{
	public static bool HasValidPolygon(this Mesh mesh)
	{
		return mesh.vertexCount >= 3;
	}
}
