/*
 * Declares small enums for scaling, property ownership, hide and damping modes, plus the empty
 * NegOneRange attribute class, which holds no data.
 */
using System;
using UnityEngine;

public enum ScaleType { Fixed, Free, AspectOverall, AspectFlat }

[System.Flags] public enum PropertyTypeFlag : byte {
	/// <summary>
	/// GameAndActor is 3, the OR of Game (1) and Actor (2).
	/// </summary>
	None=0, Game=1, Actor=2, GameAndActor=3
}

public class NegOneRange : System.Attribute {}

public enum HideMode
{
    RenderAll,
    RenderNone,
    RenderHideableOnly
}

public enum DampingMode { None, Linear, Exp1, Exp2, Exp3 }
