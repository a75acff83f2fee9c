/*
 * Declares enums and one struct shared across the editor. One group is bit sets for objects,
 * rooms, walls, wall vertices, skirting, polygons and draw state. The other is ordinal lists such
 * as tokens, undo kinds, stairs, UI anchors and connection options. Bit-set members take single
 * bits, some sets add named combinations or a zero Default, and ordinal enums take their numbers
 * from declaration order.
 */
using System;
using UnityEngine;



/// <summary>
/// The value 1&lt;&lt;4 is not given to any member; Default (0) means no mode bit is set, so test
/// members with &amp; rather than with equality.
/// </summary>
[Flags] public enum ObjectMode
{
	Default = 0,
	VerticalDragging = 1<<0,
	HorizontalDragging = 1<<1,
	Selection = 1<<2,
	Wall = 1<<3,
	NotPerpToRoom = 1<<5,
	Hole =1<<6,
	WindowCornerSnap = 1<<7,
	Room = 1<<8,
	RotationOnly = 1<<9,
	NonStandardScaling = 1<<10,
	AlwaysOnTop = 1<<11,
	AllowFrontBackSnapping = 1<<12,
    Label = 1<<13,
	IgnoreOpening = 1<<14,
    PreserveStairs= 1<<15
}
public enum ColliderMaximize { None, Upper, Full }
/// <summary>
/// Stored as a byte, with Others 0, All 1 and MasterClient 2.
/// </summary>
public enum ReceiverGroup : byte{
    Others,
    All,
    MasterClient,
}
public enum ViewSynchronization
{
    Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange
}
public enum ListItemClass { Undefined,NumericRangeItem,StringListItem,DateListItem,GridListItem };

public enum FilterRange { Undefined, Min,Max };

public enum WallAlign { ForwardSide=0, Centre=1, BackwardSide=2 };

/// <summary>
/// Later members count on from Undefined: Start is 102, Storey 110 and End 127, so inserting a
/// member shifts the value of everything after it.
/// </summary>
public enum Token
{
	Undefined = 101,
    Start, SceneHeader, SceneTail, EndGroup,
    CurrentStorey, CurrentRoom, CurrentWall, CurrentObject,
    Storey, Wall, WallVec, Room, Door, Window, EmptyOpening, Object,
    CurrentWallSideIndex, DefaultWallThicknesses,
    AutoSaveHeader, AddressProperty, AreaGroup, JSONFile, Hole,Dampness, BuildingRegions,
    End
}
public enum PreferenceContentType
{
    NONE = 0,
    AREA_NAME = 1,
    MEASUREMENT_TYPE = 2,
    ROOM_TYPE = 3
};
public enum VAR_TYPE{INT=0,STRING=1,FLOAT=2,BOOL=3};
/// <summary>
/// Every member is numbered explicitly from 0 to 15, so reordering the list does not change any
/// value.
/// </summary>
public enum UIAnchor{TOPLEFT=0,TOPCENTER=1,TOPRIGHT=2,MIDLEFT=3,MIDCENTER=4,MIDRIGHT=5,BOTTOMLEFT=6,BOTTOMCENTER=7,BOTTOMRIGHT=8,LEFTSTRETCH=9,CENTERSTRETCH=10,RIGHTSTRETCH=11,BOTTOMSTRETCH=12,MIDSTRETCH=13,TOPSTRETCH=14,ALLSTRETCH=15}

public enum ServerConnection
{
    MasterServer,
    GameServer,
    NameServer,
}

/// <summary>
/// Members take bits 0 to 15 without the Flags attribute, so ToString on a combination such as 3
/// prints the number rather than names; Default, declared last, is 0.
/// </summary>
public enum RoomFlags
{
	IsInterior = 1<<0,
	IsOutdoor = 1<<1,
	IsUnclosed = 1<<2,
	NeedGeometry = 1<<3,
	NeedSkirting = 1<<4,
	NeedCornice = 1<<5,
	NeedDeletionTest = 1<<6,
	Done = 1<<7,
    FixCeilingObjectHeights = 1 << 8,
    IsCeilingHorizontal     = 1 << 9,
	HideFloor = 1<<10,
	HideCeiling = 1<<11,
	PrevHideFloor = 1<<12,
	PrevHideCeiling = 1<<13,
	NeedLightUpdate = 1<<14,
	IsAccessible = 1<<15,

	Default = 0
}

/// <summary>
/// Composite members: LeftOrRight is 3, TopOrBottom is 12 and All is 15, covering every side bit.
/// </summary>
[System.Flags]public enum RectMask
{
	Left = 1<<0,
	Right = 1<<1,
	LeftOrRight = Left | Right,
	Bottom = 1<<2,
	Top = 1<<3,
	TopOrBottom = Bottom | Top,
	All = Left | Right | Bottom | Top,
	None = 0,
}

public enum RiseOrRun { Rise, Run };

public enum ContentAction
{
    NONE
};
public enum UpdateOptions { DontUpdate, Later, Now };

public enum Deformability
{
    None, Heightable, WidthDepthable, MetroGenericHeightable, MetroGenericWidthable,MetroDepthable, HeightWidthDepthable,
    RadiusGenericHeightable, RadiusGenericWidthable, RadiusDepthable, Adjustable
}

/// <summary>
/// Enabled is 0x100 (256), a bit apart from the type bits 1, 2 and 4, so AllTypes (7) never
/// includes it.
/// </summary>
[System.Flags] public enum SkirtFlags {
    Skirting =	    1<<0,
    Cornice =	    1<<1,
    Architrave =    1<<2,

    AllTypes =      Skirting|Cornice|Architrave,
    Enabled =       0x100
}

public enum WallFlags
{
    /// <summary>
    /// Default names members declared below it, which C# permits: ReachesCeiling (32) |
    /// AutoReachCeiling (64) gives 96.
    /// </summary>
    Default = ReachesCeiling | AutoReachCeiling,

    NeedWallSides = 1<<0,
    NeedMesh = 1<<1,
    NeedCutMesh = 1<<2,
    ThicknessLocked = 1<<3,
    HeightLocked = 1<<4,
    ReachesCeiling = 1<<5,
    AutoReachCeiling = 1<<6,
    IsTransformBasedOnWallVecs = 1<<7,
    NeedOpeningOrder = 1<<8,
    NeedObjectUpdate = 1<<9,
    CurveStableOtherSide= 1<<10,
    KeepCentralArc=1<<11,
    NeedUpdateCurveFromWallVec = 1<<12,
    IsMoving = 1<< 13
}

public enum WallVecFlags
{
    Default = 0,
    
    DirectionLocked = 1<<0,
    ConnectivityChanged = 1<<1,
    NeedInteriorExterior = 1<<2,
    PinchedSide = 1<<3,
    NeedLockTest = 1<<4,
    LockBroke = 1<<5,
    LockAlreadyBroken = 1<<6,
    NeedSkirting = 1<<7,
    NeedCornice = 1<<8,
    WasInterior = 1<<9,
    ChangedInterior = 1<<10,
}
public enum ReadType {Full,Undo,Redo,Paste,PasteProperties};

public enum AddressSearchType { Google, Mob }
public enum AddressBrowserType { Address, Che }

public enum DropDownType { Normal, Overlap }

public enum ProfileType { UNKNOWN,SKIRTING,CORNICE,DOOR_ARCH,WINDOW_ARCH,SILL,APRON,BENCH_TOP }
public enum ObjectNavyEditMode
{
    None, Start, Edit, End
}
public enum SubdivisionType
{
    Smooth, Subdivided
}
/// <summary>
/// As a struct it is copied on assignment and when passed by value, so changing a copy's fields
/// leaves the original untouched.
/// </summary>
public struct SkirtIterationData
{
	public Wall wall;
	public int sideIndex;
	public ObjectInfo objInfo;
	public int openingIndex;
	public ProfileType type;
}
public enum WhichEnd
{
	Start, Middle, End
}

/// <summary>
/// Global SideType; inside Walkthrough2D.AreaModule the unqualified name resolves to that
/// namespace's own SideType instead.
/// </summary>
public enum SideType
{
	InnerAndOuter,
	ForwardAndBackward
}

public enum SideRefType
{
	Side, StartCap, EndCap, Count
}
[System.Flags]
public enum PolygonFlags
{
	Default = 0,

	NeedUpdate = 1 << 0,
	NeedRecentre = 1 << 1,
	IsHole = 1 << 2,
}
public enum PolygonOperation
{
	None,
	MoveCorner,
	MoveEdge,
	CurveEdge,
}

public enum PredictorType
{
	Origin,
	Joint,
	DropPerp,
	RightAngleHit,
	RightAngleAligned,
	RightAngleFree,
}

/// <summary>
/// NONE is -1, so PHOTOS is 0, TEXTURES 1, PROFILES 2 and DOOR_STYLES 3.
/// </summary>
public enum SideBarType
{
	NONE = -1,
	PHOTOS,
	TEXTURES,
	PROFILES,
	DOOR_STYLES,
}

/// <summary>
/// Unknown is 0 and each later member counts up in declaration order, so a kind added mid-list
/// renumbers the ones after it.
/// </summary>
public enum UndoType
{
	Unknown,
	CreateStorey, DeleteStorey, RenameStorey, ReorderStoreys,
	CreateWall, DeleteWall, MoveWall, ResizeWall, ChangeWall,
	MergeWalls, SplitWall, WallLength, WallRiseOrRun, WallHeight, WallThickness,
	WallAlignment, WallArcHeight, UnlockWall,
	FloorHeight,
	ChangeRoom, MoveRoom,
	MoveCorner,
	AddToJoint, RemoveFromJoint,
	ChangeRoomName,
	CreateOpening, DeleteOpening, MoveOpening, ResizeOpening, ChangeOpening,
	DoorStyle, DoorHinge, DoorSwingSide,
	ChangeBayWindow,
	CreateObject, DeleteObject, MoveObject, RotateObject, ResizeObject, ChangeObject,
	ChangeStairs, ObjectVariant,
	SkirtingShape, BenchTopShape,
	ChangeMaterial, ChangeSkirting, ChangeArchitraves,

	Paste,

	MoveLabel, RotateLabel, ResizeLabel,

	CreateHole, ChangeHole,
	DeleteHole, RotateHole, MoveHole,

	ChangePolygon,

	CreateDampness, DeleteDampness, EditDampness,

	RegionList,
	ObjectRegions
}

public enum WhatToUndo
{
	All,
	AllOtherThanCreation,
	WallCreationAndChange,
	WallDeletion,
	OpeningsAndObjects,
	NotWallsOpeningsObjects,
}
public enum BoardState { Closed, KeyboardOpening, Opening, Open, KeyboardClosing, Closing, Ready, Running };

/// <summary>
/// Count is 4, the number of supports declared before it; Open is set explicitly to None (0), so it
/// adds no new value and does not move Count.
/// </summary>
public enum StairSupport
{
	None,
	Boxed,
	UnderSides,
	UnderCentral,
	Count,
	Open = None		// no support under the steps
}

public enum StairType
{
	Normal,
	Curved,
	Spiral,
	Winder,
	Landing,
	SquareWinder
}

/// <summary>
/// NoGroup is an alias with the same value, 0, as AllSaveFiles.
/// </summary>
public enum SceneGroupOrder
{
	AllSaveFiles, ManualSave, AutoSave,
	NoGroup = AllSaveFiles	// all the files, not grouped
}

public enum SceneSortOrder
{
	Recent, Name
}


/// <summary>
/// Default equals CanFadeOutKeyboard, 128, so a default state has only that bit set.
/// </summary>
[Flags]
public enum DrawState
{
	None = 0,
	Create = 1 << 0,
	Edit = 1 << 1,
	ShowWallSides = 1 << 2,
	HideWallSides = 1 << 3,
	ShowFloor = 1 << 4,
	ShowSnapLines = 1 << 5,
	ShowKeyboard = 1 << 6,
	CanFadeOutKeyboard = 1 << 7,
	NeedLightResetTagging = 1 << 8,
	Default = CanFadeOutKeyboard
}
public enum GrabWillCreateNew { No, WhenWallMix, Yes }
