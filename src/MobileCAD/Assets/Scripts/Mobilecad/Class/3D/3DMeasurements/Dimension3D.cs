/*
 * Draws 3D measurement lines with Vectrosity and, on request, places a screen-space text label at
 * each line's midpoint showing its length in the current unit. Dimension3D keeps one LineData per
 * drawn line; the drawing and update methods first point Vectrosity's 3D camera at the sketch
 * camera in sketch mode or at the dimension camera otherwise, then draw and lift each line. In
 * updateOnly mode a draw call moves the first existing line with the same LinePosition instead of
 * creating another. Labels exist only after ShowDimensionLabels runs, and UpdateDimensionLabels
 * repositions them. DestroyDimensions removes the labels from the shared dimensions panel, the
 * root object and all lines.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;
using TMPro;
using DG.Tweening;
using System;
using System.Linq;
using UnityEngine.UI;

public class Dimension3D {
    public const string LINE_TEX_PATH = "Dimensions/DimensionMiddleLine_Glow";
    public const string FRONT_TEX_PATH = "Dimensions/DimensionStartLine_Glow";
    public const string BACK_TEX_PATH = "Dimensions/DimensionEndLine";
    public const string ARROW_LINE_TEX_PATH = "Dimensions/arrowMiddleLine2";
    public const string ARROW_FRONT_TEX_PATH = "Dimensions/arrowStart";
    public const string ARROW_BACK_TEX_PATH = "Dimensions/arrowStart";

    /// <summary>
    /// Root object created by the constructor and destroyed in DestroyDimensions; lines are not
    /// placed under it here, and SetLinesParent is the only reparenting step.
    /// </summary>
    public GameObject go;

    private Camera _camera;

    /// <summary>
    /// Entries in draw order. The update methods stop at the first entry whose linePos matches, so
    /// a later entry with a duplicate position is never reached by them.
    /// </summary>
    private List<LineData> _lineMeasurements;
    public List<LineData> lineMeasurements { get { return _lineMeasurements; } }

    /// <summary>
    /// When true, DrawDimensionLine tries to move an existing line with the same LinePosition and
    /// builds a new one only if none is found.
    /// </summary>
    public bool updateOnly = false;

    /// <summary>
    /// A negative layer means the Dimension layer. A given camera copies the main camera's field of
    /// view and becomes Vectrosity's 3D camera, though each later draw or update call swaps in the
    /// camera chosen by SetDimensionCamera3D.
    /// </summary>
    public Dimension3D(Camera cam = null, int layer = -1) {
        if (layer < 0) layer = UnityLayer.Dimension;
        go = new GameObject("DimensionLines");
        go.layer = layer;
        _lineMeasurements = new List<LineData>();
        if (cam != null) {
            _camera = cam;
            _camera.fieldOfView = CameraController.self.mCamera.fieldOfView;
            VectorLine.SetCamera3D(_camera);
        }
        updateOnly = false;
    }

    public enum LinePosition {
        Left,
        Right,
        Top,
        Bottom,
        Horizontal,
        Vertical,
        Distance1,
        Distance2
    }

    /// <summary>
    /// Two-point line whose width is thickness scaled by w3dScaleFactor, e.g. the default 20 with a
    /// factor of 1.5 gives 30.
    /// </summary>
    public void DrawDimensionLine(LinePosition linePos, Vector3 startPt, Vector3 endPt, Texture tex, string endCaps, float thickness = 20f, int layer = -1) {
        if (layer < 0) layer = UnityLayer.Dimension;
        // The layer is resolved before the update attempt so a reused line also gets the right
        // layer; a successful update returns without adding a list entry.
        if (updateOnly && UpdateLineMeasurement(linePos, startPt, endPt, layer)) return;
        SetDimensionCamera3D();
        LineData lineData = new LineData(startPt, endPt, linePos);
        List<Vector3> linePoints = new List<Vector3> { lineData.startPt, lineData.endPt };
        VectorLine dimensionLine = new VectorLine("Line", linePoints, thickness * CameraController.self.w3dScaleFactor);
        lineData.line = dimensionLine;
        if (endCaps != null) dimensionLine.endCap = endCaps;
        if (tex != null) {
            dimensionLine.texture = tex;
        }

        dimensionLine.layer = layer;
        dimensionLine.color = Color.white;
        dimensionLine.Draw3D();
        // Runs after Draw3D and sets the line's anchored Y to a fixed small value.
        OffsetLineYPosition(dimensionLine);
        _lineMeasurements.Add(lineData);
    }

    /// <summary>
    /// Draws the polyline pts. startPt and endPt are used only for the stored length and the
    /// label's center, so they can differ from the drawn points.
    /// </summary>
    public void DrawDimensionLine(LinePosition linePos, Vector3 startPt, Vector3 endPt, List<Vector3> pts, Texture tex, string endCaps, bool isWeld, float thickness = 20f, int layer = -1) {
        // In this overload the update path leaves the reused line's layer unchanged.
        if (updateOnly && UpdateLineMeasurement(linePos, startPt, endPt, pts)) return;
        if (layer < 0) layer = UnityLayer.Dimension;
        SetDimensionCamera3D();
        LineData lineData = new LineData(startPt, endPt, linePos);
        VectorLine dimensionLine = new VectorLine("Line", pts, thickness * CameraController.self.w3dScaleFactor, LineType.Continuous, Joins.Weld);
        lineData.line = dimensionLine;
        if (endCaps != null) dimensionLine.endCap = endCaps;
        if (tex != null) {
            dimensionLine.texture = tex;
        }
        if (isWeld) dimensionLine.joins = Joins.Weld;

        dimensionLine.layer = layer;
        dimensionLine.color = Color.white;
        dimensionLine.Draw3D();
        OffsetLineYPosition(dimensionLine);
        _lineMeasurements.Add(lineData);
    }

    /// <summary>
    /// Reparents each line's RectTransform; entries whose line was destroyed hold a null line at
    /// this point.
    /// </summary>
    public void SetLinesParent(Transform _transform) {
        foreach (LineData lineData in _lineMeasurements) {
            lineData.line.rectTransform.SetParent(_transform);
        }
    }

    /// <summary>
    /// Chooses the sketch camera in sketch mode, else camDimension, and calls SetCamera3D only when
    /// that camera is non-null and differs from the current one, so a null choice keeps the
    /// previous camera.
    /// </summary>
    void SetDimensionCamera3D() {
        bool _2dMode = MainSystem.shared.sketchMode;
        if (!_2dMode) {
            _camera = CameraController.self.camDimension;
        } else {
            _camera = MainSystem.sketch.structure.camera.unityCamera;
        }
        Camera camera3D = VectorLine.Camera3D;
        if (_camera != null && _camera != camera3D) {
            VectorLine.SetCamera3D(_camera);
        }
    }

    /// <summary>
    /// Writes points3[0] and points3[1] of the first matching line, so that line needs at least two
    /// points; its label, if one exists, is refreshed inside SetLinePoints.
    /// </summary>
    public bool UpdateLineMeasurement(LinePosition linePos, Vector3 startPt, Vector3 endPt, int layer = -1) {
        if (layer < 0) layer = UnityLayer.Dimension;
        SetDimensionCamera3D();
        for (int i = 0; i < _lineMeasurements.Count; i++) {
            LineData lineData = _lineMeasurements[i];
            if (lineData != null && lineData.line != null && lineData.linePos == linePos) {
                lineData.SetLinePoints(startPt, endPt);
                lineData.line.Draw3D();
                lineData.line.layer = layer;
                OffsetLineYPosition(lineData.line);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the matching line's whole point list with pts, then redraws it.
    /// </summary>
    public bool UpdateLineMeasurement(LinePosition linePos, Vector3 startPt, Vector3 endPt, List<Vector3> pts) {
        SetDimensionCamera3D();
        for (int i = 0; i < _lineMeasurements.Count; i++) {
            LineData lineData = _lineMeasurements[i];
            if (lineData != null && lineData.line != null && lineData.linePos == linePos) {
                lineData.SetLinePoints(startPt, endPt, pts);
                lineData.line.Draw3D();
                OffsetLineYPosition(lineData.line);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Redraws every live line against the current camera without changing its points, e.g. after
    /// the view moves.
    /// </summary>
    public void UpdateLineMeasurements() {
        SetDimensionCamera3D();
        for (int i = 0; i < _lineMeasurements.Count; i++) {
            LineData lineData = _lineMeasurements[i];
            if (lineData != null && lineData.line != null) {
                lineData.line.Draw3D();
                OffsetLineYPosition(lineData.line);
            }
        }
    }

    /// <summary>
    /// Entries whose label was never created are skipped.
    /// </summary>
    public void UpdateDimensionLabels() {
        if (_lineMeasurements != null) {
            for (int i = 0; i < _lineMeasurements.Count; i++) {
                LineData lineData = _lineMeasurements[i];
                if (lineData != null && lineData.go != null) {
                    lineData.UpdateDimensionLabel();
                }
            }
        }
    }

    /// <summary>
    /// Activates the panel and instantiates a new label for each entry on every call, storing it in
    /// that entry's go.
    /// </summary>
    public void ShowDimensionLabels(int layer = -1) {
        if (layer < 0) layer = UnityLayer.Dimension;
        CameraController.self.dimensionsPanel.SetActive(true);

        for (int i = 0; i < _lineMeasurements.Count; i++) {
            LineData lineData = _lineMeasurements[i];
            lineData.CreateDimensionLabel(layer);
        }
    }

    /// <summary>
    /// In sketch mode only panel children on the Sketch layer are destroyed; otherwise every child
    /// is. In both cases the open dimension edit view is kept. Unity defers Object.Destroy to the
    /// end of the frame, so destroying children while iterating the panel's transforms is allowed.
    /// </summary>
    public void DestroyDimensions() {
        bool _2DMode = MainSystem.shared.sketchMode;
        CameraController camController = CameraController.self;
        foreach (Transform childTransform in camController.dimensionsPanel.transform) {
            if (_2DMode) {                       
                if(childTransform.gameObject.layer == UnityLayer.Sketch) {
                    if (camController.dimensionEditHandler.dimensionEditView == null) {
                        UnityEngine.Object.Destroy(childTransform.gameObject);
                    } else {
                        if (childTransform != camController.dimensionEditHandler.dimensionEditView.transform) {
                            UnityEngine.Object.Destroy(childTransform.gameObject);
                        }
                    }
                }
            } else {
                if (camController.dimensionEditHandler.dimensionEditView == null) {
                    UnityEngine.Object.Destroy(childTransform.gameObject);
                } else {
                    if (childTransform != camController.dimensionEditHandler.dimensionEditView.transform) {
                        UnityEngine.Object.Destroy(childTransform.gameObject);
                    }
                }
            }
        }
        UnityEngine.Object.Destroy(go);
        DestroyDimensionLines();
        camController.dimensionEditHandler.Hide();
        // The panel stays active in sketch mode.
        if (!_2DMode) {
            CameraController.self.dimensionsPanel.SetActive(false);
        }
    }

    //Destroy all dimensions lines
    public void DestroyDimensionLines() {
        // VectorLine.Destroy nulls each entry's line through the ref, but the list is not cleared;
        // later updates skip those entries through their null checks.
        if (_lineMeasurements != null) {
            for (int i = 0; i < _lineMeasurements.Count; i++) {
                LineData lineData = _lineMeasurements[i];
                VectorLine.Destroy(ref lineData.line);
                UnityEngine.Object.Destroy(lineData.go);
            }

            //Hide dimension only for isometric mode
            bool _2DMode = MainSystem.shared.sketchMode;
            if (!_2DMode) {
                CameraController.self.dimensionsPanel.SetActive(false);
            }
        }
    }

    #region Ignore
    /// <summary>
    /// Sets the anchored Y to offset rather than adding to it; X is kept.
    /// </summary>
    private void OffsetLineYPosition(VectorLine line, float offset = 0.05f) {
        RectTransform rectTransform = line.rectTransform;
        Vector2 _offset = rectTransform.anchoredPosition;
        _offset.y = offset;
        rectTransform.anchoredPosition = _offset;
    }
    /// <summary>
    /// Holds a line's endpoints with the derived midpoint and length, e.g. start (0,0,0) and end
    /// (3,4,0) give center (1.5,2,0) and length 5.
    /// </summary>
    public class LineData {
        public GameObject go;
        public TextMeshProUGUI text;
        public Vector3 startPt;
        public Vector3 endPt;
        public Vector3 centerPt;
        public VectorLine line;
        public LinePosition linePos;
        public float length;
        /// <summary>
        /// Fetched once when the entry is constructed.
        /// </summary>
        private UnitConversionController _mcInstance = UnitConversionController.Instance;

        public LineData(Vector3 _startPt, Vector3 _endPt, LinePosition _linePos) {
            SetLinePoints(_startPt, _endPt);
            linePos = _linePos;
        }

        /// <summary>
        /// Recomputes midpoint and length, then pushes the endpoints into the drawn line if there
        /// is one; during construction line is still null, so only the fields are set.
        /// </summary>
        public void SetLinePoints(Vector3 _startPt, Vector3 _endPt) {
            startPt = _startPt;
            endPt = _endPt;
            centerPt = (startPt + endPt) / 2;
            length = (endPt - startPt).magnitude;

            if (line != null) {
                line.points3[0] = startPt;
                line.points3[1] = endPt;
                UpdateDimensionLabel();
            }
        }

        public void SetLinePoints(Vector3 _startPt, Vector3 _endPt, List<Vector3> pts) {
            startPt = _startPt;
            endPt = _endPt;
            centerPt = (startPt + endPt) / 2;
            length = (endPt - startPt).magnitude;
            if(line != null) {
                line.points3 = pts;
                UpdateDimensionLabel();
            }
        }

        /// <summary>
        /// Uses the same camera choice as SetDimensionCamera3D and returns pixel coordinates, with
        /// z as depth from that camera.
        /// </summary>
        public Vector3 GetCenterPtInScreenPt() {
            bool _2DMode = MainSystem.shared.sketchMode;
            Camera cam = CameraController.self.camDimension;
            if (_2DMode) {
                cam = MainSystem.sketch.structure.camera.unityCamera;
            }
            return cam.WorldToScreenPoint(centerPt);
        }

        /// <summary>
        /// Instantiates the label prefab under the dimensions panel and tags it "Dimension", which
        /// must be a defined tag.
        /// </summary>
        public void CreateDimensionLabel(int layer = -1) {
            if (layer < 0) layer = UnityLayer.Dimension;
            //Create dimension label
            CameraController camController = CameraController.self;
            GameObject dimensionLabel = UnityEngine.Object.Instantiate(camController.prefabDimensionLabel);
            dimensionLabel.transform.SetParent(camController.dimensionsPanel.transform);
            go = dimensionLabel;
            go.layer = layer;
            go.tag = "Dimension";

            List<Transform> childrenTranforms = new List<Transform>();
            childrenTranforms = go.GetComponentsInChildren<Transform>(true).ToList();
            // Takes the first descendant, inactive ones included, whose name contains "TMPro";
            // Find returns null if there is none, and the chained call then throws.
            text = childrenTranforms.Find(x => x.name.Contains("TMPro")).GetComponentInChildren<TextMeshProUGUI>();
            text.gameObject.SetActive(true);

            Image image = go.GetComponentInChildren<Image>();
            // Keeps the label from intercepting UI raycasts.
            if (image != null) {
                image.raycastTarget = false;
            }
            UpdateDimensionLabel();
        }

        private static Vector3 DEFAULT_LABEL_SCALE = Vector3.one;

        /// <summary>
        /// Does nothing until CreateDimensionLabel has set text. Moves the label to the line's
        /// midpoint on screen, scales it by w3dScaleFactor, and shows the converted length followed
        /// directly by the unit string, with no space between them.
        /// </summary>
        public void UpdateDimensionLabel() {
            if (text != null) {
                string metricUnit = _mcInstance.GetCurrentUnit();

                //Update position
                go.transform.position = GetCenterPtInScreenPt();

                //Apply distance scaling to label
                go.transform.localScale = DEFAULT_LABEL_SCALE * CameraController.self.w3dScaleFactor;

                float convertedValue = _mcInstance.GetConvertedValue(length);
                string showValue = convertedValue.ShowAsDecimal();

                text.text = showValue + metricUnit;
            }
        }
    }
    #endregion
}
