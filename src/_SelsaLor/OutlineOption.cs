using System;

/// <summary>
/// Options of Curve.GetOutline, passed as int bits.
/// </summary>
[Flags]
public enum OutlineOption
{
    None = 0,
    Mirror = 1 << 0,
    IgnoreCurvature = 1 << 1
}
