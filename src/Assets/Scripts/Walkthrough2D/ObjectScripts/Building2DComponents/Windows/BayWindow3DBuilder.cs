/*
 * Builds a bay window by pushing part of a wall opening outward along the normal of one wall side.
 * PopulatePanel picks the side and computes three storey-space sections: start, mid and end. It
 * splits the start and end sections into panels and derives one SubPanel per section, with lines
 * offset by half and full wall thickness. OnCreate3D turns the panels into child geometry, adds a
 * floor and ceiling cap with a box collider, and requests room updates when needsRoomUpdate or a
 * floor or ceiling extension is set. RequestFloorStyleChange moves the opening top and bottom and
 * sets the flag that OnCreate3D later clears.
 */
using System;
using System.Collections.Generic;
using Tango_AR_3D_Space_Plotter;
using UnityEngine;
using Walkthrough2D;

public class BayWindow3DBuilder : Window3DBuilder
{
    private const float DEFAULT_DEPTH = 1f;

    #region File Serialized Values

    /// <summary>
    /// Distance the mid section is pushed out along the normal. It is also added to the cap
    /// collider depth and, compared with the wall thickness, decides the offset of the reference
    /// wall line in ComputeSubPanels.
    /// </summary>
    public float depth = DEFAULT_DEPTH;
    /// <summary>
    /// Number of equal panels each angled side section is split into; with zero, AddSidePanels adds
    /// none.
    /// </summary>
    public int sidePanelCount = 2;

    #endregion
    /// <summary>
    /// Width limits run from a quarter of the opening to the whole opening, so a 2 m opening allows
    /// 0.5 m to 2 m.
    /// </summary>
    public float widthMin => openingRect.width * .25f;
    public float widthMax => openingRect.width;
    /// <summary>
    /// Stored as a ratio so the mid width follows the opening width; setting 1.5 on a 2 m opening
    /// stores 0.75.
    /// </summary>
    public float width
    {
        get => openingRect.width * widthRatio;
        set => widthRatio = value / openingRect.width;
    }
    float? _widthRatio;
    public float widthRatio
    {
        // The first read copies metadata.type.ratio into _widthRatio, and later changes to that
        // metadata are not picked up.
        get => (_widthRatio = _widthRatio ?? metadata.type.ratio).Value;
        set => _widthRatio = value;
    }
    public float height => openingRect.height;

    /// <summary>
    /// -1 means no side chosen yet; PopulatePanel sets it to 0 or 1 as an index into wall.wallVecs.
    /// </summary>
    int whichWallSide = -1;
    public int sideIndex {
        get
        {
            return whichWallSide;
        }
    }

    public ArchRoom sourceRoom
    {
        get
        {
            if (whichWallSide == -1)
            {
                return null;
            }
            else
            {
                // Returns the room on the opposite wall vector of the chosen side, or null when no
                // side is chosen or that room is not interior.
                var room = opening.wall.wallVecs[whichWallSide].otherWay.room;
                return room.isInterior ? room : null;
            }
        }
    }

    /// <summary>
    /// Holds the start, mid and end SubPanel in that order; ComputeSubPanels clears and refills it
    /// on every rebuild.
    /// </summary>
    List<SubPanel> _areaPanel = new List<SubPanel>(3);

    /// <summary>
    /// 0 => start side
    /// 1 => mid side
    /// 2 => end side
    /// </summary>
    public int subPanelCount
    {
        get
        {
            return _areaPanel.Count;
        }
    }

    public IList<SubPanel> areaPanel
    {
        get
        {
            return _areaPanel;
        }
    }
    /// <summary>
    /// The <see cref="Panel2D"/> for the front mid section.
    /// </summary>
    public Panel2D midPanel
    {
        get
        {
            return midSection;
        }
    }
    public bool isOnFloor;

    public bool isOnCeiling;


    Panel2D startSection;
    Panel2D midSection;
    Panel2D endSection;
    /// <summary>
    /// Negated parametric z of the section base; ComputeSubPanels may zero it and uses it as the z
    /// of the reference wall line.
    /// </summary>
    float externalZOffset;

    /// <summary>
    /// Outline in world space.
    /// </summary>
    public Vector2[] spaceOutline
    {
        get
        {
            // Six points: the start section's base stepped back one unit along the normal, the
            // four section corners, then the end section's base stepped back the same way.
            var points=new Vector2[]
            {
                Utils.To2D( startSection.line.startPt - directionalOffset),
                Utils.To2D( startSection.line.startPt),
                Utils.To2D(midSection.line.startPt),
                Utils.To2D(midSection.line.endPt),
                Utils.To2D(endSection.line.endPt),
                Utils.To2D(endSection.line.endPt - directionalOffset),
            };

            return points;
        }
    }

    public Transform bayObjectNode
    {
        get;
        private set;
    }

    /// <summary>
    /// Gets the mid panel normal in world space.
    /// </summary>
    public Vector3 normal
    {
        get;
        private set;
    }
    /// <summary>
    /// Set equal to the unit normal, so the outline's back points sit one unit behind the wall
    /// face.
    /// </summary>
    Vector3 directionalOffset;
    float halfWallThickness;
    bool needsRoomUpdate;

    bool hasVerticalExtend
    {
        get
        {
            return isOnFloor || isOnCeiling;
        }
    }
    /// <summary>
    /// Copies settings only. Sections and panels are rebuilt later, and reading builder.widthRatio
    /// fixes the source's lazy default.
    /// </summary>
    public void Copy(BayWindow3DBuilder builder)
    {
        depth = builder.depth;
        isOnFloor = builder.isOnFloor;
        isOnCeiling = builder.isOnCeiling;
        sidePanelCount = builder.sidePanelCount;
        whichWallSide = builder.whichWallSide;
        needsRoomUpdate = builder.needsRoomUpdate;
        widthRatio = builder.widthRatio;
    }

    public void RequestFloorStyleChange(bool _isOnFloor, bool _isOnCeiling)
    {
        // All three are dereferenced below, so the request fails early rather than midway.
        if (window == null || opening==null ||opening.wall==null)
        {
            throw new Exception("Invalid request due to null required states");
        }

        needsRoomUpdate = true;
        isOnFloor = _isOnFloor;
        isOnCeiling = _isOnCeiling;

        // For internalHeight 2.4 the opening spans 0.6 to 1.8 unless it is pinned to the floor
        // (bottom 0) or the ceiling (top 2.4).
        float halfHeight = wall.internalHeight/2f;
        float quarterHeight = halfHeight / 2f;
        float farBottom = halfHeight - quarterHeight;
        float farTop = halfHeight + quarterHeight;
        opening.top = isOnCeiling ? wall.internalHeight : farTop;
        opening.bottom = isOnFloor ? 0 : farBottom;
        opening.wall.NeedUpdate();

        // Resize handling is reset and then re-initialized so it starts from the new top and
        // bottom.
        ResizeHandler.ResetOpeningResizeInitialization(opening);
        ResizeHandler.InitializeOpeningResize(opening);
    }

    protected override void PopulatePanel(List<Panel2D> panel)
    {
        halfWallThickness = wall.thickness / 2f;

        // The default is the first non-interior side, or 0 when both are interior.
        int prefferedSide = GetPreferredSide();
        // A stored side is kept when both sides are equally interior or the stored side is not
        // interior; otherwise it moves to the exterior side.
        if (whichWallSide >= 0)
        {
            if (wall.wallVecs[0].isInterior == wall.wallVecs[1].isInterior || !wall.wallVecs[whichWallSide].isInterior) {
                prefferedSide = whichWallSide;
            }
        }
        whichWallSide = prefferedSide;

        WallVec wallVec = wall.wallVecs[prefferedSide];

        Vector3 median = (opening.GetWorldStartPt() + opening.GetWorldEndPt()) / 2f;

        // The normal is taken at the opening's midpoint, which matters on curved walls where it
        // varies along the wall.
        normal = wallVec.GetNormal(median);
        directionalOffset = normal;

        // Order matters: the panels need the sections, and the sub-panels read both the panels and
        // the sections.
        ComputeSections();
        AddSectionPanels();
        ComputeSubPanels();
    }

    private void ComputeSections()
    {
        // rel is in the wall's parametric space: x runs along the wall and z across it.
        Vector3 rel = Vector3.zero;
        opening.wall.GetRadii(out float internalR, out float externalR);
        if (opening.wall.IsCurved())
        {
            // On curved walls z is half the thickness toward the chosen side; on straight walls it
            // is a radius from GetRadii.
            rel.z += whichWallSide == 0 ? halfWallThickness : -halfWallThickness;
        }
        else
        {
            rel.z = whichWallSide == 1 ? internalR : externalR;
        }
        // For an opening starting at 3 with width 2 and ratio 0.5, the center is 4 and the mid
        // section runs from 3.5 to 4.5 before being pushed out.
        float openingCenter = openingRect.width / 2f;
        rel.x = opening.startDist + openingCenter;
        float widthRatio = this.widthRatio;
        float sectionWidth = (openingRect.width * widthRatio) / 2f;

        Vector3 extrudeOffset = normal * depth;

        Vector3 midStart = rel;
        midStart.x -= sectionWidth;
        midStart = wall.ParametricToStoreySpace(midStart) + extrudeOffset;

        Vector3 endStart = rel;
        endStart.x += sectionWidth;
        endStart = wall.ParametricToStoreySpace(endStart) + extrudeOffset;

        midSection = new Panel2D(midStart, endStart);

        // The start section runs from the opening's start on the wall face to the pushed-out mid
        // start, so it is angled.
        Vector3 firstRelStart = Vector3.zero;
        firstRelStart.x = opening.startDist;
        firstRelStart.z = rel.z;
        // A wall still at local origin has its transform refreshed before the remaining parametric
        // conversions.
        if (wall.transform.localPosition == Vector3.zero) {
            wall.UpdateTransform();
        }

        externalZOffset = firstRelStart.z * -1f;
        firstRelStart = wall.ParametricToStoreySpace(firstRelStart);


        startSection = new Panel2D(firstRelStart, midSection.line.startPt);

        Vector3 endRelStart = Vector3.zero;
        endRelStart.x = opening.endDist;
        endRelStart.z = rel.z;
        endRelStart = wall.ParametricToStoreySpace(endRelStart);
        endSection = new Panel2D(midSection.line.endPt,endRelStart);

  

        // The node is created once and reused on later rebuilds; Destroy removes it.
        if (bayObjectNode == null) {
            bayObjectNode = new GameObject("BayObjectNode").transform;
        }

        // The node is placed at the average of the six outline points.
        Vector2[] outline = spaceOutline;
        Vector2 center = Vector2.zero;

        foreach (var point in outline)
        {
            center += point;
        }

        center /= outline.Length;
        // The node is unparented and reset so its pose is set in world terms. SetParent then keeps
        // that world pose under the window.
        bayObjectNode.SetParent( null);
        bayObjectNode.localRotation = Quaternion.identity;
        bayObjectNode.localPosition = Vector3.zero;
        bayObjectNode.localPosition = Utils.To3D(center,0);
        bayObjectNode.rotation = Quaternion.LookRotation(normal, Vector3.up);
        bayObjectNode.SetParent(opening.window.transform);
    }

    private void AddSubPanels(LineXZ line, Vector3 panelCenter)
    {
        SubPanel area = new SubPanel();
        _areaPanel.Add(area);
        // Rotating (x, z) to (z, -x) gives a perpendicular in XZ. It is flipped when it points
        // toward panelCenter, so each normal faces away from the bay's middle.
        Vector3 direction = (line.endPt- line.startPt).normalized;

        direction = new Vector3(direction.z, 0, -direction.x);
        if (Vector3.Dot(panelCenter - line.startPt, direction) > 0)
        {
           direction *= -1;
        }

        area.normal = direction;
        // Both internal lines start as the section line; ComputeSubPanels later moves the end
        // points of noWallInternalSide.
        area.internalSide = LineXZ.Create(line.startPt, line.endPt);
        area.noWallInternalSide = LineXZ.Create(line.startPt, line.endPt);
    }

    private void ComputeSubPanels()
    {
        _areaPanel.Clear();
        Vector3 centralPoint = Vector3.zero;

        // centralPoint averages every panel endpoint, side pieces included, to give AddSubPanels a
        // point inside the bay.
        foreach (var panel in panels)
        {
            centralPoint += panel.line.startPt;
            centralPoint += panel.line.endPt;
        }

        centralPoint /= panels.Count * 2f;

        AddSubPanels(startSection.line,centralPoint);
        AddSubPanels(midSection.line, centralPoint);
        AddSubPanels(endSection.line, centralPoint);

        int panelCount = subPanelCount;
        // One corner per pair of neighbouring sub-panels: two for three sub-panels.
        var externalConstraints = new Vector3[panelCount - 1];
        var midConstraints = new Vector3[panelCount - 1];

        float wallThickness = wall.thickness;
        float halfThickness = wallThickness / 2f;

        // Only a depth of at least half the thickness but under the full thickness moves the
        // reference line to z = 0; otherwise it keeps the value from ComputeSections.
        if (depth < wall.thickness / 2f)
        {
            externalZOffset *= 1f;
        }
        else if (depth < wall.thickness)
        {
            externalZOffset = 0f;
        }

        // Parametric line along the whole wall at z = externalZOffset, against which the outer
        // ends of the bay are clipped.
        var buildingWall = LineXZ.Create(new Vector3(0, 0, externalZOffset), new Vector3(wall.Length(), 0, externalZOffset));
      
        for (int i = 0; i < panelCount; i++)
        {
            var subPanel = _areaPanel[i];

            int j = i + 1;
            bool hasNext = j < panelCount;
            bool hasPrevious = i - 1 >= 0;

            Vector3 direction = subPanel.normal;
            var lineSection = subPanel.internalSide;
            // Copies of the section line moved outward by the full and half wall thickness.
            var wallMover = lineSection.CreateMovedLine(direction * wallThickness);
            var halfMover = lineSection.CreateMovedLine(direction * halfThickness);

            if(hasNext)
            {
                SubPanel nextArea = _areaPanel[j];

                var dir2 = nextArea.normal;
                var line2 = nextArea.internalSide;

                Vector3 constraintPoint = Vector3.zero;

                 var wallMover2 = line2.CreateMovedLine(dir2 * wallThickness);
                // Neighbouring offset lines are intersected so adjacent sides meet at one shared
                // corner instead of overlapping or leaving a gap.
                Utils.IsectLineSegmentsXZ(out constraintPoint, wallMover.startPt, wallMover.endPt, wallMover2.startPt, wallMover2.endPt);
                externalConstraints[i] = constraintPoint;

                var halfMover2 = line2.CreateMovedLine(dir2 * halfThickness);
                Utils.IsectLineSegmentsXZ(out constraintPoint, halfMover.startPt, halfMover.endPt, halfMover2.startPt, halfMover2.endPt);
                midConstraints[i] = constraintPoint; 
            }

            // Each side runs between its corners with its neighbours; the first and last use their
            // moved line's own free end.
            var exteriorSide = LineXZ.Create( hasPrevious ? externalConstraints[i-1] : wallMover.startPt, hasNext ? externalConstraints[i] : wallMover.endPt);
            
            subPanel.externalSide = exteriorSide;

            var viewSide = LineXZ.Create(hasPrevious ? midConstraints[i - 1] : halfMover.startPt, hasNext ? midConstraints[i] : halfMover.endPt);
            

            subPanel.view2DLine = viewSide;
            // Same points as view2DLine but a separate line, since midSide's end may be moved
            // below.
            subPanel.midSide = LineXZ.Create(hasPrevious ? midConstraints[i - 1] : halfMover.startPt, hasNext ? midConstraints[i] : halfMover.endPt);
            
            // Sides are converted to parametric space so they can be intersected with the
            // parametric reference line.
            var parametricExterior = subPanel.GetParamatericExternal(wall);
            var parametricMid = subPanel.GetParametricMid(wall);
            var parametricInternal = subPanel.GetParametricInternal(wall);

            // Only the bay's outer ends are clipped: the first sub-panel's start and the last
            // one's end. The mid sub-panel keeps its corner points.
            if (i == 0)
            {
                subPanel.externalSide.startPt = GetStoreySpaceOverlap( wall, buildingWall, parametricExterior);
                subPanel.midSide.startPt = GetStoreySpaceOverlap(wall, buildingWall, parametricMid);
                subPanel.noWallInternalSide.startPt = GetStoreySpaceOverlap(wall, buildingWall, parametricInternal);
            }
            else if (i == panelCount - 1)
            {
                subPanel.externalSide.endPt = GetStoreySpaceOverlap(wall, buildingWall, parametricExterior);
                subPanel.midSide.endPt = GetStoreySpaceOverlap(wall, buildingWall, parametricMid);
                subPanel.noWallInternalSide.endPt = GetStoreySpaceOverlap(wall, buildingWall, parametricInternal);
            }
        }
    }

    private Vector3 GetStoreySpaceOverlap(Wall wall, LineXZ externalWall, LineXZ panelSide) {
        // Intersects in parametric space and converts the result back to storey space.
        Utils.IsectLineSegmentsXZ(out Vector3 constraintPoint2, externalWall.startPt, externalWall.endPt, panelSide.startPt, panelSide.endPt);
        return wall.ParametricToStoreySpace(constraintPoint2);
    }


    private int GetPreferredSide()
    {
        for (int i = 0; i < 2; i++)
        {
            if (!wall.wallVecs[i].isInterior)
            {
                return i;
            }
        }
        return 0;
    }
    private void AddSectionPanels()
    {
        // Panels are added in path order: start pieces, the mid panel, then end pieces.
        AddSidePanels(startSection.line);
        this.panels.Add(midSection);
        AddSidePanels(endSection.line);
    }

    private void AddSidePanels(LineXZ sectionLine)
    {
        Vector3 direction = LineBase.GetDirection(sectionLine, WhichEnd.Start);

        // Split fractions: with 2 side panels, the pieces span 0 to 0.5 and 0.5 to 1 of the
        // section line.
        float offset = 1f / (sidePanelCount);

        for (int i = 0; i < sidePanelCount; i++)
        {
            Vector3 start = sectionLine.GetPoint(i * offset);
            Vector3 end = sectionLine.GetPoint((i + 1) * offset);
            this.panels.Add(new Panel2D(start, end));
        }
    }

    public override void Destroy()
    {
        base.Destroy();
        // The bay node is parented to the window transform but destroyed explicitly here.
        UnityEngine.Object.Destroy(bayObjectNode.gameObject);
        bayObjectNode = null;
    }

    protected override void OnCreate3D()
    {
        // One collider per panel is used only when the bay reaches the floor or ceiling.
        addColliderPerPanel = hasVerticalExtend;
        foreach (var panel in panels)
        {
            CreatePanelChild(panel.line.startPt, panel.line.endPt);
        }

        CreateCap(normal * THICKNESS_3D);


        // The room update runs once per request and the flag is cleared; floor or ceiling bays
        // request it on every build.
        if (needsRoomUpdate || hasVerticalExtend)
        {
            opening.RequestRoomUpdates(true);
            needsRoomUpdate = false;
        }
        MainSystem.shared.sketch.AddModifiedObjects(window.gameObject);
    }
    /// <summary>
    /// Create a flat plane below the window to make the bay style.
    /// </summary>
    private void CreateCap(Vector3 extrudeOffset)
    {
        // A cap is made only at ends that are not pinned, since a pinned end meets the floor or
        // ceiling.
        bool createFloorPlane = !isOnFloor;
        bool createCeilingPlane = !isOnCeiling;

        var cap = new GameObject("CAP");
        var filter = cap.AddComponent<MeshFilter>();
        var render = cap.AddComponent<MeshRenderer>();
        cap.AddComponent<GameObjectMeshFiltersCleaner>();
        cap.AddComponent<GameObjectMaterialsCleaner>();

        var segments = new List<LinkedList<Vector3>>();

        float height = holderTransform.transform.position.y;
        var points = GetPanelPoints(window.panels);
        // Points are flattened to the holder's height and pushed out by extrudeOffset. reverse is
        // copied afterwards, so it inherits the push.
        MovePts(points, height, extrudeOffset);

        if (createFloorPlane)
        {
            segments.Add(new LinkedList<Vector3>(points));
        }

        // Each plane is added twice, the second copy with reversed winding and a tiny height
        // shift, so it renders from both sides.
        var reverse = new List<Vector3>(points);
        reverse.Reverse();

        MovePts(reverse, height + Mathf.Epsilon, Vector3.zero);

        if (createFloorPlane)
        {
            segments.Add(new LinkedList<Vector3>(reverse));
        }
        // For height 0.9 and opening height 1.2, the ceiling pair sits at 2.101 and 2.1.
        float top = height + openingRect.height + .001f;
        MovePts(points, top, Vector3.zero);

        if (createCeilingPlane)
        {
            segments.Add(new LinkedList<Vector3>(points));
        }
        MovePts(reverse, top - 0.001f, Vector3.zero);
        if (createCeilingPlane)
        {
            segments.Add(new LinkedList<Vector3>(reverse));
        }

        cap.transform.SetParent(holderTransform);

        // Each plane adds two polygons, so a mesh is built unless both floor and ceiling are
        // pinned.
        if (segments.Count > 1)
        {
            filter.sharedMesh = Utils.CreatePolygons(segments);
            render.material = new Material(wall.firstSide.GetComponent<MeshRenderer>().material);

            GenerateCapCollider(cap);
        }
    }
    /// <summary>
    /// Collect the start and end points of all panels.
    /// </summary>
    private List<Vector3> GetPanelPoints(List<Panel2D> panels)
    {
        var points = new List<Vector3>();
        foreach (var panel in panels)
        {
            points.Add(panel.line.startPt);
            points.Add(panel.line.endPt);
        }
        return points;
    }
    /// <summary>
    /// Generate the collider for the Cap.
    /// </summary>
    private void GenerateCapCollider(GameObject cap)
    {
        var colliderObject = new GameObject("CapCollider");
        var collider = colliderObject.AddComponent<BoxCollider>();
        capColliderObject = collider;

        // A pinned bay gets a 0.001-thick box at its open end: the top when on the floor, the
        // bottom when on the ceiling. Otherwise a full-height box is centered halfway up.
        float height = isOnFloor || isOnCeiling ? .001f : openingRect.height;

        float yPos = isOnFloor ? openingRect.height : isOnCeiling ? 0 : height / 2;
        var totalBounds = Utils.GetTotalBounds(cap.transform);

        var size = totalBounds.size;
        size.x = openingRect.width;
        size.z = halfWallThickness + this.depth;
        size.y = height;
        collider.size = size;
        collider.transform.SetParent(holderGameobject.transform);
        collider.transform.localPosition = Vector3.up * yPos;
        // The box is moved halfway in XZ toward the mid section's midpoint, so it covers the area
        // between the wall and the bay front.
        Vector3 moveOut = (midSection.line.midpoint - collider.transform.position) * .5f;
        collider.transform.Translate(moveOut.x, 0, moveOut.z);
        collider.transform.localRotation = wall.transform.localRotation;
    }
    /// <summary>
    /// Transform y for all points.
    /// </summary>
    private void MovePts(List<Vector3> pts, float y, Vector3 extrudeOffset)
    {
        // Changes the list in place: it adds the offset, then overwrites y.
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 pt = pts[i];
            pt += extrudeOffset;
            pt.y = y;
            pts[i] = pt;
        }
    }

    Collider capColliderObject;

    /// <summary>
    /// Outlines of one section: internalSide is the section line, midSide and view2DLine lie half a
    /// wall thickness outward, and externalSide a full thickness outward. noWallInternalSide's
    /// outer end is clipped to the wall.
    /// </summary>
    public class SubPanel
    {
        public LineXZ externalSide
        {
            get;
            internal set;
        }
        public LineXZ midSide
        {
            get;
            internal set;
        }
        public LineXZ view2DLine
        {
            get;
            internal set;
        }
        public LineXZ internalSide
        {
            get;
            internal set;
        }
        public LineXZ noWallInternalSide
        {
            get;
            internal set;
        }
        public Vector3 normal
        {
            get;
            internal set;
        }

        public LineXZ GetParametricInternal(Wall wall)
        {
            return GetParametric(wall, internalSide);
        }
        public LineXZ GetParamatericExternal(Wall wall)
        {
            return GetParametric(wall, externalSide);
        }
        public LineXZ GetParametricMid(Wall wall)
        {
            return GetParametric(wall, midSide);
        }

        /// <summary>
        /// Converts both end points from storey space into the wall's parametric space.
        /// </summary>
        private static LineXZ GetParametric(Wall wall, LineXZ storeySpaceLine)
        {
            return LineXZ.Create(wall.StoreySpaceToParametric(storeySpaceLine.startPt), wall.StoreySpaceToParametric(storeySpaceLine.endPt));
        }
    }
}
