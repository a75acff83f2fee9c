/*
 * Static helpers for Unity meshes and transform hierarchies. The polygon cutter finds where each
 * edge crosses a plane and sorts those crossings along an up direction. It then stitches the
 * pieces on the plane's negative side back into closed outlines. TrimMesh and SubdivideMesh run
 * the same signed-distance test on each triangle to drop or split geometry. The hierarchy helpers
 * walk, search and clear children, and the Destroy family frees meshes, materials and objects,
 * switching to immediate destruction outside play mode.
 */
using UnityEngine;
using System.Collections.Generic;

public static partial class Utils
{
	// Inverts the triangles (for a mirror).
	public static void InvertMesh(Mesh toMesh, Mesh fromMesh) {
		// Clearing first drops the old triangles, so assigning a vertex array of a different size
		// cannot leave indices pointing past its end.
		toMesh.Clear();
		toMesh.vertices = fromMesh.vertices;
		toMesh.normals = fromMesh.normals;
		toMesh.colors = fromMesh.colors;
		toMesh.uv = fromMesh.uv;
		toMesh.uv2 = fromMesh.uv2;
		toMesh.uv3 = fromMesh.uv3;
		toMesh.uv4 = fromMesh.uv4;
		// Swapping the second and third index of each triangle reverses its winding, so a,b,c
		// becomes a,c,b and the face points the other way. The vertex data keeps its order, and
		// the array is assigned back at 21 for the change to take effect.
		int[] tris = fromMesh.triangles;
		for (int i = 0; i < tris.Length; i+=3) {
			Swap<int>(ref tris[i+1], ref tris[i+2]);
		}
		toMesh.triangles = tris;
		
	}

	/// <summary>
	/// Logs each crossing with its up coordinate, point, direction sign and the polygon edge it
	/// lies on. A null title gives a leading space instead of "title: ".
	/// </summary>
	public static void LogCrossPts(List<CrossPt> crossPts, string title = null) {
		if (title == null) {
			title = " ";
		}
		else {
			title = title + ": ";
		}
		Log(title + crossPts.Count + " crossPts");
		for (int i = 0; i < crossPts.Count; ++i) {
			var n = crossPts[i].mNode;
			var next = n.Next;
			// The last node has no Next, so the edge's far end wraps to the list's first node by
			// walking Previous back to the head.
			if (next == null) {
				next = n;
				while (next.Previous != null) {
					next = next.Previous;
				}
			}

			Log("    " + i + ": " + crossPts[i].mUpCoord + ", " + crossPts[i].mPt
				+ ", dir " + crossPts[i].mDirSign
				+ ", " + n.Value + " to " + next.Value
			);
		}
	}

	/// <summary>
	/// Returns the parts of polygon lying below the plane through cutPt with normal cutNorm (signed
	/// distance under -eps), each as a new list of crossing points and kept vertices; up gives the
	/// axis along the cut that orders the crossings. A polygon wholly below comes back as the same
	/// instance, and an empty one gives an empty list.
	/// </summary>
	public static List<LinkedList<Vector3>> CutPolygon(LinkedList<Vector3> polygon, Vector3 cutPt, Vector3 cutNorm, Vector3 up, float eps = .001f) {
		var results = new List<LinkedList<Vector3>> ();

		if (polygon.First == null) {
			return results;
		}

		LinkedList<Vector3> c;
		LinkedListNode<Vector3> n0, n1, pt, nPt, nx;
		List<CrossPt> bisections = new List<CrossPt> (); 
		CrossPt crossPt;
		// d = dot(v, cutNorm) - cutConstant is the signed distance scaled by the length of
		// cutNorm, and eps is compared against that scaled value.
		float cutConstant = Vector3.Dot (cutPt, cutNorm);
		float d0 = 0;
		float d1 = 0;
		int n = polygon.Count;

		// The walk starts at the first vertex on or above the plane, so the first crossing found
		// is always downward (-1) and the signs then alternate.
		n0 = polygon.First;
		for (; n0 != null; n0 = n0.Next) {
			d0 = Vector3.Dot (n0.Value, cutNorm) - cutConstant;
			if (d0 >= -eps) {
				break;
			}
		}
		// Every vertex is below, so the whole polygon is kept unchanged.
		if (n0 == null) {
			results.Add (polygon);
			return results;// No cross points
		}

		var nn = 0;
		// n steps with GetNextCyclic visit each edge once, including the closing edge from the
		// last vertex back to the start.
		for (; nn < n; ++nn) {
			n1 = n0;
			d1 = d0;
			n0 = GetNextCyclic (n0, polygon);
			d0 = Vector3.Dot (n0.Value, cutNorm) - cutConstant;
			if ((d0 < -eps) != (d1 < -eps)) {
				crossPt = new CrossPt ();
				crossPt.mNode = n1;
				crossPt.mDirSign = d0 > d1 ? 1 : -1;
				// d1/(d1-d0) is the fraction along n1→n0 at which the distance reaches zero: d1 =
				// 2, d0 = -6 gives 0.25.
				crossPt.mPt = Interp (n1.Value, n0.Value, d1 / (d1 - d0));

				// The up coordinate is sampled 2*eps past the crossing, toward the below side of
				// the edge. With d1 = 1, d0 = -1 the fraction moves from 0.5 to 0.501; with d1 =
				// -1, d0 = 1 it moves from 0.5 to 0.499. Two crossings meeting at one vertex on
				// the plane thus get distinct coordinates to sort by.
				Vector3 nudgePt = Interp (n1.Value, n0.Value, (d1 + eps * 2) / (d1 - d0));
				crossPt.mUpCoord = Vector3.Dot (nudgePt, up);

				crossPt.mDone = false;
				// Each upward crossing is preceded by a downward one, so Count - 1 is valid here.
				// The two are cross-linked: walking forward from the downward crossing's node to
				// its mExitNode passes through the run of vertices below the plane between them.
				if (crossPt.mDirSign > 0) {
					crossPt.mExitNode = bisections [bisections.Count - 1].mNode;
					bisections [bisections.Count - 1].mExitNode = crossPt.mNode;
				}

				bisections.Add (crossPt);
			}
		}

		if (bisections.Count == 0) {
			// Without crossings the polygon is kept only when the last tested vertex is below the
			// plane.
			if (d1 < -eps) {
				results.Add (polygon);
			}
			return results;
		}

		// Sorting by up coordinate orders the crossings along the cut line, so a running sum of
		// direction signs can match each entry with its exit, like brackets.
		bisections.Sort (
			delegate(CrossPt a, CrossPt b) {
				return a.mUpCoord.CompareTo (b.mUpCoord);
			}
		);

		int last = bisections.Count;
		// Move coincident cutPts to sort order that orders them correctly for entry/exit
		for (nn = 1; nn < last - 1; ++nn) {
			// Two crossings with nearly equal coordinates are swapped when the first repeats its
			// predecessor's sign, keeping signs alternating where coincident points leave the
			// order ambiguous.
			if (AlmostEqual (bisections [nn].mUpCoord, bisections [nn + 1].mUpCoord, eps) && bisections [nn].mDirSign == bisections [nn - 1].mDirSign) {
				crossPt = bisections [nn];
				bisections [nn] = bisections [nn + 1];
				bisections [nn + 1] = crossPt;
			}
		}

		if (bisections [0].mDirSign < 0) {
			// First bisection must be positive going (enter cut). 
			// If it isn't, then the start of the polygon must be under the cut plane, and reversing the colection order will fix it.
			bisections.Reverse ();
		}

		nn = 0;
		// Each unused crossing opens a new contour; crossings consumed by earlier contours are
		// skipped through mDone.
		for (; nn < last; ++nn) {
			crossPt = bisections [nn];
			if (!crossPt.mDone) {
				nx = crossPt.mNode;// Mark where we start in the polygon, to know when we're done.
				c = new LinkedList<Vector3> ();
				int i = nn;
				for (;;) {
					pt = new LinkedListNode<Vector3> (crossPt.mPt);
					c.AddLast (pt);
					crossPt.mDone = true;
					int dirSign = crossPt.mDirSign;
					++i;
					// Scans forward for the partner: the first later crossing at which the running
					// sum of signs returns to zero, so nested pairs are skipped. With signs +1,
					// +1, -1, -1, index 0 pairs with index 3.
					for (; i < last; ++i) {
						dirSign += bisections [i].mDirSign;
						if (dirSign == 0) {
							break;
						}
					}
					// With no balancing partner, the method returns the contours finished so far
					// and drops the current one.
					if (dirSign != 0) {
						return results;
					}
					crossPt = bisections [i];
					pt = new LinkedListNode<Vector3> (crossPt.mPt);
					c.AddLast (pt);
					crossPt.mDone = true;
					// The polygon's own vertices are appended along the walk from the partner's
					// node to its exit node; the starting node itself is not appended.
					n0 = crossPt.mNode;
					nPt = crossPt.mExitNode;
					while (n0 != nPt) {
						n0 = GetNextCyclic (n0, polygon);
						pt = new LinkedListNode<Vector3> (n0.Value);
						c.AddLast (pt);
					}
					// Reaching the node of the crossing that opened this contour closes it.
					if (n0 == nx) {
						break;
					}
					// Otherwise the walk ended at another crossing's node, and that crossing
					// continues the same contour.
					for (i = 0; i < last; ++i) {
						if (bisections [i].mNode == n0) {
							break;
						}
					}
					crossPt = bisections [i];
				}
				results.Add (c);
			}
		}

		return results;
	}

	/// <summary>
	/// Cuts each polygon in turn and concatenates the pieces in input order.
	/// </summary>
	public static List<LinkedList<Vector3>> CutPolygons(List<LinkedList<Vector3>> polygons, Vector3 cutPt, Vector3 cutNorm, Vector3 up, float eps = .001f) {
		var output = new List<LinkedList<Vector3>> ();
		for (int i = 0; i < polygons.Count; ++i) {
			output.AddRange (CutPolygon (polygons [i], cutPt, cutNorm, up, eps));
		}
		return output;
	}

	/// <summary>
	/// Returns a new mesh holding the part of m on the negative side of planeEqn, with crossing
	/// triangles clipped at the plane. It returns m itself if no vertex is above eps, and null if
	/// none is below -eps. The new mesh gets only positions, the first UV channel and triangles.
	/// </summary>
	public static Mesh TrimMesh(Mesh m, Vector4 planeEqn, float eps)
	{
		if (m == null) {
			return null;
		}
		Vector3[] vertices = m.vertices;
		int[] tris = m.triangles;
		
		List<Vector3> newVertices = new List<Vector3>(); 
		List<Vector2> newUvs = new List<Vector2>(); 

		List<int> newTriangles = new List<int>();
		
		Vector3[] triVertices = new Vector3[3];
		Vector2[] triUVs = new Vector2[3]; 

		float[] d = new float[3];
		int[] v = new int[3];
		int[] indices = new int[3]; 
		
		int[] newIndices = new int[vertices.Length]; 
		
		int i;
		int j;
		
		int vertCount = 0;
		
		i = 0;
		
		bool allPointsAreInside = true; 
		bool allPointsAreOutside = true; 
		while (i < vertices.Length) { 
			triVertices[0] = vertices [i];

			// Vertices under eps (inside or on the plane) are copied now, and newIndices maps each
			// old index to its new one; entries for dropped vertices stay 0.
			d[0] = ApplyPlaneEqn (triVertices [0], planeEqn);
			if (d [0] < eps) {// Keep those on the clipping plane.
				newIndices [i] = vertCount++;
				newVertices.Add (triVertices [0]);
				if (m.uv.Length > 0) {
					newUvs.Add (m.uv [i]);
				}
			}
			if (d[0] < -eps) { 
				allPointsAreOutside = false; 
			}
			else if (d[0] > eps) { 
				allPointsAreInside = false;
			}
			++i;
		}
		
		// No vertex lies beyond +eps, so nothing is clipped and the caller gets the original mesh,
		// not a copy.
		if (allPointsAreInside) { 
			return m;
		}
		
		if (allPointsAreOutside) { 
			return null;
		}

		int triIdx = 0;

		while (triIdx < tris.Length) {
			indices [0] = (tris [triIdx++]);
			indices [1] = (tris [triIdx++]);
			indices [2] = (tris [triIdx++]);

			triVertices [0] = vertices [indices [0]];
			triVertices [1] = vertices [indices [1]];
			triVertices [2] = vertices [indices [2]];
			
			d[0] = ApplyPlaneEqn(triVertices[0], planeEqn);
			d[1] = ApplyPlaneEqn(triVertices[1], planeEqn);
			d[2] = ApplyPlaneEqn(triVertices[2], planeEqn);
			v [0] = Sign (d [0], eps);
			v [1] = Sign (d [1], eps);
			v [2] = Sign (d [2], eps);

			if (m.uv.Length > 0) {
				triUVs [0] = m.uv [indices [0]];
				triUVs [1] = m.uv [indices [1]];
				triUVs [2] = m.uv [indices [2]];
			}
			
			// Triangles with every corner inside or on the plane keep their remapped indices.
			// Triangles with no corner below and some above fall through both branches and are
			// dropped.
			if (v [0] <= 0 && v [1] <= 0 && v [2] <= 0) { // Fully inside
				newTriangles.Add (newIndices [indices [0]]);
				newTriangles.Add (newIndices [indices [1]]);
				newTriangles.Add (newIndices [indices [2]]);
			}
			else if (v [0] < 0 || v [1] < 0 || v [2] < 0) { // Partially Inside
				// i is the odd corner out. It is either the lone inside corner (one new point, the
				// triangle shrinks) or the lone corner not inside when two are inside (two new
				// points, leaving a quad). For example, v = (-1, -1, 1) gives i = 2 and numNewPts
				// = 2.
				int numNewPts;
				
				numNewPts = 1;
				if (v [0] < 0) {
					if (v [1] < 0) {
						i = 2;
						numNewPts = 2;
					}
					else if (v [2] < 0) {
						i = 1;
						numNewPts = 2;
					}
					else {
						i = 0;
					}
				}
				else if (v [1] < 0) {
					if (v [2] < 0) {
						i = 0;
						numNewPts = 2;
					}
					else {
						i = 1;
					}
				}
				else {
					i = 2;
				}
				
				// j and k are the other two corners. Keeping every corner in its own slot of
				// indices preserves the original winding in each emitted triangle.
				j = DecMod3 (i);
				int k = IncMod3 (i);
				
				// Corners j and k slide along edges j–i and k–i by the fraction Ratio gives for
				// distance 0, and their UVs follow the same fractions.
				triVertices [j] = Interp (triVertices [j], triVertices [i], Ratio(0, d [j], d [i]));
				triVertices [k] = Interp (triVertices [k], triVertices [i], Ratio(0, d [k], d [i]));

				if (m.uv != null) {
					triUVs [j] = Interp (triUVs [j], triUVs [i], Ratio(0, d [j], d [i]));
					triUVs [k] = Interp (triUVs [k], triUVs [i], Ratio(0, d [k], d [i]));
				}

				if (numNewPts == 1) {
					// One inside corner: the triangle becomes (i, j', k'), with both cut points
					// appended as new vertices. Cut points are added per triangle, so neighbouring
					// triangles get separate copies of a shared cut point.
					indices [j] = newVertices.Count; 
					newVertices.Add (triVertices [j]);
					indices [i] = newIndices [indices [i]]; 
					indices [k] = newVertices.Count; 
					newVertices.Add (triVertices [k]);
					if (m.uv != null) {
						newUvs.Add (triUVs [j]);
						newUvs.Add (triUVs [k]);
					}
				}
				else {
					// Inside corners j and k and the cut points j', k' form a quad. It is emitted
					// as (j, j', k) here and as (j', k', k) at 347, each listed by slot.
					indices [j] = newIndices [indices [j]]; 
					indices [i] = newVertices.Count; 
					newVertices.Add (triVertices [j]);
					indices [k] = newIndices [indices [k]]; 
					newTriangles.Add (indices [0]);
					newTriangles.Add (indices [1]);
					newTriangles.Add (indices [2]);
					indices [j] = indices [i];
					indices [i] = newVertices.Count; 
					newVertices.Add (triVertices [k]);
					
					if (m.uv != null) {
						newUvs.Add (triUVs [j]);
						newUvs.Add (triUVs [k]);
					}
				}
				newTriangles.Add (indices [0]);
				newTriangles.Add (indices [1]);
				newTriangles.Add (indices [2]);
			}
		}
		
		// Normals are not set on the new mesh.
		Mesh newMesh = new Mesh();
		newMesh.name = m.name;
		
		newMesh.vertices = newVertices.ToArray();
		if (m.uv.Length > 0) {
			newMesh.uv = newUvs.ToArray();
		}

		newMesh.triangles = newTriangles.ToArray();
		
		return newMesh;
	}
	
	/// <summary>
	/// Builds the plane equation from a point and a normal, then trims with it.
	/// </summary>
	public static Mesh TrimMesh(Mesh m, Vector3 planePt, Vector3 norm, float eps) {
		Vector4 planeEqn = CalcPlaneEqn (planePt, norm);
		return TrimMesh (m, planeEqn, eps);
	}
	
	/// <summary>
	/// Splits every triangle that straddles the plane into three along the cut, keeping all
	/// geometry. It returns m itself if no vertex is above eps or none is below -eps.
	/// </summary>
	public static Mesh SubdivideMesh(Mesh m, Vector4 planeEqn, float eps) 
	{
		if (m == null) {
			return null;
		}
		Vector3[] vertices = m.vertices;
		int[] tris = m.triangles;

		List<Vector3> newVertices = new List<Vector3>(); 
		List<Vector2> newUvs = new List<Vector2>(); 
		List<int> newTriangles = new List<int>();
		
		Vector3[] triVertices = new Vector3[3];
		Vector2[] triUVs = new Vector2[3]; 

		float[] d = new float[3];
		int[] v = new int[3];
		int[] indices = new int[3]; 
		
		int i;
		int j;
		
		bool allPointsAreInside = true;
		bool allPointsAreOutside = true;
		// All original vertices are copied in order, so the old triangle indices stay valid
		// without remapping; cut points are appended after them, one pair per split triangle.
		for (i = 0; i < vertices.Length; i++) {
			triVertices [0] = vertices[i];
			d[0] = ApplyPlaneEqn(triVertices[0], planeEqn);

			newVertices.Add (triVertices [0]);
			if (m.uv.Length > 0) {
				newUvs.Add (m.uv [i]);
			}

			if (d[0] < -eps) { 
				allPointsAreOutside = false; 
			}
			else if (d[0] > eps) { 
				allPointsAreInside = false;
			}
		}
		
		if (allPointsAreInside | allPointsAreOutside) { 
			return m;
		}

		int triIdx = 0;

		while (triIdx < tris.Length) {
			indices [0] = (tris [triIdx++]);
			indices [1] = (tris [triIdx++]);
			indices [2] = (tris [triIdx++]);
			triVertices [0] = vertices [indices [0]];
			triVertices [1] = vertices [indices [1]];
			triVertices [2] = vertices [indices [2]];
			
			d[0] = ApplyPlaneEqn(triVertices[0], planeEqn);
			d[1] = ApplyPlaneEqn(triVertices[1], planeEqn);
			d[2] = ApplyPlaneEqn(triVertices[2], planeEqn);
		
			v [0] = Sign (d [0], eps);
			v [1] = Sign (d [1], eps);
			v [2] = Sign (d [2], eps);
			
			if (m.uv.Length > 0) {
				triUVs [0] = m.uv [indices [0]];
				triUVs [1] = m.uv [indices [1]];
				triUVs [2] = m.uv [indices [2]];
			}
		
			// A triangle reaching the else has at least one corner below the plane and one above
			// it.
			if ((v [0] <= 0 && v [1] <= 0 && v [2] <= 0) // Fully inside
				|| (v [0] >= 0 && v [1] >= 0 && v [2] >= 0)) { // Fully outside
				newTriangles.Add (indices [0]);
				newTriangles.Add (indices [1]);
				newTriangles.Add (indices [2]);
			}
			else { // Partially Inside
			
				// i is the corner alone on its side, chosen as in TrimMesh.
				if (v [0] < 0) {
					if (v [1] < 0) {
						i = 2;
					}
					else if (v [2] < 0) {
						i = 1;
					}
					else {
						i = 0;
					}
				}
				else if (v [1] < 0) {
					if (v [2] < 0) {
						i = 0;
					}
					else {
						i = 1;
					}
				}
				else {
					i = 2;
				}
				
				j = DecMod3 (i);
				int k = IncMod3 (i);
				
				triVertices [j] = Interp (triVertices [j], triVertices [i], Ratio(0, d [j], d [i]));
				triVertices [k] = Interp (triVertices [k], triVertices [i], Ratio(0, d [k], d [i]));
				
				if (m.uv != null) {
					triUVs [j] = Interp (triUVs [j], triUVs [i], Ratio(0, d [j], d [i]));
					triUVs [k] = Interp (triUVs [k], triUVs [i], Ratio(0, d [k], d [i]));
				}

				int firstNewPt = newVertices.Count;

				newVertices.Add (triVertices [j]);
				int secondNewPt = newVertices.Count;
				newVertices.Add (triVertices [k]);

				if (m.uv != null) {
					newUvs.Add (triUVs [j]);
					newUvs.Add (triUVs [k]);
				}
				
				// The three triangles are (i, j', k') on i's side, plus (j', j, k) and (k', j', k)
				// covering the quad on the other side. Each is written through the same slots, so
				// its winding matches the original.
				int j0 = indices[j];
				int k0 = indices[k];
				indices [j] = firstNewPt;// tmp j = new vert 1
				indices [k] = secondNewPt; // tmp k = new vert  2
				
				newTriangles.Add (indices [0]);
				newTriangles.Add (indices [1]);
				newTriangles.Add (indices [2]);
				
				indices [j] = j0;// back to orig i[j]
				indices [k] = k0;// back to orig i[k]
				indices [i] = firstNewPt;// tmp i = new vert  1
				
				newTriangles.Add (indices [0]);
				newTriangles.Add (indices [1]);
				newTriangles.Add (indices [2]);

				indices [j] = firstNewPt;// tmp j = new vert  1
				indices [i] = secondNewPt;// tmp i = new vert  2
				
				newTriangles.Add (indices [0]);
				newTriangles.Add (indices [1]);
				newTriangles.Add (indices [2]);
			}
		}
		
		Mesh newMesh = new Mesh();
		newMesh.name = m.name;
		
		newMesh.vertices = newVertices.ToArray();
		if (m.uv.Length > 0) {
			newMesh.uv = newUvs.ToArray();
		}
		newMesh.triangles = newTriangles.ToArray();
		return newMesh;
	}
	
	/// <summary>
	/// Builds the plane equation from a point and a normal, then subdivides with it.
	/// </summary>
	public static Mesh SubdivideMesh(Mesh m, Vector3 planePt, Vector3 norm, float eps) {
		Vector4 planeEqn = CalcPlaneEqn (planePt, norm);
		return SubdivideMesh (m, planeEqn, eps);
	}
	
	//Create a new mesh set to draw behind another by expanding verts out from thier mean in thier normal direction
	public static Mesh CreateExpandedMesh(GameObject obj, float expansionDistance, bool inverted) {

		Mesh newM = GetObjectMesh (obj, false);
		if (newM == null) {
			return null;
		}
		newM = MergeAllSubmeshes (newM, true);//Make one mesh so that all expanded verts go to the mean of all verts, not just the submesh.

		Vector3[] verts = newM.vertices;
		Vector3[] normals = newM.normals;

		// The mean of all positions is used only for vertices that lack a normal; those move
		// straight away from it.
		Vector3 mean = Vector3.zero;
		for(int i = 0; i < verts.Length; i++) {
			mean += verts[i];
		}
		mean /= verts.Length;

		for (int i = 0; i < verts.Length; i++) {
			Vector3 direction;
			if (normals != null && normals.Length > i) {
				direction = normals [i];
			}
			else {
				direction = (verts [i] - mean).normalized;
			}
			// Each vertex moves expansionDistance times its direction, so along a normal the
			// distance moved also scales with that normal's length.
			verts[i] += direction * expansionDistance;
		}

		newM.vertices = verts;

		// Inverting reverses each triangle's winding as InvertMesh does, so the opposite faces are
		// drawn.
		if (inverted) {
			int[] tris = newM.triangles;
			for (int i = 0; i < tris.Length; i += 3) {
				Swap<int>(ref tris[i+1], ref tris[i+2]);
			}
			newM.triangles = tris;
		}
		return newM;
	}

	/// <summary>
	/// Returns the sibling just before xform, or null for the first child; xform must have a
	/// parent.
	/// </summary>
	public static Transform PrevSibling(Transform xform) {
		var index = xform.GetSiblingIndex () - 1;
		if (index < 0) {
			return null;
		}
		return xform.parent.GetChild (index);
	}
	
	/// <summary>
	/// Returns the sibling just after xform, or null for the last child.
	/// </summary>
	public static Transform NextSibling(Transform xform) {
		var index = xform.GetSiblingIndex () + 1;
		if (index >= xform.parent.childCount) {
			return null;
		}
		return xform.parent.GetChild (index);
	}

	/// <summary>
	/// Advances index to the next child matching tag (any child if tag is null) and returns it;
	/// start with index = -1 to get the first child. Past the end it returns null, leaving index at
	/// or beyond childCount.
	/// </summary>
	public static Transform NextChild(Transform parent, ref int index, string tag = null) {
		Transform child;
		for (;;) {
			if (++index >= parent.childCount) {
				return null;
			}
			child = parent.GetChild (index);
			if (tag == null || child.CompareTag(tag)) {
				break;
			}
		}
		return child;
	}

	/// <summary>
	/// Destroys every child after index, such as the leftovers after reusing the first children
	/// through NextChild.
	/// </summary>
	public static void DestroyRemainingChildren(Transform parent, int index, string tag = null, bool fullClean = false) {
		DestroyChildren (parent, tag, fullClean, index + 1);
	}
	
	/// <summary>
	/// One pre-order step through root's subtree. Null starts at root, and children come first
	/// unless enterChildren is false. After that comes the next sibling of xform or of its nearest
	/// ancestor below root, and null once the subtree is done.
	/// </summary>
	public static Transform NextInTree(Transform xform, Transform root, bool enterChildren = true) {
		if (xform == null) {
			return root;
		}
		if (enterChildren && xform.childCount > 0) {
			return xform.GetChild (0);
		}
		
		while (xform != null && xform != root) {
			var next = NextSibling (xform);
			if (next != null) {
				return next;
			}
			xform = xform.parent;
		}
		return null;
	}
	
	/// <summary>
	/// The test is inclusive: a transform counts as its own ancestor.
	/// </summary>
	public static bool IsAncestor(Transform ancestor, Transform descendant) {
		for (; descendant != null; descendant = descendant.parent) {
			if (descendant == ancestor) {
				return true;
			}
		}
		return false;
	}
	
	public static bool IsAncestor(GameObject ancestor, GameObject descendant){
		return ancestor != null && descendant != null && IsAncestor (ancestor.transform, descendant.transform);
	}
	
	/// <summary>
	/// Returns trans itself if it carries the tag, otherwise the nearest tagged ancestor, or null.
	/// </summary>
	public static Transform FindAncestor(Transform trans, string tag) {
		for (; trans != null; trans = trans.parent) {
			if (trans.CompareTag(tag)) {
				return trans;
			}
		}
		return null;
	}

	public static void DestroyChildren(this Transform transform, string withTag = null, bool fullClean = false, int firstIndex = 0) {
		// Walking from the last child down to firstIndex means removing a child never shifts the
		// indices still to visit. Detaching first takes the child out of childCount at once, since
		// a non-immediate Destroy only happens later in the frame.
		for (int i = transform.childCount - 1; i >= firstIndex; i--) {
			var child = transform.GetChild (i);
			if (withTag == null || child.CompareTag (withTag)) {
				child.SetParent (null, false);
				DestroyObject (child.gameObject, fullClean);
			}
		}
	}
	
	public static void DestroyChildren(this GameObject obj, string withTag = null, bool fullClean = false, int firstIndex = 0) {
		DestroyChildren (obj.transform, withTag, fullClean, firstIndex);
	}

	/// <summary>
	/// Destroys every child, with no tag filter and no mesh cleanup.
	/// </summary>
	public static void DestroyChilds(this Transform transform) {
		DestroyChildren (transform);
	}

	// First descendant (depth first, children before grandchildren of the next child) with the name
	public static Transform FindFirstChildWithName(this Transform transform, string name) {
		// Unlike FindDescendant, transform itself is not tested.
		for (int i = 0; i < transform.childCount; ++i) {
			var child = transform.GetChild (i);
			if (child.name == name) {
				return child;
			}
			var found = FindFirstChildWithName (child, name);
			if (found != null) {
				return found;
			}
		}
		return null;
	}

	public static void SetRectOffsetMax(this RectTransform rect, Vector2 offset) {
		rect.offsetMax = offset;
	}

	public static void SetRectOffsetMin(this RectTransform rect, Vector2 offset) {
		rect.offsetMin = offset;
	}

	/// <summary>
	/// A RectTransform gets anchoredPosition; other transforms take x and y as their local position
	/// and keep their own z.
	/// </summary>
	public static void SetAnchorPosition(this Transform transform, Vector2 position) {
		var rect = transform as RectTransform;
		if (rect != null) {
			rect.anchoredPosition = position;
		} else {
			transform.localPosition = new Vector3 (position.x, position.y, transform.localPosition.z);
		}
	}

	// Puts transform under parent with no offset, turn or scale of its own, so it follows the parent exactly
	public static void FollowParent(this Transform transform, Transform parent) {
		transform.SetParent (parent, false);
		transform.localPosition = Vector3.zero;
		transform.localRotation = Quaternion.identity;
		transform.localScale = Vector3.one;
	}

	public static void FollowParent(this GameObject obj, GameObject parent) {
		// A null parent passes null, which moves obj to the scene root before its local values are
		// reset.
		FollowParent (obj.transform, parent != null ? parent.transform : null);
	}

	// Keeps the x and z, at the parent's height
	public static void FollowParentYAxis(this Transform transform) {
		var pos = transform.localPosition;
		pos.y = 0f;
		transform.localPosition = pos;
	}

	// Keeps the height, over the parent's x and z
	public static void AlignWithParentXZ(this Transform transform) {
		var pos = transform.localPosition;
		pos.x = 0f;
		pos.z = 0f;
		transform.localPosition = pos;
	}

	public static void CopyWorldPosition(this Transform transform, Transform from) {
		transform.position = from.position;
	}


	/// <summary>
	/// Searches direct children only and returns the first with the name; a null obj gives null.
	/// </summary>
	public static GameObject FindChild(GameObject obj, string name) {
		if (obj == null) {
			return null;
		}
		var transform = obj.transform; 
		for (int i = 0; i < transform.childCount; ++i) {
			var child = transform.GetChild (i);
			if (child.name == name) {
				return child.gameObject;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Depth first, testing root itself before its children.
	/// </summary>
	public static Transform FindDescendant(Transform root, string name) {
		if (root.name == name) {
			return root;
		}
		for (int i = 0; i < root.childCount; ++i) {
			var child = FindDescendant (root.GetChild (i), name);
			if (child != null) {
				return child;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Direct children only, returning the first match by tag.
	/// </summary>
	public static GameObject FindChildWithTag(GameObject obj, string tag) {
		if (obj == null) {
			return null;
		}
		var transform = obj.transform; 
		for (int i = 0; i < transform.childCount; ++i) {
			var child = transform.GetChild (i);
			if (child.CompareTag (tag)) {
				return child.gameObject;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Depth first, testing root itself before its children.
	/// </summary>
	public static Transform FindDescendantWithTag(Transform root, string tag) {
		if (root.CompareTag(tag)) {
			return root;
		}
		for (int i = 0; i < root.childCount; ++i) {
			var child = FindDescendantWithTag (root.GetChild (i), tag);
			if (child != null) {
				return child;
			}
		}
		return null;
	}
	
	/// <summary>
	/// Builds numSubdivs*4 vertices: a bottom and a top ring for the wall, and a second pair at the
	/// same positions for the caps. Because the caps have their own vertices, RecalculateNormals
	/// gives them normals separate from the wall's.
	/// </summary>
	public static Mesh CreateCylinder(float sizeX, float sizeZ, float bottom, float top, int numSubdivs = 16) {
		var result = new Mesh();
		result.vertices = new Vector3[numSubdivs * 4]; // 0 - numSubdivs bottom r1, numSubdivs-numSubdivs*2 top r1, numSubdivs*2-numSubdivs*3 bottom r2, numSubdivs*3-numSubdivs*4 top r2 
		
		// UpdateCylinder reads the subdivision count from the vertex array length, so the array
		// must be set first.
		UpdateCylinder (result, sizeX, sizeZ, bottom, top);

		// For numSubdivs = 16 this is 32 wall triangles plus 14 per cap, so (32 + 28) * 3 = 180
		// indices.
		int[] tris = new int[(numSubdivs * 2 + (numSubdivs - 2) * 2) * 3]; // 2 poly for each subdiv, + 2 extra for every subdiv beyond the first 2
		
		int bottomR1 = 0;
		int topR1 = numSubdivs;
		int bottomR2 = numSubdivs * 2;
		int topR2 = numSubdivs * 3;
		
		int k = 0;
		for (int i = 0; i < numSubdivs; i++) { // wall quad is from 1 slice to the next, wrapping around at the last slice
			int j = IncMod(i, numSubdivs);// 0 for numSubdivs

			tris [k++] = i + bottomR1;// [0, numSubdivs-1]
			tris [k++] = j + bottomR1;// [0, numSubdivs-1]
			tris [k++] = i + topR1;// [numSubdivs, numSubdivs*2-1]
			
			tris [k++] = i + topR1;// [numSubdivs, numSubdivs*2-1]
			tris [k++] = j + bottomR1;// [0, numSubdivs-1]
			tris [k++] = j + topR1;// [numSubdivs, numSubdivs*2-1]
		}
		
		// The top cap is a fan from its ring's first vertex; the bottom fan lists each pair
		// reversed so it faces the opposite way.
		for (int i = 2; i < numSubdivs; i++) {// Top cap
			tris [k++] = topR2;
			tris [k++] = topR2 + i - 1;
			tris [k++] = topR2 + i;
		}
		
		for (int i = 2; i < numSubdivs; i++) {
			tris [k++] = bottomR2;
			tris [k++] = bottomR2 + i;
			tris [k++] = bottomR2 + i - 1;
		}

		result.triangles = tris;
		result.RecalculateNormals();
		return result;
	}

	/// <summary>
	/// Repositions the vertices of a mesh built by CreateCylinder, taking numSubdivs as a quarter
	/// of its vertex count. sizeX and sizeZ are full widths, halved into the radii of an elliptical
	/// section.
	/// </summary>
	public static void UpdateCylinder(Mesh mesh, float sizeX, float sizeZ, float bottom, float top) {

		var vertices = mesh.vertices;
		
		int numSubdivs = vertices.Length / 4;
		
		sizeX *= .5f;
		sizeZ *= .5f;
		
		Vector2[] yzPts = new Vector2[numSubdivs];
		for (int i = 0; i < numSubdivs; i++) { 
			// The angle is i*360/numSubdivs: with numSubdivs = 4, i = 1 gives 90 degrees, so x = 0
			// and z = -sizeZ/2 after halving. The first component goes to vertex x, the second to
			// z.
			float a = DegToRad (360f * (float)i / (float)numSubdivs);
			float y = Mathf.Cos (a) * sizeX;
			float z = -Mathf.Sin (a) * sizeZ;
			yzPts [i] = new Vector2 (y, z);
		}
		
		int bottomR1 = 0;
		int topR1 = numSubdivs;
		int bottomR2 = numSubdivs * 2;
		int topR2 = numSubdivs * 3;
		
		for (int i = 0; i < numSubdivs; i++) { 
			vertices [i + bottomR1] = new Vector3 (yzPts [i].x, bottom, yzPts [i].y);
			vertices [i + topR1] = new Vector3 (yzPts [i].x, top, yzPts [i].y);
			vertices [i + bottomR2] = new Vector3 (yzPts [i].x, bottom, yzPts [i].y);
			vertices [i + topR2] = new Vector3 (yzPts [i].x, top, yzPts [i].y);
		}
		mesh.vertices = vertices;
	}
	
	/// <summary>
	/// Creates a GameObject under parent, keeping its local transform values rather than its world
	/// ones, with its own empty mesh and an optional shared material.
	/// </summary>
	public static GameObject CreateEmptyMeshObject(string name, Material material, Transform parent) {
		GameObject meshObj = new GameObject ();
		meshObj.name = name;
		meshObj.transform.SetParent (parent, false);
		Mesh mesh = new Mesh ();
		mesh.name = name;
		MeshFilter filter = meshObj.AddComponent<MeshFilter> ();
		DestroyMesh (filter.sharedMesh);
		filter.sharedMesh = mesh;
		MeshRenderer renderer = meshObj.AddComponent<MeshRenderer> ();
		if (material != null) {
			renderer.sharedMaterial = material;
		}
		return meshObj;
	}
	
	/// <summary>
	/// Destroys go's collider and filter meshes, and its materials when asked. With includeChildren
	/// it recurses into every descendant in the GetComponentsInChildren list, inactive ones
	/// included.
	/// </summary>
	public static void DestroyMeshes(this GameObject go, bool includeChildren, bool deleteMaterials = false) {
		if (deleteMaterials) {
			DestroyMaterials(go);
		}
		DestroyMeshColliderMesh (go);
		DestroyObjectMesh (go);
		if (includeChildren) {
			var children = go.GetComponentsInChildren<Transform> (true);
			int numKids = children.Length;
			for (int i = 0; i < numKids; i++) {
				var child = children [i];
				if (child != go.transform) {
					DestroyMeshes (child.gameObject, includeChildren, deleteMaterials);
				}
			}
		}
	}
	
	/// <summary>
	/// Covers go and all its descendants, inactive ones included.
	/// </summary>
	public static void DestroyHierarchyMeshCollidersMeshes(GameObject go) {
		var children = go.GetComponentsInChildren<Transform> (true);
		int numKids = children.Length;
		for (int i = 0; i < numKids; i++) {
			DestroyMeshColliderMesh(children [i].gameObject);
		}
	}
	
	public static void DestroyHierarchyObjectMeshes(GameObject go) {
		var children = go.GetComponentsInChildren<Transform> (true);
		int numKids = children.Length;
		for (int i = 0; i < numKids; i++) {
			DestroyObjectMesh(children [i].gameObject);
		}
	}
	
	public static void DestroyHierarchyMaterials(this GameObject go) {
		var children = go.GetComponentsInChildren<Transform> (true);
		int numKids = children.Length;
		for (int i = 0; i < numKids; i++) {
			DestroyMaterials(children [i].gameObject);
		}
	}
	
	/// <summary>
	/// Destroys go's materials, collider mesh and filter mesh at once rather than at frame end;
	/// children are untouched.
	/// </summary>
	public static void DestroyMeshesAndMaterialsImmediate(GameObject go) {
		DestroyMaterials (go, true);
		DestroyMeshColliderMesh (go, true);
		DestroyObjectMesh (go, true);
	}
	
	
	/// <summary>
	/// go and each descendant are processed once, since the child loop calls the non-recursive
	/// overload.
	/// </summary>
	public static void DestroyMeshesAndMaterialsImmediate(GameObject go, bool includeChildren) {
		if (go == null) {
			return;
		}
		DestroyMeshesAndMaterialsImmediate (go);
		if (includeChildren) {
			var children = go.GetComponentsInChildren<Transform> (true);
			int numKids = children.Length;
			for (int i = 0; i < numKids; i++) {
				var child = children [i];
				if (child != go.transform) {
					DestroyMeshesAndMaterialsImmediate (child.gameObject);
				}
			}
		}
	}
	
	public static void DestroyMaterials(this GameObject go, bool immediate = false) {
		if (CameraController.GetMaterialReference (go) != null) {
			return; // some references are shared with the main model, so its unsafe.
		}
		Renderer rend = go.GetComponent<Renderer> ();
		if (rend != null) {
			Material[] mats = rend.materials;
			for (int i = 0; i < mats.Length; i++) {
				// Outside play mode DestroyImmediate is used, since Destroy is meant for play
				// mode.
				if (immediate || !Application.isPlaying) {
					UnityEngine.Object.DestroyImmediate (mats [i]);
				}
				else {
					UnityEngine.Object.Destroy (mats [i]);
				}
			}
		}
	}
	
	/// <summary>
	/// The collider keeps its reference to the destroyed mesh.
	/// </summary>
	public static void DestroyMeshColliderMesh(GameObject go, bool immediate = false) {
		MeshCollider mc = go.GetComponent<MeshCollider> ();
		if (mc != null) {
			var m = mc.sharedMesh;
			if (m != null) {
				DestroyMesh (m, immediate);
			}
		}
	}
	
	/// <summary>
	/// fullClean first frees the meshes of obj and its descendants, with materials too when
	/// immediate; then obj itself is destroyed, always with DestroyImmediate outside play mode.
	/// </summary>
	public static void DestroyObject(this GameObject obj, bool fullClean = false, bool immediate = false ) {
		if (fullClean) {
			if (!immediate) {
				DestroyMeshes(obj, true); // just mesh colliders and object meshes
			}
			else {
				DestroyMeshesAndMaterialsImmediate (obj, true); // includes mesh colliders and object meshes
			}
		}

		if (immediate || !Application.isPlaying) {
			UnityEngine.Object.DestroyImmediate(obj);
		}
		else {
			UnityEngine.Object.Destroy (obj);
		}
	}
	
	public static void DestroyMesh(Mesh mesh, bool immediate = false) {
		if (immediate || !Application.isPlaying) {
			UnityEngine.Object.DestroyImmediate (mesh);
		}
		else {
			UnityEngine.Object.Destroy (mesh);
		}
	}
	
	public static void DestroyObjectMesh(GameObject obj, bool immediate = false) {
		if (obj == null) {
			return;
		}
		MeshFilter mesh = obj.GetComponent<MeshFilter> ();
		if (mesh != null && mesh.sharedMesh != null) {
			DestroyMesh(mesh.sharedMesh, immediate);
			// Clearing the reference stops the filter from holding the destroyed mesh.
			mesh.sharedMesh = null;
		}
	}
}
