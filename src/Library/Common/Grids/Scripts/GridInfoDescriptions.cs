/*
 * Declares enums for grid snapping and spreading: snap sides, snap-line kinds, under-stair styles
 * and SpreadFlags options. SnapSides and SpreadFlags give each member its own bit, so options
 * combine with |.
 */
using System;

public enum SnapSides
{
    Back = 1<<0,
    Left = 1<<1,
    Right = 1<<2,
    Front = 1<<3,

	ObjectBack = 1<<4,
	ObjectLeft = 1<<5,
	ObjectRight = 1<<6,
	ObjectFront = 1<<7,

	TeeBack = 1<<8,
	TeeLeft = 1<<9,
	TeeRight = 1<<10,
	TeeFront = 1<<11
}

public enum SnapLineType
{
    AlongWall,
    PerpToWall, 
    AxisAligned,
    BetweenObjects,
	AlignWithOpening,
}

/// <summary>
/// Count is 3, the number of styles declared before it.
/// </summary>
public enum UnderStairs { Steps, Smooth, ToFloor, Count } 

[System.Flags] public enum SpreadFlags
{
    Default = 0,

    DontSpreadFromFirstToSecondNode = 1<<0, 
    DontSpreadFromFirstNode = 1<<1,

    IgnoreLockValues = 1<<2,
    IgnoreLocksCompletely = 1<<3,

    IgnoreConflictWithFirstNode = 1<<4,

    BreakSpanAtStart = 1<<5,

    UseAlignmentAtFirstNode = 1<<6,
    UseAlignmentAtSecondNode = 1<<7,
    SpreadFromAlignmentNodes = 1<<8,

    LockedOnly = 1<<9,
    UnlockedOnly = 1<<10,

    /// <summary>
    /// Combines bits 1, 3, 4 and 5, giving 2 + 8 + 16 + 32 = 58; a flag value shares one of these
    /// bits when (flags &amp; ChangingAngleMask) is non-zero.
    /// </summary>
    ChangingAngleMask = DontSpreadFromFirstNode | IgnoreLocksCompletely | IgnoreConflictWithFirstNode | BreakSpanAtStart,
}
