/*
 * Beam component that sits two levels below its ObjectInfo and builds a box-like mesh and a
 * cornice strip from that ObjectInfo's dimensions and snap-shape outline. Awake runs Init, which
 * creates the cornice Skirting, one MaterialReference per MaterialIndex slot and the geometry
 * child, and then registers the beam with SceneTrackers. Rebuilding is deferred:
 * RequestGeometryUpdate flags the ObjectInfo, and ApplyGeometryUpdate acts only while NeedGeometry
 * is set, writing the top face and then the sides into one mesh. New beams copy settings from the
 * last or previous selected beam, which are held in static fields, or else from the nearest beam.
 */
using System.Collections.Generic;
using UnityEngine;

public class Beam : BaseObject, ISpecialSelectionObject, ISelectionObject, ISnappableDynamicObject, ICurveUser
{
    public enum MaterialIndex
    {
        Main,

        Cornice,
        
        // This should always be last, and used for array sizing, etc.
        Count,
        /// <summary>
        /// Lies outside materialRefs, so GetMaterialRef returns null for it; CopyMaterialFrom reads
        /// it as "use the same slot as the target".
        /// </summary>
        Default = -1,
    }

    public Curve curve;

    public MaterialReference[] materialRefs;

    /// <summary>
    /// The curve is created in the constructor, so it exists before Awake and Init run.
    /// </summary>
    public Beam()
    {
        curve = new Curve(this, DefineCurveUsing.Radius);
    }

    void Awake()
    {
        Init();
        SceneTrackers.CreateBeam(this);
    }

    private void OnDestroy()
    {
        SceneTrackers.DestroyBeam(this);
    }

    public void Init()
    {
        // Returns once the geometry child exists, so repeat calls leave the cornice and the
        // materials untouched.
        if (geomObj != null)
            return;

        var objInfo = GetObjectInfo();
        // The cornice must exist before the Cornice material is set, because ApplyMaterial for
        // that slot goes through it. Materials are set with propagation off, so a beam being
        // created pushes nothing to snapped beams.
        cornice = new Skirting(objInfo, ProfileType.CORNICE, true, false, 1.0f);
        cornice.SetProfile("Profiles/Cornice/" + ReadIFC.self.corniceAsset.name, ReadIFC.self.profileScale);

        materialRefs = MaterialReference.CreateArray((int)MaterialIndex.Count);
        SetMaterial(MaterialIndex.Main, ReadIFC.self.beamMaterial, false);
        SetMaterial(MaterialIndex.Cornice, ReadIFC.self.beamMaterial, false);
        // geomObj is still null when the Main material is set above; InitGeometry creates it and
        // applies every slot again.
        InitGeometry();
    }

    /// <summary>
    /// Anything that matches neither child maps to Main, so Main is the fallback slot.
    /// </summary>
    public MaterialIndex GetMaterialIndex(GameObject obj)
    {
        if(obj == geomObj)
            return MaterialIndex.Main;
        if (obj == corniceObj)
            return MaterialIndex.Cornice;
        return MaterialIndex.Main;
    }

    public GameObject GetObject(MaterialIndex materialIndex)
    {
        switch (materialIndex)
        {
            case MaterialIndex.Main:
                return geomObj;
            case MaterialIndex.Cornice:
                return corniceObj;
        }
        return null;
    }

    public MaterialReference GetMaterialRef(MaterialIndex materialIndex)
    {
        int index = (int)materialIndex;
        // Rejects Default (-1) and Count as well as any other value outside the array.
        if (index < 0 || index >= materialRefs.Length)
            return null;

        return materialRefs[index];
    }
    
    public void ApplyMaterial(MaterialIndex materialIndex)
    {
        var materialRef = GetMaterialRef(materialIndex);
        // The Main slot is applied straight to the geometry child, while the Cornice slot goes to
        // the Skirting that owns the cornice object; other indices do nothing here.
        if (materialIndex == MaterialIndex.Main)
        {
            materialRef.ApplyMaterial(geomObj);
        }
        else if (materialIndex == MaterialIndex.Cornice)
        {
            cornice.ApplyMaterial(materialRef);
        }
    }

    public void ApplyAllMaterials()
    {
        for (var i = 0; i < (int)MaterialIndex.Count; i++)
        {
            ApplyMaterial((MaterialIndex)i);
        }
    }

    // If fromIndex is Default, copies from toIndex
    public void CopyMaterialFrom(MaterialIndex toIndex, Beam fromVec, MaterialIndex fromIndex = MaterialIndex.Default)
    {
        // Example: CopyMaterialFrom(Cornice, other) copies other's Cornice slot into this beam's
        // Cornice slot and reapplies it, while passing Main as fromIndex would give the cornice
        // other's main material instead.
        if (fromIndex == MaterialIndex.Default)
            fromIndex = toIndex;
        var toRef = GetMaterialRef(toIndex);
        var fromRef = fromVec.GetMaterialRef(fromIndex);
        toRef.Set(fromRef, null);

        ApplyMaterial(toIndex);
    }

    public void CopyAllMaterialsFrom(Beam fromVec)
    {
        // Each slot is copied from the same slot of fromVec.
        for (var i = 0; i < this.materialRefs.Length; i++)
        {
            CopyMaterialFrom((MaterialIndex)i, fromVec);
        }
    }

    public void SetMaterial(MaterialIndex materialIndex, MaterialVariant matVariant, bool applyToAllSnappedBeams = true)
    {
        GetMaterialRef(materialIndex).Set(matVariant);
        ApplyMaterial(materialIndex);
        // By default the change is then handed on to the beams connected through the snap shape;
        // Init passes false to skip this.
        if(applyToAllSnappedBeams)
            SendPropertiesToConnectedObjects();
    }

    public void SetMaterial(MaterialIndex materialIndex, Material material, bool applyToAllSnappedBeams = true)
    {
        SetMaterial(materialIndex, BasicMaterial.Find(material), applyToAllSnappedBeams);
    }

    public void SetMainMaterial(MaterialVariant matVariant, bool applyToAllSnappedBeams = true)
    {
        SetMaterial(MaterialIndex.Main, matVariant, applyToAllSnappedBeams);
    }

    void InitGeometry()
    {
        // Clear out old attempts, if any.
        Utils.DestroyChildren(transform);

        geomObj = Utils.CreateEmptyMeshObject("BeamGeom", null, transform);
        if(GetComponent<BoxCollider>() == null)
            gameObject.AddComponent<BoxCollider>();

        ApplyAllMaterials();
        // The mesh is not built here: this only flags the ObjectInfo, and ApplyGeometryUpdate
        // fills the mesh later.
        RequestGeometryUpdate();
    }

    public ObjectInfo GetObjectInfo()
    {
        // The ObjectInfo is looked up on the grandparent, so the beam must sit two levels below
        // it; with no parent or grandparent the result is null.
        if (transform.parent == null || (transform.parent.parent == null))
        {
            return null;
        }
        return transform.parent.parent.GetComponent<ObjectInfo>();
    }

    Vector3 GetDimensions()
    {
        // Assumes an ObjectInfo exists; with none this throws instead of returning a default size.
        return GetObjectInfo().dimensions;
    }

    /// <summary>
    /// Returns null while there is no ObjectInfo or geometry child. With a snap shape, its local
    /// outline is used; otherwise a rectangle is built from the dimensions. In both cases every
    /// point's y is set to the full dimensions.y, and worldSpace maps through the ObjectInfo's
    /// transform, not the beam's.
    /// </summary>
    public Vector3[] GetOutline(bool worldSpace = false)
    {
        var objInfo = GetObjectInfo();
        if (objInfo == null || geomObj == null)
            return null;

        Vector3[] pts = null;
        float halfw, halfh, halfd;
        
        if (objInfo.snapShape != null)
        {
            pts = objInfo.snapShape.GetLocalOutline(out _, out _, out _);
            Utils.GetBBox(out Vector3 min, out Vector3 max, pts);
            halfw = (max.x - min.x) / 2.0f;
            halfd = (max.z - min.z) / 2.0f;
        }
        else
        {
            halfw = objInfo.dimensions.x / 2.0f;
            halfd = objInfo.dimensions.z / 2.0f;
        }

        halfh = objInfo.dimensions.y;
        if (pts != null)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = Utils.SetY(pts[i], halfh);
            }
        }
        else
        {
            // Example: dimensions (4, 0.3, 0.2) give (-2,0.3,-0.1), (-2,0.3,0.1), (2,0.3,0.1) and
            // (2,0.3,-0.1), going round the rectangle.
            pts = new Vector3[4];
            pts[0] = new Vector3(-halfw, halfh, -halfd);
            pts[1] = new Vector3(-halfw, halfh, +halfd);
            pts[2] = new Vector3(+halfw, halfh, +halfd);
            pts[3] = new Vector3(+halfw, halfh, -halfd);
        }
        if (worldSpace)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i] = objInfo.transform.TransformPoint(pts[i]);
            }
        }
        return pts;
    }

    Vector2 TopPointToUV(Vector3 pt, bool isConnected)
    {
        // Works in world units where a texture covers 1.0m
        if(isConnected)
            return base.transform.TransformPoint(pt).To2D();
        return pt.To2D();
    }

    Vector2 SidePointToUV(float x, float y)
    {
        // Works in local units where a texture covers profileScale m
        return new Vector2(x, y);
    }

    void UpdateTop(ref Vector3[] outline, ref bool[] hasProfile, ref Vector3[] prevDirs, ref Vector3[] nextDirs)
    {
        if (outline == null)
            return;

        var allVerts = new List<Vector3>();
        var allNorms = new List<Vector3>();
        var allUVs = new List<Vector2>();
        var allTris = new List<int>();
        var dimensions = GetDimensions();
        var halfDims = dimensions / 2.0f;

        Vector2[] varUVs = new Vector2[outline.Length];

        // Lifts every point to half the height, the top of a mesh centred on the beam's origin.
        // The array is changed in place, so the caller's points keep this y.
        for (int i = 0; i < outline.Length; i++)
        {
            outline[i].y = halfDims.y;
        }

        var isConnected = GetObjectInfo().IsConnected();
        for (var i = 0; i < outline.Length; i++)
        {
            varUVs[i] = TopPointToUV(outline[i], isConnected);
        }

        // The outline is filled as a single convex polygon facing up.
        Utils.AddConvexPolygon(allVerts, allNorms, allUVs, allTris, outline, Vector3.up, varUVs);

        var filter = geomObj.GetComponent<MeshFilter>();
        // Replaces the whole mesh with only the top face. UpdateSides reads this mesh back and
        // appends the sides, so UpdateTop must run first.
        Mesh topMesh = filter.sharedMesh;
        topMesh.Clear();
        topMesh.vertices = allVerts.ToArray();
        topMesh.normals = allNorms.ToArray();
        topMesh.uv = allUVs.ToArray();
        topMesh.triangles = allTris.ToArray();
        topMesh.RecalculateBounds();
    }

    void UpdateSide(
        Vector3 startPt, Vector3 endPt, bool OBSOLETE, Vector3 prevDir, Vector3 nextDir, 
        List<Vector3> allVerts, List<Vector3> allNorms, List<Vector2> allUVs, List<int> allTris, List<PolyMesh> edgeMeshes)
    {
        Vector3[] outline = new Vector3[4];
        Vector2[] outUVs = new Vector2[4];

        // The quad runs from end to start and spans -h/2 to +h/2 around the origin. Example: start
        // (0,0,0), end (2,0,0) and height 0.3 give corners (2,-0.15,0), (2,0.15,0), (0,0.15,0),
        // (0,-0.15,0), normal (0,0,1) and UVs (0,0), (0,0.3), (2,0.3), (2,0).
        var heightOfProfile = GetDimensions().y;
        var halfH = heightOfProfile / 2.0f;
        var bottom = -halfH;
        outline[0] = endPt;
        outline[1] = endPt;
        outline[0].y = bottom;
        outline[1].y = halfH;

        outline[2] = startPt;
        outline[3] = startPt;
        outline[2].y = halfH;
        outline[3].y = bottom;
        
        var lDir = endPt - startPt;
        var length = lDir.magnitude;
        // Two equal points give a length of 0, and this division then makes the direction and the
        // normal NaN.
        lDir /= length; // Normalize
        var normal = new Vector3(-lDir.z, 0, lDir.x);

        outUVs[0] = SidePointToUV(0, 0);
        outUVs[1] = SidePointToUV(0, halfH - bottom);
        outUVs[2] = SidePointToUV(length, halfH - bottom);
        outUVs[3] = SidePointToUV(length, 0);

        Utils.AddConvexPolygon(allVerts, allNorms, allUVs, allTris, outline, normal, outUVs);
    }

    void UpdateSides(
        ref Vector3[] outline, ref bool[] hasProfile, ref Vector3[] prevDirs, ref Vector3[] nextDirs)
    {
        var topMesh = geomObj.GetComponent<MeshFilter>().sharedMesh;
        var allVerts = new List<Vector3>(topMesh.vertices);
        var allNorms = new List<Vector3>(topMesh.normals);
        var allUVs = new List<Vector2>(topMesh.uv);
        var allTris = new List<int>(topMesh.triangles);
        var edgeMeshes = new List<PolyMesh>();

        for (int i = 0; i < outline.Length; i++)
        {
            int s = i;
            // Edges wrap around, so with four points they are 0 to 1, 1 to 2, 2 to 3 and 3 to 0.
            // hasProfile, prevDirs and nextDirs are indexed by edge and need at least as many
            // entries as the outline.
            int e = i.IncMod(outline.Length);
            UpdateSide(outline[s], outline[e],
                hasProfile[i], prevDirs[i], nextDirs[i], allVerts, allNorms, allUVs, allTris, edgeMeshes);
        }

        var filter = geomObj.GetComponent<MeshFilter>();
        Mesh mesh = filter.sharedMesh;
        mesh.Clear();
        mesh.vertices = allVerts.ToArray();
        mesh.normals = allNorms.ToArray();
        mesh.uv = allUVs.ToArray();
        mesh.triangles = allTris.ToArray();
        mesh.RecalculateBounds();
    }
    /// <summary>
    /// Child holding the Main mesh; Init treats its presence as already initialised.
    /// </summary>
    GameObject geomObj;
    public GameObject corniceObj;

    public void InheritPropertiesFrom(Beam from, InheritanceType inheritanceType)
    {
        // Only NewObject copies anything: the cornice settings, then all material slots, then a
        // rebuild request.
        if (inheritanceType == InheritanceType.NewObject)
        {
            var toInfo = GetObjectInfo();
            var fromInfo = from.GetObjectInfo();
            cornice.InheritFrom(from.cornice, true);
            CopyAllMaterialsFrom(from);
            RequestGeometryUpdate();
        }
    }

    public void RequestGeometryUpdate()
    {
        var objInfo = GetObjectInfo();
        if (objInfo != null)
            objInfo.RequestGeometryUpdate();
    }

    /// <summary>
    /// Needs an ObjectInfo and a geometry child, because the outline from GetOutline is used
    /// without a null check. Without a profile the cornice mesh is cleared and nothing is swept.
    /// </summary>
    public void CreateCornices()
    {
        Vector2[] profile = Skirting.GetProfile(cornice);
        if (profile == null)
        {
            cornice.ClearMesh();
            return;
        }
        
        var worldSpaceOutline = GetOutline(true);
        var edgeMeshes = new List<PolyMesh>();
        ReadIFC.GeometryType geomType = ReadIFC.GeometryType.CORNICE;
        var prevDir = Vector3.zero;
        var curDir = Vector3.zero;
        var nextDir = Vector3.zero;
        var inUp = Vector3.down;

        // Sweeps the profile along each edge from point i to i+1, with up pointing down. The three
        // directions roll forward after being seeded on the first pass: for four points, i=0 uses
        // iPrev=3, iCur=1 and iNext=2, and later passes reuse the previous cur and next.
        for (int i = 0; i < worldSpaceOutline.Length; i++)
        {
            int iPrev = i.DecMod(worldSpaceOutline.Length);
            int iCur = i.IncMod(worldSpaceOutline.Length);
            int iNext = iCur.IncMod(worldSpaceOutline.Length);
            if (i == 0)
            {
                prevDir = (worldSpaceOutline[i] - worldSpaceOutline[iPrev]).normalized;
                curDir = (worldSpaceOutline[iCur] - worldSpaceOutline[i]).normalized;
            }
            nextDir = (worldSpaceOutline[iNext] - worldSpaceOutline[iCur]).normalized;

            Utils.CreateSkirtingBoard(
                edgeMeshes,
                "",
                geomType,
                profile,
                worldSpaceOutline[i],
                worldSpaceOutline[iCur],
                prevDir,
                nextDir,
                inUp,
                curDir.CounterClock90(),
                false,
                false);

            prevDir = curDir;
            curDir = nextDir;
        }

        // All edge pieces are merged and triangulated into the cornice object's existing mesh with
        // a 0.001 tolerance. With nothing to merge, that mesh is emptied, or a new empty one is
        // made.
        var corniceTriMesh = PolyMesh.MergeMeshes(edgeMeshes);
        var goCornice = cornice.GetGameObject(true);
        var skirtingMesh = Utils.GetObjectMesh(goCornice);

        if (corniceTriMesh != null)
            skirtingMesh = corniceTriMesh.Triangulate(skirtingMesh, 0.001f);
        else
        {
            if (!skirtingMesh)
                skirtingMesh = new Mesh();
            skirtingMesh.Clear();
        }

        goCornice.name = "Beam Cornice";
        skirtingMesh.name = goCornice.name;

        Utils.SetObjectMesh(goCornice, skirtingMesh);
        var corniceMaterial = cornice.GetMaterialRef();
        if(corniceMaterial != null)
            cornice.SetMaterial(corniceMaterial);
    }

    public void ApplyGeometryUpdate()
    {
        var objInfo = GetObjectInfo();
        if (objInfo == null)
        {
            return;
        }
        if (!objInfo.HasBit(ObjectFlags.NeedGeometry))
        {
            return;
        }
        // The flag is cleared before rebuilding, so each request causes at most one rebuild;
        // without an ObjectInfo or without the flag, nothing happens.
        objInfo.ClearBit(ObjectFlags.NeedGeometry);

        var localPos = transform.localPosition;
        // Raises the beam by half its height, so a mesh centred on its origin has its bottom at
        // the parent's origin.
        localPos.y = objInfo.dimensions.y / 2;
        transform.localPosition = localPos;

        // Faces are rebuilt only when there is a snap shape; without one, only the collider, the
        // holes and the highlight are updated.
        if (objInfo.snapShape != null)
        {
            objInfo.snapShape.UpdateRect();
            MainSystem.shared.InformFor2DRefresh(objInfo.gameObject);
            var pts = objInfo.snapShape.GetLocalOutline(out var hasProfile, out var prevDirs, out var nextDirs);
            UpdateTop(ref pts, ref hasProfile, ref prevDirs, ref nextDirs);
            UpdateSides(ref pts, ref hasProfile, ref prevDirs, ref nextDirs);
        }
        var boxCollider = GetComponent<BoxCollider>();
        // The collider is centred on the beam and sized to the full dimensions; InitGeometry
        // ensures it exists.
        boxCollider.center = Vector3.zero;
        boxCollider.size = objInfo.dimensions;
        objInfo.UpdateHoles();

        var go = objInfo.gameObject;
        if (CameraController.sceneHighlighter != null && CameraController.sceneHighlighter.IsObjectHighlighted(go))
        {
            CameraController.sceneHighlighter.UpdateHighlight(go, true);
        }
    }

    /// <summary>
    /// Shared by all beams: the most recent selection and the one before it, updated by OnSelect
    /// and read by InheritProperties.
    /// </summary>
    private static Beam lastSelectedBeam;
    private static Beam prevSelectedBeam;

    public Skirting cornice;

    public void OnSelect()
    {
        // Example: selecting A and then B leaves last = B and prev = A, and selecting B again
        // makes both B.
        if (lastSelectedBeam != null)
            prevSelectedBeam = lastSelectedBeam;
        lastSelectedBeam = this;
    }

    public bool HasPreviouslySelected()
    {
        return lastSelectedBeam != null || prevSelectedBeam != null;
    }

    public enum InheritanceType
    {
        NewObject,
        Snapping,
        AlreadySnapped,
    }

    public void InheritProperties(SnapJunction junction, SnapSocket toSocket)
    {
        Beam src = null;
        // Uses the first socket whose snap shape yields a beam and stops there.
        for (int i = 0; i < junction.sockets.Count; i++)
        {
            SnapShape shape = junction.sockets[i].snapShape;
            if (shape != null)
            {
                src = shape.GetBeam();
                if (src != null)
                {
                    InheritPropertiesFrom(src, InheritanceType.Snapping);
                    return;
                }
            }
        }
    }

    public void InheritProperties()
    {
        // The last selected beam comes first, then the previous one, each skipped if it is this
        // beam; only after that are the other beams scanned.
        if (lastSelectedBeam != null && lastSelectedBeam != this)
        {
            InheritPropertiesFrom(lastSelectedBeam, InheritanceType.NewObject);
            return;
        }
        if ((prevSelectedBeam != null) && (prevSelectedBeam != this))
        {
            InheritPropertiesFrom(prevSelectedBeam, InheritanceType.NewObject);
            return;
        }
        var baseInfo = GetObjectInfo();
        int myStorey = CameraController.self.GetStorey(baseInfo.gameObject).index;
        int minStoreyDist = int.MaxValue;
        float minPositionDist = float.MaxValue;
        Beam bestBeam = null;
        ObjectInfo objInfo = null;
        // ForEachObject returns the object after the one passed in, and null at the end. The
        // smallest storey-index difference wins, then the shortest horizontal distance with y
        // ignored: a beam on the same storey 5 m away beats one a storey off at 1 m.
        while((objInfo = CameraController.self.ForEachObject(objInfo)) != null)
        {
            var beam = objInfo.GetBeam();
            if (beam == null || (beam == this))
                continue;
            int checkStorey = CameraController.self.GetStorey(objInfo.gameObject).index - myStorey;
            if (checkStorey < 0)
                checkStorey = -checkStorey;
            Vector3 pos = objInfo.transform.position - baseInfo.transform.position;
            pos.y = 0.0f;
            float checkPosDist = pos.magnitude;
            if(bestBeam == null ||
                (checkStorey < minStoreyDist) ||
                ((checkStorey == minStoreyDist) && (checkPosDist < minPositionDist)))
            {
                minStoreyDist = checkStorey;
                minPositionDist = checkPosDist;
                bestBeam = beam;
            }
        }
        if (bestBeam != null)
        {
            InheritPropertiesFrom(bestBeam, InheritanceType.NewObject);
        }
    }

    /// <summary>
    /// Assumes an ObjectInfo exists. Every other beam reachable through the snap shape is passed
    /// this beam with AlreadySnapped; the beam's own shape is skipped.
    /// </summary>
    public void SendPropertiesToConnectedObjects()
    {
        SnapShape shape = this.GetObjectInfo().snapShape;
        if (shape == null)
            return;
        var connected = shape.GetAllConnected();
        for (int i = 0; i < connected.Count; i++)
        {
            if (connected[i] == shape)
                continue;
            Beam connectedBeam = connected[i].GetBeam();
            if (connectedBeam != null)
            {
                connectedBeam.InheritPropertiesFrom(this, InheritanceType.AlreadySnapped);
            }
        }
    }

    GameObject selectionPropertyGO;
    public GameObject selectionObjectGO
    {
        get
        {
            // Finds the nearest ObjectInfo from the parent upward and caches it; the cached object
            // is reused while it is non-null.
            if (selectionPropertyGO == null)
                selectionPropertyGO = transform.parent.GetComponentInParent<ObjectInfo>().gameObject;
            return selectionPropertyGO;
        }
    }

    public void Select(SelectElementViewHandler viewHandler, bool flag)
    {
        this.DefaultSelect(flag);
        Highlight(viewHandler, flag);
    }

    public void Highlight(SelectElementViewHandler viewHandler, bool flag)
    {
        var highlightColor = CameraController.self.highlightColor;
        // Beams snapped to a wall use the snap highlight colour, and only the geometry child is
        // highlighted, not the cornice.
        if ((GetObjectInfo() != null) && (GetObjectInfo().snappedWall != null))
        {
            highlightColor = CameraController.self.highlightSnapColor;
        }
        var sh = new ShaderHighlight(geomObj, flag, highlightColor, true);
        sh.Execute();
    }

    public Vector3 GetCurveStart()
    {
        // The curve runs along local x and is centred on the origin: a length of 4 gives a start
        // of (-2,0,0), an end of (2,0,0) and a chord direction of +x.
        return new Vector3(-GetDimensions().x / 2, 0, 0);
    }

    public Vector3 GetCurveEnd()
    {
        return new Vector3(+GetDimensions().x / 2, 0, 0);
    }

    public Vector3 GetChordDirection()
    {
        return Vector3.right;
    }

    public string GetCurveName()
    {
        return name;
    }
}
