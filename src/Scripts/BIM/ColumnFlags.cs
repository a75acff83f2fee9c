using System;

// Options of a Column (Column.flags); the shape is the part under ShapeMask.
[Flags]
public enum ColumnFlags
{
	Undefined =		0,

	AutoGeometry =	1<<0,
	AllowMaterial =	1<<1,
	NeedHeight =	1<<2,

	Round =			1<<8,
	ShapeMask =		0xF00
}
