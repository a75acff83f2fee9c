/*
 * Every wall opening gets two OpeningSide components, index 0 and 1, one per wall side, created
 * under the area-group content transform. A side builds footprint outlines for the opening's
 * reveal: a plain outline between two offsets of the wall curve, a bay-floor variant, a plaster
 * variant narrowed by plaster size, and an architrave outline when a sill or arch skirting is
 * enabled. A main AreaMesh and a plaster AreaMesh on a child object are created lazily and share
 * one SceneElement. Their group ids are written and read in side order 0 then 1.
 */
using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.AreaModule;

public class OpeningSide : MonoBehaviour
{
    public Opening opening { get; private set; }
    public WindowMould2D mould2D { get; private set; }
    
    public int sideIndex { get; private set; }
    /// <summary>
    /// This dereferences both opening and its wall; TryGetWall is the null-tolerant way to reach
    /// the wall.
    /// </summary>
    public WallSide side => opening.wall.GetSide(sideIndex);

    private Wall wall => opening.wall;

    // false while the side has no opening or the opening no wall
    public bool TryGetWall(out Wall parentWall)
    {
        parentWall = opening != null ? opening.wall : null;
        return parentWall != null;
    }
    /// <summary>
    /// All outline geometry comes from the curve of the first wall vector only.
    /// </summary>
    private Curve curve => wall.wallVecs[0].curve;

    private SceneElement _element;
    /// <summary>
    /// The element is created on first access and shared by both meshes. OnDestroy reads it too, so
    /// one is created then if none existed.
    /// </summary>
    private SceneElement element
    {
        get
        {
            if (_element == null)
            {
                _element = SceneElement.Create();
                _element.Add(this);
            }

            return _element;
        }
    }

    private AreaMesh _areaMesh;

    /// <summary>
    /// The main mesh lives on this object with a false dependency flag; the plaster mesh below uses
    /// true.
    /// </summary>
    public AreaMesh areaMesh =>
        _areaMesh ?? (_areaMesh = AreaMesh.AddOrGet(gameObject)
            .SetDependency(new OpeningSideAreaMesh(this, false))
            .SetSceneElement(element));

    /****************************
    * BASE OPENING AREA
    ****************************/

    private AreaMesh _plasterMesh;
    private GameObject plasterHolder;

    public AreaMesh plasterMesh
    {
        get
        {
            // The plaster holder is a child that follows this object and is made before its mesh
            // is added.
            if (plasterHolder == null)
            {
                plasterHolder = new GameObject("Plaster");
                plasterHolder.FollowParent(gameObject);
            }

            return _plasterMesh ?? (_plasterMesh = AreaMesh.AddOrGet(plasterHolder)
                       .SetDependency(new OpeningSideAreaMesh(this, true))
                       .SetSceneElement(element));
        }
    }

    /// <summary>
    /// The order here, side 0 then side 1, must match ReadIDS, which returns the ids in that same
    /// order.
    /// </summary>
    public static void WriteSides(ApexFormat io, Opening opening)
    {
        AreaMesh.WriteGroupIDs(io, opening.oSides[0].areaMesh);
        AreaMesh.WriteGroupIDs(io, opening.oSides[1].areaMesh);
    }

    public static void WritePlasters(ApexFormat io, Opening opening)
    {
        AreaMesh.WriteGroupIDs(io, opening.oSides[0].plasterMesh);
        AreaMesh.WriteGroupIDs(io, opening.oSides[1].plasterMesh);
    }

    public static void ReadIDS(ApexFormat io, out int[] side0, out int[] side1)
    {
        side0 = AreaMesh.ReadGroupIDs(io);
        side1 = AreaMesh.ReadGroupIDs(io);
    }

    /// <summary>
    /// Sides are generated at most once per opening. The method returns early with no wall, with no
    /// area-group parent (logged), or when oSides already exists.
    /// </summary>
    public static void UpdateSides(Opening opening)
    {
        if (opening.wall == null) return;

        var pAreaGroup = MainSystem.areaGroups.contentTransform;
        if (pAreaGroup == null)
        {
            Utils.LogError("Unable to attached side from opening, due to lack of attachment");
            return;
        }

        if (opening.oSides != null) return;

        var side0 = GenerateSide(opening, 0, pAreaGroup);
        var side1 = GenerateSide(opening, 1, pAreaGroup);

        opening.SetSides(side0, side1);
    }

    private static OpeningSide GenerateSide(Opening o, int index, Transform sideParent)
    {
        // Any stale object in this slot of o.sides is destroyed immediately before the replacement
        // is made.
        if (o.sides != null)
        {
            if (o.sides[index] != null)
            {
                DestroyImmediate(o.sides[index]);
                o.sides[index] = null;
            }
        }

        var sideObject = new GameObject("Side" + index);
        var side = sideObject.AddComponent<OpeningSide>();
        side.mould2D = new WindowMould2D(side);
        side.opening = o;
        side.sideIndex = index;
        sideObject.transform.SetParent(sideParent);

        return side;
    }

    /// <summary>
    /// This is one buffer shared by every side and reused on each outline call. Results leave as
    /// arrays from ToArrayClean.
    /// </summary>
    private static readonly List<Vector3> curveResult = new List<Vector3>();

    private Vector3[] FindOpeningMeshPoints(float halfWallExtrudeRatio)
    {
        if (opening == null || opening.wall == null || side == null) return null;

        GetOpeningData(0, 0, out var startRatio, out var endRatio, out var sideOffset);

        // A ratio of 1 gives frac 0, the wall line, so the outline spans from the face to the
        // centre. For example, a 0.1 offset with a ratio of 0.25 gives 0.075, a strip 0.025 deep.
        var frac = sideOffset * (1 - halfWallExtrudeRatio);

        curve.GetOutline(curveResult, IncludeEnds.Both, sideOffset, (int)OutlineOption.None, startRatio, endRatio, 0.0f, float.MaxValue, 64.0f);
        curve.GetOutline(curveResult, IncludeEnds.Both, frac, (int)OutlineOption.Mirror, startRatio, endRatio, 0.0f, float.MaxValue, 64.0f);

        TryReversePoints(curveResult);

        return curveResult.ToArrayClean();
    }

    private Vector3[] FindArchitravePoints(float depth, float startBorder, float endBorder)
    {
        if (opening == null || opening.wall == null) return null;

        GetOpeningData(startBorder, endBorder, out var startRatio, out var endRatio, out var sideOffset);

        // The inner offset moves toward the wall line by depth, e.g. 0.1 with depth 0.02 gives
        // 0.08. Only the inner outline's two end points are joined to the face outline.
        var u = -Mathf.Sign(sideOffset);
        var frac = sideOffset + depth * u;

        curve.GetOutline(curveResult, IncludeEnds.Both, sideOffset, (int)OutlineOption.None, startRatio, endRatio, 0.0f, float.MaxValue, 64.0f);
        var outline = new List<Vector3>();
        curve.GetOutline(outline, IncludeEnds.Both, frac, (int)OutlineOption.Mirror, startRatio, endRatio, 0.0f, float.MaxValue, 64.0f);

        curveResult.Add(outline[0]);
        curveResult.Insert(0, outline[outline.Count - 1]);

        TryReversePoints(curveResult);

        var meshPts = curveResult.ToArrayClean();
        
        //Move points outside
        var offset = side.GetNormalUncurved3D() * depth;
        var length = meshPts.Length;
        for (var i = 0; i < length; i++)
        {
            meshPts[i] += offset;
        }

        return meshPts;
    }

    private void GetOpeningData(float startBorder, float endBorder, out float startRatio, out float endRatio,
        out float sideOffset)
    {
        var length = curve.ArcLength();
        // InverseLerp clamps to 0..1. For example, an arc length of 4, startDist 1 and a 0.2
        // border give 0.2; endDist 2 and a 0.2 border give 0.55.
        startRatio = Mathf.InverseLerp(0, length, opening.startDist - startBorder);
        endRatio = Mathf.InverseLerp(0, length, opening.endDist + endBorder);
        var alignmentOffset = 0f;
        if (wall.wallVecs != null && wall.wallVecs.Length > 0)
            alignmentOffset = wall.wallVecs[0].alignmentOffset;

        // The side offset is the parametric z of the side start plus the first wall vector's
        // alignment offset, or 0 when there is none.
        sideOffset = wall.StoreySpaceToParametric(side.start).z + alignmentOffset;
    }

    private void TryReversePoints(List<Vector3> allPoints)
    {
        var p0 = wall.StoreySpaceToParametric(side.start);
        var p3 = wall.StoreySpaceToParametric(side.end);

        // Points are reversed when the side's end lies further along parametric x than its start,
        // so point order follows the side's direction.
        if (p3.x > p0.x)
            allPoints.Reverse();
    }

    public Vector3[] GenerateMeshPoints()
    {
        return opening.HasBayFloor ? FindBayFloorMeshPoints(1) : FindOpeningMeshPoints(1);
    }

    /**********************
     * MOULD AREA
     **********************/

    public Vector3[] PopulateMouldVertices()
    {
        // A null skirting means no mould. Each end's width defaults to the total arch width, or is
        // the distance from the opening edge to the trim when one is given. For example, a
        // startDist of 2 and a left trim at 1.7 give 0.3.
        var skirting = GetSkirtingFor2D();
        if (skirting == null) return null;
        if (side == null) return null;

        var totalWidth = opening.GetTotalArchWidth(sideIndex);
        opening.GetBorderTrimDist(totalWidth, side, out var leftOffsetSkirting, out var rightOffsetSkirting);

        var leftWidth = totalWidth;
        var rightWidth = totalWidth;

        if (leftOffsetSkirting.HasValue)
        {
            leftWidth = Mathf.Abs(opening.startDist - leftOffsetSkirting.Value);
        }

        if (rightOffsetSkirting.HasValue)
        {
            rightWidth = Mathf.Abs(opening.endDist - rightOffsetSkirting.Value);
        }

        var meshDepth = skirting.GetDepth();

        return FindArchitravePoints(meshDepth, leftWidth, rightWidth);
    }

    private Skirting GetSkirtingFor2D()
    {
        //Default always to sill
        var sill = GetSkirtingSide(opening.sill);

        // A bay side at floor level gets no mould. A raised opening prefers its sill skirting;
        // otherwise the arch skirting is used.
        if (opening.isBay && Utils.AlmostEqual(opening.bottom, 0))
            return null;

        if (sill != null && opening.bottom != 0)
            return sill;

        //If no sill arch
        var skirting = GetSkirtingSide(opening.arch);
        if (skirting != null)
            return skirting;

        return null;
    }

    private Skirting GetSkirtingSide(Skirting[] skirtingPair)
    {
        // The side a bay projects on gets no skirting, and neither does a disabled skirting.
        if (opening.isBay && opening.bay.sideIndex == sideIndex)
            return null;

        var skirting = skirtingPair[sideIndex];
        if (!Skirting.IsEnabled(skirting)) return null;

        return skirting;
    }

    public Mesh GenerateXZMesh(float y = 0)
    {
        var allPoints = GenerateMeshPoints();
        if (allPoints == null) return null;

        var poly = new PolyMesh("OpeningSide");
        // All points are flattened to the given y before triangulating.
        Utils.BatchSetY(ref allPoints, y);
        poly.AddPolygon(allPoints);
        return poly.Triangulate();
    }

    public Mesh GeneratePlasterMesh()
    {
        // This ratio is plaster size over its maximum, clamped to 0..1, e.g. 0.05 / 0.2 gives
        // 0.25.
        var plasterRatio = Mathf.InverseLerp(0, opening.maxPlasterSizeInMetre, opening.plasterSizeInMetre);
        var allPoints = opening.HasBayFloor ? FindBayFloorMeshPoints(plasterRatio) : FindOpeningMeshPoints(plasterRatio);
        
        if (allPoints == null) return null;
        var poly = new PolyMesh("OpeningSide-Plaster");
        poly.AddPolygon(allPoints);
        return poly.Triangulate(new Mesh());
    }

    private Vector3[] FindBayFloorMeshPoints(float plasterRatio)
    {
        if (!opening.isBay || side == null) return null;
        var bay2DSidePoints = new Bay2DSidePoints(this);
        return bay2DSidePoints.Find(plasterRatio);
    }

    private void OnDestroy()
    {
        // The side clears its own slot in opening.sides when the index is in range, then destroys
        // its scene element and its mould.
        if (opening.sides != null)
        {
            if (sideIndex < opening.sides.Length)
            {
                opening.sides[sideIndex] = null;
            }
        }

        if (element != null) element.Destroy();

        mould2D.Destroy();
    }
}
