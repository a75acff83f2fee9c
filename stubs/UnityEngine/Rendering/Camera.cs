// Stand-in for UnityEngine.Camera and CameraClearFlags (Unity is not here): nothing is drawn, but the point
// conversions are real maths on the camera's transform, its projection (orthographic size or vertical field of view)
// and its pixel rect (Screen.width/height, or the target texture's size). Render() draws nothing; it sends the
// OnPreCull/OnPreRender/OnPostRender messages and the Camera.onPreCull/onPreRender/onPostRender callbacks as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        float m_Aspect = -1f;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        // Normalised viewport rectangle on the target.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main {
            get {
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Width over height of the pixel rect, unless set.
        public float aspect {
            get {
                if (m_Aspect > 0f) return m_Aspect;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set { m_Aspect = value; }
        }

        public Rect pixelRect {
            get {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.xMin) * w, x1 = Mathf.Clamp01(r.xMax) * w;
                float y0 = Mathf.Clamp01(r.yMin) * h, y1 = Mathf.Clamp01(r.yMax) * h;
                return new Rect(x0, y0, x1 - x0, y1 - y0);
            }
        }

        // Half extents of the view at distance 1 (perspective) or of the view box (orthographic).
        void HalfExtents(out float hx, out float hy)
        {
            if (orthographic) hy = orthographicSize;
            else hy = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            hx = hy * aspect;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = transform.InverseTransformPoint(position);
            float hx, hy;
            HalfExtents(out hx, out hy);
            float nx, ny;
            if (orthographic) { nx = v.x / hx; ny = v.y / hy; }
            else {
                float z = v.z != 0f ? v.z : 1e-7f;
                nx = v.x / (z * hx); ny = v.y / (z * hy);
            }
            Rect p = pixelRect;
            return new Vector3(p.x + (nx + 1f) * 0.5f * p.width, p.y + (ny + 1f) * 0.5f * p.height, v.z);
        }

        // position.z is the distance in front of the camera.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect p = pixelRect;
            float nx = p.width > 0f ? (position.x - p.x) / p.width * 2f - 1f : 0f;
            float ny = p.height > 0f ? (position.y - p.y) / p.height * 2f - 1f : 0f;
            float hx, hy;
            HalfExtents(out hx, out hy);
            float z = position.z;
            Vector3 local = orthographic ? new Vector3(nx * hx, ny * hy, z) : new Vector3(nx * hx * z, ny * hy * z, z);
            return transform.TransformPoint(local);
        }

        // From the near plane through the screen point (perspective), or along the view direction (orthographic).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic) return new Ray(near, transform.forward);
            Vector3 far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }

        // Draws nothing: only the messages and callbacks around a render.
        public void Render()
        {
            SendRenderMessage("OnPreCull");
            onPreCull?.Invoke(this);
            SendRenderMessage("OnPreRender");
            onPreRender?.Invoke(this);
            SendRenderMessage("OnPostRender");
            onPostRender?.Invoke(this);
        }

        // For the host's player loop: "renders" every enabled camera on an active object, lowest depth first,
        // as Unity does once a frame after LateUpdate.
        internal static void RenderAll()
        {
            var cams = new List<Camera>();
            foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled) cams.Add(c);
            cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (Camera c in cams) if (c != null && c.enabled && c.gameObject.activeInHierarchy) c.Render();
        }

        void SendRenderMessage(string message)
        {
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>()) {
                if (mb == null || !mb.enabled) continue;
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                    MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                               null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    try { m.Invoke(mb, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
            }
        }
    }
}
