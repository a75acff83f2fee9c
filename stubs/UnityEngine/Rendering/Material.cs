// Stand-in for UnityEngine.Material, MaterialPropertyBlock and UnityEngine.Shader (Unity is not here): nothing is drawn; a material keeps its
// properties by name ("_Color" is color, "_MainTex" is mainTexture) and its keywords. The tables are immutable and
// replaced on change, so a shallow copy of a Material never shares changes with its source.
using System.Collections.Generic;
using System.Collections.Immutable;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        Shader(string shaderName) { name = shaderName; }

        // Every shader name is taken as present: the same Shader object for the same name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Shaders) {
                Shader s;
                if (!s_Shaders.TryGetValue(name, out s) || s == null) s_Shaders[name] = s = new Shader(name);
                return s;
            }
        }
    }

    // Colours that one renderer draws with over its materials' own.
    public sealed class MaterialPropertyBlock
    {
        internal ImmutableDictionary<string, Color> colors = ImmutableDictionary<string, Color>.Empty;

        public void SetColor(string name, Color value) { colors = colors.SetItem(name, value); }
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f); }
    }

    public class Material : Object
    {
        ImmutableDictionary<string, Color> m_Colors = ImmutableDictionary<string, Color>.Empty;
        ImmutableDictionary<string, float> m_Floats = ImmutableDictionary<string, float>.Empty;
        ImmutableDictionary<string, Texture> m_Textures = ImmutableDictionary<string, Texture>.Empty;
        ImmutableDictionary<string, Vector2> m_TexScales = ImmutableDictionary<string, Vector2>.Empty;
        ImmutableDictionary<string, Vector2> m_TexOffsets = ImmutableDictionary<string, Vector2>.Empty;
        ImmutableHashSet<string> m_Keywords = ImmutableHashSet<string>.Empty;
        Shader m_Shader;

        // A material of a shader starts with the properties every built-in shader has: _Color (white) and _MainTex (none).
        public Material(Shader shader)
        {
            m_Shader = shader;
            m_Colors = m_Colors.SetItem("_Color", Color.white);
            m_Textures = m_Textures.SetItem("_MainTex", null);
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException("source");
            m_Shader = source.m_Shader;
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale {
            get { Vector2 v; return m_TexScales.TryGetValue("_MainTex", out v) ? v : Vector2.one; }
            set { m_TexScales = m_TexScales.SetItem("_MainTex", value); }
        }
        public Vector2 mainTextureOffset {
            get { Vector2 v; return m_TexOffsets.TryGetValue("_MainTex", out v) ? v : Vector2.zero; }
            set { m_TexOffsets = m_TexOffsets.SetItem("_MainTex", value); }
        }

        public void SetColor(string name, Color value) { m_Colors = m_Colors.SetItem(name, value); }
        public Color GetColor(string name) { Color c; return m_Colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f); }
        public void SetFloat(string name, float value) { m_Floats = m_Floats.SetItem(name, value); }
        public float GetFloat(string name) { float f; return m_Floats.TryGetValue(name, out f) ? f : 0f; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetTexture(string name, Texture value) { m_Textures = m_Textures.SetItem(name, value); }
        public Texture GetTexture(string name) { Texture t; return m_Textures.TryGetValue(name, out t) ? t : null; }

        public bool HasProperty(string name)
        {
            return name != null && (m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name));
        }

        public void EnableKeyword(string keyword) { m_Keywords = m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords = m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }

        // Copies every property and keyword of mat (the shader stays).
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new System.ArgumentNullException("mat");
            m_Colors = mat.m_Colors; m_Floats = mat.m_Floats; m_Textures = mat.m_Textures;
            m_TexScales = mat.m_TexScales; m_TexOffsets = mat.m_TexOffsets; m_Keywords = mat.m_Keywords;
        }
    }
}
