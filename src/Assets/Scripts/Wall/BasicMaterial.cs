/*
 * Keeps one static list of catalogue entries, which BuildListFromAsset refills and from which
 * GetDefault, both static Find methods and FindBestMatch draw. Each entry holds a base Unity
 * material and a list of colour variants, and the colour lookups add a variant instead of failing,
 * so the lists grow as they are used. Looking up a Unity material whose name is not in the list
 * adds a new entry built from that material. Until BuildListFromAsset has run the list is empty:
 * Find by id returns null there, while GetDefault adds a "Default" entry.
 */
using System.Collections.Generic;
using UnityEngine;

// Material catalogue entry (Resources/Materials/<id>) with its colour variants. The catalogue is read from a
// TextAsset with one material a line: "id" or "id, #RRGGBB, #RRGGBB, ..." (the first colour is the default).
public class BasicMaterial
{
    public string id;
    public Material baseMaterial;
    public List<MaterialVariant> variants = new List<MaterialVariant>();

    static List<BasicMaterial> materials = new List<BasicMaterial>();

    public BasicMaterial(string _id)
    {
        id = _id;
        baseMaterial = Resources.Load<Material>("Materials/" + _id);
        if (baseMaterial == null)
            baseMaterial = new Material(Shader.Find("Standard"));
        // The name is set to the id because Find(Material) maps a material back to its entry by
        // name.
        baseMaterial.name = _id;
    }

    public static void BuildListFromAsset(string assetName)
    {
        // Clearing first means a second call replaces the catalogue rather than appending to it.
        materials.Clear();
        TextAsset asset = Resources.Load<TextAsset>(assetName);
        if (asset == null)
        {
            Debug.LogError("BasicMaterial.BuildListFromAsset: missing " + assetName);
            return;
        }
        foreach (string rawLine in asset.text.Split('\n'))
        {
            // Trim also removes the '\r' that Windows line endings leave after splitting on '\n'.
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("//"))
                continue;
            string[] parts = line.Split(',');
            // A repeated id adds a second entry, but Find by id always returns the earlier one.
            BasicMaterial basic = new BasicMaterial(parts[0].Trim());
            for (int i = 1; i < parts.Length; i++)
            {
                // Colour fields that fail to parse are skipped, so one bad field does not drop the
                // whole line.
                if (ColorUtility.TryParseHtmlString(parts[i].Trim(), out Color color))
                    basic.variants.Add(new MaterialVariant(basic, color));
            }
            // With no valid colour, the base material's colour (white when it has no _Color)
            // becomes the only variant, so every entry has a first variant.
            if (basic.variants.Count == 0)
                basic.variants.Add(new MaterialVariant(basic, basic.baseMaterial.HasProperty("_Color") ? basic.baseMaterial.color : Color.white));
            materials.Add(basic);
        }
    }

    public static BasicMaterial GetDefault()
    {
        if (materials.Count == 0)
            materials.Add(new BasicMaterial("Default"));
        return materials[0];
    }

    public static BasicMaterial Find(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        foreach (BasicMaterial basic in materials)
        {
            // Ids are matched case-insensitively.
            if (string.Equals(basic.id, id, System.StringComparison.OrdinalIgnoreCase))
                return basic;
        }
        return null;
    }

    // The variant that a Unity material stands for: by its name (the material id) and its colour.
    public static MaterialVariant Find(Material material)
    {
        if (material == null)
            return null;
        // Renderer-instanced materials carry the " (Instance)" suffix, which is stripped so that
        // the name matches a catalogue id.
        string name = material.name.Replace(" (Instance)", "").Trim();
        BasicMaterial basic = Find(name);
        if (basic == null)
        {
            basic = new BasicMaterial(name);
            // The constructor may have loaded an asset for this name, but a copy of the given
            // material replaces it, so the new entry looks like what was passed in.
            basic.baseMaterial = new Material(material);
            basic.baseMaterial.name = name;
            materials.Add(basic);
        }
        return basic.Find(material.HasProperty("_Color") ? material.color : Color.white);
    }

    // The variant nearest to the given appearance (textures must match when given; then nearest colour, metallic, smoothness).
    public static MaterialVariant FindBestMatch(Color color, string mainTexture, string bumpTexture, float metallic, float smoothness)
    {
        // The lowest total wins. A main-texture mismatch adds 10 and a bump-map mismatch adds 5,
        // followed by the metallic and smoothness gaps and the colour distance. Example: matching
        // textures, metallic 0.2 off and red 0.1 off give 0.3, which beats any entry with a
        // different main texture.
        MaterialVariant best = null;
        float bestScore = float.MaxValue;
        foreach (BasicMaterial basic in materials)
        {
            Material mat = basic.baseMaterial;
            float score = 0f;
            if (!SameTexture(mat.mainTexture, mainTexture)) score += 10f;
            if (!SameTexture(mat.GetTexture("_BumpMap"), bumpTexture)) score += 5f;
            score += Mathf.Abs(mat.GetFloat("_Metallic") - metallic) + Mathf.Abs(mat.GetFloat("_Glossiness") - smoothness);
            foreach (MaterialVariant variant in basic.variants)
            {
                float total = score + ColorDistance(variant.color, color);
                if (total < bestScore)
                {
                    bestScore = total;
                    best = variant;
                }
            }
        }
        // A best match that is not this exact colour is replaced by its entry's variant of that
        // colour, which may add a new variant.
        if (best != null && ColorDistance(best.color, color) > 0.001f)
            best = best.basic.Find(color);
        return best;
    }

    static bool SameTexture(Texture texture, string name)
    {
        // An empty name asks for no texture, so only a material without one matches.
        if (string.IsNullOrEmpty(name))
            return texture == null;
        return texture != null && texture.name == name;
    }

    static float ColorDistance(Color a, Color b)
    {
        // Sum of absolute RGBA differences, ranging from 0 to 4.
        return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) + Mathf.Abs(a.a - b.a);
    }

    // The variant of this colour; a colour not in the list becomes a new variant.
    public MaterialVariant Find(Color color)
    {
        foreach (MaterialVariant variant in variants)
        {
            // A difference of one 8-bit step on a single channel (1/255 ≈ 0.0039) still counts as
            // the same colour.
            if (ColorDistance(variant.color, color) < 0.004f)
                return variant;
        }
        MaterialVariant added = new MaterialVariant(this, color);
        variants.Add(added);
        return added;
    }

    public MaterialVariant GetFirstVariant()
    {
        if (variants.Count == 0)
            variants.Add(new MaterialVariant(this, Color.white));
        return variants[0];
    }
}
