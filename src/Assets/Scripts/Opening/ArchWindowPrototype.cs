using System;
using UnityEngine;

[Serializable]
public class ArchWindowPrototype : ArchOpeningPrototype
{
    public enum Style
    {
        InWall,
        Bay
    }

    public Style style;
    public int panelCount = 1;
    // for bay windows: the width of the middle section as a part of the opening's width
    [Range(0.25f, 1f)] public float ratio = 0.5f;
}
