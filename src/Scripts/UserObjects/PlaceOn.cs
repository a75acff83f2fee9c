using System;

// Where an object may be placed (ObjectInfo.placement, SharedObjectInfo.placement).
[Flags]
public enum PlaceOn
{
	Floor =			1<<0,
	Ceiling =		1<<1,
	Wall =			1<<2,
	ObjectSide =	1<<3,
	WallBottom =	1<<4
}
