/*
 * Draws a top-down 2D view of one scene object under a holder GameObject that follows a given
 * parent. The view is either a pooled SVG sprite laid flat and sized to the object's footprint, or
 * Vectrosity line segments drawn with a zooming camera. The constructor captures the object data
 * and creates the holder. Create parents the holder, allocates point buffers, builds the SVG if
 * one exists, flags the element and draws. Refresh redraws along exactly one path: SVG, bench
 * outline, column outline, or a box plus a symbol chosen by name. Destroy returns the SVG to its
 * pool and removes the lines and holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D {
    /// <summary>
    /// Creates vector line and SVG representation of a scene object
    /// </summary>
    public class Object2DBuilder : ViewCreator, ViewDestroyer, ViewRefresher {

        /// <summary>
        /// Static and shared by every instance. RefreshSVG reuses it to hold the parent's
        /// horizontal offset and overwrites it before each use, so no new vector is built per
        /// refresh.
        /// </summary>
        private static Vector3 svgMoveVector = Vector3.zero;

        private SVGObjectController.SVGInstance svgInstance;
        /// <summary>
        /// Pooled object of the SVG instance, or null when Create found no SVG. Refresh and Destroy
        /// use this null check to choose the SVG path over the line paths.
        /// </summary>
        public GameObject svg {
            get {
                if (svgInstance == null) {
                    return null;
                }
                return svgInstance.pooledObject;
            }
        }

        private KitchenBench kitchenBench;

        /// <summary>
        /// Endpoint pairs of the bench segments. Create allocates it, and each Refresh clears and
        /// refills it before handing it to the cached "KitchenBench" line.
        /// </summary>
        private List<Vector3> benchLinePts;

        private Column column;
        /// <summary>
        /// Endpoint pairs for every column outline edge plus the closing edge, refilled by
        /// RefreshColumn.
        /// </summary>
        private List<Vector3> columnLinePts;

        private ObjectInfo objectinfo;
        private Transform parent;
        /// <summary>
        /// The four top corners of the object's box in world space, filled by FillOtherOutline.
        /// Every Draw method indexes 0 to 3 and relies on that fixed corner order.
        /// </summary>
        private List<Vector3> vectorPoints;
        private List<Vector3> objectDimensionPoints;

        private MmCamera zoomingCamera;

        /// <summary>
        /// Set only in Create. RefreshSVG parents the sprite to it and GenerateVectorLine reads its
        /// layer, so Create must run before any Refresh.
        /// </summary>
        private Transform holder;
        /// <summary>
        /// Line colour whose alpha ComputeColorAlpha sets. When the room can hide preview objects,
        /// the Prepare methods return early and keep the colour computed last time.
        /// </summary>
        private Color appliedColor;

        private SceneElement element;
        /// <summary>
        /// Fixed at construction. Refresh also checks GetColumn again before taking the column
        /// path.
        /// </summary>
        private bool isColumn;

        /// <summary>
        /// Lines keyed by the name given to GenerateVectorLine. Each shape kind owns one
        /// VectorLine, and later refreshes update it instead of creating another.
        /// </summary>
        public Dictionary<string, VectorLine> lines { get; private set; }

        public GameObject createdView { get; private set; }
        private List<Vector3> _lines = new List<Vector3>();

        /// <summary>
        /// Looks up the bench and column once and creates the holder GameObject right away; the
        /// holder stays unparented until Create.
        /// </summary>
        internal Object2DBuilder(ObjectInfo objectinfo, Transform parent, MmCamera zoomingCamera) {
            this.objectinfo = objectinfo;
            this.parent = parent;
            this.zoomingCamera = zoomingCamera;

            element = objectinfo.element;

            lines = new Dictionary<string, VectorLine>();
            vectorPoints = new List<Vector3>();
            objectDimensionPoints = new List<Vector3>();

            kitchenBench = objectinfo.GetKitchenBench();
            column = objectinfo.GetColumn();

            createdView = new GameObject("Object2DHolder");
            isColumn = column != null;
        }

        /// <summary>
        /// Must be called once before Refresh, because it sets holder and the point lists. It
        /// throws if no parent was given.
        /// </summary>
        public void Create() {

            if (parent == null) {
                throw new Exception("Invalid Parent of object parent!");
            }

            if (objectinfo == null) {
                throw new Exception("Invalid stairs reference");
            }

            var holderGO = createdView;
            holder = holderGO.transform;

            // Every line and the SVG end up under this holder, so destroying createdView in
            // Destroy takes them with it.
            W2DUtils.SetParentAndFollow(holderGO.transform, parent);

            //just allocate a new list along with it's internal array each time a full build occurs.
            //this also ensures we have trimmed the excess capacity of the array internally.
            if (kitchenBench != null) {
                //8 = 4 lines, and each line needs a from and to 2D point. since we can have
                //4 lines, the capacity will be 4 lines * 2 points
                benchLinePts = new List<Vector3>(8);
            } else if (column != null) {
                // A column outline has a variable number of points, so no capacity is reserved.
                columnLinePts = new List<Vector3>();
            }

            // Once an SVG exists, every later Refresh uses it instead of lines, because Refresh
            // checks svg first.
            if (MainSystem.svgsObjects.HasSVG(objectinfo)) {
                MainSystem.svgsObjects.CreateSVG(objectinfo, out svgInstance);
                if (svg != null) {
                    // The material is assigned first so the colour set below lands on the normal
                    // material. The sprite is placed before the collider is added.
                    svgInstance.spriteView.material = SVGObjectController.normal;
                    RefreshSVG();
                    svgInstance.spriteView.material.SetColor("_Color",MainSystem.userPrefs.defaultWallLineColour);
                    // Adds a collider so physics raycasts can hit the flat sprite.
                    svg.AddComponent<BoxCollider>();
                }
            }

            // Paired with SetHas2D(false) in Destroy.
            element.SetHas2D(true);
            // Draws the lines; with an SVG it positions the sprite a second time.
            Refresh();
        }

        public void Refresh() {

            // VectorLine.Camera3D is static and shared by all Vectrosity lines. It is saved here
            // and restored at the end, so drawing with the zooming camera does not change the
            // camera other lines use.
            Camera cachedCamera = VectorLine.Camera3D;

            if (svg != null) {
                RefreshSVG();
            } else if (kitchenBench != null) {
                VectorLine.SetCamera3D(zoomingCamera.unityCamera);
                //get major axis and line colour
                PrepareBenchData();

                //fill outline
                Vector3[] outline = objectinfo.snapShape.GetOutline2D(true).To3D(0f);
                // The segments below read the first two and last two points, so the outline needs
                // at least two points.
                int outlineCount = outline.Length;

                //determine which sides are connected
                bool isLeftConnected = objectinfo.snapShape.GetLeftRegion().IsConnected();
                bool isRightConnected = objectinfo.snapShape.GetRightRegion().IsConnected();
                objectinfo.snapShape.GetAllConnected();

                benchLinePts.Clear();

                //if On Left side, draw 3 lines, if on right, draw 3 lines
                if (isLeftConnected) {
                    benchLinePts.Add(outline[0]);
                    benchLinePts.Add(outline[outlineCount - 1]);

                    benchLinePts.Add(outline[1]);
                    benchLinePts.Add(outline[outlineCount - 2]);

                    benchLinePts.Add(outline[outlineCount - 1]);
                    benchLinePts.Add(outline[outlineCount - 2]);

                } else if (isRightConnected) {
                    benchLinePts.Add(outline[0]);
                    benchLinePts.Add(outline[1]);

                    benchLinePts.Add(outline[0]);
                    benchLinePts.Add(outline[outlineCount - 1]);

                    benchLinePts.Add(outline[1]);
                    benchLinePts.Add(outline[outlineCount - 2]);
                }
                else {
                    benchLinePts.Add(outline[0]);
                    benchLinePts.Add(outline[1]);

                    benchLinePts.Add(outline[0]);
                    benchLinePts.Add(outline[outlineCount - 1]);

                    benchLinePts.Add(outline[1]);
                    benchLinePts.Add(outline[outlineCount - 2]);

                    benchLinePts.Add(outline[outlineCount - 1]);
                    benchLinePts.Add(outline[outlineCount - 2]);
                }

                // GenerateVectorLine changes the Y of these points in place and may keep this very
                // list as the line's points.
                GenerateVectorLine("KitchenBench", benchLinePts);
            } else if (isColumn && objectinfo.GetColumn() != null) {
                RefreshColumn();
            } else {
                // Runs first because GenerateLine reads the vectorPoints that this fills.
                PrepareOtherData();
                VectorLine.SetCamera3D(zoomingCamera.unityCamera);
                GenerateLine();
            }
            // Restored on every path, including the SVG path, which never changed it.
            VectorLine.SetCamera3D(cachedCamera);
        }

        private void PrepareBenchData() {

            // The alpha comes from the bench's own object info, not from objectinfo.
            var room = kitchenBench.GetObjectInfo().GetRoom();
            if (room && room.canHidePreviewObjects) {
                return;
            }

            Vector3 bbDimensions = kitchenBench.GetObjectInfo().dimensions;

            var majorAxis = Utils.GetMajorAxis(bbDimensions);
            // The size along the axis Utils.GetMajorAxis returns is what drives the line alpha.
            var bestSize = bbDimensions[majorAxis];

            appliedColor = ComputeColorAlpha(MainSystem.userPrefs.defaultWallLineColour, bestSize);
        }

        private void PrepareColumnData() {

            var room = objectinfo.GetRoom();
            if (room && room.canHidePreviewObjects) {
                return;
            }

            Vector3 bbDimensions = objectinfo.dimensions;

            var majorAxis = Utils.GetMajorAxis(bbDimensions);
            var bestSize = bbDimensions[majorAxis];

            appliedColor = ComputeColorAlpha(MainSystem.userPrefs.defaultWallLineColour, bestSize);
        }

        private void RefreshColumn() {

            // Fetched again on each refresh, so a replaced column object is picked up.
            column = objectinfo.GetColumn();

            VectorLine.SetCamera3D(zoomingCamera.unityCamera);

            PrepareColumnData();

            //fill outline
            Vector3[] outline = column.Get2DOutline(true);
            // outline[0] below throws on an empty outline, so at least one point is needed.
            int outlineCount = outline.Length;

            columnLinePts.Clear();

            // Each neighbouring pair becomes one discrete segment. With 4 points P0..P3 the loop
            // adds P0–P1, P1–P2 and P2–P3, and the lines after it add the closing P0–P3, giving 2n
            // = 8 points.
            for (int it1 = 1; it1 < outlineCount; ++it1) {
                columnLinePts.Add(outline[it1 - 1]);
                columnLinePts.Add(outline[it1]);
            }

            columnLinePts.Add(outline[0]);
            columnLinePts.Add(outline[outlineCount - 1]);

            GenerateVectorLine("Column", columnLinePts);
        }

        private void RefreshSVG() {
            if (svg == null) {
                return;
            }

            W2DUtils.SetParentAndFollow(svg.transform, holder);
            var svgTransform = svg.transform;
            // Rotation is reset so the two Rotate calls below start from identity instead of
            // adding up over refreshes.
            svgTransform.rotation = Quaternion.identity;

            svgTransform.CopyWorldPosition(objectinfo.transform);
            SetupGlobalHolderChildren.SetLocalY(svgTransform, 0f);
            // The footprint dimensions go to 2D with z forced to 1, then the SVG group turns them
            // into the final local scale.
            var svgScale = ((Vector3)objectinfo.dimensions.To2D());
            svgScale.z = 1f;
            svgScale = svgInstance.group.ComputeScale(svgScale);
            svgTransform.localScale = svgScale;
            // Tipping 90° about local X lays the sprite flat. It is then spun about world Y by the
            // yaw of the object's main object, so its heading matches the object.
            svgTransform.Rotate(90f, 0, 0);
            var zoomingTransform = CameraController.GetMainObject(objectinfo.gameObject).transform;
            svgTransform.Rotate(0, zoomingTransform.rotation.eulerAngles.y, 0, Space.World);
            // Lifts the sprite 0.1 world units, then shifts it by the parent's X and Z position
            // while keeping Y.
            svgTransform.Translate(0, 0.1f, 0f, Space.World);
            svgMoveVector.Set(parent.position.x, 0f, parent.position.z);
            svgTransform.Translate(svgMoveVector, Space.World);
            
        }

        private void PrepareOtherData() {

            // Filled before the room check, so the outline stays current even when the colour is
            // left unchanged.
            FillOtherOutline(objectinfo, parent.position.y);

            var room = objectinfo.GetRoom();
            if (room && room.canHidePreviewObjects) {
                return;
            }


            Vector3 bbDimensions = objectinfo.dimensions;


            var majorAxis = Utils.GetMajorAxis(bbDimensions);
            var bestSize = bbDimensions[majorAxis];

            appliedColor = ComputeColorAlpha(MainSystem.userPrefs.defaultWallLineColour, bestSize);
        }

        private void FillOtherOutline(ObjectInfo objInfo, float yOffset) {
            vectorPoints.Clear();
            Vector3 halfExtents = Vector3.one;

            var targetTransform = objInfo.transform;

            Vector3 localMin;
            Vector3 localMax;
            objInfo.GetLocalBBox(out localMin, out localMax);
            // The corners sit on the top face (+y) of a box centred on the transform origin.
            // TransformPoint applies the position, rotation and scale.
            halfExtents = objInfo.dimensions / 2f;

            var corners = new Vector3[4];
            // Corner order is 0 (+x,+z), 1 (+x,−z), 2 (−x,+z), 3 (−x,−z). For dimensions (2,1,4)
            // the local corners are (1,0.5,2), (1,0.5,−2), (−1,0.5,2) and (−1,0.5,−2).
            corners[0] = new Vector3(halfExtents.x, halfExtents.y, halfExtents.z);
            corners[0] = targetTransform.TransformPoint(corners[0]);
            vectorPoints.Add(corners[0]);

            corners[1] = new Vector3(halfExtents.x, halfExtents.y, -halfExtents.z);
            corners[1] = targetTransform.TransformPoint(corners[1]);
            vectorPoints.Add(corners[1]);

            corners[2] = new Vector3(-halfExtents.x, halfExtents.y, halfExtents.z);
            corners[2] = targetTransform.TransformPoint(corners[2]);
            vectorPoints.Add(corners[2]);

            corners[3] = new Vector3(-halfExtents.x, halfExtents.y, -halfExtents.z);
            corners[3] = targetTransform.TransformPoint(corners[3]);
            vectorPoints.Add(corners[3]);
        }

        private void GenerateLine() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // These four pairs trace the box perimeter 0→1→3→2→0.
            minKeypoints.Add(vectorPoints[0]);
            maxKeypoints.Add(vectorPoints[1]);

            minKeypoints.Add(vectorPoints[1]);
            maxKeypoints.Add(vectorPoints[3]);

            minKeypoints.Add(vectorPoints[3]);
            maxKeypoints.Add(vectorPoints[2]);

            minKeypoints.Add(vectorPoints[2]);
            maxKeypoints.Add(vectorPoints[0]);

            // Contains is case-sensitive and the order matters. "Armchair" does not match "Chair";
            // "Bedside Table" must be tested before "Bed" and "Table". Chair, armchair and bed
            // draw only their own shape, while bedside, table and sink also draw the perimeter as
            // a separate "Object2D" line.
            if (objectinfo.name.Contains("Chair")) DrawChair();
            else if (objectinfo.name.Contains("Armchair") || objectinfo.name.Contains("Sofa") || objectinfo.name.Contains("Couch")) DrawArmchair();
            else if (objectinfo.name.Contains("Bedside Table") || objectinfo.name.Contains("Bedside table")) {
                DrawBedside();
                DrawObject2DLine(minKeypoints, maxKeypoints);
            } else if (objectinfo.name.Contains("Bed")) DrawBed();
            else if (objectinfo.name.Contains("Table")) {
                DrawTable();
                DrawObject2DLine(minKeypoints, maxKeypoints);
            } else if (objectinfo.name.Contains("Sink")) {
                DrawSink();
                DrawObject2DLine(minKeypoints, maxKeypoints);
            } else DrawObject2DLine(minKeypoints, maxKeypoints);
        }

        private void DrawChair() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // Points 10% in from each end of edge 0–2. With corner 0 at x=1 and corner 2 at x=−1
            // on an unrotated, unscaled transform, lrp11 lands at x=0.8 and lrp12 at x=−0.8.
            var lrp11 = Vector3.Lerp(vectorPoints[0], vectorPoints[2], 0.1f);
            var lrp12 = Vector3.Lerp(vectorPoints[2], vectorPoints[0], 0.1f);
            minKeypoints.Add(lrp11);
            maxKeypoints.Add(lrp12);

            var lrp13 = Vector3.Lerp(vectorPoints[2], vectorPoints[3], 0.1f);
            var lrp14 = Vector3.Lerp(vectorPoints[0], vectorPoints[1], 0.1f);
            // An inner line between the 10% points of edges 2–3 and 0–1, pulled in 10% from each
            // end.
            var lrp15 = Vector3.Lerp(lrp13, lrp14, 0.1f);
            var lrp16 = Vector3.Lerp(lrp14, lrp13, 0.1f);
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp16);

            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp12);

            minKeypoints.Add(lrp16);
            maxKeypoints.Add(lrp11);

            // Edge 3–1 is drawn in full. The remaining segments link corners 3 and 1 to the inner
            // points.
            minKeypoints.Add(vectorPoints[3]);
            maxKeypoints.Add(lrp12);

            minKeypoints.Add(vectorPoints[3]);
            maxKeypoints.Add(vectorPoints[1]);

            minKeypoints.Add(vectorPoints[1]);
            maxKeypoints.Add(lrp16);

            GenerateChairLine(minKeypoints, maxKeypoints);
        }

        private void GenerateChairLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            // Interleaves the two lists into min/max pairs, one segment each. max must be at least
            // as long as min.
            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Chair", line);
        }

        private void DrawBed() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // Starts with the full perimeter, the same as the plain box.
            minKeypoints.Add(vectorPoints[0]);
            maxKeypoints.Add(vectorPoints[1]);

            minKeypoints.Add(vectorPoints[1]);
            maxKeypoints.Add(vectorPoints[3]);

            minKeypoints.Add(vectorPoints[3]);
            maxKeypoints.Add(vectorPoints[2]);

            minKeypoints.Add(vectorPoints[2]);
            maxKeypoints.Add(vectorPoints[0]);

            // Both edges 3→2 and 1→0 are cut at 65% and 45%. lrp13 and lrp123 sit 65% of the way
            // across between those cuts, and the segments join them.
            var lrp11 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.65f);
            var lrp12 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.65f);
            var lrp13 = Vector3.Lerp(lrp11, lrp12, 0.65f);
            minKeypoints.Add(lrp11);
            maxKeypoints.Add(lrp13);

            var lrp122 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.45f);
            minKeypoints.Add(lrp13);
            maxKeypoints.Add(lrp122);

            var lrp123 = Vector3.Lerp(Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.45f), lrp122, 0.65f);
            minKeypoints.Add(lrp13);
            maxKeypoints.Add(lrp123);

            minKeypoints.Add(lrp123);
            maxKeypoints.Add(lrp122);

            // Cuts at 70% and 93% along both long edges. For an edge of length 4 from corner 1
            // these lie 2.8 and 3.72 from it.
            var lrp14 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.7f);
            var lrp15 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.93f);
            var lrp16 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.7f);
            var lrp17 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.93f);
            // Each cross line is cut at 10% and 45% from both ends, giving two small rectangles
            // side by side between the 70% and 93% lines. The four segments after these close the
            // rectangles.
            var lrp141 = Vector3.Lerp(lrp17, lrp15, 0.1f);
            var lrp161 = Vector3.Lerp(lrp17, lrp15, 0.45f);
            minKeypoints.Add(lrp141);
            maxKeypoints.Add(lrp161);

            var lrp142 = Vector3.Lerp(lrp15, lrp17, 0.1f);
            var lrp162 = Vector3.Lerp(lrp15, lrp17, 0.45f);
            minKeypoints.Add(lrp142);
            maxKeypoints.Add(lrp162);

            var lrp143 = Vector3.Lerp(lrp16, lrp14, 0.1f);
            var lrp163 = Vector3.Lerp(lrp16, lrp14, 0.45f);
            minKeypoints.Add(lrp143);
            maxKeypoints.Add(lrp163);

            var lrp144 = Vector3.Lerp(lrp14, lrp16, 0.1f);
            var lrp164 = Vector3.Lerp(lrp14, lrp16, 0.45f);
            minKeypoints.Add(lrp144);
            maxKeypoints.Add(lrp164);

            minKeypoints.Add(lrp141);
            maxKeypoints.Add(lrp143);

            minKeypoints.Add(lrp161);
            maxKeypoints.Add(lrp163);

            minKeypoints.Add(lrp142);
            maxKeypoints.Add(lrp144);

            minKeypoints.Add(lrp162);
            maxKeypoints.Add(lrp164);

            GenerateBedLine(minKeypoints, maxKeypoints);
        }

        private void GenerateBedLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Bed", line);
        }

        private void DrawArmchair() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // The inner back line is 15% along edges 0–1 and 2–3, then pulled in 15% from each
            // end.
            var lrp11 = Vector3.Lerp(vectorPoints[0], vectorPoints[1], 0.15f);
            var lrp12 = Vector3.Lerp(vectorPoints[2], vectorPoints[3], 0.15f);
            var lrp13 = Vector3.Lerp(lrp12, lrp11, 0.15f);
            var lrp14 = Vector3.Lerp(lrp11, lrp12, 0.15f);
            minKeypoints.Add(lrp13);
            maxKeypoints.Add(lrp14);

            var lrp15 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.05f);
            var lrp16 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.05f);
            var lrp17 = Vector3.Lerp(lrp15, lrp16, 0.15f);
            var lrp18 = Vector3.Lerp(lrp16, lrp15, 0.15f);
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp17);

            minKeypoints.Add(lrp16);
            maxKeypoints.Add(lrp18);

            // Edge 1–3 is replaced by its inner 15%–85% part, lrp19 to lrp20. Edges 0–2, lrp15–0
            // and 2–lrp16 close the outer shape.
            var lrp19 = Vector3.Lerp(vectorPoints[1], vectorPoints[3], 0.15f);
            var lrp20 = Vector3.Lerp(vectorPoints[3], vectorPoints[1], 0.15f);
            minKeypoints.Add(lrp14);
            maxKeypoints.Add(lrp19);

            minKeypoints.Add(lrp13);
            maxKeypoints.Add(lrp20);

            minKeypoints.Add(lrp19);
            maxKeypoints.Add(lrp20);

            minKeypoints.Add(lrp15);
            maxKeypoints.Add(vectorPoints[0]);

            minKeypoints.Add(vectorPoints[0]);
            maxKeypoints.Add(vectorPoints[2]);

            minKeypoints.Add(vectorPoints[2]);
            maxKeypoints.Add(lrp16);

            GenerateArmchairLine(minKeypoints, maxKeypoints);
        }

        private void GenerateArmchairLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Armchair", line);
        }

        private void DrawBedside() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // The inner rectangle is inset 5% along edges 0–1 and 2–3, and 5% across. For a box 2
            // wide in x and 4 in z this is 0.2 on the z sides and 0.1 on the x sides.
            var lrp11 = Vector3.Lerp(vectorPoints[0], vectorPoints[1], 0.05f);
            var lrp12 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.05f);
            var lrp13 = Vector3.Lerp(vectorPoints[2], vectorPoints[3], 0.05f);
            var lrp14 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.05f);
            var lrp15 = Vector3.Lerp(lrp13, lrp11, 0.05f);
            var lrp16 = Vector3.Lerp(lrp11, lrp13, 0.05f);
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp16);

            var lrp17 = Vector3.Lerp(lrp14, lrp12, 0.05f);
            var lrp18 = Vector3.Lerp(lrp12, lrp14, 0.05f);
            // The four segments join lrp15, lrp16, lrp18 and lrp17 into a closed rectangle.
            minKeypoints.Add(lrp16);
            maxKeypoints.Add(lrp18);

            minKeypoints.Add(lrp17);
            maxKeypoints.Add(lrp15);

            minKeypoints.Add(lrp17);
            maxKeypoints.Add(lrp18);

            GenerateBedsideLine(minKeypoints, maxKeypoints);
        }

        private void GenerateBedsideLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Bedside", line);
        }

        private void DrawTable() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // Same inset rectangle as the bedside shape, but 8% along edges 0–1 and 2–3 and 6%
            // across.
            var lrp11 = Vector3.Lerp(vectorPoints[0], vectorPoints[1], 0.08f);
            var lrp12 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.08f);
            var lrp13 = Vector3.Lerp(vectorPoints[2], vectorPoints[3], 0.08f);
            var lrp14 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.08f);
            var lrp15 = Vector3.Lerp(lrp13, lrp11, 0.06f);
            var lrp16 = Vector3.Lerp(lrp11, lrp13, 0.06f);
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp16);

            var lrp17 = Vector3.Lerp(lrp14, lrp12, 0.06f);
            var lrp18 = Vector3.Lerp(lrp12, lrp14, 0.06f);
            minKeypoints.Add(lrp16);
            maxKeypoints.Add(lrp18);

            minKeypoints.Add(lrp18);
            maxKeypoints.Add(lrp17);

            minKeypoints.Add(lrp17);
            maxKeypoints.Add(lrp15);

            GenerateTableLine(minKeypoints, maxKeypoints);
        }

        private void GenerateTableLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Table", line);
        }

        private void DrawSink() {
            List<Vector3> minKeypoints = new List<Vector3>();
            List<Vector3> maxKeypoints = new List<Vector3>();

            // A band runs from 25% to 90% along edges 0–1 and 2–3, and the cross lines at its two
            // ends are cut at 10%, 45%, 55% and 90%.
            var lrp11 = Vector3.Lerp(vectorPoints[0], vectorPoints[1], 0.25f);
            var lrp12 = Vector3.Lerp(vectorPoints[1], vectorPoints[0], 0.1f);
            var lrp13 = Vector3.Lerp(vectorPoints[2], vectorPoints[3], 0.25f);
            var lrp14 = Vector3.Lerp(vectorPoints[3], vectorPoints[2], 0.1f);
            var lrp15 = Vector3.Lerp(lrp11, lrp13, 0.1f);
            var lrp16 = Vector3.Lerp(lrp11, lrp13, 0.45f);
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp16);

            var lrp17 = Vector3.Lerp(lrp13, lrp11, 0.45f);
            var lrp18 = Vector3.Lerp(lrp13, lrp11, 0.1f);
            minKeypoints.Add(lrp17);
            maxKeypoints.Add(lrp18);

            var lrp19 = Vector3.Lerp(lrp12, lrp14, 0.1f);
            var lrp20 = Vector3.Lerp(lrp12, lrp14, 0.45f);
            minKeypoints.Add(lrp19);
            maxKeypoints.Add(lrp20);

            var lrp21 = Vector3.Lerp(lrp14, lrp12, 0.45f);
            var lrp22 = Vector3.Lerp(lrp14, lrp12, 0.1f);
            minKeypoints.Add(lrp21);
            maxKeypoints.Add(lrp22);

            // These connectors join matching cuts on both ends of the band, so together with the
            // four segments above they form two rectangles side by side.
            minKeypoints.Add(lrp15);
            maxKeypoints.Add(lrp19);

            minKeypoints.Add(lrp16);
            maxKeypoints.Add(lrp20);

            minKeypoints.Add(lrp17);
            maxKeypoints.Add(lrp21);

            minKeypoints.Add(lrp18);
            maxKeypoints.Add(lrp22);

            GenerateSinkLine(minKeypoints, maxKeypoints);
        }

        private void GenerateSinkLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Sink", line);
        }

        private void DrawObject2DLine(List<Vector3> min, List<Vector3> max) {
            List<Vector3> line = new List<Vector3>();

            // Same pairing as the other Generate methods, stored under the generic "Object2D"
            // name.
            for (int i = 0; i < min.Count; i++) {
                line.Add(min[i]);
                line.Add(max[i]);
            }

            GenerateVectorLine("Object2D", line);
        }

        private Color ComputeColorAlpha(Color? appliedColor, float? bestSize) {

            // Converts the object's size to centimetres for the zooming camera, then clamps it to
            // 1. Lerp from 0 to 1 also clamps below 0, so the alpha is the converted size held
            // within 0–1: 0.4 stays 0.4, 250 becomes 1.
            float targetSizeCheck = ScalarConversion.UnityDistanceToCentimeter(zoomingCamera, bestSize.Value);

            targetSizeCheck = Mathf.Min(targetSizeCheck, 1f);
            float transRatio = Mathf.Lerp(0f, 1f, targetSizeCheck);

            // The parameter shadows the field, so this uses the colour passed in. Both nullable
            // arguments must have values or .Value throws.
            var calcOutline = appliedColor.Value;
            calcOutline.a = transRatio;
            return calcOutline;
        }

        private VectorLine GenerateVectorLine(string name, List<Vector3> linePts) {

            //apply extra height to be sure it is visible
            linePts.BatchSetY(createdView.GetY() + 3f);

            VectorLine line;
            // Benches and columns get the v2 texture.
            bool isBench = name.Contains("KitchenBench") || name.Contains("Column");
            float lineWidth = isBench ? 1f : 1f;
            //if the vector line with this name doesn't exist, create it
            if (!lines.TryGetValue(name, out line)) {
                line = new VectorLine(name, linePts, lineWidth);
                lines.Add(name, line);
            } else {
                //reassign if exists
                line.points3 = linePts;
            }
            // The texture, colour, type, width and layer are reapplied on every call, so a reused
            // line picks up the current appliedColor.
            line.texture = (isBench) ? Resources.Load<Texture2D>("Minimap/ThinLine_whitev2") : Resources.Load<Texture2D>("Minimap/ThinLine_white");
            line.SetColor(appliedColor);
            // Discrete treats each pair of points as a separate segment, which is why every
            // builder adds points in from/to pairs.
            line.lineType = LineType.Discrete;
            line.joins = Joins.Weld;
            line.SetWidth(lineWidth);

            line.layer = holder.gameObject.layer;
            line.Draw3D();
            // Parenting to createdView lets Destroy remove the line's canvas object along with the
            // holder.
            line.rectTransform.SetParent(createdView.transform);
            return line;
        }

        public void Destroy() {
            if (svg != null) {
                // Detached before it goes back to the pool, so it is no longer a child of
                // createdView when that is destroyed below.
                svg.transform.parent = null;
                MainSystem.svgsObjects.DestroySVG(svgInstance);
            }
           
            element.SetHas2D(false);
            // Destroys every line made by GenerateVectorLine, passing a new list built from the
            // dictionary values.
            VectorLine.Destroy(new List<VectorLine>(lines.Values));
            Utils.DestroyObject(createdView,true);
        }
    }
}
