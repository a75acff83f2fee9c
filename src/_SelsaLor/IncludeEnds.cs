using System;

/// <summary>
/// Which ends of a curve or segment to include in an outline (tested as bits: Start = 1, End = 2).
/// </summary>
[Flags]
public enum IncludeEnds
{
    None = 0,
    Start = 1 << 0,
    End = 1 << 1,
    Both = Start | End
}
