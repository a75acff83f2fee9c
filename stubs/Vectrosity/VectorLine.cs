// Stand-in for Vectrosity 5 (VectorLine, VectorManager, VectorObject3D, LineType, Joins, EndCap): the asset is not here.
// A line holds its points, colours, widths and settings, owns a GameObject with a RectTransform under the "VectorCanvas"
// holder, and computes MakeArc/MakeCircle points for real. Drawing records that it happened; nothing is rendered.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }
    public enum Joins { Fill, Weld, None }
    public enum EndCap { Front, Back, Both, Mirror, None }

    // Vectrosity adds this component to lines drawn with Draw3D.
    public class VectorObject3D : MonoBehaviour
    {
        internal VectorLine vectorLine;
    }

    public class VectorLine
    {
        sealed class CapInfo
        {
            public EndCap capType;
            public float offset;
            public Texture2D[] textures;
        }

        static readonly Dictionary<string, CapInfo> s_endCaps = new Dictionary<string, CapInfo>();
        static Camera s_camera3D;
        static Canvas s_canvas;

        GameObject m_go;
        RectTransform m_rectTransform;
        List<Vector2> m_points2;
        List<Vector3> m_points3;
        readonly bool m_is2D;
        string m_name;
        Color32 m_color = new Color32(255, 255, 255, 255);
        float m_lineWidth;
        readonly List<Color32> m_colors = new List<Color32>();
        readonly List<float> m_widths = new List<float>();
        string m_endCap;
        bool m_active = true;

        // What the stand-in records in place of rendering.
        internal int drawCount;
        internal int draw3DCount;
        internal bool drawnIn3D;

        public VectorLine(string name, List<Vector2> points, float width) : this(name, points, width, LineType.Discrete, Joins.None) { }
        public VectorLine(string name, List<Vector2> points, float width, LineType lineType) : this(name, points, width, lineType, Joins.None) { }
        public VectorLine(string name, List<Vector2> points, float width, LineType lineType, Joins joins)
        {
            if (points == null) { Debug.LogError("VectorLine: the points list is null"); points = new List<Vector2>(); }
            // A list made with a capacity but no items is filled with zeros up to its capacity.
            if (points.Count == 0 && points.Capacity > 0)
                for (int i = points.Capacity; i > 0; i--) points.Add(Vector2.zero);
            m_points2 = points;
            m_is2D = true;
            Setup(name, width, lineType, joins);
        }

        public VectorLine(string name, List<Vector3> points, float width) : this(name, points, width, LineType.Discrete, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType) : this(name, points, width, lineType, Joins.None) { }
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType, Joins joins)
        {
            if (points == null) { Debug.LogError("VectorLine: the points list is null"); points = new List<Vector3>(); }
            if (points.Count == 0 && points.Capacity > 0)
                for (int i = points.Capacity; i > 0; i--) points.Add(Vector3.zero);
            m_points3 = points;
            m_is2D = false;
            Setup(name, width, lineType, joins);
        }

        void Setup(string name, float width, LineType type, Joins joinType)
        {
            m_name = name;
            m_lineWidth = width;
            lineType = type;
            joins = joinType;
            m_go = new GameObject(name);
            m_rectTransform = m_go.AddComponent<RectTransform>();
            m_rectTransform.SetParent(VectorCanvas.transform, false);
        }

        static Canvas VectorCanvas
        {
            get
            {
                if (s_canvas == null)
                {
                    var holder = GameObject.Find("VectorCanvas");
                    s_canvas = holder != null ? holder.GetComponent<Canvas>() : null;
                    if (s_canvas == null)
                    {
                        if (holder == null) holder = new GameObject("VectorCanvas");
                        s_canvas = holder.AddComponent<Canvas>();
                    }
                    s_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    s_canvas.sortingOrder = 1;
                }
                return s_canvas;
            }
        }

        public List<Vector2> points2
        {
            get
            {
                if (!m_is2D) { Debug.LogError("VectorLine.points2: the line \"" + m_name + "\" uses Vector3 points"); return null; }
                return m_points2;
            }
            set
            {
                if (!m_is2D) { Debug.LogError("VectorLine.points2: the line \"" + m_name + "\" uses Vector3 points"); return; }
                if (value == null) { Debug.LogError("VectorLine.points2: the list is null"); return; }
                m_points2 = value;
            }
        }

        public List<Vector3> points3
        {
            get
            {
                if (m_is2D) { Debug.LogError("VectorLine.points3: the line \"" + m_name + "\" uses Vector2 points"); return null; }
                return m_points3;
            }
            set
            {
                if (m_is2D) { Debug.LogError("VectorLine.points3: the line \"" + m_name + "\" uses Vector2 points"); return; }
                if (value == null) { Debug.LogError("VectorLine.points3: the list is null"); return; }
                m_points3 = value;
            }
        }

        public bool is2D => m_is2D;
        public LineType lineType { get; set; }
        public Joins joins { get; set; }
        public Texture texture { get; set; }
        public float textureScale { get; set; }
        public bool continuousTexture { get; set; }
        public bool smoothWidth { get; set; }
        public Material material { get; set; }
        public Transform drawTransform { get; set; }
        public RectTransform rectTransform => m_rectTransform;

        public string name
        {
            get => m_name;
            set { m_name = value; if (m_go != null) m_go.name = value; }
        }

        public bool active
        {
            get => m_active;
            // In this stub only the flag is stored, and Draw and Draw3D ignore it; in Vectrosity,
            // setting active to false stops the line from being shown.
            set => m_active = value;
        }

        public int layer
        {
            get => m_go != null ? m_go.layer : 0;
            set { if (m_go != null) m_go.layer = Mathf.Clamp(value, 0, 31); }
        }

        public Color32 color
        {
            get => m_color;
            set => SetColor(value);
        }

        public float lineWidth
        {
            get => m_lineWidth;
            set => SetWidth(value);
        }

        public string endCap
        {
            get => m_endCap;
            set
            {
                if (string.IsNullOrEmpty(value)) { m_endCap = null; return; }
                if (!s_endCaps.ContainsKey(value))
                {
                    Debug.LogError("VectorLine: the end cap \"" + value + "\" has not been set up with VectorLine.SetEndCap");
                    return;
                }
                m_endCap = value;
            }
        }

        int pointsCount => m_is2D ? m_points2.Count : m_points3.Count;

        int segmentCount
        {
            get
            {
                int n = pointsCount;
                if (lineType == LineType.Continuous) return n > 1 ? n - 1 : 0;
                if (lineType == LineType.Points) return n;
                return n / 2;
            }
        }

        // Per-segment colours and widths follow the number of points, new segments taking the line's colour and width.
        void SyncSegments()
        {
            int n = segmentCount;
            while (m_colors.Count < n) m_colors.Add(m_color);
            if (m_colors.Count > n) m_colors.RemoveRange(n, m_colors.Count - n);
            while (m_widths.Count < n) m_widths.Add(m_lineWidth);
            if (m_widths.Count > n) m_widths.RemoveRange(n, m_widths.Count - n);
        }

        public void SetColor(Color32 color)
        {
            m_color = color;
            SyncSegments();
            for (int i = 0; i < m_colors.Count; i++) m_colors[i] = color;
        }

        public void SetColors(List<Color32> lineColors)
        {
            if (lineColors == null) { Debug.LogError("VectorLine.SetColors: the list is null"); return; }
            SyncSegments();
            if (lineColors.Count != m_colors.Count)
            {
                Debug.LogError("VectorLine.SetColors: the list for line \"" + m_name + "\" must have " + m_colors.Count + " entries (one for each segment), not " + lineColors.Count);
                return;
            }
            for (int i = 0; i < lineColors.Count; i++) m_colors[i] = lineColors[i];
        }

        public Color32 GetColor(int index)
        {
            SyncSegments();
            if (index < 0 || index >= m_colors.Count)
            {
                Debug.LogError("VectorLine.GetColor: index " + index + " out of range for line \"" + m_name + "\"");
                return new Color32(0, 0, 0, 0);
            }
            return m_colors[index];
        }

        public void SetWidth(float width)
        {
            m_lineWidth = width;
            SyncSegments();
            for (int i = 0; i < m_widths.Count; i++) m_widths[i] = width;
        }

        public void Draw()
        {
            if (m_go == null) return;
            SyncSegments();
            drawCount++;
            drawnIn3D = false;
        }

        public void Draw3D()
        {
            if (m_go == null) return;
            if (m_is2D) { Debug.LogError("VectorLine.Draw3D can only be used with Vector3 points, which the line \"" + m_name + "\" doesn't have"); return; }
            SyncSegments();
            if (!drawnIn3D)
            {
                // A 3D line leaves the canvas and lives in the scene, carrying a VectorObject3D.
                if (m_rectTransform.parent == VectorCanvas.transform) m_rectTransform.SetParent(null, true);
                var vo = m_go.GetComponent<VectorObject3D>();
                if (vo == null) vo = m_go.AddComponent<VectorObject3D>();
                vo.vectorLine = this;
            }
            // As Vectrosity, the 3D line is a mesh in the scene, lineWidth pixels wide on the screen of the 3D camera:
            // its renderer's bounds are those of the drawn points, widened by half the width (for an orthographic camera).
            var filter = m_go.GetComponent<MeshFilter>() ?? m_go.AddComponent<MeshFilter>();
            if (m_go.GetComponent<MeshRenderer>() == null) m_go.AddComponent<MeshRenderer>();
            var vertices = new Vector3[m_points3.Count];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = m_go.transform.InverseTransformPoint(drawTransform != null ? drawTransform.TransformPoint(m_points3[i]) : m_points3[i]);
            if (filter.sharedMesh == null) filter.sharedMesh = new Mesh();
            filter.sharedMesh.vertices = vertices;
            filter.sharedMesh.RecalculateBounds();
            Camera cam = s_camera3D != null ? s_camera3D : Camera.main;
            if (cam != null && cam.orthographic && Screen.height > 0)
            {
                Bounds b = filter.sharedMesh.bounds;
                b.Expand(m_lineWidth * 2f * cam.orthographicSize / Screen.height);
                filter.sharedMesh.bounds = b;
            }
            draw3DCount++;
            drawnIn3D = true;
        }

        public void MakeCircle(Vector3 origin, Vector3 upVector, float radius, int segments)
        {
            MakeEllipse(origin, upVector, radius, radius, 0f, 0f, segments);
        }

        public void MakeArc(Vector3 origin, Vector3 upVector, float xRadius, float yRadius, float startDegrees, float endDegrees)
        {
            int segments = lineType == LineType.Continuous ? pointsCount - 1 : pointsCount / 2;
            MakeEllipse(origin, upVector, xRadius, yRadius, startDegrees, endDegrees, segments);
        }

        // Angles are in degrees, 0 at the top of the ellipse and going clockwise, as Vectrosity has them.
        void MakeEllipse(Vector3 origin, Vector3 upVector, float xRadius, float yRadius, float startDegrees, float endDegrees, int segments)
        {
            if (segments < 3) { Debug.LogError("VectorLine.MakeEllipse needs at least 3 segments"); return; }
            if (upVector == Vector3.zero) { Debug.LogError("VectorLine.MakeEllipse: upVector can't be zero"); return; }
            bool full = startDegrees == endDegrees;
            float total;
            if (full) total = 360f;
            else
            {
                startDegrees %= 360f; endDegrees %= 360f;
                if (endDegrees < startDegrees) endDegrees += 360f;
                total = endDegrees - startDegrees;
            }
            int needed = lineType == LineType.Continuous ? segments + 1 : segments * 2;
            if (m_is2D) { while (m_points2.Count < needed) m_points2.Add(Vector2.zero); }
            else { while (m_points3.Count < needed) m_points3.Add(Vector3.zero); }

            float step = total / segments * Mathf.Deg2Rad;
            float start = (full ? 0f : startDegrees) * Mathf.Deg2Rad;
            Quaternion rot = Quaternion.FromToRotation(Vector3.back, upVector.normalized);
            var pts = new Vector3[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float p = start + step * i;
                pts[i] = new Vector3(Mathf.Sin(p) * xRadius, Mathf.Cos(p) * yRadius, 0f);
            }
            if (full) pts[segments] = pts[0];
            for (int i = 0; i < needed; i++)
            {
                int k = lineType == LineType.Continuous ? i : (i / 2) + (i % 2);
                if (m_is2D) m_points2[i] = new Vector2(origin.x + pts[k].x, origin.y + pts[k].y);
                else m_points3[i] = origin + rot * pts[k];
            }
        }

        public static Camera Camera3D => s_camera3D;

        public static void SetCamera3D(Camera camera)
        {
            s_camera3D = camera;
        }

        public static void SetEndCap(string name, EndCap capType, float offset, params Texture2D[] textures)
        {
            if (string.IsNullOrEmpty(name)) { Debug.LogError("VectorLine.SetEndCap: the name can't be empty"); return; }
            if (capType == EndCap.None) { s_endCaps.Remove(name); return; }
            s_endCaps[name] = new CapInfo { capType = capType, offset = offset, textures = textures };
        }

        public static void Destroy(ref VectorLine line)
        {
            if (line == null) return;
            line.DestroyObject();
            line = null;
        }

        public static void Destroy(List<VectorLine> lines)
        {
            if (lines == null) return;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i] != null) lines[i].DestroyObject();
        }

        void DestroyObject()
        {
            if (m_go != null) Object.Destroy(m_go);
            m_go = null;
            m_rectTransform = null;
        }
    }

    public static class VectorManager
    {
        public static Bounds GetBounds(List<Vector3> points3)
        {
            if (points3 == null || points3.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = points3[0], max = points3[0];
            for (int i = 1; i < points3.Count; i++)
            {
                min = Vector3.Min(min, points3[i]);
                max = Vector3.Max(max, points3[i]);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
