using System;

// State bits of an ObjectInfo (ObjectInfo.flags).
[Flags]
public enum ObjectFlags
{
	NeedGeometry =		1<<0,
	CentreOnWallSide =	1<<1,
	CentreOnWall =		1<<2,
	IsPickedUp =		1<<3,
	AutoCreated =		1<<4,
	NeedSnap =			1<<5,
	AutoSink =			1<<6,
	NeedSkirting =		1<<7,

	SnapTypeMask =		CentreOnWallSide|CentreOnWall
}
