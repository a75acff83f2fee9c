// Stand-in for UnityEngine.Sprite, MeshFilter, Renderer, MeshRenderer, SpriteRenderer and
// UnityEngine.Rendering.ShadowCastingMode (Unity is not here): nothing is drawn; they hold what is set on them.
// As Unity: MeshFilter.mesh and Renderer.material(s) make this component's own copy on first use of a shared one;
// Renderer.bounds is the mesh's (or sprite's) bounds carried to world space; isVisible is "enabled and active".
using System.Collections.Immutable;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;

        Sprite() { }

        // pivot is given normalised (0..1 of rect); the pivot property answers in pixels, as Unity's.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            var s = new Sprite();
            s.m_Texture = texture; s.m_Rect = rect; s.m_Pivot = pivot;
            s.m_PixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            s.name = "";
            return s;
        }

        public Texture2D texture { get { return m_Texture; } }
        public Rect rect { get { return m_Rect; } }
        public Vector2 pivot { get { return new Vector2(m_Pivot.x * m_Rect.width, m_Pivot.y * m_Rect.height); } }
        public float pixelsPerUnit { get { return m_PixelsPerUnit; } }

        // Local bounds in units: the rect around the pivot, 0.2 deep as Unity's sprite bounds.
        public Bounds bounds {
            get {
                Vector2 size = new Vector2(m_Rect.width, m_Rect.height) / m_PixelsPerUnit;
                Vector2 c = new Vector2((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y);
                return new Bounds(new Vector3(c.x, c.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Shared;
        Mesh m_Own;

        public Mesh sharedMesh { get { return m_Shared; } set { m_Shared = value; } }

        // The filter's own mesh: a copy named "<name> Instance" is made the first time a shared mesh is asked for;
        // with no mesh, a new empty one is made and assigned (as Unity does).
        public Mesh mesh {
            get {
                if (m_Shared == null) m_Shared = m_Own = new Mesh();
                if (!ReferenceEquals(m_Own, m_Shared)) {
                    m_Own = m_Shared.CopyMesh(m_Shared.name + " Instance");
                    m_Shared = m_Own;
                }
                return m_Own;
            }
            set { m_Shared = value; m_Own = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        ImmutableHashSet<Material> m_Own = ImmutableHashSet<Material>.Empty;
        bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isVisible { get { return m_Enabled && gameObject != null && gameObject.activeInHierarchy; } }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        // The renderer's own copy of its first material ("<name> (Instance)"), made on first use.
        public Material material {
            get {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = OwnCopy(m_Materials[0]);
                return m_Materials[0];
            }
            set {
                sharedMaterial = value;
                if (value != null) m_Own = m_Own.Add(value);
            }
        }

        public Material[] materials {
            get {
                var a = (Material[])m_Materials.Clone();
                for (int i = 0; i < a.Length; i++) if (a[i] != null) a[i] = OwnCopy(a[i]);
                m_Materials = a;
                return (Material[])a.Clone();
            }
            set {
                sharedMaterials = value;
                foreach (Material m in m_Materials) if (m != null) m_Own = m_Own.Add(m);
            }
        }

        MaterialPropertyBlock m_Block = new MaterialPropertyBlock();

        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.colors = m_Block.colors; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_Block.colors = properties == null ? m_Block.colors.Clear() : properties.colors; }

        Material OwnCopy(Material m)
        {
            if (m_Own.Contains(m)) return m;
            var copy = new Material(m);
            copy.name = m.name + " (Instance)";
            m_Own = m_Own.Add(copy);
            return copy;
        }

        // World-space box around the local bounds (mesh or sprite).
        public Bounds bounds {
            get {
                Bounds local;
                if (!LocalBounds(out local)) return new Bounds(transform.position, Vector3.zero);
                return ToWorld(transform, local);
            }
        }

        internal virtual bool LocalBounds(out Bounds b)
        {
            MeshFilter f = GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) { b = f.sharedMesh.bounds; return true; }
            b = new Bounds();
            return false;
        }

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++) {
                Vector3 p = t.TransformPoint(new Vector3(c.x + ((i & 1) != 0 ? e.x : -e.x),
                                                         c.y + ((i & 2) != 0 ? e.y : -e.y),
                                                         c.z + ((i & 4) != 0 ? e.z : -e.z)));
                if (i == 0) { min = p; max = p; } else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override bool LocalBounds(out Bounds b)
        {
            if (sprite != null) { b = sprite.bounds; return true; }
            b = new Bounds();
            return false;
        }
    }
}
