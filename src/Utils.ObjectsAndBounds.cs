/*
 * Static helpers on Utils, several written as extension methods, that get and set meshes,
 * materials and colours on GameObjects, write and resolve hierarchy path strings, raycast one
 * subtree, reshape meshes and measure bounds. The material getters all make the same choice
 * between shared materials and per-renderer copies, based on the shared flag, play mode and
 * whether CameraController returns a material reference for the object. GetObjectPath with unique
 * set and FindObjectFromUniquePath use the same sibling numbering, so one reads back what the
 * other writes. Mesh splitting feeds submesh splits into SplitDisjointMeshes, and both pass their
 * results through CompressMesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class Utils {
    // Mesh Access

    // Get the mesh of a given object.
    public static Mesh GetObjectMesh(this GameObject obj, bool createMeshIfMissing = false) {
        if (obj == null) {
            return null;
        }
        // Without a MeshFilter the result is null even when createMeshIfMissing is set; the flag
        // only fills an existing filter whose mesh is empty.
        MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
        if (meshFilter != null) {
            // The new mesh goes through SetObjectMesh, which also assigns it to any MeshCollider
            // on obj and recalculates its (empty) normals and bounds, so the sharedMesh read below
            // is that new mesh.
            if (createMeshIfMissing && meshFilter.sharedMesh == null) {
                Mesh newMesh = new Mesh();
                SetObjectMesh(obj, newMesh);
            }
            return meshFilter.sharedMesh;
        } else {
            return null;
        }
    }

    // Get the mesh of a given object, adding it if it's missing.
    public static Mesh GetObjectAddMesh(GameObject obj) {
        if (obj == null) {
            return null;
        }
        // Adds a MeshFilter when absent but creates no mesh, so a freshly added filter gives a
        // null sharedMesh.
        MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
        if (meshFilter == null) {
            meshFilter = obj.AddComponent<MeshFilter>();
        }
        if (meshFilter != null) {
            return meshFilter.sharedMesh;
        } else {
            return null;
        }
    }

    // Set the mesh of a given object.
    public static void SetObjectMesh(this GameObject obj, Mesh mesh, Mesh colliderMesh = null, float smoothAngle = 0.0f, bool needsRecalculate = true) {
        // Recalculation happens before the mesh is handed to the filter and colliders; pass
        // needsRecalculate false when normals and bounds are already set, for instance when
        // assigning the same mesh again.
        if (needsRecalculate && mesh != null) {
            int vertexCount = mesh.vertexCount;
            Vector3[] normals = mesh.normals;
            // A positive smoothAngle routes through NormalSolver.RecalculateNormals with that
            // angle; otherwise Unity's own RecalculateNormals runs.
            if (smoothAngle > 0.0f) {
                NormalSolver.RecalculateNormals(mesh, smoothAngle);
            } else if (normals == null || normals.Length < vertexCount || vertexCount == 0 || normals[0] == Vector3.zero) {
                mesh.RecalculateNormals();
            } else {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
        }

        // obj must not be null, as there is no guard here; the filter, MeshCollider and
        // BoxCollider are each updated only if present on obj itself.
        MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
        if (meshFilter != null) {
            meshFilter.sharedMesh = mesh;
        }

        MeshCollider meshCollider = obj.GetComponent<MeshCollider>();
        if (meshCollider != null) {
            // A MeshCollider falls back to the render mesh when no separate colliderMesh is given;
            // if mesh is null as well, the collider's mesh is cleared.
            if (colliderMesh == null) {
                colliderMesh = mesh;
            }
            meshCollider.sharedMesh = colliderMesh;
        }

        // Returning after the filter and colliders were updated keeps a null mesh from reaching
        // the vertex read below.
        if (mesh == null) {
            return;
        }
        BoxCollider boxCollider = obj.GetComponent<BoxCollider>();
        if (boxCollider != null) {
            // The BoxCollider is fitted to the vertex box in the mesh's local space: vertices
            // spanning (-1,0,0) to (3,2,2) give center (1,1,1) and size (4,2,2).
            Vector3[] vs = mesh.vertices;
            GetBBox(out Vector3 bbmin, out Vector3 bbmax, vs);
            boxCollider.center = (bbmin + bbmax) / 2.0f;
            boxCollider.size = bbmax - bbmin;
        }
    }

    // Material Access

    // Get the material of a given object.
    public static Material GetObjectMaterial(GameObject obj, bool shared = false) {
        if (obj == null) {
            return null;
        }

        Renderer rend = obj.GetComponent<Renderer>();
        if (rend == null) {
            return null;
        }

        // Shared materials are used when asked, outside play mode, or when
        // CameraController.GetMaterialReference returns a reference for obj; only otherwise is
        // Renderer.material read, which in play mode gives this renderer its own copy so edits
        // stay on this object.
        if (shared || !Application.isPlaying || CameraController.GetMaterialReference(obj, ApplyType.NONE) != null) {
            return rend.sharedMaterial;
        } else {
            return rend.material;
        }
    }

    // Get the submaterial of a given object (linear search).
    public static Material GetObjectMaterial(GameObject obj, string materialName, bool shared = false) {
        // Returns the first material whose name matches exactly; with shared false in play mode
        // the list holds Unity's per-renderer copies, whose names carry an " (Instance)" suffix.
        Material[] materials = GetObjectMaterials(obj, shared);
        for (int i = 0, n = materials != null ? materials.Length : 0; i < n; i++) {
            if (materials[i].name.Equals(materialName)) {
                return materials[i];
            }
        }
        return null;
    }

    // Get the list of materials of a given object.
    public static Material[] GetObjectMaterials(GameObject obj, bool shared = false) {
        // obj is dereferenced before any check, so it must not be null; the shared-or-copy choice
        // matches GetObjectMaterial.
        Renderer rend = obj.GetComponent<Renderer>();
        if (rend == null) {
            return null;
        }

        if (shared || !Application.isPlaying || CameraController.GetMaterialReference(obj, ApplyType.NONE) != null) {
            return rend.sharedMaterials;
        } else {
            return rend.materials;
        }
    }

    // Get the list of materials of a given object and its children.
    public static List<Material> GetObjectMaterialList(GameObject obj, bool shared) {
        List<Material> result = new List<Material>();
        Renderer[] rends = obj.GetComponentsInChildren<Renderer>();

        // The shared-or-copy choice is made once, from the root obj's material reference, and
        // applies to every child renderer.
        shared = shared || !Application.isPlaying || CameraController.GetMaterialReference(obj, ApplyType.NONE) != null;
        // Renderers come in GetComponentsInChildren order, which leaves out inactive objects; a
        // material used by several renderers appears once per use.
        for (int i = 0, n = rends.Length; i < n; i++) {
            Renderer rend = rends[i];
            if (rend.materials != null && rend.materials.Length > 0) {
                if (shared) {
                    result.AddRange(rend.sharedMaterials);
                } else {
                    result.AddRange(rend.materials);
                }
            }
        }

        return result;
    }

    // Set the material of a given object.
    public static void SetObjectMaterial(GameObject obj, Material material, bool shared = true) {
        if (obj == null) {
            return;
        }

        Renderer rend = obj.GetComponent<Renderer>();
        if (rend == null) {
            return;
        }

        // Unlike the getters this defaults to shared; with shared false the material goes through
        // Renderer.material, which Unity applies to this renderer alone.
        if (shared) {
            rend.sharedMaterial = material;
        } else {
            rend.material = material;
        }
    }

    // Material Color Access

    // Get the main color of a given object's material.
    public static Color GetObjectColor(GameObject obj, bool shared = false) {
        // The material is dereferenced directly, so obj needs a Renderer with a material; with
        // shared false in play mode, reading the colour already gives the renderer its own copy.
        return GetObjectMaterial(obj, shared).color;
    }

    // Set the main color of a given object's material.
    public static void SetObjectColor(GameObject obj, Color col, bool shared = false) {
        // An object with a material reference gets its colour through that reference's Set call,
        // matching GetObjectMaterial's choice of the shared material for such objects; other
        // objects have the colour written on the material itself.
        MaterialReference matr = CameraController.GetMaterialReference(obj, ApplyType.NONE);
        if (matr != null) {
            matr.Set(matr.id, col, null);
        } else {
            GetObjectMaterial(obj, shared).color = col;
        }
    }

    public static void SetObjectColor(GameObject obj, float r, float g, float b, float a, bool shared = false) {
        Color col = new Color(r, g, b, a);
        SetObjectColor(obj, col, shared);
    }

    // Combine a given list of meshes into a single mesh.
    public static Mesh CombineMeshes(CombineInstance[] combo, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false) {
        Mesh mesh = new Mesh();
        // mergeSubMeshes true yields one submesh; useMatrices applies each
        // CombineInstance.transform to its vertices before combining.
        mesh.CombineMeshes(combo, mergeSubMeshes, useMatrices, hasLightmapData);
        // Source meshes go to DestroyMesh only after CombineMeshes has read them all.
        for (int i = 0; i < combo.Length; i++) {
            DestroyMesh(combo[i].mesh, false);
        }
        return mesh;
    }

    // Combine a given list of meshes into a single mesh.
    public static Mesh CombineMeshes(List<Mesh> meshes) {
        // The CombineInstance transforms stay at the struct default, an all-zero matrix, which is
        // why useMatrices is false below: applying them would collapse every vertex to the origin.
        CombineInstance[] combo = new CombineInstance[meshes.Count];
        for (int i = 0; i < meshes.Count; i++) {
            combo[i].mesh = meshes[i];
        }
        return CombineMeshes(combo, true, false, false);
    }

    // Transform Helper Functions

    // Get the full path to a given object.
    public static string GetObjectPath(GameObject obj, bool unique = false) {
        if (obj == null) {
            return "null";
        }

        // The path is built from the object up to its scene root, prepending each "/name" segment,
        // so the root ends up first.
        string path = "";
        for (Transform current = obj.transform; current != null;) {
            string newPath = "/" + current.name;
            Transform parent = current.parent;
            // Roots get no index since they have no parent; at every other level the index counts
            // earlier siblings with the same name, starting at -1 so the first of a name is 0.
            if (unique && parent != null) {
                int childCount = parent.childCount;
                int index = -1;
                for (int i = 0; i < childCount; i++) {
                    Transform child = parent.GetChild(i);
                    if (child.name == current.name) {
                        index++;
                    }
                    // Under parent P with children A, B, A, the second A gets index 1 and the path
                    // "/P/A:1"; a name no sibling shares always gets ":0".
                    if (child == current) {
                        break;
                    }
                }
                newPath += ":" + index;
            }
            path = newPath + path;
            current = parent;
        }

        return path;
    }

    // Get the full path to a given transform.
    public static string GetObjectPath(Transform transform, bool unique = false) {
        if (transform == null) {
            return "null";
        }
        return GetObjectPath(transform.gameObject, unique);
    }

    // UNIQUE: All components are followed by the relative child index.
    public static string GetUniquePath(GameObject obj) {
        return GetObjectPath(obj, true);
    }

    // UNIQUE: All components are followed by the relative child index.
    public static string GetUniquePath(Transform transform) {
        if (transform == null) {
            return "null";
        }
        return GetObjectPath(transform.gameObject, true);
    }

    // Given a unique path, find the GameObject it describes (if it exists).
    public static GameObject FindObjectFromUniquePath(string path) {
        // Only paths starting with '/' are read; the format is the one GetObjectPath writes with
        // unique set.
        if (string.IsNullOrEmpty(path) || path[0] != '/') {
            return null;
        }

        int s = 1;
        // The root name runs from index 1 to the position SkipTo returns for ':' or '/'; roots in
        // the active scene are matched by name alone and the first match wins.
        int e = SkipTo(path, s, ":/");
        string name = path.Substring(s, e - s);
        s = e;
        GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
        int i;
        for (i = 0; i < roots.Length; i++) {
            if (roots[i].name == name) {
                break;
            }
        }
        if (i >= roots.Length) {
            return null;
        }

        // If an index follows the root name, s is moved on to the next '/', discarding that index.
        if (s < path.Length && path[s] != '/') {
            s = SkipTo(path, s, "/");
        }
        Transform current = roots[i].transform;
        Transform next = null;
        // Each "/name" or "/name:n" segment picks one child of current, descending a level per
        // pass until the path is used up.
        while (s < path.Length && path[s] == '/') {
            s++;
            e = SkipTo(path, s, ":/");
            name = path.Substring(s, e - s);
            s = e;
            int index = 0;
            // A segment without ":n" selects the first child with that name.
            if (path[s] == ':') {
                s++;
                index = ReadInt(path, ref s);
            }
            int childCount = current.childCount;
            // index counts down on each child with a matching name and the loop breaks on the
            // match where it is already 0; for "Box:1" the first Box lowers it to 0 and the second
            // Box is chosen.
            for (i = 0; i < childCount; i++) {
                next = current.GetChild(i);
                if (next.name == name) {
                    if (index == 0) {
                        break;
                    } else if (--index < 0) {
                        return null;
                    }
                }
            }
            // No child matched often enough, so the path names nothing in the current hierarchy.
            if (i >= childCount) {
                return null;
            }
            current = next;
        }

        return current.gameObject;
    }

    // Raycasting Helpers

    // Helper function for raycasting. Native Unity raycasting doesn't allow you to exclude objects from the calculation directly.
    public static bool RaycastOneObject(Ray ray, Transform transform, out RaycastHit hit, float maxDist = Mathf.Infinity) {
        // A deactivated object (activeSelf false) ends the search for its whole subtree, children
        // included.
        hit = new RaycastHit();
        if (!transform.gameObject.activeSelf) {
            return false;
        }

        hit.distance = Mathf.Infinity;

        // init keeps the caller's limit; success is reported when maxDist has been lowered,
        // because each hit becomes the new limit.
        float init = maxDist;
        Collider coll = transform.GetComponent<Collider>();
        if (coll != null && coll.Raycast(ray, out hit, maxDist)) {
            maxDist = hit.distance;
        }
        // Each child subtree is searched with the nearest distance found so far, so a later hit
        // replaces the current one only when closer; own collider at 5 and a child at 3 returns
        // the child's hit with distance 3.
        for (int i = 0; i < transform.childCount; i++) {
            Transform child = transform.GetChild(i);
            if (RaycastOneObject(ray, child, out RaycastHit nextHit, maxDist)) {
                hit = nextHit;
                maxDist = hit.distance;
            }
        }

        return (maxDist != init);
    }

    // Find the submesh hit by raycasting.
    public static int GetSubMeshHit(RaycastHit hit) {
        // Only a MeshCollider with a mesh gives a usable triangleIndex; any other collider yields
        // -1.
        MeshCollider meshCollider = hit.collider as MeshCollider;
        if (meshCollider == null || meshCollider.sharedMesh == null) {
            return -1;
        }

        Mesh mesh = meshCollider.sharedMesh;
        // triangleIndex addresses the mesh's full triangle list, three indices per triangle, so
        // triangle 4 starts at index 12.
        int tri = hit.triangleIndex;
        int[] hitTriIndices = mesh.triangles;
        int a = hitTriIndices[tri * 3];
        int b = hitTriIndices[tri * 3 + 1];
        int c = hitTriIndices[tri * 3 + 2];

        int hitSubMesh = -1;
        // The submesh is found by a linear scan for the same three indices in the same order; the
        // cost grows with the total triangle count and the first matching submesh wins.
        for (int i = 0; i < mesh.subMeshCount; i++) {
            int[] submeshTris = mesh.GetTriangles(i);
            for (int j = 0; j < submeshTris.Length; j += 3) {
                if (submeshTris[j] == a && submeshTris[j + 1] == b && submeshTris[j + 2] == c) {
                    hitSubMesh = i;
                    break;
                }
            }
            if (hitSubMesh >= 0) {
                break;
            }
        }

        return hitSubMesh;
    }

    // Retrieve the material of the hit object and submesh (or null).
    public static Material GetMaterialHit(RaycastHit hit) {
        // hit.collider must be set; the Renderer is taken from the collider's own object.
        Renderer rend = hit.collider.GetComponent<Renderer>();
        if (rend == null) {
            return null;
        }

        int hitSubMesh = GetSubMeshHit(hit);
        // When no submesh is found the renderer's first material is used; both branches read
        // Renderer.material(s), which in play mode gives the renderer its own copies.
        if (hitSubMesh < 0) {
            return rend.material;
        }

        return rend.materials[hitSubMesh];
    }

    // Mesh Manipulation

    // Compress this mesh, removing any unused vertices, to save memory.
    public static Mesh CompressMesh(Mesh mesh) {
        Vector3[] vs = mesh.vertices;
        int[] tris = mesh.triangles;

        // vertUsed counts how many triangle corners refer to each vertex.
        int n = vs.Length;
        int[] vertUsed = new int[n];
        for (int i = 0; i < tris.Length; i++) {
            vertUsed[tris[i]]++;
        }

        int newN;
        int[] vertIndex = new int[n];
        newN = 0;
        // vertIndex maps old to new indices, keeping the original order and -1 for unused
        // vertices; five vertices with only 0, 2 and 4 used give [0,-1,1,-1,2] and newN 3.
        for (int i = 0; i < n; i++) {
            vertIndex[i] = -1;
            if (vertUsed[i] > 0) {
                vertIndex[i] = newN++;
            }
        }
        // With every vertex in use, the input mesh itself is returned rather than a copy.
        if (newN == n) {
            // Already fully optimized.
            return mesh;
        }

        Mesh newMesh = new Mesh();
        newMesh.name = mesh.name;
        Vector3[] normals = mesh.normals;
        Color[] colors = mesh.colors;
        Vector2[] uv = mesh.uv;
        Vector2[] uv2 = mesh.uv2;
        Vector2[] uv3 = mesh.uv3;
        Vector2[] uv4 = mesh.uv4;
        Vector3[] newVs = new Vector3[newN];
        Vector3[] newNormals = null;
        Color[] newColors = null;
        Vector2[] newUv = null;
        Vector2[] newUv2 = null;
        Vector2[] newUv3 = null;
        Vector2[] newUv4 = null;
        // A channel is carried over only if it has an entry for every old vertex; shorter or
        // missing channels end up null on the new mesh.
        if (normals != null && normals.Length >= n) {
            newNormals = new Vector3[newN];
        }
        if (colors != null && colors.Length >= n) {
            newColors = new Color[newN];
        }
        if (uv != null && uv.Length >= n) {
            newUv = new Vector2[newN];
        }
        if (uv2 != null && uv2.Length >= n) {
            newUv2 = new Vector2[newN];
        }
        if (uv3 != null && uv3.Length >= n) {
            newUv3 = new Vector2[newN];
        }
        if (uv4 != null && uv4.Length >= n) {
            newUv4 = new Vector2[newN];
        }
        for (int i = 0; i < n; i++) {
            // newN is reused here as the target index for vertex i.
            newN = vertIndex[i];
            if (newN >= 0) {
                newVs[newN] = vs[i];
                if (newNormals != null) {
                    newNormals[newN] = normals[i];
                }
                if (newColors != null) {
                    newColors[newN] = colors[i];
                }
                if (newUv != null) {
                    newUv[newN] = uv[i];
                }
                if (newUv2 != null) {
                    newUv2[newN] = uv2[i];
                }
                if (newUv3 != null) {
                    newUv3[newN] = uv3[i];
                }
                if (newUv4 != null) {
                    newUv4[newN] = uv4[i];
                }
            }
        }

        // Triangles are renumbered through vertIndex, so the triangle (4,2,0) from the example
        // becomes (2,1,0).
        int[] newTris = new int[tris.Length];
        for (int i = 0; i < tris.Length; i++) {
            newTris[i] = vertIndex[tris[i]];
        }

        // Vertices are assigned before the triangles that index them; the result has a single
        // submesh holding all triangles, whatever the input's layout.
        newMesh.vertices = newVs;
        newMesh.normals = newNormals;
        newMesh.colors = newColors;
        newMesh.uv = newUv;
        newMesh.uv2 = newUv2;
        newMesh.uv3 = newUv3;
        newMesh.uv4 = newUv4;
        newMesh.triangles = newTris;
        newMesh.RecalculateBounds();

        return newMesh;
    }

    // Given a mesh and a submesh index, copy that submesh to a new mesh and return it.
    public static Mesh SplitOneSubMesh(Mesh mesh, int index) {
        // The initializer assigns vertices before the triangles that must index into them; every
        // vertex is copied and CompressMesh then drops those this submesh does not use.
        Mesh result = new Mesh {
            name = mesh.name + "_sub" + index,
            vertices = mesh.vertices,
            triangles = mesh.GetTriangles(index),
            uv = mesh.uv,
            uv2 = mesh.uv2,
            uv3 = mesh.uv3,
            uv4 = mesh.uv4,
            colors = mesh.colors,
            normals = mesh.normals
        };
        // Bounds are set here because CompressMesh returns this mesh unchanged when every vertex
        // is used.
        result.RecalculateBounds();
        return CompressMesh(result);
    }

    // Given a mesh, copy its submeshes to separate meshes and return them.
    public static Mesh[] SplitSubMeshes(Mesh mesh) {
        if (mesh == null) {
            return null;
        }

        // Result index i holds submesh i.
        Mesh[] meshes = new Mesh[mesh.subMeshCount];
        for (int i = 0; i < mesh.subMeshCount; i++) {
            meshes[i] = SplitOneSubMesh(mesh, i);
        }

        return meshes;
    }

    // Given a GameObject, copy its submesh to different GameObjects and return them.
    public static GameObject[] SplitSubMeshes(GameObject obj) {
        if (obj == null) {
            return null;
        }

        MeshFilter meshFilter = obj.GetComponent<MeshFilter>();
        if (meshFilter == null) {
            return null;
        }

        Mesh mesh = meshFilter.sharedMesh;
        if (mesh == null) {
            return null;
        }

        // Step 1: Split submeshes
        Mesh[] meshes = SplitSubMeshes(mesh);
        if (meshes == null || meshes.Length == 0) {
            return null;
        }

        // Step 2: Split disjoint meshes 
        List<Mesh> newMeshes = new List<Mesh>();
        List<Material> newMaterials = new List<Material>();
        // Material i belongs to submesh i and is repeated for each disjoint piece of that submesh,
        // so obj needs at least as many materials as submeshes; the default shared false gives
        // per-renderer copies in play mode.
        Material[] submaterials = GetObjectMaterials(obj);
        for (int i = 0; i < meshes.Length; i++) {
            // A submesh with fewer than three indices makes SplitDisjointMeshes return null and
            // contributes no piece.
            Mesh[] submeshes = SplitDisjointMeshes(meshes[i]) ?? new Mesh[0];
            newMeshes.AddRange(submeshes);
            if (submaterials != null) {
                for (int j = 0; j < submeshes.Length; j++) {
                    newMaterials.Add(submaterials[i]);
                }
            }
        }

        // Pieces are numbered across all submeshes in order, so the "_sub" suffixes below count
        // pieces, not submeshes.
        meshes = newMeshes.ToArray();
        GameObject[] result = new GameObject[meshes.Length];
        for (int i = 0; i < meshes.Length; i++) {
            // New objects have no parent; each copies obj's local position, rotation and scale and
            // gets a MeshRenderer plus a MeshCollider on the same mesh.
            GameObject newObj = new GameObject();
            result[i] = newObj;
            newObj.name = obj.name + "_sub" + i;
            newObj.transform.localPosition = obj.transform.localPosition;
            newObj.transform.localRotation = obj.transform.localRotation;
            newObj.transform.localScale = obj.transform.localScale;

            MeshFilter newMeshFilter = newObj.AddComponent<MeshFilter>();
            newMeshFilter.mesh = meshes[i];
            MeshRenderer meshRenderer = newObj.AddComponent<MeshRenderer>();
            if (submaterials != null) {
                meshRenderer.sharedMaterial = newMaterials[i];
            }
            MeshCollider meshCollider = newObj.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = meshes[i];
        }

        return result;
    }

    // Given a mesh with multiple disjoint submeshes, split them into different meshes.
    public static Mesh[] SplitDisjointMeshes(Mesh mesh) {
        // The whole triangle list is used, so submesh boundaries are ignored and each result has a
        // single submesh.
        if (mesh == null || mesh.triangles.Length < 3) {
            return null;
        }

        Vector3[] vs = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Color[] colors = mesh.colors;
        Vector2[] uv = mesh.uv;
        Vector2[] uv2 = mesh.uv2;
        Vector2[] uv3 = mesh.uv3;
        Vector2[] uv4 = mesh.uv4;
        int[] tris = mesh.triangles;

        // Each triangle starts as its own group of three indices, appended at the end of
        // subtriangles.
        List<List<int>> subtriangles = new List<List<int>>();
        List<int> subtri = new List<int>();
        subtri.Add(tris[0]);
        subtri.Add(tris[1]);
        subtri.Add(tris[2]);
        subtriangles.Add(subtri);
        for (int i = 3; i < tris.Length; i += 3) {
            subtri = new List<int>();
            subtri.Add(tris[i]);
            subtri.Add(tris[i + 1]);
            subtri.Add(tris[i + 2]);
            subtriangles.Add(subtri);

            // For each corner the groups are searched in order for any vertex at the same position
            // (Unity's approximate Vector3 equality), so pieces joined only by duplicated vertices
            // along seams stay together.
            for (int j = 0; j < 3; j++) {
                int other = tris[i + j];
                List<int> dest = null;
                int k;
                for (k = 0; k < subtriangles.Count; k++) {
                    foreach(int index in subtriangles[k]) {
                        if (vs[index] == vs[other]) {
                            dest = subtriangles[k];
                            break;
                        }
                    }
                    if (dest != null) {
                        break;
                    }
                }
                // A match in another group moves the current group's indices into it and drops the
                // current group; subtri then points to the combined group so the next corner
                // continues from there.
                if (dest != null && dest != subtri) {
                    dest.AddRange(subtri);
                    subtriangles.Remove(subtri);
                    subtri = dest;
                }
            }
        }

        // Each group becomes a mesh sharing the full vertex arrays, compressed to the vertices it
        // uses; the search above compares every corner with every stored index, so cost grows
        // roughly with the square of the triangle count.
        Mesh[] meshes = new Mesh[subtriangles.Count];
        for (int i = 0; i < subtriangles.Count; i++) {
            Mesh newMesh = new Mesh();
            newMesh.name = mesh.name + "_split" + i;
            newMesh.vertices = vs;
            newMesh.triangles = subtriangles[i].ToArray();
            newMesh.normals = normals;
            newMesh.colors = colors;
            newMesh.uv = uv;
            newMesh.uv2 = uv2;
            newMesh.uv3 = uv3;
            newMesh.uv4 = uv4;
            newMesh.RecalculateBounds();
            meshes[i] = CompressMesh(newMesh);
        }

        return meshes;
    }

    // Given a group of meshes, merge them from multiple submeshes to a single submesh.
    public static Mesh MergeMeshes(Mesh[] meshes) {
        if (meshes == null || meshes.Length < 1) {
            return null;
        }

        // A single input is returned as is, not copied.
        if (meshes.Length == 1) {
            return meshes[0];
        }

        // n totals the vertices and n2 the triangle indices over all meshes.
        int n = 0;
        int n2 = 0;
        for (int k = 0; k < meshes.Length; k++) {
            n += meshes[k].vertexCount;
            n2 += meshes[k].triangles.Length;
        }

        Mesh mesh = meshes[0];
        Vector3[] vs = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Color[] colors = mesh.colors;
        Vector2[] uv = mesh.uv;
        Vector2[] uv2 = mesh.uv2;
        Vector2[] uv3 = mesh.uv3;
        Vector2[] uv4 = mesh.uv4;
        int vCount = vs.Length;
        Vector3[] newVs = new Vector3[n];
        Vector3[] newNormals = null;
        Color[] newColors = null;
        Vector2[] newUv = null;
        Vector2[] newUv2 = null;
        Vector2[] newUv3 = null;
        Vector2[] newUv4 = null;
        // The first mesh decides which channels the result keeps; every later mesh must then have
        // those channels with an entry per vertex.
        if (normals != null && normals.Length >= vCount) {
            newNormals = new Vector3[n];
        }
        if (colors != null && colors.Length >= vCount) {
            newColors = new Color[n];
        }
        if (uv != null && uv.Length >= vCount) {
            newUv = new Vector2[n];
        }
        if (uv2 != null && uv2.Length >= vCount) {
            newUv2 = new Vector2[n];
        }
        if (uv3 != null && uv3.Length >= vCount) {
            newUv3 = new Vector2[n];
        }
        if (uv4 != null && uv4.Length >= vCount) {
            newUv4 = new Vector2[n];
        }

        int[] newTris = new int[n2];
        int j;
        int vertexOffset;
        j = 0;
        int triIndex = 0;
        for (int k = 0; k < meshes.Length; k++) {
            mesh = meshes[k];
            int[] tris = mesh.triangles;
            vs = mesh.vertices;
            normals = mesh.normals;
            colors = mesh.colors;
            uv = mesh.uv;
            uv2 = mesh.uv2;
            uv3 = mesh.uv3;
            uv4 = mesh.uv4;
            vCount = vs.Length;

            // vertexOffset is where this mesh's vertices start in the combined arrays: with a
            // 4-vertex first mesh, the second mesh's vertex 0 lands at 4.
            vertexOffset = j;
            for (int i = 0; i < vCount; i++) {
                newVs[j] = vs[i];
                if (newNormals != null) {
                    newNormals[j] = normals[i];
                }
                if (newColors != null) {
                    newColors[j] = colors[i];
                }
                if (newUv != null) {
                    newUv[j] = uv[i];
                }
                if (newUv2 != null) {
                    newUv2[j] = uv2[i];
                }
                if (newUv3 != null) {
                    newUv3[j] = uv3[i];
                }
                if (newUv4 != null) {
                    newUv4[j] = uv4[i];
                }
                j++;
            }

            // Indices are shifted by that offset so they still point at the copied vertices.
            for (int i = 0; i < tris.Length; i++) {
                newTris[triIndex] = vertexOffset + tris[i];
                triIndex++;
            }
        }

        Mesh result = new Mesh();
        result.name = meshes[0].name + "_merged";
        result.vertices = newVs;
        result.normals = newNormals;
        result.colors = newColors;
        result.uv = newUv;
        result.uv2 = newUv2;
        result.uv3 = newUv3;
        result.uv4 = newUv4;
        // This single-list assignment is replaced by the per-submesh triangles set below.
        result.triangles = newTris;

        // Each source submesh becomes its own submesh in order: meshes with 1 and 2 submeshes give
        // 3, and the second mesh's indices are raised by the first mesh's vertex count.
        int subMeshCount = 0;
        for (int k = 0; k < meshes.Length; k++) {
            subMeshCount += meshes[k].subMeshCount;
        }

        result.subMeshCount = subMeshCount;
        int subMeshIndex = 0;
        int baseVertex = 0;
        for (int k = 0; k < meshes.Length; k++) {
            mesh = meshes[k];
            for (int l = 0; l < mesh.subMeshCount; l++) {
                int[] submeshTris = mesh.GetTriangles(l);
                for (int i = 0; i < submeshTris.Length; i++) {
                    submeshTris[i] += baseVertex;
                }
                result.SetTriangles(submeshTris, subMeshIndex++);
            }
            baseVertex += mesh.vertexCount;
        }

        result.RecalculateBounds();

        return result;
    }

    // Given a list of GameObjects, merge their meshes from multiple submeshes to a single submesh, and return it inside an object.
    public static GameObject MergeMeshes(GameObject[] objs) {
        if (objs == null || objs.Length < 1) {
            return null;
        }

        // A single object is returned itself; no new object is created.
        if (objs.Length == 1) {
            return objs[0];
        }

        // Step 1: collection
        Mesh[] meshes = new Mesh[objs.Length];
        for (int k = 0; k < objs.Length; k++) {
            MeshFilter meshFilter = objs[k].GetComponent<MeshFilter>();
            if (meshFilter == null) {
                continue;
            }

            Mesh mesh = meshFilter.sharedMesh;
            if (mesh == null) {
                continue;
            }

            meshes[k] = mesh;
        }
        // Objects without a MeshFilter or mesh are dropped, leaving the meshes in object order.
        meshes = System.Array.FindAll(meshes, m => m != null);

        // Step 2: merging
        Mesh result = MergeMeshes(meshes);
        // Null only when no object had a mesh; if one mesh remained, the new object shares that
        // very mesh instance.
        if (result == null) {
            return null;
        }

        // Step 3: transfer
        GameObject newObj = new GameObject();
        // The new object takes the first object's name and local transform and has no parent.
        newObj.name = objs[0].name + "_merged";
        newObj.transform.localPosition = objs[0].transform.localPosition;
        newObj.transform.localRotation = objs[0].transform.localRotation;
        newObj.transform.localScale = objs[0].transform.localScale;

        MeshFilter newMeshFilter = newObj.AddComponent<MeshFilter>();
        newMeshFilter.mesh = result;
        MeshRenderer meshRenderer = newObj.AddComponent<MeshRenderer>();
        List <Material > materials = new List<Material>();
        // Materials are concatenated object by object to line up with the submesh order
        // MergeMeshes produces; that holds when each object with a mesh has a MeshRenderer
        // carrying one material per submesh, and vice versa.
        for (int k = 0; k < objs.Length; k++) {
            MeshRenderer r = objs[k].GetComponent<MeshRenderer>();
            if (r == null) {
                continue;
            }
            for (int i = 0; i < r.sharedMaterials.Length; i++) {
                materials.Add(r.sharedMaterials[i]);
            }
        }
        meshRenderer.sharedMaterials = materials.ToArray();
        MeshCollider meshCollider = newObj.AddComponent<MeshCollider>();
        meshCollider.sharedMesh = result;

        return newObj;
    }

    // Given a mesh and a list of materials, merge all the submeshes with the same material into a single submesh.
    public static Mesh MergeSubmeshes(Mesh mesh, Material[] materials, out Material[] newMaterials, bool mergeMaterials = false, bool alwaysDuplicate = false) {
        // The early returns hand back the same mesh with newMaterials null: null mesh, no
        // materials to group by, at most one submesh unless alwaysDuplicate asks for a copy, or a
        // material count that differs from the submesh count.
        newMaterials = null;
        if (mesh == null) {
            return mesh;
        }
        if (!mergeMaterials && materials == null) {
            return mesh;
        }
        if (!alwaysDuplicate && mesh.subMeshCount <= 1) {
            return mesh;
        }
        if (!mergeMaterials && mesh.subMeshCount != materials.Length) {
            return mesh;
        }

        // Try to find a material that looks like a standard material, and put it first.
        Material baseMat = null;
        List<Material> buildMaterials = null;
        // Grouping starts with the first submesh whose shader name passes StrNSame against
        // "Standard", else with materials[0].
        if (!mergeMaterials) {
            baseMat = materials[0];
            for (int i = 0; i < mesh.subMeshCount; i++) {
                if (StrNSame(materials[i].shader.name, "Standard")) {
                    baseMat = materials[i];
                    break;
                }
            }
            buildMaterials = new List<Material>();
        }

        Mesh newMesh = new Mesh();
        newMesh.name = mesh.name + "_merged2";
        newMesh.vertices = mesh.vertices;
        newMesh.uv = mesh.uv;
        newMesh.uv2 = mesh.uv2;
        newMesh.uv3 = mesh.uv3;
        newMesh.uv4 = mesh.uv4;
        newMesh.colors = mesh.colors;
        newMesh.normals = mesh.normals;
        newMesh.triangles = mesh.triangles;

        bool[] merged = new bool[mesh.subMeshCount];
        for (int i = 0; i < mesh.subMeshCount; i++) {
            merged[i] = false;
        }

        List<List<int>> subMeshTriangles = new List<List<int>>();
        // Each pass gathers every submesh using baseMat into one new submesh, then takes the
        // material of the first submesh not yet gathered; materials [M1, Std, M1, M2] give
        // submeshes {1}, {0,2}, {3} and newMaterials [Std, M1, M2].
        while (mergeMaterials || baseMat != null) {
            List<int> mergedTris = new List<int>();
            for (int i = 0; i < mesh.subMeshCount; i++) {
                if (mergeMaterials || materials[i] == baseMat) {
                    merged[i] = true;
                    int[] tris = mesh.GetTriangles(i);
                    for (int j = 0; j < tris.Length; j++) {
                        mergedTris.Add(tris[j]);
                    }
                }
            }
            subMeshTriangles.Add(mergedTris);

            // Never use more than one material.
            if (mergeMaterials) {
                // With mergeMaterials every triangle lands in one submesh after this first pass,
                // and newMaterials stays null.
                break;
            }

            // Find the next material.
            buildMaterials.Add(baseMat);

            baseMat = null;
            for (int i = 0; i < mesh.subMeshCount; i++) {
                if (!merged[i]) {
                    baseMat = materials[i];
                    break;
                }
            }
        }
        // Set the new materials.
        if (!mergeMaterials) {
            newMaterials = buildMaterials.ToArray();
        }

        // subMeshCount is set after the plain triangle copy above, and each group's triangles then
        // fill one submesh; vertices are shared unchanged.
        newMesh.subMeshCount = subMeshTriangles.Count;
        for (int i = 0; i < newMesh.subMeshCount; i++) {
            newMesh.SetTriangles(subMeshTriangles[i].ToArray(), i);
        }

        newMesh.RecalculateBounds();

        return newMesh;
    }

    // World bounding box of the renderers of obj and its descendants; false (and the object's position) if none
    public static bool GetBBox(GameObject obj, out Vector3 min, out Vector3 max) {
        // Renderer.bounds are world-space boxes; GetComponentsInChildren leaves out inactive
        // objects.
        InitMinMax(out min, out max);
        foreach (Renderer r in obj.GetComponentsInChildren<Renderer>()) {
            Bounds b = r.bounds;
            StretchBBox(ref min, ref max, b.min);
            StretchBBox(ref min, ref max, b.max);
        }
        // min.x > max.x means no bound stretched the pair, so no renderer was found.
        if (min.x > max.x) {
            min = max = obj.transform.position;
            return false;
        }
        return true;
    }

    // World bounds of the renderers under root, leaving out the branch under exclude; centred at -infinity if none
    public static Bounds GetTotalBounds(this Transform root, Transform exclude = null) {
        Bounds bounds = new Bounds(Vector3.one * float.NegativeInfinity, Vector3.zero);     // InitialSketchSetup checks for it
        if (TryGetTotalBounds(out Vector3 min, out Vector3 max, root, exclude))
            bounds.SetMinMax(min, max);
        return bounds;
    }

    /// <summary>
    /// Without renderers both corners fall back to root's world position.
    /// </summary>
    public static void GetTotalBounds(out Vector3 min, out Vector3 max, Transform root, Transform exclude = null) {
        if (!TryGetTotalBounds(out min, out max, root, exclude)) {
            min = max = root.position;
        }
    }

    // false if nothing under root is rendered
    public static bool TryGetTotalBounds(this Transform root, out Bounds bounds) {
        bool found = TryGetTotalBounds(out Vector3 min, out Vector3 max, root, null);
        // Bounds stays the default zero box at the origin when nothing is found.
        bounds = new Bounds();
        if (found) {
            bounds.SetMinMax(min, max);
        }
        return found;
    }

    static bool TryGetTotalBounds(out Vector3 min, out Vector3 max, Transform root, Transform exclude) {
        InitMinMax(out min, out max);
        bool found = false;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>()) {
            // Renderers for which IsAncestor(exclude, renderer transform) holds are skipped.
            if (exclude != null && IsAncestor(exclude, r.transform)) {
                continue;
            }
            Bounds b = r.bounds;
            StretchBBox(ref min, ref max, b.min);
            StretchBBox(ref min, ref max, b.max);
            found = true;
        }
        return found;
    }

    // Box of the colliders of obj (and descendants) in the local coords of relativeTo, leaving out the branch under exclude
    public static bool GetRelativeColliderBBox(GameObject obj, Transform relativeTo, out Vector3 min, out Vector3 max, Transform exclude = null) {
        InitMinMax(out min, out max);
        if (obj == null) {
            min = max = Vector3.zero;
            return false;
        }
        bool found = false;
        foreach (Collider c in obj.GetComponentsInChildren<Collider>()) {
            if (exclude != null && IsAncestor(exclude, c.transform)) {
                continue;
            }
            Bounds b = c.bounds;
            // A collider reporting zero size at the origin is treated as contributing nothing.
            if (b.size == Vector3.zero && b.center == Vector3.zero) {
                continue;
            }
            Vector3 bmin = b.min, bmax = b.max;
            // The world box is axis aligned in world space, not in relativeTo's space, so all
            // eight corners are transformed and enclosed; bits 0, 1 and 2 of i pick max over min
            // for x, y and z, so i = 5 gives (max.x, min.y, max.z). Under rotation the local box
            // can be larger than the collider.
            for (int i = 0; i < 8; i++) {
                Vector3 corner = new Vector3((i & 1) == 0 ? bmin.x : bmax.x, (i & 2) == 0 ? bmin.y : bmax.y, (i & 4) == 0 ? bmin.z : bmax.z);
                StretchBBox(ref min, ref max, relativeTo != null ? relativeTo.InverseTransformPoint(corner) : corner);
            }
            found = true;
        }
        // No usable collider gives a zero box at the origin, not at obj's position as GetBBox
        // does.
        if (!found) {
            min = max = Vector3.zero;
        }
        return found;
    }

    // Local bounds of the object's own mesh (empty if it has none)
    public static Bounds GetMeshBounds(this GameObject obj) {
        Mesh mesh = GetObjectMesh(obj);
        if (mesh == null) {
            return new Bounds();
        }
        // The box comes from the vertices in mesh-local space rather than from the mesh's stored
        // bounds, so it holds even if those were never recalculated.
        Vector3[] vs = mesh.vertices;
        if (vs.Length == 0) {
            return new Bounds();
        }
        GetBBox(out Vector3 min, out Vector3 max, vs);
        Bounds bounds = new Bounds();
        bounds.SetMinMax(min, max);
        return bounds;
    }

    // World bounds of the object and its descendants
    public static Bounds GetObjectBounds(GameObject obj) {
        // With no renderers GetBBox yields a zero-size box at the object's position.
        GetBBox(obj, out Vector3 min, out Vector3 max);
        Bounds bounds = new Bounds();
        bounds.SetMinMax(min, max);
        return bounds;
    }

    // Sets the layer of transform and all its descendants, leaving those on ignoreLayer as they are
    public static void SetRecursiveLayer(Transform transform, int layer, int ignoreLayer = -1) {
        // A negative ignoreLayer excludes nothing; a skipped object's children are still visited,
        // so with ignoreLayer 5 a layer-5 parent keeps its layer while its children are changed.
        if (transform.gameObject.layer != ignoreLayer || ignoreLayer < 0) {
            transform.gameObject.layer = layer;
        }
        for (int i = 0; i < transform.childCount; i++) {
            SetRecursiveLayer(transform.GetChild(i), layer, ignoreLayer);
        }
    }

    public static void SetEmission(Material material, Color color) {
        if (material == null) {
            return;
        }
        // Only the RGB channels decide the keyword and alpha is ignored; the colour is stored even
        // when emission ends up off.
        if (color.r > 0 || color.g > 0 || color.b > 0) {
            material.EnableKeyword("_EMISSION");
        } else {
            material.DisableKeyword("_EMISSION");
        }
        material.SetColor("_EmissionColor", color);
    }

    // The emission colour set by SetEmission (black when emission is off)
    public static Color GetEmission(this Material material) {
        // Reads back SetEmission's colour only while the keyword is on, so a colour set with all
        // RGB at zero reads as black.
        if (material == null || !material.IsKeywordEnabled("_EMISSION") || !material.HasProperty("_EmissionColor")) {
            return Color.black;
        }
        return material.GetColor("_EmissionColor");
    }

    // The material, given a shader if it has lost its own
    public static Material GetSafeMaterial(Material material) {
        // The given material is changed in place and returned; a null material passes through.
        if (material != null && material.shader == null) {
            material.shader = Shader.Find("Standard");
        }
        return material;
    }

    // true if the two materials look the same: shader, colour and tiling (and name, and main texture, when asked)
    public static bool CompareMaterialProperties(Material a, Material b, bool compareNames, bool compareTextures) {
        // Two nulls compare equal, a single null unequal.
        if (a == null || b == null) {
            return a == b;
        }
        if (compareNames && a.name != b.name) {
            return false;
        }
        // Checks run in order name (when asked), shader and colour, then main-texture tiling and
        // offset, then the main texture only when compareTextures is set.
        if (a.shader != b.shader || a.color != b.color) {
            return false;
        }
        if (a.mainTextureScale != b.mainTextureScale || a.mainTextureOffset != b.mainTextureOffset) {
            return false;
        }
        return !compareTextures || a.mainTexture == b.mainTexture;
    }

    public static Rect RectUnion(Rect a, Rect b) {
        // Smallest rect holding both: (0,0)-(10,10) and (5,5)-(20,8) give (0,0)-(20,10).
        return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
    }

    // Grows the movable sides of rect to at least minWidth x minHeight
    public static Rect CheckMinimumSize(Rect rect, RectMask movableSides, float minWidth, float minHeight) {
        // Right is preferred to Left and Top to Bottom, and the grown side moves away from the
        // fixed one: x 10, width 20, minWidth 50 with Right movable gives xMax 60. If neither side
        // of an axis is movable, that axis stays short.
        if (rect.width < minWidth) {
            if ((movableSides & RectMask.Right) != 0) {
                rect.xMax = rect.xMin + minWidth;
            } else if ((movableSides & RectMask.Left) != 0) {
                rect.xMin = rect.xMax - minWidth;
            }
        }
        if (rect.height < minHeight) {
            if ((movableSides & RectMask.Top) != 0) {
                rect.yMax = rect.yMin + minHeight;
            } else if ((movableSides & RectMask.Bottom) != 0) {
                rect.yMin = rect.yMax - minHeight;
            }
        }
        return rect;
    }

    // Keeps rect clear of obstacle: when resizing, the movable sides stop at the obstacle; else the rect is moved sideways
    // to the nearer free side within boundary, and boundary shrinks to that side of the obstacle.
    public static Rect MoveToAvoidCollision(Rect rect, Rect obstacle, ref Rect boundary, RectMask movableSides, bool isResizing, float minWidth, float minHeight) {
        if (!rect.Overlaps(obstacle)) {
            return rect;
        }
        // While resizing, only the first matching side in the order left, right, bottom, top is
        // trimmed, chosen by where the obstacle's centre lies; minimum size wins over clearance,
        // so rect 0..100, obstacle -10..20 gives xMin 20 with minWidth 30 but xMin 10 with
        // minWidth 90, leaving the overlap.
        if (isResizing) {
            if ((movableSides & RectMask.Left) != 0 && obstacle.center.x < rect.center.x) {
                rect.xMin = Mathf.Min(obstacle.xMax, rect.xMax - minWidth);
            } else if ((movableSides & RectMask.Right) != 0 && obstacle.center.x >= rect.center.x) {
                rect.xMax = Mathf.Max(obstacle.xMin, rect.xMin + minWidth);
            } else if ((movableSides & RectMask.Bottom) != 0 && obstacle.center.y < rect.center.y) {
                rect.yMin = Mathf.Min(obstacle.yMax, rect.yMax - minHeight);
            } else if ((movableSides & RectMask.Top) != 0 && obstacle.center.y >= rect.center.y) {
                rect.yMax = Mathf.Max(obstacle.yMin, rect.yMin + minHeight);
            }
            return rect;
        }
        // moveLeft puts rect's right edge on the obstacle's left edge and moveRight puts its left
        // edge on the obstacle's right edge; only horizontal moves are tried.
        float moveLeft = obstacle.xMin - rect.xMax;
        float moveRight = obstacle.xMax - rect.xMin;
        bool leftFits = rect.xMin + moveLeft >= boundary.xMin;
        bool rightFits = rect.xMax + moveRight <= boundary.xMax;
        // The left move wins if it fits and either the right one does not or the left one is no
        // longer, ties going left; rect 40..60, obstacle 50..70, boundary 0..200 give moves -10
        // and 30, so rect becomes 30..50. If neither fits, rect is returned unmoved.
        if (leftFits && (!rightFits || -moveLeft <= moveRight)) {
            rect.x += moveLeft;
            // Narrowing boundary to the chosen side keeps later calls that share it from moving
            // the rect back across this obstacle; in the example boundary.xMax becomes 50.
            boundary.xMax = Mathf.Min(boundary.xMax, obstacle.xMin);
        } else if (rightFits) {
            rect.x += moveRight;
            boundary.xMin = Mathf.Max(boundary.xMin, obstacle.xMax);
        }
        return rect;
    }
}
