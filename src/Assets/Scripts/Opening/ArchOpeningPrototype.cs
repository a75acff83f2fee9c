/*
 * Serializable data for one opening choice: icon, id and label; door prototypes add a door type,
 * panel counts per side and a default size.
 */
using System;
using UnityEngine;

[Serializable]
public class ArchOpeningPrototype
{
    public Sprite icon;
    public string id;
    public string labelName;
    public Texture2D texture2D
    {
        get
        {
            return icon.texture;
        }
    }
}

[Serializable]
public class ArchDoorPrototype : ArchOpeningPrototype
{
    public Door.Type type;
    public int panel1Count;
    public int panel2Count;
    public SizeEvaluator.Axes defaultSize;
}
