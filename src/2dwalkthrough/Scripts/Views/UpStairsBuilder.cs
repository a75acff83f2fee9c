/*
 * Builds and maintains the 2D plan view of a staircase. Each refresh samples the stairs curve
 * along its two long edges into matching point lists, then uses them for three Vectrosity lines
 * (side rails, step lines, direction arrow), an "UP" label and a triangulated outline mesh fed to
 * a MeshCollider. The constructor creates the holder GameObject and collider, Create parents it
 * and builds the label, and Refresh rebuilds all of it. Lines are cached by name so repeated
 * refreshes reuse them. Destroy releases the lines, the holder and the mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public class UpStairsBuilder : ViewCreator, ViewDestroyer, ViewRefresher
    {
        /// <summary>
        /// Height added to the holder's y for every line point, so lines sit above the floor plane.
        /// </summary>
        private const float Y_OFFSET = 3f;
        private const float LINE_THICKNESS = 1f;
        private const float SHADE_DISTANCE = 1f;
        private const string THIN_LINE_PATH = "Minimap/ThinLine_white";

        public Dictionary<string, VectorLine> lines { get; private set; }
        public W2DStructure structure;
        /// <summary>
        /// Rebuilt from the current edge lists on every access, so each read returns a new array.
        /// </summary>
        public Vector3[] outline { get { return this.GeneratePolygonPoints(); } }
        public Mesh outlineMesh { get; private set; }
        public GameObject createdView { get; private set; }
        public MeshCollider collider { get; private set; }

        public TMPro.TextMeshPro label
        {
            get { return this.stairsText != null ? this.stairsText.textMeshPro : null; }
        }

        public ArchRoom affectedRoom { get { return this.stairs.GetObjectInfo().GetRoom(); } }

        private Color defaultColor { get { return MainSystem.userPrefs.defaultWallLineColour; } }
        private Stairs stairs;
        private Transform parent;
        /// <summary>
        /// Local bounds from the stairs dimensions: centred on x and z, spanning 0 to the full
        /// height on y.
        /// </summary>
        private Vector3 min;
        private Vector3 max;
        /// <summary>
        /// Each edge list holds stepCount + 1 world points, one per step boundary, and both lists
        /// share the same indexing.
        /// </summary>
        private List<Vector3> maxZOutline;
        private List<Vector3> minZOutline;
        private StairsDirectionText stairsText;
        private MmCamera zoomingCamera;
        private Transform holder;
        private Color targetColor;
        /// <summary>
        /// targetColor with its alpha replaced by the zoom-dependent value from ComputeColorAlpha.
        /// </summary>
        private Color appliedColor;
        private SceneElement element;

        /// <summary>
        /// The holder and collider exist from construction, so collider is usable before Create
        /// runs.
        /// </summary>
        internal UpStairsBuilder(Stairs _stairs, Transform _parent, MmCamera _zoomingCamera)
        {
            this.stairs = _stairs;
            this.parent = _parent;
            this.zoomingCamera = _zoomingCamera;
            this.element = this.stairs.element;

            this.lines = new Dictionary<string, VectorLine>();
            this.maxZOutline = new List<Vector3>();
            this.minZOutline = new List<Vector3>();

            this.createdView = new GameObject("StairsHolder");
            this.collider = this.createdView.AddComponent<MeshCollider>();
        }

        /// <summary>
        /// Triangulates the closed edge polygon; the previous mesh is handed to Triangulate as the
        /// cache argument.
        /// </summary>
        public Mesh GenerateFloorHole(Mesh cachedMesh = null)
        {
            var polyPt = this.GeneratePolygonPoints();

            var boardMesh = new PolyMesh();
            boardMesh.AddPolygon(polyPt);

            return boardMesh.Triangulate(cachedMesh);
        }

        /// <summary>
        /// Reversing the min edge makes the loop run back along one edge and forward along the
        /// other, e.g. with two steps: m2,m1,m0,x0,x1,x2, closing from x2 back to m2.
        /// </summary>
        private Vector3[] GeneratePolygonPoints()
        {
            var polyPt = new List<Vector3>();
            polyPt.AddRange(this.minZOutline);
            polyPt.Reverse();
            polyPt.AddRange(this.maxZOutline);

            return polyPt.ToArray();
        }


        public void Create()
        {
            if (this.parent == null) { throw new Exception("Invalid Parent of Stairs!"); }
            if (this.stairs == null) { throw new Exception("Invalid stairs reference"); }

            var go = this.createdView;
            this.holder = go.transform;
            go.transform.position = this.stairs.transform.position;

            // On the first Create both lists are still empty (filled later by PrepareData), so
            // this only trips when a previous refresh left unequal lists.
            if (this.minZOutline.Count != this.maxZOutline.Count) { throw new Exception("Invalid Outline Count"); }

            go.transform.SetParentAndFollow(this.parent);
            // Lifts the holder 0.1 above the parent's surface.
            go.transform.Translate(Vector3.up * 0.1f);

            this.stairsText = new StairsDirectionText();
            this.element.SetHas2D(true);
            // Must be set before Refresh, because PrepareData derives appliedColor from
            // targetColor.
            this.targetColor = defaultColor;

            this.Refresh();
        }

        /// <summary>
        /// Only recolours existing lines and the label without redrawing, keeping the current zoom
        /// alpha so fading still applies to the gray.
        /// </summary>
        public void SetActiveColor(bool isActive)
        {
            this.targetColor = isActive ? this.defaultColor : GameConstants.REGION_INACTIVE_GRAY;
            Color applyColor = this.targetColor;
            applyColor.a = this.appliedColor.a;

            foreach (var kvp in this.lines)
            {
                kvp.Value.color = applyColor;
            }

            if (this.label != null) { this.label.color = applyColor; }
        }

        public void Refresh()
        {
            this.PrepareData();

            // Camera3D is swapped to the zoom camera just for drawing these lines, then restored
            // so other Vectrosity users keep their camera.
            var cam = VectorLine.Camera3D;
            VectorLine.SetCamera3D(this.zoomingCamera.unityCamera);

            this.GenerateOutVectorLine(this.minZOutline, this.maxZOutline);
            this.GenerateStepsLine(this.minZOutline, this.maxZOutline);
            this.GenerateArrowLine(this.minZOutline, this.maxZOutline);

            VectorLine.SetCamera3D(cam);

            // Label placement: midpoints of the first two step boundaries give its direction, and
            // diffV spans the stairs width at the first boundary.
            var arrowStart = (this.minZOutline[0] + this.maxZOutline[0]) / 2f;
            var arrowEnd = (this.minZOutline[1] + this.maxZOutline[1]) / 2f;
            var diffV = this.minZOutline[0] - this.maxZOutline[0];

            var snapShape = this.stairs.GetSnapShape();
            // The label is only updated for non-joiner stairs with a snap shape, and hidden when
            // the left region is connected.
            if (snapShape != null)
            {
                var isConnectedLeft = snapShape.GetLeftRegion().IsConnected();
                if (!this.stairs.IsJoiner())
                {
                    stairsText.SetRenderingData(this.createdView,
                                                this.createdView.transform.TransformPoint(arrowStart),
                                                this.createdView.transform.TransformPoint(arrowEnd),
                                                this.max.x,
                                                diffV,
                                                "UP",
                                                appliedColor);

                    this.stairsText.Refresh();
                    this.stairsText.createdView.SetActive(!isConnectedLeft);
                }
            }

            // The rebuilt mesh replaces the collider's shape, so hit testing follows the current
            // outline.
            this.outlineMesh = this.GenerateFloorHole(this.outlineMesh);
            this.collider.sharedMesh = this.outlineMesh;
        }

        private void PrepareData()
        {
            var dimension = this.stairs.GetObjectInfo().dimensions;
            min = new Vector3(-dimension.x / 2f, 0f, -dimension.z / 2f);
            max = new Vector3(dimension.x / 2f, dimension.y, dimension.z / 2f);

            // Both edges are flattened to the parent's height; GenerateLine later moves line
            // copies to the holder's height.
            FillOutline(this.minZOutline, this.min.z, this.stairs, this.parent.position.y);
            FillOutline(this.maxZOutline, this.max.z, this.stairs, this.parent.position.y);

            this.appliedColor = this.ComputeColorAlpha(this.targetColor);
        }

        /// <summary>
        /// Samples the curve at ratios 0, 1/n, ..., 1 with a sideways offset, e.g. stepCount 4
        /// gives 0, .25, .5, .75, 1 and five points, transformed to world space with y forced to
        /// yOffset. The i == 0 branch adds the start point once, so each later iteration
        /// contributes only its end.
        /// </summary>
        public static void FillOutline(List<Vector3> outline, float offset, Stairs stairs, float yOffset)
        {
            outline.Clear();
            var curve = stairs.curve;
            var dataPt = curve.PrepareBatchGetPt();
            int stepCount = stairs.stepCount;

            Transform pTransform = stairs.transform;
            for (int i = 0; i < stepCount; i++)
            {
                var start = (i / (float)stepCount);
                var end = ((i + 1) / (float)stepCount);

                if (i == 0)
                {
                    var ptMin = curve.GetPtAtRatio(dataPt, start, offset);
                    ptMin = pTransform.TransformPoint(ptMin);
                    ptMin.y = yOffset;
                    outline.Add(ptMin);
                }

                var ptMax = curve.GetPtAtRatio(dataPt, end, offset);
                ptMax = pTransform.TransformPoint(ptMax);
                ptMax.y = yOffset;
                outline.Add(ptMax);
            }
        }

        /// <summary>
        /// Alpha follows on-screen size: the largest dimension converted to centimetres through the
        /// zoom camera, clamped at SHADE_DISTANCE. A stair shown 0.4 cm wide gets alpha 0.4, one
        /// shown 2.5 cm gets 1, so small stairs fade out.
        /// </summary>
        private Color ComputeColorAlpha(Color appliedColor)
        {
            var dim = stairs.GetObjectInfo().dimensions;
            var bestSize = dim[Utils.GetMajorAxis(dim)];
            float vDist = ScalarConversion.UnityDistanceToCentimeter(this.zoomingCamera, bestSize);
            vDist = Mathf.Min(vDist, SHADE_DISTANCE);
            // With t already clamped to at most 1, this Lerp returns vDist unchanged and maps
            // negatives to 0.
            float normalizedDist = Mathf.Lerp(0f, 1f, vDist);

            Color c = appliedColor;
            c.a = normalizedDist;
            return c;
        }

        // generate lines on both sides of stairs
        private void GenerateOutVectorLine(List<Vector3> min, List<Vector3> max)
        {
            // Consecutive points are paired into discrete segments, giving n - 1 segments per edge
            // for n points.
            List<Vector3> linePts = new List<Vector3>();
            var uLen = min.Count - 1;
            for (int i = 0; i < uLen; i++)
            {
                linePts.Add(min[i]);
                linePts.Add(min[i + 1]);
            }

            var dLen = max.Count - 1;
            for (int i = 0; i < dLen; i++)
            {
                linePts.Add(max[i]);
                linePts.Add(max[i + 1]);
            }

            this.GenerateLine("StairsLine", linePts, LineType.Discrete);
        }

        private void GenerateStepsLine(List<Vector3> min, List<Vector3> max)
        {
            // generate step lines
            var stepLinePts = new List<Vector3>();
            // One cross segment per boundary, including the first and last edges, so the stair
            // ends are closed.
            for (int i = 0; i < min.Count; i++)
            {
                stepLinePts.Add(min[i]);
                stepLinePts.Add(max[i]);
            }

            this.GenerateLine("StepLine", stepLinePts, LineType.Discrete);
        }

        private void GenerateArrowLine(List<Vector3> min, List<Vector3> max)
        {
            // generate steps and arrow
            var arrowLinePts = new List<Vector3>();
            var len = min.Count;

            // Chains segments between successive boundary midpoints, leaving cur at the last
            // midpoint.
            var cur = Vector3.Lerp(min[0], max[0], 0.5f);
            for (int i = 0; i < len - 1; i++)
            {
                arrowLinePts.Add(cur);
                var next = i + 1;

                cur = (min[next] + max[next]) * 0.5f;
                arrowLinePts.Add(cur);
            }

            // assume nobody ever put a single step on auto generation
            var prev1 = len - 2;
            // dir points from the last midpoint back toward the previous one, so cur is the arrow
            // tip and both barbs trail 0.2 behind it, spread ±0.1 along the horizontal
            // perpendicular.
            var dir = (Vector3.Lerp(min[prev1], max[prev1], 0.5f) - cur).normalized;

            var arrowStart = cur;
            var arrowEnd = cur + (dir * 0.2f);
            var perpendicular = new Vector3(-dir.z, 0f, dir.x);

            arrowLinePts.Add(arrowStart);
            arrowLinePts.Add(arrowEnd + (perpendicular * 0.1f));
            arrowLinePts.Add(arrowStart);
            arrowLinePts.Add(arrowEnd + (perpendicular * -0.1f));

            this.GenerateLine("ArrowLine", arrowLinePts, LineType.Discrete);
        }

        private VectorLine GenerateLine(string name, List<Vector3> linePts, LineType type)
        {
            // Overrides every point's y with the holder height plus Y_OFFSET, replacing the parent
            // height set by FillOutline.
            linePts.BatchSetY(this.createdView.GetY() + Y_OFFSET);
            VectorLine line;
            // Reusing by name keeps one VectorLine per kind across refreshes instead of adding
            // duplicates.
            if (!this.lines.TryGetValue(name, out line))
            {
                line = new VectorLine(name, linePts, LINE_THICKNESS);
                this.lines.Add(name, line);
            }
            else { line.points3 = linePts; }

            line.texture = Resources.Load<Texture2D>(THIN_LINE_PATH);
            line.SetColor(appliedColor);
            line.lineType = type;
            line.joins = Joins.Weld;
            line.SetWidth(LINE_THICKNESS);
            // Matches the holder's layer so cameras culling by layer see lines and holder
            // together.
            line.layer = this.holder.gameObject.layer;

            line.Draw3D();

            // Parenting the line's transform to the holder lets it move with the holder and be
            // removed when the holder is destroyed.
            line.rectTransform.SetParent(this.createdView.transform);
            return line;
        }

        public void Destroy()
        {
            // Copies the values into a new list before destroying the lines.
            VectorLine.Destroy(new List<VectorLine>(this.lines.Values));
            this.createdView.DestroyObject(true);
            // Reverses the SetHas2D(true) done in Create.
            this.element.SetHas2D(false);

            // A generated Mesh is an asset not owned by the GameObject, so destroying the holder
            // leaves it alive; it is freed separately.
            if (this.outlineMesh != null) { UnityEngine.Object.Destroy(this.outlineMesh); }
        }
    }
}
