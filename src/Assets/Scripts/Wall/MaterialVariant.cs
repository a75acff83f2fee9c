using UnityEngine;

// One colour of a BasicMaterial, with its shared Unity material.
public class MaterialVariant
{
    public BasicMaterial basic;
    public Color color;
    public Material material;

    public MaterialVariant(BasicMaterial _basic, Color _color)
    {
        basic = _basic;
        color = _color;
        material = new Material(_basic.baseMaterial);
        material.name = _basic.id;
        material.color = _color;
    }
}
