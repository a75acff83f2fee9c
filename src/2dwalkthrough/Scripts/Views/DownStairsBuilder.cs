/*
 * Draws the minimap view of stairs going down through a floor hole. It draws a closed outline of
 * the hole, a line between the hole's first and last corners, tread lines, a centre path with an
 * arrowhead, and a DOWN label. The constructor makes the empty view object. Create parents it,
 * marks the scene element as having a 2D view and calls Refresh, which rebuilds the outline and
 * redraws the lines under the zooming camera. Lines are cached by name in vectorLines, so a later
 * Refresh updates the existing VectorLine objects instead of adding new ones. CreateHole2D builds
 * a filled hole mesh on demand and ShowHole toggles it; Destroy releases the lines, the mesh and
 * the view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public class DownStairsBuilder : ViewCreator, ViewDestroyer, ViewRefresher
    {
        private const float LINE_WIDTH = 1f;
        /// <summary>
        /// GenerateLine lifts every line point to the view's own height plus this amount.
        /// </summary>
        private const float Y_OFFSET = 3f;
        private const string THIN_LINE_PATH = "Minimap/ThinLine_white";
        private static readonly Color LINE_COLOR = new Color(0.85f, 0.85f, 0.85f);
        public ArchRoom affectedRoom { get; private set; }
        public Dictionary<string, VectorLine> vectorLines { get; private set; }
        public W2DStructure structure;
        public GameObject createdView { get; private set; }
        private Transform parent;
        private Stairs downStair;
        private Transform holder;
        /// <summary>
        /// Hole corners with y flattened to the parent's world height; ComputeOutline fills it and
        /// GenerateArrowDirection reads it.
        /// </summary>
        private Vector3[] holeArray;
        /// <summary>
        /// The same corners closed into a loop by repeating the first one; GenerateLine later moves
        /// this list to line height in place.
        /// </summary>
        private List<Vector3> stairPts;
        private StairsDirectionText stairsText;
        /// <summary>
        /// Samples along the stair's two side edges, rebuilt by SetOutlines on every refresh.
        /// </summary>
        private List<Vector3> maxZOutline;
        private List<Vector3> minZOutline;
        private MmCamera zoomingCamera;
        private SceneElement element;
        /// <summary>
        /// 2D copy of the hole polygon, used only by IsIntersectingWith.
        /// </summary>
        private Vector2[] holeWorldPoints;
        private MeshRenderer holeRenderer;
        private MeshFilter holeFilter;

        /// <summary>
        /// The view object is made here rather than in Create, so Stairs2D can hand createdView to
        /// the entity core straight after construction.
        /// </summary>
        internal DownStairsBuilder(Transform _parent, DownStairHoles stairHole, MmCamera _zoomingCamera)
        {
            this.affectedRoom = stairHole.archRoom;
            this.downStair = stairHole.stairs;
            this.holeWorldPoints = Utils.To2D(stairHole.holes);
            this.parent = _parent;
            this.zoomingCamera = _zoomingCamera;
            this.element = this.downStair.element;

            this.vectorLines = new Dictionary<string, VectorLine>();
            this.createdView = new GameObject("DownStairs");
        }

        public void Create()
        {
            var go = this.createdView;
            this.holder = go.transform;

            go.transform.SetParentAndFollow(parent);
            go.transform.localPosition = Vector3.zero;
            // After zeroing, the view is moved 0.1 along its own up axis, so it sits just above
            // its parent's origin.
            go.transform.Translate(Vector3.up * 0.1f);

            this.stairsText = new StairsDirectionText();
            if (element != null) { this.element.SetHas2D(true); }
            this.Refresh();
        }

        public void CreateHole2D()
        {
            // The guard makes repeat calls do nothing: the renderer, filter and mesh are added
            // once and start hidden.
            if (holeRenderer == null)
            {
                this.holeRenderer = this.createdView.AddComponent<MeshRenderer>();
                this.holeFilter = this.createdView.AddComponent<MeshFilter>();
                this.holeFilter.sharedMesh = this.GenerateCeilingHole();
                ShowHole(false);
            }
        }

        public bool IsIntersectingWith(Vector2[] poly)
        {
            return Utils.PolygonsIntersect(poly, holeWorldPoints, 0f);
        }

        public bool IsDifferentRoom(ArchRoom room)
        {
            // A null room returns false, so it never counts as different.
            return room != null && this.affectedRoom != room;
        }

        public void ShowHole(bool isShowing)
        {
            // holeRenderer exists only after CreateHole2D, so that method must run before this
            // one.
            this.holeRenderer.enabled = isShowing;

            if (this.affectedRoom == null || this.affectedRoom.view2D == null)
            {
                return;
            }

            // The hole borrows the room's 2D floor material; if there is none, the renderer stays
            // off even when isShowing is true.
            var floorMat = this.affectedRoom.view2D.GetMaterial();
            if (floorMat == null)
            {
                this.holeRenderer.enabled = false;
            }
            this.holeRenderer.sharedMaterial = floorMat;
        }

        public void Hide()
        {
            foreach (var line in this.vectorLines.Values) { line.active = false; }
            this.stairsText.Hide();
        }

        public Mesh GenerateCeilingHole()
        {
            // Uses the raw hole points with their own y values, not the flattened holeArray.
            var holeArray = new List<Vector3>(
                affectedRoom.floorHoles.Find(x => x.stairs == downStair).holes);

            // The reversed point order flips the winding handed to Utils.CreatePolygon.
            holeArray.Reverse();
            return Utils.CreatePolygon(holeArray.ToArray(), true);
        }


        public void Refresh()
        {
            // This must run first because both drawing calls below read holeArray and stairPts.
            this.ComputeOutline();

            // The shared VectorLine 3D camera is swapped to the zooming camera only while drawing,
            // then restored, so other lines keep theirs.
            var cam = VectorLine.Camera3D;
            VectorLine.SetCamera3D(this.zoomingCamera.unityCamera);

            this.GenerateLine(downStair.name, stairPts, LineType.Continuous);
            this.GenerateArrowDirection(createdView, downStair.name);

            VectorLine.SetCamera3D(cam);
        }

        private void ComputeOutline()
        {
            var floorHole = affectedRoom.floorHoles.Find(x => x.stairs == downStair);
            // Without a matching hole, the previous holeArray and stairPts are kept for drawing.
            if (floorHole == null)
            {
                return;
            }

            var stairPts = floorHole.holes;
            this.holeArray = new Vector3[stairPts.Length];

            var ySelf = parent.position.y;
            // Example: corners (0,5,0), (2,5,0), (2,5,3), (0,5,3) with a parent y of 1 become the
            // same corners at y 1. The append below then gives five points, a closed rectangle.
            for (int i = 0; i < holeArray.Length; i++)
            {
                holeArray[i] = stairPts[i];
                holeArray[i].y = ySelf;
            }

            this.stairPts = new List<Vector3>(this.holeArray);
            this.stairPts.Add(this.stairPts[0]);
        }

        private void GenerateArrowDirection(GameObject go, string stairName)
        {
            var middleIndx = this.holeArray.Length / 2;
            int start = 0;
            int end = this.holeArray.Length - 1;

            // draw path
            var ptList = new List<Vector3> { this.holeArray[start], this.holeArray[end] };
            this.GenerateLine(stairName + "pts", ptList, LineType.Continuous);

            // Distance between the first and last corners; it becomes the label width.
            var distW = Vector3.Distance(this.holeArray[0], this.holeArray[end]);
            this.GenerateStepsAndArrow(go, distW, middleIndx);

            // compute direction
            var wdir = this.holeArray[start] - this.holeArray[end];
            // The label anchors are the midpoint of the end corners and the midpoint of their
            // inner neighbours. With only two corners both midpoints coincide, and SetTransform
            // then leaves the label in place.
            var arrowStart = (this.holeArray[start] + this.holeArray[end]) / 2;
            var arrowEnd = (this.holeArray[start + 1] + this.holeArray[end - 1]) / 2f;

            var socket = this.downStair.GetTopSocket();
            // Joiners and stairs without a top socket get no label. The label is hidden while the
            // top socket is connected above.
            if (!downStair.IsJoiner() && socket != null)
            {
                var isConnectedAbove = socket.IsConnected();
                this.stairsText.SetRenderingData(go,
                                                 go.transform.TransformPoint(arrowStart),
                                                 go.transform.TransformPoint(arrowEnd),
                                                 distW, wdir, "DOWN", LINE_COLOR);

                this.stairsText.Refresh();
                this.stairsText.createdView.SetActive(!isConnectedAbove);
            }
        }

        private void SetOutlines()
        {
            this.maxZOutline = new List<Vector3>();
            this.minZOutline = new List<Vector3>();

            var dimension = this.downStair.GetObjectInfo().dimensions;
            var depthHalf = (dimension.z / 2f);

            var pTansform = this.downStair.transform;
            var curve = this.downStair.curve;
            var dataPt = curve.PrepareBatchGetPt();

            var approxNumSteps = this.downStair.visibleStepCountOnHole;
            // Example: visibleStepCountOnHole 4 gives i from 0 to 4 and ratios 0, 0.25, 0.5, 0.75
            // and 1. These are mapped between holeStartRatio and holeEndRatio, giving five samples
            // per edge.
            for (int i = 0; i <= approxNumSteps; i++)
            {
                var ratio = i / (float)approxNumSteps;
                var ratioC = Mathf.Lerp(this.downStair.holeStartRatio, this.downStair.holeEndRatio, ratio);

                // Offsets of minus and plus half the stair depth trace its two sides; the
                // curve-local points are turned into world space through the stair transform.
                var pt = curve.GetPtAtRatio(dataPt, ratioC, -depthHalf);
                this.minZOutline.Add(pTansform.TransformPoint(pt));

                var rpt = curve.GetPtAtRatio(dataPt, ratioC, depthHalf);
                this.maxZOutline.Add(pTansform.TransformPoint(rpt));
            }
        }

        private void GenerateStepsAndArrow(GameObject go, float thickness, int halfSize)
        {
            SetOutlines();
            var stepCount = this.minZOutline.Count;

            var linePts = new List<Vector3>();
            // Centre of the first sample. Each pass links the previous centre to the current one
            // to build the middle path; the pass at i 0 adds a zero-length pair.
            var prevMin = (this.minZOutline[0] + this.maxZOutline[0]) / 2f;

            for (int i = 0; i < stepCount; i++)
            {
                // Treads join the two edges only at interior samples. With five samples they are
                // drawn at i 1, 2 and 3.
                if (i > 0 && i < stepCount - 1)
                {
                    linePts.Add(this.minZOutline[i]);
                    linePts.Add(this.maxZOutline[i]);
                }

                var cmax = (this.minZOutline[i] + this.maxZOutline[i]) / 2f;
                linePts.Add(prevMin);
                linePts.Add(cmax);
                prevMin = cmax;
            }

            var arrowStart = (this.minZOutline[0] + this.maxZOutline[0]) / 2f;
            // This needs at least two samples, so visibleStepCountOnHole must be 1 or more. The
            // arrowhead is two segments from the first centre to points 0.2 along the path and 0.1
            // to either side in the XZ plane.
            var arrowDir = ((this.minZOutline[1] + this.maxZOutline[1]) / 2f - arrowStart).normalized;
            var arrowEnd = arrowStart + (arrowDir * 0.2f);
            var perpendicular = new Vector3(-arrowDir.z, 0f, arrowDir.x);

            linePts.Add(arrowStart);
            linePts.Add(arrowEnd + (perpendicular * 0.1f));
            linePts.Add(arrowStart);
            linePts.Add(arrowEnd + (perpendicular * -0.1f));

            // Discrete draws each consecutive pair of points as its own segment, which is why
            // every segment above is added as two points.
            this.GenerateLine("DownSteps", linePts, LineType.Discrete);
        }

        private VectorLine GenerateLine(string name, List<Vector3> linePts, LineType type)
        {
            // This changes the caller's list in place, so stairPts and the other lists end up at
            // line height.
            linePts.BatchSetY(this.createdView.GetY() + Y_OFFSET);
            VectorLine line;
            // The name is the cache key: a repeated name replaces the points of the existing line
            // instead of creating another.
            if (!this.vectorLines.TryGetValue(name, out line))
            {
                line = new VectorLine(name, linePts, LINE_WIDTH);
                this.vectorLines.Add(name, line);
            }
            else { line.points3 = linePts; }

            line.texture = Resources.Load<Texture2D>(THIN_LINE_PATH);

            line.color = LINE_COLOR;
            line.lineType = type;
            line.SetWidth(LINE_WIDTH);
            line.layer = this.holder.gameObject.layer;

            line.Draw3D();

            line.rectTransform.SetParent(this.createdView.transform);
            return line;
        }

        public void Destroy()
        {
            VectorLine.Destroy(new List<VectorLine>(this.vectorLines.Values));
            if (this.holeFilter != null)
            {
                // The hole mesh exists only if CreateHole2D ran, so it is destroyed only when a
                // filter is present.
                UnityEngine.GameObject.Destroy(this.holeFilter.sharedMesh);
            }

            this.createdView.DestroyChildren();
            this.createdView.DestroyObject();
            // Undoes the SetHas2D(true) call made in Create.
            if (this.element != null) { this.element.SetHas2D(false); }
        }

    }
}
