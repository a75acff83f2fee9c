/*
 * Builds a kitchen bench's meshes and keeps its materials and edge profile. Init runs once per
 * bench: it sets both material references to the default variant, replaces the children with empty
 * "Top" and "Sides" mesh objects and asks the grandparent ObjectInfo for a geometry update.
 * ApplyGeometryUpdate does the rebuild only while that ObjectInfo has NeedGeometry set. It makes a
 * top slab and a body as prisms over the snap outline, adds the edge profile round the slab in
 * world space, then reapplies the materials and fits the collider. Two static fields record the
 * last two benches selected across all benches: a new bench inherits from them, and a bench pushes
 * its properties to every bench snapped to it.
 */
using System.Collections.Generic;
using UnityEngine;

// Kitchen bench: the geometry component of a bench object (like Beam, Column and Stairs). Builds a cabinet body
// ("Sides") under a bench top slab ("Top") over the object's outline, with an edge profile (edgeShape) round the top.
public class KitchenBench : BaseObject, ISnappableDynamicObject
{
    /// <summary>
    /// The values index materialRefs: Count sizes the array, and Default (-1) falls outside it, so
    /// GetMaterialRef returns null for it.
    /// </summary>
    public enum MaterialIndex
    {
        Top,
        Side,

        // This should always be last, and used for array sizing, etc.
        Count,
        Default = -1,
    }

    /// <summary>
    /// Slab thickness of the top; ApplyGeometryUpdate caps it at the bench height.
    /// </summary>
    public const float topThickness = 0.04f;

    public MaterialReference[] materialRefs;
    public Skirting edgeShape;

    GameObject topObj;
    GameObject sidesObj;

    /// <summary>
    /// Shared by every bench: OnSelect shifts lastSelectedBench into prevSelectedBench, and
    /// InheritProperties reads both.
    /// </summary>
    private static KitchenBench lastSelectedBench;
    private static KitchenBench prevSelectedBench;

    void Awake()
    {
        Init();
        SceneTrackers.CreateBench(this);
    }

    private void OnDestroy()
    {
        SceneTrackers.DestroyBench(this);
    }

    public void Init()
    {
        // topObj marks a finished Init; ApplyGeometryUpdate calls Init again only when topObj is
        // null.
        if (topObj != null)
            return;

        edgeShape = new Skirting(GetObjectInfo(), ProfileType.BENCH_TOP, true, false, 1.0f);

        // Both slots start on the first variant of the default basic material.
        materialRefs = MaterialReference.CreateArray((int)MaterialIndex.Count);
        MaterialVariant defaultVariant = BasicMaterial.GetDefault().GetFirstVariant();
        GetMaterialRef(MaterialIndex.Top).Set(defaultVariant);
        GetMaterialRef(MaterialIndex.Side).Set(defaultVariant);

        // Clear out old attempts, if any.
        Utils.DestroyChildren(transform);
        // Children are destroyed first, so the bench holds only the new Top and Sides objects. The
        // meshes stay empty until ApplyGeometryUpdate fills them.
        topObj = Utils.CreateEmptyMeshObject("Top", null, transform);
        sidesObj = Utils.CreateEmptyMeshObject("Sides", null, transform);
        if (GetComponent<BoxCollider>() == null)
            gameObject.AddComponent<BoxCollider>();

        ApplyAllMaterials();
        RequestGeometryUpdate();
    }

    /// <summary>
    /// ObjectInfo lives on the grandparent and is null while either parent is missing. GetOutline
    /// and CreateEdgeShape use it without a check, and they are reached only from
    /// ApplyGeometryUpdate after its null check.
    /// </summary>
    public ObjectInfo GetObjectInfo()
    {
        if (transform.parent == null || transform.parent.parent == null)
            return null;
        return transform.parent.parent.GetComponent<ObjectInfo>();
    }

    public MaterialIndex GetMaterialIndex(GameObject obj)
    {
        // Anything other than sidesObj, including the edge profile object, maps to Top.
        if (obj == sidesObj)
            return MaterialIndex.Side;
        return MaterialIndex.Top;
    }

    public GameObject GetObject(MaterialIndex materialIndex)
    {
        switch (materialIndex)
        {
            case MaterialIndex.Top:
                return topObj;
            case MaterialIndex.Side:
                return sidesObj;
        }
        return null;
    }

    public MaterialReference GetMaterialRef(MaterialIndex materialIndex)
    {
        int index = (int)materialIndex;
        // Null for Default, Count, or a bench whose Init has not run yet.
        if (materialRefs == null || index < 0 || index >= materialRefs.Length)
            return null;
        return materialRefs[index];
    }

    public void ApplyMaterial(MaterialIndex materialIndex)
    {
        var materialRef = GetMaterialRef(materialIndex);
        if (materialRef == null)
            return;
        materialRef.ApplyMaterial(GetObject(materialIndex));
        // the edge profile is part of the top
        if (materialIndex == MaterialIndex.Top && edgeShape != null && edgeShape.GetGameObject(false) != null)
            edgeShape.ApplyMaterial(materialRef);
    }

    public void ApplyAllMaterials()
    {
        for (var i = 0; i < (int)MaterialIndex.Count; i++)
            ApplyMaterial((MaterialIndex)i);
    }

    public void SetTopMaterial(MaterialVariant matVariant, bool applyToAllSnappedBenches = true)
    {
        SetMaterial(MaterialIndex.Top, matVariant, applyToAllSnappedBenches);
    }

    public void SetSideMaterial(MaterialVariant matVariant, bool applyToAllSnappedBenches = true)
    {
        SetMaterial(MaterialIndex.Side, matVariant, applyToAllSnappedBenches);
    }

    void SetMaterial(MaterialIndex materialIndex, MaterialVariant matVariant, bool applyToAllSnappedBenches)
    {
        // The result is used without a null check, so Init must have run before a material is set.
        GetMaterialRef(materialIndex).Set(matVariant);
        ApplyMaterial(materialIndex);
        // Connected benches inherit all properties (edge profile and both materials), not only the
        // material just set.
        if (applyToAllSnappedBenches)
            SendPropertiesToConnectedObjects();
    }

    public void RequestGeometryUpdate()
    {
        // Only asks ObjectInfo. The rebuild itself happens in ApplyGeometryUpdate, which acts only
        // while NeedGeometry is set.
        var objInfo = GetObjectInfo();
        if (objInfo != null)
            objInfo.RequestGeometryUpdate();
    }

    // The outline of the bench in local space, at height y
    Vector3[] GetOutline(float y)
    {
        var objInfo = GetObjectInfo();
        Vector3[] pts = null;
        if (objInfo.snapShape != null)
            pts = objInfo.snapShape.GetLocalOutline(out _, out _, out _);
        // A snap outline with fewer than 3 points falls back to a rectangle centred on the origin.
        // For example, dimensions x 2 and z 0.6 give corners at x ±1 and z ±0.3.
        if (pts == null || pts.Length < 3)
        {
            float halfw = objInfo.dimensions.x / 2.0f, halfd = objInfo.dimensions.z / 2.0f;
            pts = new Vector3[]
            {
                new Vector3(-halfw, 0, -halfd), new Vector3(-halfw, 0, +halfd),
                new Vector3(+halfw, 0, +halfd), new Vector3(+halfw, 0, -halfd)
            };
        }
        // Every returned point is moved to height y.
        for (int i = 0; i < pts.Length; i++)
            pts[i].y = y;
        return pts;
    }

    // A closed prism over the outline between heights bottom and top
    static PolyMesh CreatePrism(string name, Vector3[] outline, float bottom, float top)
    {
        // Top face keeps the outline order, while the bottom face is written reversed so it faces
        // the other way. Cap UVs are the plan x and z.
        var poly = new PolyMesh(name);
        int n = outline.Length;
        var topFace = new Vector3[n];
        var bottomFace = new Vector3[n];
        var topUVs = new Vector2[n];
        var bottomUVs = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            topFace[i] = Utils.SetY(outline[i], top);
            bottomFace[n - 1 - i] = Utils.SetY(outline[i], bottom);
            topUVs[i] = new Vector2(outline[i].x, outline[i].z);
            bottomUVs[n - 1 - i] = topUVs[i];
        }
        poly.AddPolygon(topFace, topUVs);
        poly.AddPolygon(bottomFace, bottomUVs);
        float u = 0;
        // Side quads take u from the running perimeter length and v from the height, so the
        // texture continues round corners. For example, a 1 by 1 square gives u spans 0–1, 1–2,
        // 2–3 and 3–4.
        for (int i = 0; i < n; i++)
        {
            Vector3 a = outline[i], b = outline[(i + 1) % n];
            float len = (b - a).magnitude;
            poly.AddPolygon(new Vector3[] { Utils.SetY(a, bottom), Utils.SetY(a, top), Utils.SetY(b, top), Utils.SetY(b, bottom) },
                new Vector2[] { new Vector2(u, bottom), new Vector2(u, top), new Vector2(u + len, top), new Vector2(u + len, bottom) });
            u += len;
        }
        return poly;
    }

    public void ApplyGeometryUpdate()
    {
        var objInfo = GetObjectInfo();
        if (objInfo == null || !objInfo.HasBit(ObjectFlags.NeedGeometry))
            return;
        // The flag is cleared before the rebuild, so repeated calls do nothing until another
        // update is requested.
        objInfo.ClearBit(ObjectFlags.NeedGeometry);

        if (topObj == null)
            Init();

        var dims = objInfo.dimensions;
        var localPos = transform.localPosition;
        // Only the local y is zeroed, so the bench base sits at its parent's height while x and z
        // keep their placement.
        localPos.y = 0;
        transform.localPosition = localPos;

        // The snap rectangle is refreshed, and the 2D view is told about the change.
        if (objInfo.snapShape != null)
        {
            objInfo.snapShape.UpdateRect();
            MainSystem.shared.InformFor2DRefresh(objInfo.gameObject);
        }

        float height = dims.y;
        // For height 0.9 the slab spans 0.86–0.9 and the sides 0–0.86. For height 0.03 the slab
        // takes the whole height and the sides have zero height.
        float slab = Mathf.Min(topThickness, height);
        var outline = GetOutline(0);
        // Triangulate receives the object's existing mesh, which GetObjectMesh is asked for with
        // false.
        Utils.SetObjectMesh(topObj, CreatePrism("Top", outline, height - slab, height).Triangulate(Utils.GetObjectMesh(topObj, false), 0.001f));
        Utils.SetObjectMesh(sidesObj, CreatePrism("Sides", outline, 0, height - slab).Triangulate(Utils.GetObjectMesh(sidesObj, false), 0.001f));
        CreateEdgeShape();
        ApplyAllMaterials();

        var boxCollider = GetComponent<BoxCollider>();
        // Geometry runs from y 0 up to height, so the collider centre sits at half height and its
        // size is the full dimensions.
        boxCollider.center = new Vector3(0, height / 2, 0);
        boxCollider.size = dims;
        objInfo.UpdateHoles();

        var go = objInfo.gameObject;
        // A highlighted bench has its highlight renewed to match the new mesh.
        if (CameraController.sceneHighlighter != null && CameraController.sceneHighlighter.IsObjectHighlighted(go))
            CameraController.sceneHighlighter.UpdateHighlight(go, true);
    }

    // The edge profile runs round the top edge of the slab
    void CreateEdgeShape()
    {
        Vector2[] profile = Skirting.GetProfile(edgeShape);
        if (profile == null)
        {
            edgeShape.ClearMesh();
            return;
        }
        var objInfo = GetObjectInfo();
        // The outline is taken at the top height and moved to world space, so the edge pieces are
        // built in world coordinates.
        var outline = GetOutline(objInfo.dimensions.y);
        for (int i = 0; i < outline.Length; i++)
            outline[i] = transform.TransformPoint(outline[i]);

        var edgeMeshes = new List<PolyMesh>();
        int n = outline.Length;
        // prevDir starts as the closing edge, from the last point to the first. Each edge i→iNext
        // is passed the directions of the edges before and after it, so the pieces meet at the
        // corners.
        Vector3 prevDir = (outline[0] - outline[n - 1]).normalized;
        for (int i = 0; i < n; i++)
        {
            int iNext = (i + 1) % n;
            Vector3 curDir = (outline[iNext] - outline[i]).normalized;
            Vector3 nextDir = (outline[(i + 2) % n] - outline[iNext]).normalized;
            Utils.CreateSkirtingBoard(edgeMeshes, "", ReadIFC.GeometryType.ARCHITRAVE, profile, outline[i], outline[iNext],
                prevDir, nextDir, Vector3.down, curDir.CounterClock90(), false, false, edgeShape);
            prevDir = curDir;
        }

        // When the edge shape yields no game object, the built pieces are dropped.
        var edgeObj = edgeShape.GetGameObject(true);
        if (edgeObj == null)
            return;
        var merged = PolyMesh.MergeMeshes(edgeMeshes);
        var mesh = Utils.GetObjectMesh(edgeObj, false);
        // With nothing merged, the mesh is emptied (a new one is made if the object had none), so
        // no stale edge is left behind.
        if (merged != null)
            mesh = merged.Triangulate(mesh, 0.001f);
        else
        {
            if (mesh == null) mesh = new Mesh();
            mesh.Clear();
        }
        edgeObj.name = "Bench Edge";
        mesh.name = edgeObj.name;
        Utils.SetObjectMesh(edgeObj, mesh);
    }

    public void OnSelect()
    {
        // Selecting A and then B gives last = B and prev = A. Selecting B again gives last = B and
        // prev = B, so InheritProperties on B then does nothing.
        if (lastSelectedBench != null)
            prevSelectedBench = lastSelectedBench;
        lastSelectedBench = this;
    }

    public bool HasPreviouslySelected()
    {
        return lastSelectedBench != null || prevSelectedBench != null;
    }

    void InheritPropertiesFrom(KitchenBench from)
    {
        // A null source or this bench itself is ignored. The material slots are copied index by
        // index; both arrays are sized by MaterialIndex.Count in Init.
        if (from == null || from == this)
            return;
        edgeShape.InheritFrom(from.edgeShape, true);
        for (int i = 0; i < materialRefs.Length; i++)
            materialRefs[i].Set(from.materialRefs[i]);
        ApplyAllMaterials();
        RequestGeometryUpdate();
    }

    public void InheritProperties()
    {
        // The last selected bench is used first, and the previous one only when the last is
        // missing or is this bench.
        if (lastSelectedBench != null && lastSelectedBench != this)
            InheritPropertiesFrom(lastSelectedBench);
        else if (prevSelectedBench != null && prevSelectedBench != this)
            InheritPropertiesFrom(prevSelectedBench);
    }

    public void SendPropertiesToConnectedObjects()
    {
        var objInfo = GetObjectInfo();
        SnapShape shape = objInfo != null ? objInfo.snapShape : null;
        if (shape == null)
            return;
        foreach (var connected in shape.GetAllConnected())
        {
            // The shape's own entry is skipped. Connected objects that are not kitchen benches are
            // skipped too. Each bench that is reached requests its own geometry update through
            // InheritPropertiesFrom.
            if (connected == shape)
                continue;
            ObjectInfo connectedInfo = CameraController.GetObjectInfo(connected.gameObject);
            KitchenBench bench = connectedInfo != null ? connectedInfo.GetKitchenBench() : null;
            if (bench != null)
                bench.InheritPropertiesFrom(this);
        }
    }
}
