using UnityEngine;
using System;
using System.Collections.Generic;

public static partial class Utils
{
  //
  // Mesh manipulation
  //
  
	// Merges all subgameobject meshes into parent meshes as submeshes
	public static GameObject MergeSubmeshes(GameObject obj, bool mergeMaterials = false,
		bool alwaysDuplicate = false)
	{
		if (obj == null)
			return null;
		var mf = obj.GetComponent<MeshFilter>();
		if (mf == null)
			return null;
		var mr = obj.GetComponent<MeshRenderer>();
		if (mr == null)
			return null;
		var mesh = MergeSubmeshes(mf.sharedMesh, mr.sharedMaterials,
			out Material[] mats,
			mergeMaterials, alwaysDuplicate);
		if (mesh == null)
			return null;
		// The new object has no parent, so it overlays the original only when the original's
		// parent space is identity.
		var newObj = new GameObject() {
			name = obj.name + "_merged2",
			transform = {
				// Line this up over our original outline (forget parenting)
				localPosition = obj.transform.localPosition,
				localRotation = obj.transform.localRotation,
				localScale = obj.transform.localScale,
			}
		};
		var mf2 = newObj.AddComponent<MeshFilter>();
		mf2.mesh = mesh;
		var mr2 = newObj.AddComponent<MeshRenderer>();
		mr2.sharedMaterials = mats;
		return newObj;
	}
	
	public static Mesh MergeAllSubmeshes(Mesh mesh, bool alwaysDuplicate = false)
	{
		Material[] mats = null;
		// No source materials are given, and the merged materials are discarded.
		return MergeSubmeshes(mesh, mats, out Material[] outMats, mergeMaterials: true,
			alwaysDuplicate);
	}

	public static Mesh MergeAllSubmeshes(GameObject obj, bool alwaysDuplicate = false)
	{
		var mesh = GetObjectMesh(obj);
		if (mesh == null)
			return null;
		return MergeAllSubmeshes(mesh, alwaysDuplicate);
	}
	//
	// Land of coordinate transform confusion...
	//
	
	public static bool IsFacingCamera(Vector3 pos, Vector3 direction)
	{
		// This is true when direction points towards the camera's side of pos; perpendicular
		// counts as not facing.
		return (Vector3.Dot(CameraController.self.GetCameraTransform().position - pos,
			direction) > 0);
	}

	public static Vector3 LocalTransformPt(Transform xform, Vector3 pt)
	{
		// Points are scaled, then rotated, then translated, which is how a local transform maps
		// child points into parent space.
		pt.x *= xform.localScale.x;
		pt.y *= xform.localScale.y;
		pt.z *= xform.localScale.z;
		pt = xform.localRotation * pt;
		pt += xform.localPosition;
		return pt;
	}
	
	public static Vector3 InverseLocalTransformPt(Transform xform, Vector3 pt)
	{
		// This is the exact reverse order of LocalTransformPt. A zero scale component makes the
		// divisions produce infinities.
		pt -= xform.localPosition;
		pt = Quaternion.Inverse(xform.localRotation) * pt;
		var scale = xform.localScale;
		pt.x /= scale.x;
		pt.y /= scale.y;
		pt.z /= scale.z;
		return pt;
	}
	
	public static Vector3 LocalTransformVec(Transform xform, Vector3 vec)
	{
		// Only rotation applies: a direction ignores position, and scale is not applied.
		vec = xform.localRotation * vec;
		return vec;
	}
	
	public static Vector3 InverseLocalTransformVec(Transform xform, Vector3 vec)
	{
		vec = Quaternion.Inverse(xform.localRotation) * vec;
		return vec;
	}

	/*
	 * Works around Unity bug where Worldtoscale is dependent on camera view...
	 * But also needed if we apply outline to cut mesh and want the outline position to be unchanged.
	 */
	public static Vector3 WorldToLocal(Transform transform, Vector3 pt, ToLocalCB toLocalCB = null)
	{
		// A null transform means world space, so the point is returned unchanged.
		if (transform == null)
			return pt;
		if (toLocalCB == null)
			return transform.InverseTransformPoint(pt);
		return toLocalCB(transform, pt);
	}

	/*
	 * Given pt in local coords of 'from',
	 * returns that point's location in local coords of 'to'.
	 * Does world-to-local transform as needed.
	 */
	public static Vector3 RelativeTransformPt(Transform to, Transform from, Vector3 pt, ToLocalCB toLocalCB = null)
	{
		// from must not be null, and a null to leaves the point in world coords.
		pt = from.TransformPoint(pt);
		return WorldToLocal(to, pt, toLocalCB);
	}

	
	// Transforms polygon points from local object coords to scaled, rotated and translated local object coords
	public static void LocalTransform(Transform xform, LinkedList<Vector3> poly)
	{
		for (var node = poly.First; node != null; node = node.Next)
			node.Value = LocalTransformPt(xform, node.Value);
	}
	
	// Transforms mesh vertices into scaled, rotated and translated local object coords
    public static void LocalTransformMesh(Mesh mesh, Transform transform)
	{
		var verts = mesh.vertices;
		var norms = mesh.normals;
		for (var i = 0; i < verts.Length; i++)
		{
			verts[i] = LocalTransformPt(transform, verts[i]);
			// Normals are touched only when there is exactly one per vertex.
			if (norms != null && norms.Length == verts.Length)
				norms[i] = LocalTransformVec(transform, norms[i]);
		}
		// Mesh.vertices returns a copy, so the edited array must be assigned back. This changes
		// the mesh in place for every object that uses it.
		mesh.vertices = verts;
		if (norms != null && norms.Length == verts.Length)
			mesh.normals = norms;
	}
	
	// Inverse transforms mesh vertices from scaled, rotated and translated local object coords back into local coords
    public static void InverseLocalTransformMesh(Mesh mesh, Transform transform)
	{
		var verts = mesh.vertices;
		var norms = mesh.normals;
		for (var i = 0; i < verts.Length; i++)
		{
			verts[i] = InverseLocalTransformPt(transform, verts[i]);
			if (norms != null && norms.Length == verts.Length)
				norms[i] = InverseLocalTransformVec(transform, norms[i]);
		}
		mesh.vertices = verts;
		if (norms != null && norms.Length == verts.Length)
			mesh.normals = norms;
	}
	
	// Applies position, rotation and scale to a mesh so it can lose its transform
	public static Mesh AbsorbTransforms(GameObject obj)
	{
		// A new mesh is built and the original is left alone. The object's transform is not reset,
		// so showing this mesh under that transform applies it twice.
		if (obj == null)
			return null;
		var mf = obj.GetComponent<MeshFilter>();
		if (mf == null)
			return null;
		var origMesh = mf.sharedMesh;
		if (origMesh == null)
			return null;
		var origVerts = origMesh.vertices;
		var origNorms = origMesh.normals;
		var xfVerts = new Vector3[origVerts.Length];
		var xfNorms = new Vector3[origVerts.Length];
		for (var i = 0; i < origVerts.Length; i++)
		{
			xfVerts[i] = LocalTransformPt(obj.transform, origVerts[i]);
			if (origNorms != null && origNorms.Length == origVerts.Length)
			{
				var norm = origNorms[i];
				norm = obj.transform.localRotation * norm;
				xfNorms[i] = norm;
			}
		}
		var mesh = new Mesh();
		mesh.name = origMesh.name + "_absorbed";
		mesh.vertices = xfVerts;
		if (origNorms != null && origNorms.Length == origVerts.Length)
			mesh.normals = xfNorms;
		mesh.uv = origMesh.uv;
		mesh.uv2 = origMesh.uv2;
		mesh.uv3 = origMesh.uv3;
		mesh.uv4 = origMesh.uv4;
		mesh.colors = origMesh.colors;
		mesh.triangles = origMesh.triangles;
		mesh.subMeshCount = origMesh.subMeshCount;
		for (var i = 0; i < origMesh.subMeshCount; i++)
			mesh.SetTriangles(origMesh.GetTriangles(i), i);
		mesh.RecalculateBounds();
		// Normals are generated only when the source had none matching the vertex count.
		if (mesh.normals == null || mesh.normals.Length != origVerts.Length)
			mesh.RecalculateNormals();
		return mesh;
	}

	// Adds a vertex interpolated between two corners of a triangle, along with its normal, colour and uvs
	private static void AddInterpPt(int idx, int idx2, float ratio, ref int[] origSubTris,
		ref Vector3[] origVerts, ref Vector3[] origNorms, ref Color[] origColors,
		ref Vector2[] origUVs, ref Vector2[] origUVs2, ref Vector2[] origUVs3, ref Vector2[] origUVs4,
		List<Vector3> verts, List<Vector3> norms, List<Color> colors,
		List<Vector2> uvs, List<Vector2> uvs2, List<Vector2> uvs3, List<Vector2> uvs4)
	{
		// idx and idx2 are positions in the triangle list, not vertex indices.
		var from = origSubTris[idx];
		var to = origSubTris[idx2];
		verts.Add(Interp(origVerts[from], origVerts[to], ratio));
		// Only streams that already hold values are extended, keeping each the same length as
		// verts. Blended normals are renormalised because blending shortens them.
		if (norms.Count > 0)
			norms.Add(Interp(origNorms[from], origNorms[to], ratio).normalized);
		if (colors.Count > 0)
			colors.Add(Interp(origColors[from], origColors[to], ratio));
		if (uvs.Count > 0)
			uvs.Add(Interp(origUVs[from], origUVs[to], ratio));
		if (uvs2.Count > 0)
			uvs2.Add(Interp(origUVs2[from], origUVs2[to], ratio));
		if (uvs3.Count > 0)
			uvs3.Add(Interp(origUVs3[from], origUVs3[to], ratio));
		if (uvs4.Count > 0)
			uvs4.Add(Interp(origUVs4[from], origUVs4[to], ratio));
	}
	
	// Keeps the part of the mesh that is not on the positive side of the plane.
    public static Mesh SliceMesh(Mesh mesh, Vector4 planeEqn,
		GameObject origObj = null, GameObject cutObj = null, bool combineMeshes = false, float eps = mmEps)
	{
		if (mesh == null)
			return null;
		var verts = new List<Vector3>();
		var norms = new List<Vector3>();
		var colors = new List<Color>();
		var uvs = new List<Vector2>();
		var uvs2 = new List<Vector2>();
		var uvs3 = new List<Vector2>();
		var uvs4 = new List<Vector2>();
		var origVerts = mesh.vertices;
		var origNorms = mesh.normals;
		var origColors = mesh.colors;
		var origUVs = mesh.uv;
		var origUVs2 = mesh.uv2;
		var origUVs3 = mesh.uv3;
		var origUVs4 = mesh.uv4;
		var numVerts = origVerts.Length;
		for (var i = 0; i < numVerts; i++)
		{
			verts.Add(origVerts[i]);
			if (origNorms != null && origNorms.Length == numVerts)
				norms.Add(origNorms[i]);
			if (origColors != null && origColors.Length == numVerts)
				colors.Add(origColors[i]);
			if (origUVs != null && origUVs.Length == numVerts)
				uvs.Add(origUVs[i]);
			if (origUVs2 != null && origUVs2.Length == numVerts)
				uvs2.Add(origUVs2[i]);
			if (origUVs3 != null && origUVs3.Length == numVerts)
				uvs3.Add(origUVs3[i]);
			if (origUVs4 != null && origUVs4.Length == numVerts)
				uvs4.Add(origUVs4[i]);
		}
		var idx = new List<int>();
		var subIdx = new List<List<int>>();
		List<Material> cutMats = null;
		MeshRenderer origMR = null;
		// Passing cutObj requires origObj to have a MeshRenderer with a material for every
		// submesh.
		if (cutObj != null)
		{
			cutMats = new List<Material>();
			origMR = origObj.GetComponent<MeshRenderer>();
		}
		for (var i = 0; i < mesh.subMeshCount; i++)
		{
			var subTris = mesh.GetTriangles(i);
			var subIdx0 = new List<int>();
			for (var j = 0; j < subTris.Length; j += 3)
			{
				var tri = new Vector3[3];
				tri[0] = origVerts[subTris[j]];
				tri[1] = origVerts[subTris[j+1]];
				tri[2] = origVerts[subTris[j+2]];
				int posCt = 0, negCt = 0;
				var dist = new float[3];
				// Check if any of the triangles are wholly in front or mostly behind of the plane (discarded)
				for (var k = 0; k < 3; k++)
				{
					dist[k] = ApplyPlaneEqn(tri[k], planeEqn);
					// A distance exactly equal to eps counts as neither side, so posCt + negCt can
					// be less than 3.
					if (dist[k] > eps)
						posCt++;
					if (dist[k] < eps)
						negCt++;
				}
				// No vertex lies beyond eps on the positive side, so the whole triangle is kept
				// with its original indices.
				if (posCt == 0)	// All terrain wholly in front of surface, just copy
				{
					subIdx0.Add(subTris[j]);
					subIdx0.Add(subTris[j+1]);
					subIdx0.Add(subTris[j+2]);
					continue;
				}
				// Every vertex is beyond eps on the positive side, so nothing of this triangle
				// survives.
				if (negCt == 0)	// No terrain behind, just discard
					continue;
				/*
				 *	The terrain intersects the plane, so we have 2 cases:
				 *
				 *	1. Two of the vertices are in front of the surface and one is behind
				 *		(Vertex A2,B,C2 become quad A2,B',C1,C2, which we split into A2,B',C1 and A2,C1,C2)
				 *
				 *	2. Two of the vertices are behind the surface and one is in front
				 *		(Vertex A,B,C2 become triangle A,B',C1)
				 *		
				 *				B    B'      C2----C1(--)    A2-B'(++)      
				 *         (+) /  \    |      /     |      /          \  
				 *            /     \  |     /      |     /            \ 
				 *		    A-------C1-C2  (+)C1----A2   B-------------C1 (--)
				 *		(Note: C1 could have been created when intersecting C2 to A or A to B, doesn't matter)
				 */
				if (negCt == 1) // 1 triangle vertex is behind the surface - offset the other two
				{
					// With one kept vertex the output is one triangle: the crossing towards
					// previous, the kept vertex, then the crossing towards next. This keeps the
					// original winding.
					int behindIdx, behindNext, behindPrevious;
					for (behindIdx = 0; behindIdx < 3; behindIdx++)	// Find the vertex behind (must be 1)
					{
						if (dist[behindIdx] < eps)
							break;
					}
					behindPrevious = DecMod3(behindIdx);
					behindNext = IncMod3(behindIdx);
					// This is the fraction along the edge from the kept vertex at which the plane
					// distance reaches zero. Distances -1 and 3 give t = 0.25.
					var t = -dist[behindIdx] / (dist[behindPrevious] - dist[behindIdx]);
					// Crossing points are appended per triangle, so a cut edge shared by two
					// triangles gets two separate vertices.
					subIdx0.Add(verts.Count);
					AddInterpPt(j+behindIdx, j+behindPrevious, t, ref subTris,
						ref origVerts, ref origNorms, ref origColors,
						ref origUVs, ref origUVs2, ref origUVs3, ref origUVs4,
						verts, norms, colors,
						uvs, uvs2, uvs3, uvs4);
					subIdx0.Add(subTris[j+behindIdx]);
					t = -dist[behindIdx] / (dist[behindNext] - dist[behindIdx]);
					subIdx0.Add(verts.Count);
					AddInterpPt(j+behindIdx, j+behindNext, t, ref subTris,
						ref origVerts, ref origNorms, ref origColors,
						ref origUVs, ref origUVs2, ref origUVs3, ref origUVs4,
						verts, norms, colors,
						uvs, uvs2, uvs3, uvs4);
				}
				else 	// 2 triangle vertices are behind the surface - offset the ones in front
				{
					// With two kept vertices the region is the quad previous, crossing, crossing,
					// next. It is emitted as two triangles that share the previous vertex.
					int frontIdx, frontNext, frontPrevious;
					for (frontIdx = 0; frontIdx < 3; frontIdx++)	// Find the vertex in front (must be 1)
					{
						if (dist[frontIdx] > eps)
							break;
					}
					frontPrevious = DecMod3(frontIdx);
					frontNext = IncMod3(frontIdx);
					subIdx0.Add(subTris[j+frontPrevious]);
					var t = -dist[frontIdx] / (dist[frontPrevious] - dist[frontIdx]);
					subIdx0.Add(verts.Count);
					AddInterpPt(j+frontIdx, j+frontPrevious, t, ref subTris,
						ref origVerts, ref origNorms, ref origColors,
						ref origUVs, ref origUVs2, ref origUVs3, ref origUVs4,
						verts, norms, colors,
						uvs, uvs2, uvs3, uvs4);
					t = -dist[frontIdx] / (dist[frontNext] - dist[frontIdx]);
					subIdx0.Add(verts.Count);
					AddInterpPt(j+frontIdx, j+frontNext, t, ref subTris,
						ref origVerts, ref origNorms, ref origColors,
						ref origUVs, ref origUVs2, ref origUVs3, ref origUVs4,
						verts, norms, colors,
						uvs, uvs2, uvs3, uvs4);
					subIdx0.Add(subTris[j+frontPrevious]);
					// verts.Count-1 is the crossing point just added towards frontNext.
					subIdx0.Add(verts.Count-1);
					subIdx0.Add(subTris[j+frontNext]);
				}
			}
			// Empty submeshes are dropped, which shifts later submesh indices. cutMats follows
			// only the kept ones, so materials stay aligned.
			if (subIdx0.Count > 0)
			{
				subIdx.Add(subIdx0);
				if (cutObj != null)
					cutMats.Add(origMR.sharedMaterials[i]);
				for (var k = 0; k < subIdx0.Count; k++)
					idx.Add(subIdx0[k]);
			}
		}
		var sliced = new Mesh();
		sliced.name = mesh.name + "_cut";
		sliced.vertices = verts.ToArray();
		if (norms.Count > 0)
			sliced.normals = norms.ToArray();
		if (colors.Count > 0)
			sliced.colors = colors.ToArray();
		if (uvs.Count > 0)
			sliced.uv = uvs.ToArray();
		if (uvs2.Count > 0)
			sliced.uv2 = uvs2.ToArray();
		if (uvs3.Count > 0)
			sliced.uv3 = uvs3.ToArray();
		if (uvs4.Count > 0)
			sliced.uv4 = uvs4.ToArray();
		sliced.triangles = idx.ToArray();
		sliced.subMeshCount = subIdx.Count;
		for (var i = 0; i < subIdx.Count; i++)
			sliced.SetTriangles(subIdx[i].ToArray(), i);
		sliced.RecalculateBounds();
		if (sliced.normals == null || sliced.normals.Length != numVerts)
			sliced.RecalculateNormals();
		if (cutObj != null)
		{
			cutObj.name = sliced.name;
			var cutFilter = GetObjectMesh(cutObj);
			// From here origMR is the cut object's renderer, and it receives the material list
			// below.
			origMR = cutObj.GetComponent<MeshRenderer>();
			if (combineMeshes && cutFilter != null)
			{
				// The sliced submeshes come first, so cutMats already holds their materials and
				// the cut object's own materials are appended after them.
				var meshes = new Mesh[] { sliced, cutFilter };
				var mesh0 = MergeMeshes(meshes);
				mesh0.name = cutObj.name;
				for (var i = 0; i < origMR.sharedMaterials.Length; i++)
					cutMats.Add(origMR.sharedMaterials[i]);
				SetObjectMesh(cutObj, mesh0);
				// Both source meshes are destroyed, and the mesh returned is the merged one rather
				// than the slice.
				for (var i = 0; i < meshes.Length; i++)
					UnityEngine.Object.Destroy(meshes[i]);
				sliced = mesh0;
			}
			else
			{
				DestroyObjectMesh(cutObj);
				SetObjectMesh(cutObj, sliced);
			}
			origMR.sharedMaterials = cutMats.ToArray();
		}
		return sliced;
	}

    // holes must be sequences of clockwise points forming paths in local mesh space that we carve out as our "cut" 
    public static Mesh CutMesh(Mesh mesh, List<Vector3[]> holes, bool twoSided, float eps = mmEps)
	{
		if (mesh == null)
			return null;
		var verts = new List<Vector3>();
		var norms = new List<Vector3>();
		var colors = new List<Color>();
		var uvs = new List<Vector2>();
		var uvs2 = new List<Vector2>();
		var uvs3 = new List<Vector2>();
		var uvs4 = new List<Vector2>();
		var origVerts = mesh.vertices;
		var origNorms = mesh.normals;
		var origColors = mesh.colors;
		var origUVs = mesh.uv;
		var origUVs2 = mesh.uv2;
		var origUVs3 = mesh.uv3;
		var origUVs4 = mesh.uv4;
		var numVerts = origVerts.Length;
		for (var i = 0; i < numVerts; i++)
		{
			verts.Add(origVerts[i]);
			if (origNorms != null && origNorms.Length == numVerts)
				norms.Add(origNorms[i]);
			if (origColors != null && origColors.Length == numVerts)
				colors.Add(origColors[i]);
			if (origUVs != null && origUVs.Length == numVerts)
				uvs.Add(origUVs[i]);
			if (origUVs2 != null && origUVs2.Length == numVerts)
				uvs2.Add(origUVs2[i]);
			if (origUVs3 != null && origUVs3.Length == numVerts)
				uvs3.Add(origUVs3[i]);
			if (origUVs4 != null && origUVs4.Length == numVerts)
				uvs4.Add(origUVs4[i]);
		}
		var idx = new List<int>();
		// Every submesh is kept here, even one that ends up empty, so material indices do not
		// shift.
		var subIdx = new List<int>[mesh.subMeshCount];
		for (var i = 0; i < mesh.subMeshCount; i++)
		{
			var subTris = mesh.GetTriangles(i);
			subIdx[i] = new List<int>();
			for (var j = 0; j < subTris.Length; j += 3)
			{
				var idx0 = subTris[j];
				var idx1 = subTris[j+1];
				var idx2 = subTris[j+2];
				var orig = new Vector3[3];
				orig[0] = origVerts[idx0];
				orig[1] = origVerts[idx1];
				orig[2] = origVerts[idx2];

				/*
				 * For each triangle of the original terrain, see how it is affected by the holes.
				 */
				var info = new List<LinkedList<PolygonPt>>();

				var outer = new LinkedList<PolygonPt>();
				outer.AddLast(PolygonPt.NewNode(orig[0]));
				outer.AddLast(PolygonPt.NewNode(orig[1]));
				outer.AddLast(PolygonPt.NewNode(orig[2]));
				info.Add(outer);

				// Note: Holes must already be in local mesh space
				if (!InsertHoles(info, holes, twoSided, false, true, mmEps))
				{
					subIdx[i].Add(idx0);
					subIdx[i].Add(idx1);
					subIdx[i].Add(idx2);
				}
				else
				{
					// summary:
					//   After doing the InsertHoles, each original triangle may become one or more polygons
					//    with more points.
					//   We must therefore triangulate them again, adding new points to the mesh as we go.

					// Store the original triangle's normals, uvs, colors, so we can blend them
					//  for triangulation later
					var orignorms = new Vector3[3];	// may be small arrays, but save time look-up
					if (norms.Count > 0)
					{
						orignorms[0] = mesh.normals[idx0];
						orignorms[1] = mesh.normals[idx1];
						orignorms[2] = mesh.normals[idx2];
					}
					
					var origcolors = new Color[3];
					if (colors.Count > 0)
					{
						origcolors[0] = mesh.colors[idx0];
						origcolors[1] = mesh.colors[idx1];
						origcolors[2] = mesh.colors[idx2];
					}
					
					var origuvs = new Vector2[3];
					if (uvs.Count > 0)
					{
						origuvs[0] = mesh.uv[idx0];
						origuvs[1] = mesh.uv[idx1];
						origuvs[2] = mesh.uv[idx2];
					}
					
					var origuvs2 = new Vector2[3];
					if (uvs2.Count > 0)
					{
						origuvs2[0] = mesh.uv2[idx0];
						origuvs2[1] = mesh.uv2[idx1];
						origuvs2[2] = mesh.uv2[idx2];
					}

					var origuvs3 = new Vector2[3];
					if (uvs3.Count > 0)
					{
						origuvs3[0] = mesh.uv3[idx0];
						origuvs3[1] = mesh.uv3[idx1];
						origuvs3[2] = mesh.uv3[idx2];
					}

					var origuvs4 = new Vector2[3];
					if (uvs4.Count > 0)
					{
						origuvs4[0] = mesh.uv4[idx0];
						origuvs4[1] = mesh.uv4[idx1];
						origuvs4[2] = mesh.uv4[idx2];
					}

					foreach (var outer2 in info)
					{
						var polypts = new Vector3[outer2.Count];
						int k = 0;
						for (var node = outer2.First; node != null; node = node.Next)
						{
							polypts[k] = node.Value.pt;
							k++;
						}
						// polypts is passed by ref, and the returned indices refer to polypts as
						// it stands after the call.
						var tris = Triangulate(ref polypts, eps);
				
						// For each new point
						for (k = 0; k < tris.Length; k++)
						{
							var vertex = polypts[tris[k]];

							// An output point within eps of an original corner reuses that
							// corner's index instead of adding a vertex.
							if (AlmostEqual(vertex, orig[0], eps))
								subIdx[i].Add(idx0);
							else if (AlmostEqual(vertex, orig[1], eps))
								subIdx[i].Add(idx1);
							else if (AlmostEqual(vertex, orig[2], eps))
								subIdx[i].Add(idx2);
							else
							{
								// Every other index emitted adds a fresh vertex, even when several
								// triangles use the same polygon point.
								subIdx[i].Add(verts.Count);
				
								// Compute the vertex's coordinates in terms of orig[0..2]
								Vector3 vertexInTriCoords = GetTriCoords(vertex, orig);

								// Add the vertex, and linearly interpolate its
								//  normal, uv, and color from the values at the original three vertices
								verts.Add(vertex);
								
								if (norms.Count > 0)
									norms.Add(FromTriCoords(vertexInTriCoords, orignorms).normalized);

								if (colors.Count > 0)
									colors.Add(FromTriCoords(vertexInTriCoords, origcolors));

								if (uvs.Count > 0)
									uvs.Add(FromTriCoords(vertexInTriCoords, origuvs));
						
								if (uvs2.Count > 0)
									uvs2.Add(FromTriCoords(vertexInTriCoords, origuvs2));
							
								if (uvs3.Count > 0)
									uvs3.Add(FromTriCoords(vertexInTriCoords, origuvs3));
							
								if (uvs4.Count > 0)
									uvs4.Add(FromTriCoords(vertexInTriCoords, origuvs4));
							}
						}
					}
				}
			}
			for (var k = 0; k < subIdx[i].Count; k++)
			{
				idx.Add(subIdx[i][k]);
			}
		}
		var cut = new Mesh();
		cut.name = mesh.name + "_cut";
		cut.vertices = verts.ToArray();
		if (norms.Count > 0)
			cut.normals = norms.ToArray();
		if (colors.Count > 0)
			cut.colors = colors.ToArray();
		if (uvs.Count > 0)
			cut.uv = uvs.ToArray();
		if (uvs2.Count > 0)
			cut.uv2 = uvs2.ToArray();
		if (uvs3.Count > 0)
			cut.uv3 = uvs3.ToArray();
		if (uvs4.Count > 0)
			cut.uv4 = uvs4.ToArray();
		cut.triangles = idx.ToArray();
		cut.subMeshCount = mesh.subMeshCount;
		for (var i = 0; i < mesh.subMeshCount; i++)
			cut.SetTriangles(subIdx[i].ToArray(), i);
		cut.RecalculateBounds();
		if (norms.Count != numVerts)
			cut.RecalculateNormals();
		return cut;
	}
	
	// returns false if parallel or behind, sets p regardless
	// If !allowBehind, but line is parallel rather than behind, we will return false and set p to the start param
	public static bool PlaneIsectLine(out Vector3 p, Vector3 norm, float d, Vector3 start, Vector3 vec,
		bool allowBehind = false, float eps = mmEps)
	{
		// p is set first so it is defined on every return.
		p = start;
		float t2 = Vector3.Dot(vec, norm);
		if (AlmostZero(t2, eps))
			return false;
		// The plane is dot(norm, x) + d = 0. With norm = (0,1,0), d = -2, start at the origin and
		// vec = (0,1,0), t1 = 2 and p = (0,2,0).
		float t1 = (-Vector3.Dot(start, norm) - d) / t2;
		if (t1 < 0 && !allowBehind)	// intersection lies behind the start point
			return false;
		p = p + t1 * vec;	// point intersection
		return true;
	}
	
	// Circle-Line intersection
	// Returns the number of intersection points found, and populates the intersection points
	//   along the line from pt in direction dir (not a segment), projected onto the XZ plane
	public static int CircleIsectLine(out Vector3 isectPt1, out Vector3 isectPt2, Vector3 centre, float radius, Vector3 pt, Vector3 dir)
	{
		// Project all coords to XZ plane
		centre.y = 0f;
		pt.y = 0f;
		dir.y = 0f;

		// Closest point along line to circle centre
		float t = Vector3.Dot(centre - pt, dir);
		if (AlmostZero(t))
			t = 0f;
		Vector3 cPt = pt + t * dir;

		// Half chord length
		float secantLength = radius * radius - (centre - cPt).sqrMagnitude;
		// secantLength is the squared half chord: radius 2 at distance 1 gives 3, so the half
		// chord is sqrt(3). Tangent and missing lines both return 0 with the closest point.
		if (secantLength <= .0001f)
		{
			isectPt1 = cPt;
			isectPt2 = cPt;
			return 0;
		}
		float dist = Mathf.Sqrt(secantLength);
		isectPt1 = cPt - dist * dir;
		isectPt2 = cPt + dist * dir;
		return 2;
	}


	// Circle-Circle Intersection
	// Returns the number of intersection points found, and populates the intersection points
	//   (projected onto the XZ plane)
	//   if the centres coincide, both points lie towards preferredPt at the mean radius,
	//      and -1 is returned if the radii are equal (infinite intersection points), 0 otherwise
	public static int CircleIsectCircle(out Vector3 isectPt1, out Vector3 isectPt2, Vector3 centre, float radius,
		Vector3 centre2, float radius2, Vector3 preferredPt, float eps = mmEps)
	{
		// Project all coords to XZ plane
		centre.y = 0f;
		centre2.y = 0f;

		if (radius < 0)
			radius = -radius;
		if (radius2 < 0)
			radius2 = -radius2;

		// centre distance
		float d;
		{
			Vector3 diff = centre2 - centre;
			d = diff.magnitude;
		}

		// Both points at same location
		if (d <= eps)
		{
			Vector3 temp = preferredPt - centre;
			// If preferredPt equals centre, Normalize yields the zero vector and both points sit
			// at centre.
			temp.Normalize();
			temp *= (radius + radius2)/2;
			isectPt2 = isectPt1 = centre + temp;

			if (AlmostEqual(radius, radius2, eps))
				return -1;
			return 0;
		}
		// Points don't intersect
		else if (d >= radius + radius2 - eps)
		{
			// The point lies midway between the two near edges. With d = 10 and radii 3 and 4, t =
			// 0.45, which is 4.5 from centre and midway between 3 and 6.
			isectPt1 = Vector3.LerpUnclamped(centre, centre2, (d + radius - radius2) / 2 / d);
			isectPt2 = isectPt1;
			if (d <= radius + radius2 + eps)
				return 1;
			return 0;
		}
		// One point completely inside another, but not touching
		else if (radius >= d + radius2 - eps)
		{
			// The point lies midway between this circle's edge at radius and the inner circle's
			// far edge at d + radius2. With d = 1 and radii 5 and 3, it is 4.5 along u.
			isectPt1 = Vector3.LerpUnclamped(centre, centre2, (d + radius + radius2) / 2 / d);
			isectPt2 = isectPt1;
			if (radius <= d + radius2 + eps)
				return 1;
			return 0;
		}
		else if (radius2 >= d + radius - eps)
		{
			// The fraction is negative, so the point lies behind centre, midway between -radius
			// and d - radius2. With d = 1 and radii 3 and 5, it is -3.5.
			isectPt1 = Vector3.LerpUnclamped(centre, centre2, (d - radius - radius2) / 2 / d);
			isectPt2 = isectPt1;
			if (radius2 <= d + radius + eps)
				return 1;
			return 0;
		}

		float dsqr = d * d;
		float rsqr = radius * radius;
		float temp0 = dsqr + rsqr - radius2 * radius2;
		// This is the distance from centre along u to the chord's midpoint. Centres 6 apart with
		// radii 5 and 5 give sc = 3.
		float sc = temp0 / 2 / d;
		// This is 4d² times the squared half chord. In the same example 3600 - 1296 = 2304, and
		// sqrt(2304) / 2 / 6 = 4.
		float st = 4 * dsqr * rsqr - temp0 * temp0;
		// Near tangency, rounding can push st slightly below zero. Treating small values as zero
		// keeps Sqrt from returning NaN.
		if (AlmostZero(st, mmEps/10))
			st = 0;
		else
			st = Mathf.Sqrt(st) / 2 / d;
		Vector3 u = (centre2 - centre) / d;
		// v is u turned 90 degrees in the XZ plane. For u = (1,0,0), v = (0,0,-1), so the example
		// yields isectPt1 = (3,0,4) and isectPt2 = (3,0,-4) relative to centre.
		Vector3 v = new Vector3(u.z, 0, -u.x);
		isectPt1 = centre + sc * u;
		isectPt2 = isectPt1 + st * v;
		isectPt1 -= st * v;
		return 2;
	}

	/// <summary>
	/// unitDir must be the unit direction from lineStart to lineEnd. Before the start or past the
	/// end, the squared distance to that endpoint is returned.
	/// </summary>
	public static float DistPtToLineSegmentXZSq(Vector3 pt, Vector3 lineStart, Vector3 lineEnd, Vector3 unitDir)
	{
		Vector3 ptVec = pt - lineStart;
		float tStart = Vector3.Dot(ptVec, unitDir);
		if (tStart < 0)
			return ptVec.sqrMagnitude;
		float tEnd = Vector3.Dot(lineEnd - lineStart, unitDir);
		if (tStart > tEnd)
			return (pt - lineEnd).sqrMagnitude;
		Vector3 rightDir = Clock90(unitDir);
		float tNormal = Vector3.Dot(ptVec, rightDir);
		return tNormal * tNormal;
	}

	// Makes 360 from 0
	// clockwise: Clockwise vs anticlockwise (relative to a top down 2D view)
	public static float Angle(Vector2 fromVec, Vector2 toVec, bool clockwise = false)
	{
		float angle = Vector2.Angle(fromVec, toVec);
		// Vector2.Angle is unsigned, from 0 to 180. When the turn runs the other way the reflex
		// angle is used, so 90 anticlockwise asked for clockwise gives 270.
		if (clockwise != IsClockwise(fromVec, toVec))
			angle = 360.0f - angle;
		return angle;
	}

	public static float Angle(Vector3 fromVec, Vector3 toVec, bool clockwise = false)
	{
		return Angle(To2D(fromVec), To2D(toVec), clockwise);
	}
	
	// Returns angle = angle mod (2 * halfCircle)
	public static float StandardAngle(this float angle, float halfCircle = 180f)
	{
		return Mod(angle, 2 * halfCircle);
	}

	// Standardises the angle to a full circle and folds angles above halfCircle back below it
	public static float StandardAngleDiff(float angle, float halfCircle = 180f)
	{
		angle = StandardAngle(angle);
		// With the default halfCircle, 270 folds back to 90.
		if (angle > halfCircle)
			angle = 2 * halfCircle - angle;
		return angle;
	}

	// Returns the equivalent of angle (mod 2 * halfCircle) that lies within halfCircle of referenceAngle
	public static float BringAngleWithinRange(float angle, float referenceAngle, float halfCircle = 180f)
	{
		// With angle 350 and reference 10, temp is 340, which becomes -20, giving -10.
		float temp = StandardAngle(angle - referenceAngle, halfCircle);
		if (temp > halfCircle)
			temp -= 2 * halfCircle;
		return referenceAngle + temp;
	}

	// Arc length for hitbox triangle terrain criteria
	public static float ChordToArcLength(float chordLen, float radius)
	{
		// chordLen must not exceed 2 * radius, or Asin gives NaN. A chord equal to the radius
		// gives 60 degrees and an arc of radius * pi / 3.
		float angle = 2f * Mathf.Asin(chordLen/radius/2);
		return radius * angle;
	}

	// As ChordToArcLength but in other direction
	public static float ArcToChordLength(float arcLen, float radius)
	{
		float angle = arcLen / radius;
		return 2f * radius * Mathf.Sin(angle/2);
	}
	
	// Arc height for hitbox triangle criteria
	public static float ChordToArcHeight(float chordLength, float radius, bool greater180Degrees = false)
	{
		// Radius 5 and chord 8 give a height of 5 - 3 = 2, or 8 when greater180Degrees. A chord
		// longer than the diameter is logged and treated as a semicircle.
		float temp = radius * radius - chordLength * chordLength / 4;
		if (temp < 0)
		{
			LogError("ChordToArcHeight: bad temp " + temp + " <- rad " + radius + ", chord " + chordLength);
			temp = 0;
		}
		float height = radius - Mathf.Sqrt(temp);
		if (greater180Degrees)
			height = radius * 2 - height;
		return height;
	}


	// Arc heights are signed: positive when the arc runs clockwise from start to end, i.e. bulges to the left
	// (CounterClock90) of the chord direction.
	public static bool IsArcHeightClockwise(float arcHeight)
	{
		return arcHeight >= 0;
	}

	// Radius of the arc of the given (signed) height over the chord
	public static float ArcHeightToRadius(float arcHeight, float chord)
	{
		float h = Mathf.Abs(arcHeight);
		if (h < mmEps * mmEps)
			return -1;
		// This inverts ChordToArcHeight: height 2 and chord 8 give (4 + 16) / 4 = 5. -1 marks a
		// straight chord.
		return (h * h + chord * chord / 4) / (2 * h);
	}

	// Centre, radius and direction of the arc of the given (signed) height from start to end (centre at the chord's mid height)
	public static void ArcHeightToCentreAndRadius(float arcHeight, Vector3 start, Vector3 end, out Vector3 centre, out float radius, out bool clockwise)
	{
		clockwise = IsArcHeightClockwise(arcHeight);
		Vector3 chord = SetY(end - start, 0);
		Vector3 mid = (start + end) / 2;
		radius = ArcHeightToRadius(arcHeight, chord.magnitude);
		if (radius < 0)
		{
			// For a straight chord, radius stays -1 and centre is only the chord midpoint.
			centre = mid;
			return;
		}
		Vector3 bulge = CounterClock90(chord.normalized);
		if (!clockwise)
			bulge = -bulge;
		// The centre sits radius - |arcHeight| from mid, away from the bulge, so height 2 and
		// radius 5 put it 3 units back. Heights beyond a semicircle put it on the bulge side.
		centre = mid + bulge * (Mathf.Abs(arcHeight) - radius);
	}

	// Signed arc height of the arc around centre from start to end
	public static float ChordToArcHeight(Vector3 start, Vector3 end, Vector3 centre, bool clockwise)
	{
		Vector3 chord = SetY(end - start, 0);
		Vector3 mid = (start + end) / 2;
		float radius = SetY(start - centre, 0).magnitude;
		Vector3 bulge = CounterClock90(chord.normalized);
		if (!clockwise)
			bulge = -bulge;
		// Radius 5 with the centre 3 units behind mid gives 2. The sign is negated for
		// anticlockwise arcs.
		float height = radius + Vector3.Dot(SetY(centre - mid, 0), bulge);
		return clockwise ? height : -height;
	}

	// Snaps an arc height to straight (within snapDist of 0) or to a semicircle (within snapDist of half the chord)
	public static float SnapArcHeight(float arcHeight, float chordLength, float snapDist)
	{
		float h = Mathf.Abs(arcHeight);
		// With snapDist 0.1 and chord 8, 0.05 becomes 0 and -3.95 becomes -4, keeping the sign.
		if (h < snapDist)
			return 0;
		if (chordLength > 0 && Mathf.Abs(h - chordLength / 2) < snapDist)
			return Mathf.Sign(arcHeight) * chordLength / 2;
		return arcHeight;
	}

	// Number of segments for the arc swept from fromVec to toVec (vectors from the centre), in proportion to
	// numFullCircleSubdivs per full circle and at least minSubdivs; angle in degrees
	public static int ArcNumSubdivs(out float angle, out float arcLength, Vector3 fromVec, Vector3 toVec, bool clockwise,
		float numFullCircleSubdivs, int minSubdivs)
	{
		angle = Angle(fromVec, toVec, clockwise);
		arcLength = fromVec.magnitude * angle * Mathf.Deg2Rad;
		// 90 degrees at 32 subdivisions per circle gives 8 segments.
		int num = Mathf.CeilToInt(numFullCircleSubdivs * angle / 360f);
		return Mathf.Max(num, minSubdivs);
	}
}
