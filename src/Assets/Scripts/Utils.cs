using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class Utils {
	// sentinel directions passed as prevDir/nextDir to CreateSkirtingBoard: cap that end (and shorten the board by its depth)
	public static readonly Vector3 CapSkirting = new Vector3(0, 1000, 0);
	public static readonly Vector3 CapSkirtingAndShorten = new Vector3(0, 2000, 0);

	/// <summary>
	/// Builds vertices and triangles for each polygon's fill. With edgeDepth or
	/// useValuesAsMaxYForThickEdges it also adds a side quad on each original edge. Returns false
	/// only for an empty list. isUneven gives every triangle its own three vertices instead of
	/// shared ones.
	/// </summary>
	public static bool CreatePolygons(out Vector3[] vertices, out int[] triangles, List<LinkedList<PolygonPt>> polygons, bool reverseVertexOrder=false, bool isUneven=false, float edgeDepth=0, bool useValuesAsMaxYForThickEdges=false) {
		vertices = null; triangles = null;

		if (polygons.Count == 0) { return false; }

		LinkedListNode<PolygonPt>	node, otherNode;
		List<Vector3>				verts = new List<Vector3>();
		List<int>					tris = new List<int>();
		var							triOffset = 0;

		foreach (LinkedList<PolygonPt> polygon in polygons) {
			// Add vertices and triangles for fill
			triOffset = verts.Count;
			var origVerts = new Vector3[polygon.Count];
			var j = 0;
			node = polygon.First;
			while (node != null) {
				origVerts[j] = node.Value.pt;
				node = node.Next;
				j++;
			}
			if (reverseVertexOrder) { Array.Reverse(origVerts); }
			// Triangulate may drop degenerate points, so origVerts can end up shorter than
			// polygon. The side walls below still walk every point of the list.
			int[] polyTris = Triangulate(ref origVerts, mmEps);
			if (isUneven) {
				for (j = 0; j < polyTris.Length; j++) {
					verts.Add(origVerts[polyTris[j]]);
					tris.Add(triOffset+j);
				}
			} else {
				for (j = 0; j < origVerts.Length; j++) {
					verts.Add(origVerts[j]);
				}
				for (j = 0; j < polyTris.Length; j++) {
					tris.Add(polyTris[j]+triOffset);
				}
			}

			// Add triangles for sides of the polygon to give it thickness
			if (useValuesAsMaxYForThickEdges || edgeDepth != 0) {
				var		quad = new Vector3[4];
				node = polygon.First;
				while (node != null) {
					// In reversed order the edge from node runs to its previous node. The edge
					// flag sits on that edge's first point in list order, so otherNode's flag
					// decides.
					if (reverseVertexOrder) {
						otherNode = node.GetPrevCyclic<PolygonPt>(polygon);
						if (!otherNode.Value.isOrigEdge) { node = node.Next; continue; }
					} else {
						if (!node.Value.isOrigEdge) { node = node.Next; continue; }
						otherNode = node.GetNextCyclic<PolygonPt>(polygon);
					}

					// When values give the heights, an edge missing a value at either end gets no
					// side.
					if (!useValuesAsMaxYForThickEdges || (node.Value.values != null && node.Value.values.Length >= 1 && otherNode.Value.values != null && otherNode.Value.values.Length >= 1)) {
						triOffset = verts.Count;
						quad[0] = node.Value.pt;
						quad[1] = quad[0];
						quad[2] = otherNode.Value.pt;
						quad[3] = quad[2];
						float	depth;
						if (useValuesAsMaxYForThickEdges) {
							// The wall runs from the point to the height values[0], and the sign
							// of depth says whether that is up or down.
							depth = node.Value.values[0]-quad[1].y;
							quad[1].y = node.Value.values[0];
							quad[2].y = otherNode.Value.values[0];
						} else {
							depth = edgeDepth;
							quad[1].y += edgeDepth;
							quad[2].y += edgeDepth;
						}

						// depth < 0 binds tighter than ==. The quad flips when reverseVertexOrder
						// equals that test, so a reversed polygon and a downward wall each flip
						// the facing, and both together cancel out.
						if (reverseVertexOrder == depth < 0) { Array.Reverse(quad); }
						for (j = 0; j < 4; j++) { verts.Add(quad[j]); }

						tris.Add(triOffset+0);
						tris.Add(triOffset+1);
						tris.Add(triOffset+2);
						tris.Add(triOffset+0);
						tris.Add(triOffset+2);
						tris.Add(triOffset+3);
					}
					node = node.Next;
				}
			}
		}

		vertices = verts.ToArray();
		triangles = tris.ToArray();
		return true;
	}

	public static Mesh CreatePolygons(List<LinkedList<Vector3>> polygons, bool createUVs=false) {
		var polyPts = new List<LinkedList<PolygonPt>>();
		foreach (var polygon in polygons) {
			polyPts.Add(ToPolygonPtLinkedList(new List<Vector3>(polygon)));
		}
		return CreatePolygons(polyPts, createUVs);
	}

	public static Mesh CreatePolygons(this List<LinkedList<PolygonPt>> polygons, bool createUVs=false, GameObject obj=null, Mesh mesh=null, bool reverseVertexOrder=false, bool isUneven=false, float edgeDepth=0, bool useValuesAsMaxYForThickEdges=false) {
		if (mesh == null) {
			mesh = new Mesh();
		} else {
			mesh.Clear();
		}
		// An empty list gives a cleared mesh, not null.
		if (polygons.Count == 0) { return mesh; }

		Vector3[]	verts;
		int[]		tris;
		if (!CreatePolygons(out verts, out tris, polygons, reverseVertexOrder, isUneven, edgeDepth, useValuesAsMaxYForThickEdges)) { return mesh; }
		mesh.vertices = verts;
		mesh.triangles = tris;

		if (createUVs) { AddUVCoords(mesh, obj, default(Vector3), default(Vector3), mmEps); }
		return mesh;
	}

	public static Mesh CopyReversedMesh(Mesh origMesh, Mesh mesh=null, bool includeUVs=true) {
		if (mesh == null) {
			mesh = new Mesh();
		} else {
			mesh.Clear();
		}
		mesh.vertices = origMesh.vertices;
		var	tris = origMesh.triangles;
		var	origNum = tris.Length;
		var	newTris = new int[origNum];
		// Swapping the second and third index of each triangle flips its facing while all vertices
		// stay shared.
		for (var i = 2; i < origNum; i+=3) {
			newTris[i-2] = tris[i-2];
			newTris[i-1] = tris[i];
			newTris[i] = tris[i-1];
		}
		mesh.triangles = newTris;

		if (includeUVs) {
			mesh.uv = origMesh.uv;
			mesh.uv2 = origMesh.uv2;
			mesh.uv3 = origMesh.uv3;
			mesh.uv4 = origMesh.uv4;
		}
		return mesh;
	}

	/// <summary>
	/// Extrudes poly along dir between bot and top, with a cap at each end. When poly winds
	/// negatively about dir it is reversed in place, so the caller's array may come back in reverse
	/// order.
	/// </summary>
	public static Mesh CreateExtrusion(Vector3[] poly, Vector3 dir, float bot, float top, bool smoothSides) {
		if (GetPolygonWindingNumber(poly, dir, mmEps) < 0) { Array.Reverse(poly); }
		var		tris = Triangulate(ref poly, mmEps);
		var 	m = new Mesh();
		// Vertex blocks of poly.Length each: top, bottom, a top copy and a bottom copy, plus
		// another top and bottom copy without smoothSides. The sides use the copies, so caps and
		// sides never share vertices or normals.
		var		count = poly.Length*4;
		if (!smoothSides) { count += poly.Length*2; }
		var 	verts = new Vector3[count];
		int 	i, j, k;
		for (i = 0; i < poly.Length; i++) {
			verts[i] = poly[i] + top*dir;
			j = i+poly.Length;
			verts[j] = poly[i]+bot*dir;
			k = j+poly.Length;
			verts[k] = verts[i];
			k += poly.Length;
			verts[k] = verts[j];
			if (!smoothSides) {
				k += poly.Length;
				verts[k] = verts[i];
				k += poly.Length;
				verts[k] = verts[j];
			}
		}

		// For example, a square with hard sides has 24 vertices and 6+6+4*6 = 36 indices.
		var	inds = new int[tris.Length*2+poly.Length*6];
		var	curIndex = 0;
		for (i = 0; i < tris.Length; i+=3) {
			inds[i] = tris[i];
			inds[i+1] = tris[i+1];
			inds[i+2] = tris[i+2];
		}
		curIndex += tris.Length;
		// The bottom cap reuses the top triangles in reverse winding, shifted into the bottom
		// block, so it faces the other way.
		for (i = 0; i < tris.Length; i+=3) {
			inds[curIndex+i] = tris[i+2]+poly.Length;
			inds[curIndex+i+1] = tris[i+1]+poly.Length;
			inds[curIndex+i+2] = tris[i]+poly.Length;
		}
		curIndex += tris.Length;

		int		mainOffset = poly.Length*2, sideOffset = poly.Length*3;
		for (i = 0; i < poly.Length; i++) {
			j = (i+1)%poly.Length;
			// Without smoothSides the far edge of each face takes the last two blocks. No side
			// vertex is then shared by two faces, so RecalculateNormals keeps the edges hard.
			if (!smoothSides) { j += poly.Length*2; }
			inds[curIndex] = i+sideOffset;
			inds[curIndex+1] = j+sideOffset;
			inds[curIndex+2] = i+mainOffset;
			inds[curIndex+3] = j+sideOffset;
			inds[curIndex+4] = j+mainOffset;
			inds[curIndex+5] = i+mainOffset;
			curIndex += 6;
		}
		m.vertices = verts;
		m.triangles = inds;
		AddUVCoords(m, null, default(Vector3), default(Vector3), mmEps);
		m.RecalculateNormals();
		m.RecalculateBounds();
		return m;
	}
	// Creates a mesh that is an extrusion of the given 2-D profile. The profile is given as a list
	// of points in the plane of the profile, with x being to the right and y pointing up. The invert
	// flag reflects the profile around the x-axis. Thus, these are used as indicated below:
	// origin = profile origin
	// xAxis = profile x-axis
	// yAxis = profile y-axis
	// startPt = extrusion start point
	// startNorm = extrusion start normal
	// endPt = extrusion end point
	// endNorm = extrusion end normal
	// invert = invert flag
	// eps = distance epsilon
	public static Mesh CreateExtrusion(Vector2[] profile, Vector3 origin, Vector3 xAxis, Vector3 yAxis, Vector3 startPt,
		Vector3 startNorm, Vector3 endPt, Vector3 endNorm, bool invert, float eps) {
		if (profile == null) { return null; }

		int i, j;
		int profileVerts = profile.Length;
		var verts = new Vector3[profileVerts * 2];
		var axis = Vector3.Cross(xAxis, yAxis);
		var profileVert = new Vector3();
		// The end plane is held as dot(n, p) + offset = 0.
		float startOffset = -Vector3.Dot(startPt, startNorm);
		float endOffset = -Vector3.Dot(endPt, endNorm);
		float invertConstant = 0.0f;

		if (invert) {
			invertConstant = GetProfileHeight(profile);
		}

		// Vertices interleave: 2i lies on the start plane and 2i+1 on the end plane. Both lie on
		// the line through profile point i along cross(xAxis, yAxis).
		j = 0;
		for (i = 0; i < profileVerts; i++) {
			profileVert = origin + profile[i].x * xAxis;

			// There is a different yAxis when inverting
			if (invert) {
				// Mirrors in height, e.g. with a profile height of 0.1 a y of 0.02 becomes 0.08.
				profileVert += (invertConstant - profile[i].y) * yAxis;
			}
			else {
				profileVert += profile[i].y * yAxis;
			}
			// Find the intersections
			if (!PlaneIsectLine(out verts[j++], startNorm, startOffset, profileVert, axis, true, eps)) { return null; }
			if (!PlaneIsectLine(out verts[j++], endNorm, endOffset, profileVert, axis, true, eps)) { return null; }
		}

		// For each segment in the profile we create a rectangle from the start and end point to the
		// outline of the profile shape.
		int[] triangles = new int[(profileVerts - 1) * 2 * 3];
		j = 0;
		for (i = 0; i < profileVerts - 1; i++) {
			// Coincident consecutive points would make zero-area quads. They are skipped, and the
			// array is trimmed to j below.
			if (profile[i] != profile[i + 1]) {
				int index = i * 2;
				triangles[j++] = index;
				triangles[j++] = index + 3;
				triangles[j++] = index + 1;
				triangles[j++] = index;
				triangles[j++] = index + 2;
				triangles[j++] = index + 3;
			}
		}

        // Remove ill-formed triangles
        int[] newTriangles = new int[j];
        System.Array.Copy(triangles, newTriangles, j);
        triangles = newTriangles;

        Mesh mesh = new Mesh() { vertices = verts, triangles = triangles };

		// The whole mesh is projected onto one UV plane, leaning between -xAxis and yAxis (or
		// -yAxis when inverted).
		Vector3 normal = -xAxis;
		if (invert) {
			normal -= yAxis;
		}
		else {
			normal += yAxis;
		}
		normal.Normalize();
		AddUVCoords(mesh, null, normal, axis, mmEps);
		return mesh;
	}

	// Same as above, only returns a PolyMesh instead
	public static PolyMesh CreateExtrusionPoly(Vector2[] profile, Vector3 origin, Vector3 direction, 
		Vector3 xAxis, Vector3 yAxis, Vector3 startPt, Vector3 startNorm, Vector3 endPt, Vector3 endNorm,
		bool invert, float uStart, float eps) {
		if (profile == null) { return null; }

		int i, j;
		int profileVerts = profile.Length;
		PolyMesh mesh = new PolyMesh(null, -1);
		var axis = Vector3.Cross(xAxis, yAxis);
		var profileVertInside = new Vector3();
		var profileVert = new Vector3();
		float startOffset = -Vector3.Dot(startPt, startNorm);
		float endOffset = -Vector3.Dot(endPt, endNorm);
		float invertConstant = 0.0f;

		if (invert) {
			invertConstant = GetProfileHeight(profile);
		}

		// Shifts u so it equals the given uStart at startPt: u = uStart + dot(p - startPt,
		// direction). With dot(startPt, direction) = 2, a point at 2.5 and uStart 0 gets u 0.5.
		uStart -= Vector3.Dot(startPt, direction);

		mesh.mUVs = new List<Vector2>();
		// Create the outer profile
		for (i = 0; i < profileVerts; i++) {
			profileVert = origin + profile[i].x * xAxis;

			// There is a different yAxis when inverting
			if (invert) {
				profileVert += (invertConstant - profile[i].y) * yAxis;
			}
			else {
				profileVert += profile[i].y * yAxis;
			}
			// Find the intersections
			if (!PlaneIsectLine(out profileVertInside, startNorm, startOffset, profileVert, axis, true, eps)) { return null; }
			mesh.mVerts.Add(profileVertInside);

			mesh.mUVs.Add(new Vector2(
				uStart + Vector3.Dot(profileVertInside, direction),
				Vector3.Dot(profileVertInside, yAxis)));

			if (!PlaneIsectLine(out profileVertInside, endNorm, endOffset, profileVert, axis, true, eps)) { return null; }
			mesh.mVerts.Add(profileVertInside);
			
			mesh.mUVs.Add(new Vector2(
				uStart + Vector3.Dot(profileVertInside, direction),
				Vector3.Dot(profileVertInside, yAxis)));
		}

		// For each segment in the profile we create a rectangle from the start and end point to the
		// outline of the profile shape.
		for (i = 0; i < profileVerts - 1; i++) {
			if (profile[i] != profile[i + 1]) {
				j = i * 2;
				int[] poly = new int[4];
				// Quad order is start i, start i+1, end i+1, end i.
				poly[0] = j;
				poly[1] = j + 2;
				poly[2] = j + 3;
				poly[3] = j + 1;
				mesh.mPolys.Add(poly);
			}
		}

		return mesh;
	}

	// Create an extrusion and add both mesh and UV data to a PolyMesh object instead of a mesh,
	// and place the PolyMesh in the given list
	public static PolyMesh CreateExtrusionPoly(List<PolyMesh> meshes, string name, ReadIFC.GeometryType type, Vector2[] profile, Vector3 origin, Vector3 direction,
		Vector3 xAxis, Vector3 yAxis, Vector3 startPt, Vector3 startNorm, Vector3 endPt, Vector3 endNorm, bool reverse,
		bool invert, Skirting skirting = null, float uStart = 0.0f, float eps = Utils.mmEps,
		Vector3[] clipPlanePts = null, Vector3[] clipPlaneNorms = null) {
		// reverse swaps the ends before building, so the extrusion runs from the given end back to
		// the start.
		if (reverse) {
			Swap(ref startPt, ref endPt);
			Swap(ref startNorm, ref endNorm);
		}
		var polyMesh = CreateExtrusionPoly(profile, origin, direction, xAxis, yAxis, startPt, startNorm, endPt, endNorm, 
			invert, uStart, eps);
		if (polyMesh == null) {
			// A null profile fails silently. Only a failed plane intersection is logged.
			if (profile != null) {
				LogError("CreateExtrusionPoly: failed. x " + xAxis + ", y " + yAxis + ", o " + origin
					+ ", start " + startPt + " n " + startNorm + ", end " + endPt + " n " + endNorm);
			}
			return null;
		}

		if (clipPlanePts != null) {
			// clipPlaneNorms needs at least as many entries as clipPlanePts. The trims apply in
			// order, and if one removes everything, nothing is added to meshes.
			for (int i = 0; i < clipPlanePts.Length; i++) {
				polyMesh = polyMesh.Trim(clipPlanePts[i], clipPlaneNorms[i], eps, float.MaxValue);
				if (polyMesh == null) {
					return null;
				}
			}
		}
		polyMesh.name = name;
		polyMesh.type = (int)type;
		polyMesh.skirting = skirting;
		if (meshes != null) { meshes.Add(polyMesh); }

		return polyMesh;
	}

	public static bool CreateSkirtingBoard(List<PolyMesh> meshes, string name, ReadIFC.GeometryType type, Vector2[] profile, Vector3 startPt, Vector3 endPt, 
		Vector3 prevDir, Vector3 nextDir, Vector3 yAxis, Vector3 norm, bool reverse, bool invert, Skirting skirting = null,
		float uStart = 0.0f, Vector3[] clipPlanePts = null, Vector3[] clipPlaneNorms = null) {
		if (profile == null) { return false; }

		bool capStart = false;
		bool capEnd = false;
		Vector3 dir = endPt - startPt;

		// The sentinels are compared exactly. A capped end is mitred against norm and also gets a
		// zero-length cap piece below.
		if (prevDir == CapSkirting || prevDir == CapSkirtingAndShorten) {
			capStart = true;
			if (prevDir == CapSkirtingAndShorten) {
				var length = dir.magnitude;
				var trim = GetProfileDepth(profile);
				// A shortened end moves in by the profile depth. A board shorter than twice the
				// depth is dropped. For example, at length 1.0 with depth 0.02 the start moves
				// 0.02 along the run.
				if (length < trim * 2) {
					return false;
				}
				dir /= length;
				startPt += dir * trim;
			}
			prevDir = norm;
		}
		if (nextDir == CapSkirting || nextDir == CapSkirtingAndShorten) {
			capEnd = true;
			if (nextDir == CapSkirtingAndShorten) {
				var length = dir.magnitude;
				var trim = GetProfileDepth(profile);
				if (length < trim * 2) {
					return false;
				}
				dir /= length;
				endPt -= dir * trim;
			}
			nextDir = -norm;
		}

		// This is the run direction, perpendicular to norm and yAxis. It is flipped below to point
		// from start to end.
		var dirNorm = Vector3.Cross(norm, yAxis);

		// A zero-length piece, as the caps are, has no run to orient by. Its direction comes from
		// the two neighbour directions, and reverse is ignored.
		if (AlmostEqual(startPt, endPt, mmEps)) {
			if (Vector3.Dot(dirNorm, prevDir + nextDir) < -mmEps) { dirNorm = -dirNorm; }
			reverse = false;
		}
		else {
			if (Vector3.Dot(dirNorm, endPt - startPt) < 0) {
				dirNorm = -dirNorm;
			}
		}

		// Each end plane's normal is the normalized sum of the run and neighbour directions, so
		// the plane bisects the corner. With dirNorm (1,0,0) and prevDir (0,0,1) the start normal
		// is (-0.707,0,-0.707).
		var startNormCalc = -dirNorm - prevDir;
		startNormCalc.Normalize();
		var endNormCalc = dirNorm + nextDir;
		endNormCalc.Normalize();
		if (reverse) {
			Swap(ref startPt, ref endPt);
			Swap(ref startNormCalc, ref endNormCalc);
			Swap(ref capStart, ref capEnd);
			dirNorm = -dirNorm;
		}

		// Profile x goes along norm and y along yAxis. The extrusion lines run along cross(norm,
		// yAxis), so flipping dirNorm changes only the direction of u.
		if (CreateExtrusionPoly(meshes, name, type, profile, startPt, dirNorm, norm, yAxis, startPt, startNormCalc,
			endPt, endNormCalc, false, invert, skirting, uStart, Utils.mmEps, clipPlanePts, clipPlaneNorms) == null) {
			return false;
		}

		// Cap pieces are zero-length boards at the end point. Their result is ignored because the
		// main board has already been added. They get real directions, not sentinels, so they are
		// never capped again.
		if (capStart) {
			CreateSkirtingBoard(meshes, name + "_a", type, profile, startPt, startPt, norm, dirNorm, yAxis, -dirNorm, false,
				invert, skirting, uStart, clipPlanePts, clipPlaneNorms);
		}
		if (capEnd) {
			CreateSkirtingBoard(meshes, name + "_b", type, profile, endPt, endPt, dirNorm, -norm, yAxis, dirNorm, false, invert,
				skirting, uStart, clipPlanePts, clipPlaneNorms);
		}

		return true;
	}

	public static void CreateSkirtingWithTurnedEnds(List<PolyMesh> meshes, string name, ReadIFC.GeometryType type, Vector2[] profile,
		Vector3 startPt, Vector3 endPt, Vector3 yAxis, Vector3 norm, bool reverse, bool invert, Skirting skirting = null,
		Vector3[] clipPlanePts = null, Vector3[] clipPlaneNorms = null) {
		CreateSkirtingBoard(meshes, name, type, profile, startPt, endPt, CapSkirting, CapSkirting, yAxis, norm, reverse,
			invert, skirting, 0.0f, clipPlanePts, clipPlaneNorms);
	}

	// Get the largest y in the profile - this is the height of the profile
	public static float GetProfileHeight(Vector2[] profile) {
		if (profile == null) {
			return 0.0f;
		}

		float height = 0.0f;
		for (int i = 0, len = profile.Length; i < len; i++) {
			if (profile[i].y > height) {
				height = profile[i].y;
			}
		}

		return height;
	}

	// Get the largest x in the profile - this is the depth of the extrusion
	public static float GetProfileDepth(Vector2[] profile) {
		if (profile == null) {
			return 0.0f;
		}

		float depth = 0.0f;
		for (int i = 0, len = profile.Length; i < len; i++) {
			if (profile[i].x > depth) {
				depth = profile[i].x;
			}
		}

		return depth;
	}

	/// <summary>
	/// The tip is at the origin and the base circle at y = height. Each division has its own rim
	/// vertex and tip vertex, and the tip vertex's normal points at the mid-angle between its two
	/// rim points. A capped cone needs numDivs of at least 3.
	/// </summary>
	public static Mesh CreateCone(float height, float rad, int numDivs, bool isCapped=true) {
		var numVerts = numDivs*2;
		var numTris = numDivs;
		if (isCapped) {
			numVerts += numDivs;
			numTris += numDivs-2;
		}
		var v = new Vector3[numVerts];
		var norms = new Vector3[numVerts];
		var tris = new int[numTris * 3];

		// First add verts and tris for cone sides
		var rSide = Mathf.Sqrt(height * height + rad * rad);
		// Side normals are unit length: (cos*h/s, -r/s, sin*h/s), where s is the slant length.
		// With h = r = 1 that is (0.707cos, -0.707, 0.707sin).
		var yConstant = -rad / rSide;
		var newYConstant = height / rSide;
		var a = 0.0f;
		var b = 0.0f;
		var norm = Vector3.zero;
		var onLine = Vector3.zero;
		int i;
		var offset = 0;
		var index = 0;
		onLine.y = height;
		norm.y = yConstant;
		for (i = 0; i < numDivs; i++) {
			// A point on the circle closest to us
			var theta = i * Mathf.PI * 2 / numDivs;
			a = Mathf.Sin(theta);
			b = Mathf.Cos(theta);
			onLine.x = b * rad;
			onLine.z = a * rad;
			norm.x = b * newYConstant;
			norm.z = a * newYConstant;

			v[offset] = onLine;
			norms[offset] = norm;

			// The middle
			theta += Mathf.PI / numDivs;
			a = Mathf.Sin(theta);
			b = Mathf.Cos(theta);
			norm.x = b * newYConstant;
			norm.z = a * newYConstant;

			++offset;
			v[offset] = Vector3.zero;
			norms[offset] = norm;

			tris[index++] = offset-1;
			// The last triangle closes the ring on rim vertex 0.
			if (i < numDivs-1) { tris[index++] = offset+1; }
			else { tris[index++] = 0; }
			tris[index++] = offset++;
		}

		// Now add vertices and triangles for the cone's cap
		if (isCapped) {
			int coneTopVert = offset;
			norm.Set(0, 1, 0);
			for (i = 0; i < numDivs; i++){
				// A point on the circle closest to us
				var theta = i * Mathf.PI * 2 / numDivs;
				a = Mathf.Sin(theta);
				b = Mathf.Cos(theta);
				onLine.x = b * rad;
				onLine.z = a * rad;

				v[offset] = onLine;
				norms[offset] = norm;

				// The cap is a fan from its first vertex with numDivs-2 triangles.
				if (i >= 2) {
					tris[index++] = offset;
					tris[index++] = offset - 1;
					tris[index++] = coneTopVert;
				}
				++offset;
			}
		}

		var m = new Mesh { vertices = v, normals = norms, triangles = tris };
		return m;
	}

	/// <summary>
	/// 48 vertices are 3 axes times 2 sides times an outer and inner ring times 4 corners. Each of
	/// the 6 faces has 48 indices, 288 in all. Each quad is emitted in both windings. The positions
	/// are overwritten by UpdateWireBoxMesh, and a mesh already in this layout is kept as it is.
	/// </summary>
	private static void InitStraightWireBoxMesh(Mesh mesh) {
		int verts = 48;
		int tris = verts*6;
		if (mesh.vertices != null && mesh.vertexCount == verts && mesh.triangles != null && mesh.triangles.Length == tris) { return; }

		var v = new Vector3[verts];
		var t = new int[tris];
		float r;
		int i, j, k;
		int offset = 0, index = 0;
		for (i = 0; i < 3; i++) {
			for (r = -1; r < 1.5f; r += 2) {
				for (j = 0; j < 4; j++) {
					t[index++] = offset + j;
					t[index++] = offset + (j+1)%4;
					t[index++] = offset + j+4;
					t[index++] = offset + (j+1)%4;
					t[index++] = offset + (j+1)%4+4;
					t[index++] = offset + j+4;
					t[index++] = offset + j;
					t[index++] = offset + j+4;
					t[index++] = offset + (j+1)%4;
					t[index++] = offset + (j+1)%4;
					t[index++] = offset + j+4;
					t[index++] = offset + (j+1)%4+4;
				}
				for (k = 0; k < 2; k++) {
					v[offset++] = new Vector3(0, -1, -1);
					v[offset++] = new Vector3(0, -1, 1);
					v[offset++] = new Vector3(0, 1, 1);
					v[offset++] = new Vector3(0, 1, -1);
				}
			}
		}
		mesh.vertices = v;
		mesh.triangles = t;
	}

	public static void UpdateWireBoxMesh(Mesh mesh, Vector3 min, Vector3 max, float wireWidth, Curve curve) {
		// The width is clamped to a quarter of the box extent on each axis so the inner ring stays
		// inside. An extent of 0.2 with width 0.1 gives 0.05.
		var halfWireWidth = new Vector3(wireWidth, wireWidth, wireWidth);
		if (halfWireWidth.x > (max.x-min.x)/4) { halfWireWidth.x = (max.x-min.x)/4; }
		if (halfWireWidth.y > (max.y-min.y)/4) { halfWireWidth.y = (max.y-min.y)/4; }
		if (halfWireWidth.z > (max.z-min.z)/4) { halfWireWidth.z = (max.z-min.z)/4; }
		if (curve != null && curve.IsCurved()) {
			CreateCurvedWireBoxMesh(mesh, min, max, halfWireWidth, curve);
		} else {
			InitStraightWireBoxMesh(mesh);
			Vector3 openMin, openMax;
			int i, j, k;
			float r;
			openMin = new Vector3(min.x + halfWireWidth.x, min.y + halfWireWidth.y, min.z + halfWireWidth.z);
			openMax = new Vector3(max.x - halfWireWidth.x, max.y - halfWireWidth.y, max.z - halfWireWidth.z);
			Vector3[]	verts = mesh.vertices;
			int offset = 0;
			// Vertices must be visited in InitStraightWireBoxMesh order: axis, side, outer then
			// inner ring, four corners.
			for (i = 0; i < 3; i++) {
				j = IncMod3(i);
				k = IncMod3(j);
				for (r = -1; r < 1.5f; r += 2) {
					for (int j2 = 0; j2 < 2; j2++) {
						Vector3	a, b;
						if (j2 == 0) {
							a = min; b = max;
						} else {
							a = openMin; b = openMax;
						}
						float curMin = r < 0 ? min[i] : max[i];
						verts[offset][i] = curMin;
						verts[offset][j] = a[j];
						verts[offset][k] = a[k];
						offset++;
						verts[offset][i] = curMin;
						verts[offset][j] = a[j];
						verts[offset][k] = b[k];
						offset++;
						verts[offset][i] = curMin;
						verts[offset][j] = b[j];
						verts[offset][k] = b[k];
						offset++;
						verts[offset][i] = curMin;
						verts[offset][j] = b[j];
						verts[offset][k] = a[k];
						offset++;
					}
				}
			}
			mesh.vertices = verts;
			mesh.RecalculateBounds();
		}
	}

	// Creates a mesh for a wire box for the given min/max's and curve.  Clears the mesh first.
	public static void CreateCurvedWireBoxMesh(Mesh mesh, Vector3 min, Vector3 max, Vector3 widths, Curve curve) {
		mesh.Clear();

		var tris = new List<int>();
		var verts = new List<Vector3>();
		var outlines = new List<Vector3>();
		Vector3	p, s, norms;
		// Only half-extents are used for z, so across the curve the box is centred on it.
		Vector3 minMaxDiffs = (max-min)/2;

		// Get initial outlines for the top or bottom of the overall wall
		float curveLength = curve.ArcLength();
		float halfCurveLength = curveLength/2;
		// Centres the box on the curve's midpoint, so only max.x - min.x matters. For length 10,
		// min.x -1 and max.x 3, this is 4, putting the ends at 3 and 7.
		float distMinAlongCurve = halfCurveLength-(min.x + max.x)/2;
		Vector3 ptMinOnCurve = curve.GetPtAtDist(min.x + distMinAlongCurve, 0);
		Vector3 normMin = -curve.GetNormal(ptMinOnCurve, true);
		Vector3 ptMaxOnCurve = curve.GetPtAtDist(max.x + distMinAlongCurve, 0);
		Vector3 normMax = -curve.GetNormal(ptMaxOnCurve, true);
		const int numQuadsPerEnd = 4;

		// Add the vertices at the two ends of the wire box
		for (var j = 0; j < 2; j++) {
			// Which end position/normal we're using
			if (j == 0) {
				p = ptMinOnCurve;
				norms = normMin;
			} else {
				p = ptMaxOnCurve;
				norms = normMax;
			}

			// Add the outer vertices of a quad to save upon later
			var o = verts.Count;
			s = p + norms * minMaxDiffs.z;
			verts.Add(new Vector3(s.x, min.y, s.z));
			verts.Add(new Vector3(s.x, max.y, s.z));
			s = p - norms * minMaxDiffs.z;
			verts.Add(new Vector3(s.x, max.y, s.z));
			verts.Add(new Vector3(s.x, min.y, s.z));

			// Add the end verts of the wire box
			s = verts[o] - norms*widths.z;
			verts.Add(new Vector3(s.x, min.y+widths.y, s.z));
			verts.Add(new Vector3(s.x, max.y-widths.y, s.z));
			s = verts[o+2] + norms*widths.z;
			verts.Add(new Vector3(s.x, max.y-widths.y, s.z));
			verts.Add(new Vector3(s.x, min.y+widths.y, s.z));

			// Add two triangles per quad
			for (var i = 0; i < numQuadsPerEnd; i++) {
				var next = IncMod(i, numQuadsPerEnd);
				tris.Add(o+i);
				tris.Add(o+next);
				tris.Add(o+numQuadsPerEnd+i);
				tris.Add(o+numQuadsPerEnd+i);
				tris.Add(o+next);
				tris.Add(o+numQuadsPerEnd+next);
			}
		}

		// Get the outlines around the wire box
		float wallCenterMinDist = (min.x+widths.x) + distMinAlongCurve;
		float wallCenterMinT = wallCenterMinDist/curveLength;
		float wallCenterMaxDist = (max.x-widths.x) + distMinAlongCurve;
		float wallCenterMaxT = wallCenterMaxDist/curveLength;
		curve.GetOutline(outlines, IncludeEnds.Both, 0, 0, wallCenterMinT, wallCenterMaxT, 0, float.MaxValue,
			defaultFullCircleSubdivs, numQuadsPerEnd + 1);

		// Create the two sides of the wire box
		for (var j = 0; j < 2; j++) {
			// Create the end faces
			for (var i = 0; i < 2; i++) {
				// Which end position/normal we're using
				int outlineIndex;
				if (i == 0) {
					p = ptMinOnCurve;
					norms = j==0 ? -normMin : normMin;
					outlineIndex = 0;
				} else {
					p = ptMaxOnCurve;
					norms = j==0 ? -normMax : normMax;
					outlineIndex = outlines.Count - 1;
				}

				// Create and add quad
				var o = verts.Count;
				s = p + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, min.y, s.z));
				verts.Add(new Vector3(s.x, max.y, s.z));
				norms = curve.GetNormal(outlines[outlineIndex], true);
				if (j == 1) { norms = -norms; }
				s = outlines[outlineIndex] + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, max.y, s.z));
				verts.Add(new Vector3(s.x, min.y, s.z));
				tris.Add(o);
				tris.Add(o+1);
				tris.Add(o+2);
				tris.Add(o);
				tris.Add(o+2);
				tris.Add(o+3);
			}

			// Create the middle strip
			var ov = verts.Count;
			for (var i = 0; i < outlines.Count; i++) {
				norms = curve.GetNormal(outlines[i], true);
				if (j == 1) { norms = -norms; }
				s = outlines[i] + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, min.y, s.z));
				verts.Add(new Vector3(s.x, min.y+widths.y, s.z));
				verts.Add(new Vector3(s.x, max.y-widths.y, s.z));
				verts.Add(new Vector3(s.x, max.y, s.z));
			}
			for (var i = 1; i < outlines.Count; i++) {
				var iv = i*4;
				tris.Add(ov+iv-4);
				tris.Add(ov+iv-3);
				tris.Add(ov+iv);
				tris.Add(ov+iv);
				tris.Add(ov+iv-3);
				tris.Add(ov+iv+1);
				tris.Add(ov+iv-2);
				tris.Add(ov+iv-1);
				tris.Add(ov+iv+2);
				tris.Add(ov+iv+2);
				tris.Add(ov+iv-1);
				tris.Add(ov+iv+3);
			}
		}

		// Create the top and bottom of the wire box
		for (var j = 0; j < 2; j++) {
			float y = j==0 ? max.y : min.y;

			// Create the end faces
			for (var i = 0; i < 2; i++) {
				// Which end position/normal we're using
				if (i == 0) {
					p = ptMinOnCurve;
					norms = normMin;
				} else {
					p = ptMaxOnCurve;
					norms = normMax;
				}

				// Create and add quad
				var o = verts.Count;
				s = p - norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
				s = p + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
				var outlineIndex = i==0 ? 0 : outlines.Count - 1;
				norms = -curve.GetNormal(outlines[outlineIndex], true);
				s = outlines[outlineIndex] + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
				s = outlines[outlineIndex] - norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
				tris.Add(o);
				tris.Add(o+1);
				tris.Add(o+2);
				tris.Add(o);
				tris.Add(o+2);
				tris.Add(o+3);
			}

			// Create the middle strip
			var ov = verts.Count;
			for (var i = 0; i < outlines.Count; i++) {
				// Add the cross-section of the strip at this outline point
				norms = -curve.GetNormal(outlines[i], true);
				s = outlines[i] - norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
				s = outlines[i] - norms * (minMaxDiffs.z-widths.z);
				verts.Add(new Vector3(s.x, y, s.z));
				s = outlines[i] + norms * (minMaxDiffs.z-widths.z);
				verts.Add(new Vector3(s.x, y, s.z));
				s = outlines[i] + norms * minMaxDiffs.z;
				verts.Add(new Vector3(s.x, y, s.z));
			}
			for (var i = 1; i < outlines.Count; i++) {
				var iv = i*4;
				tris.Add(ov+iv-4);
				tris.Add(ov+iv-3);
				tris.Add(ov+iv);
				tris.Add(ov+iv);
				tris.Add(ov+iv-3);
				tris.Add(ov+iv+1);
				tris.Add(ov+iv-2);
				tris.Add(ov+iv-1);
				tris.Add(ov+iv+2);
				tris.Add(ov+iv+2);
				tris.Add(ov+iv-1);
				tris.Add(ov+iv+3);
			}
		}

		// Mirror everything to the other side of the wire box
		var tlen = tris.Count;
		for (var i = 0; i < tlen; i+=3) {
			tris.Add(tris[i]);
			tris.Add(tris[i+2]);
			tris.Add(tris[i+1]);
		}

		// Create the final mesh
		mesh.vertices = verts.ToArray();
		mesh.triangles = tris.ToArray();
		mesh.RecalculateBounds();
	}

	public static LinkedListNode<T> GetNextCyclic<T>(this LinkedListNode<T> node, LinkedList<T> list) {
		return node.Next ?? list.First;
	}

	public static LinkedListNode<T> GetPrevCyclic<T>(this LinkedListNode<T> node, LinkedList<T> list) {
		return node.Previous ?? list.Last;
	}

	// Newell normal (not normalized) of a polygon
	static Vector3 PolygonNormal(IList<Vector3> poly) {
		// The length is twice the polygon's area.
		var norm = Vector3.zero;
		for (var i = 0; i < poly.Count; i++) { norm += Vector3.Cross(poly[i], poly[(i+1) % poly.Count]); }
		return norm;
	}

	// Triangulates a planar polygon (any orientation in 3D); degenerate points are removed from poly. The triangles
	// (indices into poly) keep the polygon's facing.
	public static int[] Triangulate(ref Vector3[] poly, float eps) {
		if (poly.Length < 3) { return new int[0]; }
		// The normal is taken before degenerate points are removed. The projection drops its major
		// axis, and the triangulator may replace poly with fewer points.
		var norm = PolygonNormal(poly);
		var unIdx = GetMajorAxis(norm);
		var idxx = IncMod3(unIdx);
		var idxy = IncMod3(idxx);
		var pts2 = new Vector2[poly.Length];
		for (var i = 0; i < poly.Length; i++) { pts2[i] = new Vector2(poly[i][idxx], poly[i][idxy]); }
		var triangulator = new Triangulator(ref pts2, ref poly, eps);
		var tris = triangulator.Triangulate();
		// The projection can mirror the polygon, so each triangle is checked against the normal
		// and flipped to match.
		for (var i = 2; i < tris.Length; i += 3) {
			if (Vector3.Dot(Vector3.Cross(poly[tris[i-1]] - poly[tris[i-2]], poly[tris[i]] - poly[tris[i-2]]), norm) < 0) {
				Swap(ref tris[i-1], ref tris[i]);
			}
		}
		return tris;
	}

	// Mesh of one polygon
	public static Mesh CreatePolygon(Vector3[] poly, bool createUVs=false) {
		var polygons = new List<LinkedList<PolygonPt>>();
		polygons.Add(ToPolygonPtLinkedList(new List<Vector3>(poly)));
		return CreatePolygons(polygons, createUVs);
	}

	// Adds a convex polygon (fan triangulated) with one normal, or per-point normals, to the mesh lists (norms and uvs may be
	// null). A zero normal is computed from the points. reverse flips the facing; twoSided adds the back face too.
	public static void AddConvexPolygon(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3[] poly,
		Vector3 normal, Vector2[] polyUVs=null, bool reverse=false, bool twoSided=false) {
		AddConvexPolygon(verts, norms, uvs, tris, poly, normal, null, polyUVs, reverse, twoSided);
	}

	public static void AddConvexPolygon(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3[] poly,
		Vector3 normal, Vector3[] polyNorms, Vector2[] polyUVs, bool reverse, bool twoSided) {
		// Fewer than 3 points give no triangles; otherwise this is a fan from point 0.
		var triangles = new int[Math.Max(0, poly.Length-2)*3];
		for (var i = 2; i < poly.Length; i++) {
			triangles[(i-2)*3] = 0;
			triangles[(i-2)*3+1] = i-1;
			triangles[(i-2)*3+2] = i;
		}
		AddTriangles(verts, norms, uvs, tris, poly, triangles, normal, polyNorms, polyUVs, reverse, twoSided);
	}

	// As AddConvexPolygon, for any simple polygon
	public static void AddPolygon(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3[] poly,
		Vector3 normal=default(Vector3), Vector2[] polyUVs=null, bool reverse=false, bool twoSided=false) {
		// The clone leaves the caller's array unchanged. The mapping below assumes the surviving
		// points keep their original order, so the scan only moves forward.
		var pts = (Vector3[])poly.Clone();
		var triangles = Triangulate(ref pts, mmEps);
		if (pts.Length != poly.Length) {
			// degenerate points were removed: map the triangles back to the original points
			var map = new int[pts.Length];
			for (int i = 0, j = 0; i < pts.Length; i++) {
				while (j < poly.Length && poly[j] != pts[i]) { j++; }
				// A point with no match is clamped to the last one.
				map[i] = Math.Min(j, poly.Length-1);
			}
			for (var i = 0; i < triangles.Length; i++) { triangles[i] = map[triangles[i]]; }
		}
		AddTriangles(verts, norms, uvs, tris, poly, triangles, normal, null, polyUVs, reverse, twoSided);
	}

	static void AddTriangles(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, Vector3[] poly, int[] triangles,
		Vector3 normal, Vector3[] polyNorms, Vector2[] polyUVs, bool reverse, bool twoSided) {
		if (poly.Length < 3) { return; }
		// reverse negates only a computed normal. A given normal or polyNorms are used as they
		// are.
		if (normal == Vector3.zero && polyNorms == null) {
			normal = PolygonNormal(poly).normalized;
			if (reverse) { normal = -normal; }
		}
		for (var side = 0; side < (twoSided ? 2 : 1); side++) {
			// The back side flips once more, so its winding is the opposite of the front.
			var flip = reverse != (side == 1);
			var offset = verts.Count;
			for (var i = 0; i < poly.Length; i++) {
				verts.Add(poly[i]);
				if (norms != null) {
					var n = polyNorms != null ? polyNorms[i] : normal;
					norms.Add(side == 1 ? -n : n);
				}
				// Without polyUVs the UVs are the top-down x and z.
				if (uvs != null) { uvs.Add(polyUVs != null && i < polyUVs.Length ? polyUVs[i] : new Vector2(poly[i].x, poly[i].z)); }
			}
			for (var i = 2; i < triangles.Length; i += 3) {
				tris.Add(offset+triangles[i-2]);
				tris.Add(offset+(flip ? triangles[i] : triangles[i-1]));
				tris.Add(offset+(flip ? triangles[i-1] : triangles[i]));
			}
		}
	}

	// Triangles of a strip of count vertices from start (pairs across the strip), alternating as a triangle strip
	public static void AddTriangleStrip(List<int> tris, int start, int count, bool reverse) {
		for (var i = 0; i + 2 < count; i++) {
			var a = start+i;
			var b = start+i+1;
			// Every other triangle is swapped so all share one facing. For count 4 from s this
			// gives (s,s+1,s+2) and (s+2,s+1,s+3).
			if ((i % 2 == 1) != reverse) { Swap(ref a, ref b); }
			tris.Add(a);
			tris.Add(b);
			tris.Add(start+i+2);
		}
	}

	// Planar UV coordinates in metres. With a normal the whole mesh is projected on its plane (u along axis, if given);
	// else each vertex is projected along the major axis of the normal of the first triangle using it. With obj the
	// coordinates are taken in world space, so neighbouring objects line up.
	public static void AddUVCoords(Mesh mesh, GameObject obj=null, Vector3 normal=default(Vector3), Vector3 axis=default(Vector3), float eps=mmEps) {
		var vertices = mesh.vertices;
		var triangles = mesh.triangles;
		var uv = new Vector2[vertices.Length];
		var world = new Vector3[vertices.Length];
		for (var i = 0; i < vertices.Length; i++) { world[i] = obj != null ? obj.transform.TransformPoint(vertices[i]) : vertices[i]; }
		if (!AlmostZero(normal, eps)) {
			normal.Normalize();
			// Without an axis, or with one parallel to the normal, any perpendicular is used.
			if (AlmostZero(axis, eps) || AlmostParallel(axis, normal, eps)) { axis = GetPerpVec3D(normal); }
			var uAxis = (axis - Vector3.Dot(axis, normal) * normal).normalized;
			var vAxis = Vector3.Cross(normal, uAxis);
			for (var i = 0; i < vertices.Length; i++) { uv[i] = new Vector2(Vector3.Dot(world[i], uAxis), Vector3.Dot(world[i], vAxis)); }
		} else {
			var done = new bool[vertices.Length];
			// Each vertex takes its UV from the first triangle using it. A vertex in no triangle
			// keeps (0,0).
			for (var t = 2; t < triangles.Length; t += 3) {
				var n = Vector3.Cross(world[triangles[t-1]] - world[triangles[t-2]], world[triangles[t]] - world[triangles[t-2]]);
				var un = GetMajorAxis(n);
				var ix = IncMod3(un);
				var iy = IncMod3(ix);
				// For a Y major axis the swap makes u = x and v = z.
				if (un == Y_AXIS) { Swap(ref ix, ref iy); }
				for (var k = t-2; k <= t; k++) {
					var v = triangles[k];
					if (done[v]) { continue; }
					uv[v] = new Vector2(world[v][ix], world[v][iy]);
					done[v] = true;
				}
			}
		}
		mesh.uv = uv;
	}

	// Splits polygon lList along the diagonal from a to b: the points from a to b (going Next) become a new polygon added to
	// polygons, lList keeps b to a. The diagonal's edges are marked as not original. Nothing is cut when a-b is no
	// diagonal of lList (a or b not in it, the same point, or neighbours: either piece would have fewer than 3 points),
	// as happens when a caller's earlier cut has already taken off a piece (CleverCeilingSplit's vertical edges).
	public static void CutAlongDiagonal(List<LinkedList<PolygonPt>> polygons, LinkedList<PolygonPt> lList, LinkedListNode<PolygonPt> a,
		LinkedListNode<PolygonPt> b) {
		if (a == null || b == null || a.List != lList || b.List != lList || a == b
			|| a.GetNextCyclic(lList) == b || b.GetNextCyclic(lList) == a) { return; }
		var newList = new LinkedList<PolygonPt>();
		var node = a;
		while (true) {
			var v = node.Value;
			// b's copy is marked not original because in the new polygon its edge closes back to a
			// along the diagonal.
			newList.AddLast(new PolygonPt(v.pt, node == b ? false : v.isOrigEdge, CopyArray(v.values)));
			if (node == b) { break; }
			node = node.GetNextCyclic(lList);
		}
		// Removes only the points strictly between a and b.
		node = a.GetNextCyclic(lList);
		while (node != b) {
			var next = node.GetNextCyclic(lList);
			lList.Remove(node);
			node = next;
		}
		// In lList, a now leads straight to b along the diagonal.
		a.Value.isOrigEdge = false;
		polygons.Add(newList);
	}

	// True if the segment a-b lies inside the polygon (seen from above) without crossing any of its edges
	public static bool IsValidDiagonal(LinkedList<PolygonPt> lList, LinkedListNode<PolygonPt> a, LinkedListNode<PolygonPt> b) {
		// Edges touching a or b are skipped below because they meet the segment at its ends. A
		// midpoint on the outline still counts as inside.
		if (a == b || a.GetNextCyclic(lList) == b || b.GetNextCyclic(lList) == a) { return false; }
		var pa = a.Value.pt;
		var pb = b.Value.pt;
		if (AlmostEqualXZ(pa, pb, mmEps)) { return false; }
		for (var node = lList.First; node != null; node = node.Next) {
			var next = node.GetNextCyclic(lList);
			if (node == a || node == b || next == a || next == b) { continue; }
			if (IsectLineSegmentsXZ(out _, pa, pb, node.Value.pt, next.Value.pt, 0) != IsectType.NO) { return false; }
		}
		return PtInPolygonXZ((pa + pb) / 2, lList, mmEps) != InOutEnum.OUT;
	}

	// Cuts the hole out of the polygons that it overlaps; each overlapped polygon is replaced by the pieces of it that lie
	// outside the hole (split along fake, i.e. not original, edges). The cut is done in the plane of each polygon, or seen
	// from above when coplanar is false. Without twoSided, only polygons wound opposite to the hole are cut.
	// fakeHoleEdges marks the hole's own edges as not original. Returns true if any polygon was cut.
	public static bool InsertHole(List<LinkedList<PolygonPt>> polygons, PolygonPt[] hole, bool twoSided, bool fakeHoleEdges, bool coplanar,
		float eps=mmEps) {
		if (hole == null || hole.Length < 3) { return false; }
		var changed = false;
		// This is a snapshot because polygons is replaced in place below.
		var originals = polygons.ToArray();
		foreach (var polygon in originals) {
			if (polygon.Count < 3) { continue; }
			var pts = new List<PolygonPt>(polygon);
			var norm = coplanar ? PolygonNormal(pts.ConvertAll(p => p.pt)) : Vector3.up;
			var un = GetMajorAxis(norm);
			var ix = IncMod3(un);
			var iy = IncMod3(ix);
			Func<Vector3, Vector2> proj = v => new Vector2(v[ix], v[iy]);

			var hole2 = new Vector2[hole.Length];
			for (var i = 0; i < hole.Length; i++) { hole2[i] = proj(hole[i].pt); }
			var holeArea = GetSignedArea2D(hole2);
			var polyArea = GetSignedArea2D(pts.ConvertAll(p => proj(p.pt)).ToArray());
			if (Mathf.Abs(holeArea) < eps * eps || Mathf.Abs(polyArea) < eps * eps) { continue; }
			if (!twoSided && (holeArea > 0) == (polyArea > 0)) { continue; }

			// the hole counterclockwise in 2D, in convex pieces
			var holePts = new List<PolygonPt>(hole);
			// Making the hole counterclockwise puts its inside on the left of every edge.
			if (holeArea < 0) { holePts.Reverse(); Array.Reverse(hole2); }
			var pieces = new List<PolygonPt[]>();
			if (IsConvex(hole2)) {
				pieces.Add(holePts.ToArray());
			} else {
				var tri2 = (Vector2[])hole2.Clone();
				var tri3 = holePts.ConvertAll(p => p.pt).ToArray();
				var tris = new Triangulator(ref tri2, ref tri3, eps).Triangulate();
				for (var t = 2; t < tris.Length; t += 3) {
					var tri = new PolygonPt[3];
					for (var k = 0; k < 3; k++) {
						var p3 = tri3[tris[t-2+k]];
						tri[k] = holePts.Find(p => p.pt == p3) ?? new PolygonPt(p3);
					}
					// Hole triangles are oriented the same way.
					if (Cross(proj(tri[1].pt) - proj(tri[0].pt), proj(tri[2].pt) - proj(tri[0].pt)) < 0) { Swap(ref tri[1], ref tri[2]); }
					pieces.Add(tri);
				}
			}

			var result = new List<List<PolygonPt>> { pts };
			var cutHere = false;
			foreach (var piece in pieces) {
				var next = new List<List<PolygonPt>>();
				foreach (var subject in result) {
					var inside = subject;
					var outsideParts = new List<List<PolygonPt>>();
					// Each edge splits off the part of the subject outside it and keeps the rest.
					// The parts never overlap.
					for (var i = 0; i < piece.Length && inside.Count >= 3; i++) {
						var h0 = piece[i];
						var h1 = piece[(i+1) % piece.Length];
						var i0 = holePts.IndexOf(h0);
						// Only edges of the hole itself can be original. Triangulation diagonals
						// are always fake.
						var realEdge = !fakeHoleEdges && i0 >= 0 && holePts.IndexOf(h1) == (i0+1) % holePts.Count;
						var outside = ClipHalfPlane(inside, proj, proj(h0.pt), proj(h1.pt), false, realEdge, h0.values);
						if (outside.Count >= 3 && Mathf.Abs(GetSignedArea2D(outside.ConvertAll(p => proj(p.pt)).ToArray())) > eps * eps) {
							outsideParts.Add(outside);
						}
						inside = ClipHalfPlane(inside, proj, proj(h0.pt), proj(h1.pt), true, false, null);
					}
					// When nothing of the subject lies inside this piece, it stays whole and the
					// outside parts are dropped.
					if (inside.Count >= 3 && Mathf.Abs(GetSignedArea2D(inside.ConvertAll(p => proj(p.pt)).ToArray())) > eps * eps) {
						next.AddRange(outsideParts);
						cutHere = true;
					} else {
						next.Add(subject);
					}
				}
				result = next;
			}
			if (!cutHere) { continue; }

			// The pieces go where the polygon was, so the order of the list is kept.
			var index = polygons.IndexOf(polygon);
			polygons.RemoveAt(index);
			foreach (var part in result) {
				var list = new LinkedList<PolygonPt>();
				foreach (var p in part) { list.AddLast(p); }
				polygons.Insert(index++, list);
			}
			changed = true;
		}
		// This counts calls, not cuts.
		debugHoleIndex++;
		return changed;
	}

	// InsertHole for each hole (given as points)
	public static bool InsertHoles(List<LinkedList<PolygonPt>> polygons, List<Vector3[]> holes, bool twoSided, bool fakeHoleEdges, bool coplanar,
		float eps) {
		var changed = false;
		foreach (var hole in holes) {
			// |= never short-circuits, so every hole is applied.
			changed |= InsertHole(polygons, ToPolygonPtArray(hole), twoSided, fakeHoleEdges, coplanar, eps);
		}
		return changed;
	}

	static float GetSignedArea2D(Vector2[] pts) {
		float area = 0;
		for (var i = 0; i < pts.Length; i++) { area += Cross(pts[i], pts[(i+1) % pts.Length]); }
		return area / 2;
	}

	// Sutherland-Hodgman clip of a polygon by the line a-b (2D projection): keeps the left side (keepLeft) or the right side.
	// New points are interpolated along the subject's edges; the edges made along the line get lineIsOrigEdge and lineValues.
	static List<PolygonPt> ClipHalfPlane(List<PolygonPt> subject, Func<Vector3, Vector2> proj, Vector2 a, Vector2 b, bool keepLeft,
		bool lineIsOrigEdge, float[] lineValues) {
		var output = new List<PolygonPt>();
		var n = subject.Count;
		var dir = b - a;
		Func<PolygonPt, float> side = p => { var s = Cross(dir, proj(p.pt) - a); return keepLeft ? s : -s; };
		for (var i = 0; i < n; i++) {
			var cur = subject[i];
			var next = subject[(i+1) % n];
			var sc = side(cur);
			var sn = side(next);
			// Points exactly on the line are kept.
			if (sc >= 0) {
				// a point on the line that is leaving starts an edge along the line
				output.Add(new PolygonPt(cur.pt, (sc == 0 && sn < 0) ? lineIsOrigEdge : cur.isOrigEdge, CopyArray(cur.values)));
				// When sc is 0 the point is already on the line and needs no new point.
				if (sn < 0 && sc > 0) {
					// leaving: the edge from here on runs along the line
					var t = sc / (sc - sn);
					output.Add(new PolygonPt(Vector3.Lerp(cur.pt, next.pt, t), lineIsOrigEdge, CopyArray(lineValues ?? cur.values)));
				}
			} else if (sn > 0) {
				// entering: the edge from the new point continues the subject's edge
				var t = sc / (sc - sn);
				output.Add(new PolygonPt(Vector3.Lerp(cur.pt, next.pt, t), cur.isOrigEdge, CopyArray(cur.values)));
			}
		}
		return output;
	}
}
