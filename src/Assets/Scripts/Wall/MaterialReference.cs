/*
 * Holds a slot's id, colour, emission and angle, which are serialized, while the Unity material
 * itself is rebuilt on demand. UpdateReference builds a string key from those values and looks it
 * up in a static cache shared by every slot, creating and caching a material on a miss. Each Set
 * overload writes its fields and then calls UpdateReference, and the overloads given an object
 * also apply the result to it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A material slot of an object: the material id (see BasicMaterial) and its colour. Slots of the same id, colour
// and emission share one Unity material, which ApplyMaterial puts on an object's renderer.
[Serializable]
public class MaterialReference
{
    public string id;
    public Color32 color = Color.white;
    public Color32 emission = Color.black;
    public float angle;

    /// <summary>
    /// Not serialized, so after loading it stays null until GetMaterial or UpdateReference fills
    /// it.
    /// </summary>
    [NonSerialized] Material material;

    static Dictionary<string, Material> sharedMaterials = new Dictionary<string, Material>();

    public static MaterialReference[] CreateArray(int count)
    {
        MaterialReference[] refs = new MaterialReference[count];
        for (int i = 0; i < count; i++)
            refs[i] = new MaterialReference();
        return refs;
    }

    public void Set(MaterialReference other, GameObject obj = null)
    {
        if (other == null)
            return;
        id = other.id;
        color = other.color;
        emission = other.emission;
        angle = other.angle;
        UpdateReference(obj);
    }

    /// <summary>
    /// A variant carries only id and colour, so emission and angle keep their old values.
    /// </summary>
    public void Set(MaterialVariant variant, GameObject obj = null)
    {
        if (variant == null)
            return;
        id = variant.basic.id;
        color = variant.color;
        UpdateReference(obj);
    }

    /// <summary>
    /// A null material or failed lookup leaves the slot unchanged, and the lookup itself may add
    /// catalogue entries or variants.
    /// </summary>
    public void Set(Material mat)
    {
        Set(BasicMaterial.Find(mat));
    }

    public void Set(string _id, Color32 _color, GameObject obj = null)
    {
        id = _id;
        color = _color;
        UpdateReference(obj);
    }

    public void Set(string _id, Color _color, Color _emission, float _angle)
    {
        id = _id;
        color = _color;
        emission = _emission;
        angle = _angle;
        UpdateReference();
    }

    /// <summary>
    /// Emission and angle are not compared.
    /// </summary>
    public bool Equals(string _id, Color32 _color)
    {
        return id == _id && color.r == _color.r && color.g == _color.g && color.b == _color.b && color.a == _color.a;
    }

    public void SetEmission(Color _emission)
    {
        emission = _emission;
        UpdateReference();
    }

    public Material GetMaterial()
    {
        if (material == null)
            UpdateReference();
        return material;
    }

    // Finds (or makes) the shared material of the current id, colour and emission, and puts it on obj if given.
    public void UpdateReference(GameObject obj = null)
    {
        // An empty id is replaced by the default id for good, which may add the "Default"
        // catalogue entry.
        if (string.IsNullOrEmpty(id))
            id = BasicMaterial.GetDefault().id;
        // Example: id "Brick", colour (200,100,50,255), black emission and angle 0 give
        // "Brick|200,100,50,255|0,0,0|0". Emission alpha is not part of the key.
        string key = id + "|" + color.r + "," + color.g + "," + color.b + "," + color.a + "|" + emission.r + "," + emission.g + "," + emission.b + "|" + angle;
        // The null check catches cached materials that Unity has already destroyed, which are then
        // rebuilt.
        if (!sharedMaterials.TryGetValue(key, out material) || material == null)
        {
            BasicMaterial basic = BasicMaterial.Find(id);
            material = basic != null ? new Material(basic.baseMaterial) : new Material(Shader.Find("Standard"));
            material.name = id;
            material.color = color;
            material.SetColor("_EmissionColor", emission);
            // The Standard shader shows emission only with this keyword enabled.
            if (emission.r > 0 || emission.g > 0 || emission.b > 0)
                material.EnableKeyword("_EMISSION");
            material.SetFloat("_Angle", angle);
            sharedMaterials[key] = material;
        }
        if (obj != null)
            ApplyMaterial(obj);
    }

    public void ApplyMaterial(GameObject obj, int index = 0)
    {
        if (obj == null)
            return;
        Renderer renderer = obj.GetComponent<Renderer>();
        if (renderer == null)
            return;
        // sharedMaterials hands back an array, so the changed array must be assigned back at the
        // end.
        Material[] mats = renderer.sharedMaterials;
        if (mats == null || mats.Length <= index)
        {
            // Example: index 2 on a renderer with one material gives three slots, keeping the
            // first and leaving slot 1 null.
            Material[] grown = new Material[index + 1];
            if (mats != null)
                Array.Copy(mats, grown, mats.Length);
            mats = grown;
        }
        // Every renderer given this key gets the same material instance, so changing it changes
        // all of them.
        mats[index] = GetMaterial();
        renderer.sharedMaterials = mats;
    }
}
