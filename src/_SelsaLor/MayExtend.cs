using System;

/// <summary>
/// Which of two curves may be extended past their ends to find an intersection.
/// CheckAlong2 is an extra bit: test the other curve's extent along itself.
/// </summary>
[Flags]
public enum MayExtend
{
    Neither = 0,
    Self = 1 << 0,
    Both = Self | 1 << 1,
    CheckAlong2 = 1 << 2
}
