/*
 * Models one direction of a wall. CreatePair gives each Wall two WallVecs that are each other's
 * otherWay, with opposite dir and mirrored curve data. A WallVec runs from its startJoint to
 * otherWay.startJoint. The WallVecs leaving a joint form a doubly linked ring through nextInJoint
 * and prevInJoint, and a room outline is walked by stepping to otherWay.nextInJoint. Edits set
 * flag bits and queue WallVecs on static pending lists (connectivity, interior/exterior, auto
 * thickness, lock tests, skirting); static drain methods such as CheckChangedConnections,
 * UpdateAllInteriorExterior, UpdateAutoThicknesses, PerformLockTests and UpdateAllSkirting then
 * rebuild rooms, thicknesses, locks and mouldings once per batch. Geometry queries go to the owned
 * Curve, and the instance methods cover spans and length locks, merging, moving, splitting,
 * moulding meshes and file input and output.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Walkthrough2D.AreaModule;

/// <summary>
/// Implements ICurveUser so the owned Curve can read its chord start, end and direction back from
/// this WallVec; those are the alignment-offset points, so alignmentOffset moves the curve as well
/// as the straight chord.
/// </summary>
public class WallVec : ICurveUser
{
    /// <summary>
    /// Option bits for SetSideLength and SetSideLengthPrivate, combinable with OR.
    /// JustMoveNeighbourWall and MoveNeighbourWallIfSafe make the private path try to move the
    /// neighbouring wall instead of the span end; the second also requires SafeToMoveWall. AutoLock
    /// makes SetSideLength lock the span to the requested length before spreading the change.
    /// </summary>
    public const int JustMoveNeighbourWall = 1;
    public const int MoveNeighbourWallIfSafe = 2;
    public const int AutoLock = 4;
    /// <summary>
    /// The default is AutoLock alone (value 4), so a plain SetSideLength call locks the new length
    /// and does not try to move the neighbouring wall.
    /// </summary>
    public const int DefaultSetLengthOptions = 4;

    public static bool wallSidesHaveBeenSet = false;

    public Wall wall;
    public WallJoint startJoint;
    /// <summary>
    /// Backing field of room. SetWallSide writes it directly when inheriting from a side, which
    /// skips the room setter's ChangedInterior bookkeeping and deletion test.
    /// </summary>
    public ArchRoom _room;

    /// <summary>
    /// Ring links around startJoint. Change them only through the nextInJoint and prevInJoint
    /// setters, because each setter also repairs the partner's back link. A lone WallVec on a joint
    /// links to itself.
    /// </summary>
    WallVec _nextInJoint;
    WallVec _prevInJoint;

    public WallVec nextInJoint
    {
        get
        {
            return _nextInJoint;
        }
        // Keeps both directions of the ring consistent. First the old next loses its back link.
        // Then value's old predecessor loses its forward link, and value's back link is claimed.
        // So no two WallVecs ever point at the same next.
        set
        {
            // Undo all links.
            if (_nextInJoint != null)  _nextInJoint._prevInJoint = null;

            // Set up all links.
            if (value != null)
            {
                // Example: with b.nextInJoint == c, setting a.nextInJoint = c clears b's forward
                // link first, so c is the target of only one next link.
                if (value._prevInJoint != null) value._prevInJoint._nextInJoint = null;        // Breaks the next link.
                value._prevInJoint = this;
            }

            // Assigned last, after value's links are repaired. For a.nextInJoint = a, the ring
            // closes on itself, which is how a lone WallVec is represented.
            _nextInJoint = value;
        }
    }

    public WallVec prevInJoint
    {
        get
        {
            return _prevInJoint;
        }
        // Mirror of the nextInJoint setter. It clears the old predecessor's forward link, detaches
        // value from whatever it pointed at, and makes value point forward at this.
        set
        {
            // Undo all links.
            if (_prevInJoint != null)  _prevInJoint._nextInJoint = null;

            // Set up all links.
            if (value != null)
            {
                if (value._nextInJoint != null) value._nextInJoint._prevInJoint = null;        // Breaks the prev link.
                value._nextInJoint = this;
            }

            _prevInJoint = value;
        }
    }

    /// <summary>
    /// Unit chord direction in the floor plane. UpdateDirection tilts it by the alignment offsets
    /// at the two ends. It is always the negation of otherWay.dir, because SetDirection writes
    /// both.
    /// </summary>
    public Vector3      dir { get; private set; } = Vector3.zero;

    float _alignmentOffset;     // Used when new walls fold back on themselves. Negative offset is left, positive is right. For internals only.

    /// <summary>
    /// Bit set of WallVecFlags values, changed through HasBit, SetBit, ClearBit and SetBitTo.
    /// Several bits (ConnectivityChanged, NeedInteriorExterior, NeedLockTest, NeedSkirting,
    /// NeedCornice) record membership of a static pending list, so a WallVec is queued at most once
    /// per batch.
    /// </summary>
    public int          flags;
    [Flags]
    public enum LockMask     // Lock wall / skirting / cornice attribute changes that normally propagate from neighbouring walls.
    {
        None            = 0,
        WallMaterial    = 0x0001,
        SkirtingMaterial= 0x0002,
        SkirtingShape   = 0x0004,
        CorniceMaterial = 0x0008,
        CorniceShape    = 0x0010,
        SkirtingShow    = 0x0020,   // Means whether we show the skirting board or not.
        CorniceShow     = 0x0040,   // Means whether we show the cornice or not.
        /// <summary>
        /// 0x007E is 0x0002 | 0x0004 | 0x0008 | 0x0010 | 0x0020 | 0x0040, which is every bit except
        /// WallMaterial, cornice bits included.
        /// </summary>
        AllSkirting     = 0x007E,
    }
    /// <summary>
    /// Tested through HasLockBit. When WallMaterial is set, UpdateMaterialsFromRoomType returns
    /// without touching the wall material. Read from files only from format version 18.
    /// </summary>
    public LockMask     lockMask;
    /// <summary>
    /// The constructor creates one entry per MaterialIndex value below Count, so there are five
    /// slots indexed by the enum value.
    /// </summary>
    public MaterialReference[]  materialRefs;       // Always non-null.
    
    /// <summary>
    /// Each direction owns its own Curve. The property setters below write both, negating arcHeight
    /// and inverting arcClockwise for otherWay.
    /// </summary>
    public Curve        curve;
    
    /// <summary>
    /// Values 0 to 4 index materialRefs, and Count is the array size. Default (-1) tells
    /// CopyMaterialFrom to use the target index, and makes GetMaterialRef return null.
    /// </summary>
    public enum         MaterialIndex{WallSide, StartCap, EndCap, Skirting, Cornice, Count, Default = -1};
    /// <summary>
    /// Start of the wall's stable side as seen from this direction. The matching end point is
    /// stored as otherWay.stableSidePt and read through stableSideEndPt.
    /// </summary>
    public Vector3      stableSidePt;
    public Skirting     skirting, cornice;
    public GameObject   skirtingObj, corniceObj;
    /// <summary>
    /// Returns the wall's stableSideDir unchanged on the stable side and negated on the other side,
    /// so it always points from this side's stable start towards its stable end.
    /// </summary>
    public Vector3      stableSideDir
    {
        get
        {
            if(isStableSide) return wall.stableSideDir;
            else             return -wall.stableSideDir;
        }
    }
    /// <summary>
    /// Only the value on a span's first WallVec counts for IsLocked and GetLockedLength. LockLength
    /// writes it there, UnlockLength writes -1 on every member, and SetLockLength writes it on this
    /// WallVec as read from a file.
    /// </summary>
    float               lockedSideLength; // Locking is disabled if negative.
    /// <summary>
    /// End of the span when the lock was stamped by SetEndOfSpan. PerformLockTests removes the lock
    /// when EndOfSpan no longer returns this WallVec, which means walls were added to or removed
    /// from the span.
    /// </summary>
    public WallVec      endOfLockedSpan;

    /// <summary>
    /// PhotonView view id copied from the wall side when SetWallSide inherits from it; -1 until
    /// then.
    /// </summary>
    public int          viewId = -1;

    public Vector3      stableSideEndPt            // End of stableSidePt where stableSideDir points.
    {
        get {return otherWay.stableSidePt;}
        set {otherWay.stableSidePt = value;}
    }
    public bool         isStableSide {get{return sideIndex == wall.stableSideIndex;}}
    /// <summary>
    /// Leaving this WallVec's end joint, the next edge round the room is the WallVec after otherWay
    /// in that joint's ring.
    /// </summary>
    public WallVec      nextInRoom {get{return otherWay.nextInJoint;}}
    /// <summary>
    /// Inverse of nextInRoom: take the WallVec before this one in the start joint's ring and
    /// reverse it; null when the ring link is missing.
    /// </summary>
    public WallVec      prevInRoom {get{return prevInJoint == null ? null : prevInJoint.otherWay;}}

    public WallSide     wallSide {get; private set;}

    /// <summary>
    /// 0 for wallVecs[0] and 1 for the other direction. Side 0's start is the wall's start, which
    /// GetHeight relies on.
    /// </summary>
    public int          sideIndex {get{return wall.wallVecs[0] != this ? 1 : 0;}}
    public WallJoint    endJoint {get{return otherWay.startJoint;}}
    public bool         isKnownInterior {get{return room != null && room.isInterior;}}
    public bool         isKnownExterior {get{return room != null && !room.isInterior;}}
    /// <summary>
    /// Same as isKnownInterior: a WallVec without a room is never interior.
    /// </summary>
    public bool         isInterior {get{return isKnownInterior;}}
    /// <summary>
    /// Indoor and outdoor use apparentRoom, so a non-interior loop nested in a parent room takes on
    /// the parent's indoor or outdoor state.
    /// </summary>
    public bool         isIndoor {get{return apparentRoom != null && apparentRoom.isIndoor;}}
    public bool         isOutdoor {get{return apparentRoom != null && apparentRoom.isOutdoor;}}

    public float        alignmentOffset
    {
        get {return _alignmentOffset;}
        // Adds an undo record only when the value really changes, and only once per undo action,
        // because the wall's AddedToUndo bit is tested first.
        set
        {
            if (_alignmentOffset != value)
            {
                if (UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo))
                {
                    UndoAction.Log("Set alignmentOffset " + value + " <- " + _alignmentOffset + ": " + wall.description);
                    UndoAction.Add(UndoType.WallAlignment, wall.gameObject);
                }
                _alignmentOffset = value;
            }
        }
    }

    /// <summary>
    /// Precondition: the WallVec is attached to a joint. The log only records the case of a missing
    /// joint before the point is read.
    /// </summary>
    public Vector3      startPt
    {
        get
        {
            if (startJoint == null) Utils.LogError(wall.description + ": WallVec.startJoint == null");
            return startJoint.pt;
        }
    }

    public Vector3      endPt
    {
        get
        {
            if (endJoint == null) Utils.LogError(wall.name + ", " + (wall.firstSide == null ? "no sides" : wall.firstSide.name) + ": WallVec.endJoint == null" + (wall.isBeingDeleted ? "isBeingDeleted" : ""));
            return endJoint.pt;
        }
    }

    public Vector3      offsetStartPt
    {
        get
        {
            // Curved walls and zero offsets use the joint point as it is. A straight wall shifts
            // it sideways along the start normal: startPt (0,0,0), normal (0,0,1) and offset 0.05
            // give (0,0,0.05).
            if (IsCurved() || alignmentOffset == 0f) return startPt;
            return startPt + alignmentOffset * GetNormal(startPt);
        }
    }
    /// <summary>
    /// The far end uses otherWay's start offset, so it is shifted by otherWay.alignmentOffset along
    /// otherWay's normal.
    /// </summary>
    public Vector3      offsetEndPt {get{return otherWay.offsetStartPt;}}
    public Vector3      offsetMidPt {get{return (offsetStartPt + offsetEndPt) / 2f;}}
    /// <summary>
    /// A point on the centreline halfway along the arc, unlike offsetMidPt, which is the midpoint
    /// of the straight chord.
    /// </summary>
    public Vector3      arcMidPt {get{return GetPtAtRatio(0.5f);}}

    public DefineCurveUsing curveMethod
    {
        get {return curve.method;}
        // Both curves always use the same definition method.
        set {curve.method = value; otherWay.curve.method = value;}
    }

    public float        radius
    {
        get {return curve.radius;}
        set
        {
            // Both directions share one radius. NeedCurveUpdate is requested only when the value
            // changes.
            if (curve.radius != value)
            {
                curve.radius = value;
                otherWay.curve.radius = value;
                wall.NeedCurveUpdate();
            }
        }
    }

    public bool         arcClockwise
    {
        get {return curve.arcClockwise;}
        set
        {
            // The two curves must hold opposite winding. The test also fires when otherWay already
            // has the same flag as value, which repairs a pair that has fallen out of step even
            // though this curve already holds value.
            if (curve.arcClockwise != value || otherWay.curve.arcClockwise == value)
            {
                curve.arcClockwise = value;
                otherWay.curve.arcClockwise = !value;
                wall.NeedCurveUpdate();
            }
        }
    }

    public Vector3      arcCentre
    {
        get {return curve.arcCentre;}
        set
        {
            // Flattened to the floor plane (y = 0), written to both curves, and always followed by
            // a curve update, with no change test.
            value.y = 0f;
            curve.arcCentre = value;
            otherWay.curve.arcCentre = value;
            wall.NeedCurveUpdate();
        }
    }

    public float        arcHeight
    {
        get {return curve.arcHeight;}
        set
        {
            if (value != curve.arcHeight)
            {
                curve.arcHeight = value;
                // Signed: otherWay stores the negated height, because walking the other way puts
                // the bulge on the opposite hand. For example, 0.3 here is -0.3 there.
                otherWay.curve.arcHeight = -value;
                wall.NeedCurveUpdate();
            }
        }
    }

    public WallVec      otherWay {get{return wall.wallVecs[0] == this ? wall.wallVecs[1] : wall.wallVecs[0];}}

    public ArchRoom     room
    {
        get {return _room;}
        // When the room changes to null or to a room of the other interior kind, the first such
        // change in a series sets ChangedInterior and, unless a room is being moved, records in
        // WasInterior whether the old room was interior. PredictSnappedSideOffset reads this bit.
        // The old room is also asked to test itself for deletion and drops this WallVec as its
        // firstWallVec.
        set
        {
            if (_room != null && _room != value)
            {
                if (value == null || value.isInterior != _room.isInterior)
                {
                    // The ChangedInterior guard keeps WasInterior at the state before the first
                    // change of a series rather than an intermediate room's state.
                    if (!HasBit(WallVecFlags.ChangedInterior))
                    {
                        SetBit(WallVecFlags.ChangedInterior);
                        if (!MovingRoom.IsMoving()) SetBitTo(WallVecFlags.WasInterior, _room.isInterior);
                    }
                }
                _room.RequestDeletionTest();
                if (_room.firstWallVec == this) _room.firstWallVec = null;
            }
            _room = value;
            // Keeps the built wall side's room in step with this one.
            if (wallSide != null) wallSide.room = value;
        }
    }

    public ArchRoom     apparentRoom
    {
        get
        {
            // Interior WallVecs, and rooms without a parent, report their own room. A non-interior
            // room nested in a parent reports the parent, so indoor/outdoor, preferred thickness
            // and material choice follow the enclosing room.
            if (isInterior || _room == null || _room.parentRoom == null) return _room;
            return _room.parentRoom;
        }
    }

    /// <summary>
    /// Private: instances come only from CreatePair. Each starts unlocked (lockedSideLength -1)
    /// with zero direction, offset and stable point, and builds a default skirting and cornice from
    /// the asset names and scale in ReadIFC.self, which must exist.
    /// </summary>
    private WallVec(Wall _wall, DefineCurveUsing _curveMethod = DefineCurveUsing.ArcHeight)
    {
        wall = _wall;
        flags = 0;
        dir = Vector3.zero;
        // Goes through the setter, but the field is already 0, so no undo record is made.
        alignmentOffset = 0;
        lockedSideLength = -1f;
        endOfLockedSpan = null;
        curve = new Curve(this, _curveMethod);
        stableSidePt = Vector3.zero;
        skirting = new Skirting(this, ProfileType.SKIRTING, false, true, 1f);
        skirting.SetProfile("Profiles/Skirting/" + ReadIFC.self.skirtingAsset.name, ReadIFC.self.profileScale);
        cornice = new Skirting(this, ProfileType.CORNICE, true, false, 1f);
        cornice.SetProfile("Profiles/Cornice/" + ReadIFC.self.corniceAsset.name, ReadIFC.self.profileScale);
        // Five MaterialReferences, so GetMaterialRef always finds a slot for indices 0 to 4.
        materialRefs = MaterialReference.CreateArray((int)MaterialIndex.Count);
    }

    public static void CreatePair(Wall _wall, DefineCurveUsing _curveMethod = DefineCurveUsing.ArcHeight)
    {
        // Replaces the wall's array with two fresh WallVecs. Neither is attached to a joint, a
        // room or a wall side yet.
        _wall.wallVecs = new WallVec[2];
        _wall.wallVecs[0] = new WallVec(_wall, _curveMethod);
        _wall.wallVecs[1] = new WallVec(_wall, _curveMethod);
    }

    public static void SketchLog(string message) {Wall.SketchLog(message);}

    public bool HasBit(WallVecFlags bit) {return (flags & (int)bit) != 0;}
    public void ClearBit(WallVecFlags bit) {flags &= ~(int)bit;}
    public void SetBit(WallVecFlags bit) {flags |= (int)bit;}
    public void SetBitTo(WallVecFlags bit, bool on)
    {
        if (on) flags |= (int)bit;
        else    flags &= ~(int)bit;
    }
    /// <summary>
    /// Asking about None (0) is always false.
    /// </summary>
    public bool HasLockBit(LockMask lockBit) {return lockBit != 0  &&  (lockMask & lockBit) != 0;}
    public enum WallSideType    {Main, StartCap, EndCap, Count};
    /// <summary>
    /// Main returns wallSide itself. Caps are the sides next to wallSide round the room that are
    /// flagged isCap. A start cap counts only when the side before it belongs to a different wall,
    /// and the end cap needs no such test. Returns null when there is no such cap or no wall side.
    /// </summary>
    public WallSide GetWallSide(WallSideType type)
    {
        if(type == WallSideType.Main || wallSide == null) return wallSide;
        else if(type == WallSideType.StartCap)
        {
            WallSide sideB = wallSide.prevInRoom;
            if (sideB != null && sideB.isCap && sideB.prevInRoom.wall != wall) return sideB;
        }
        else if(type == WallSideType.EndCap)
        {
            WallSide sideB = wallSide.nextInRoom;
            if (sideB != null && sideB.isCap) return sideB;
        }
        return null;
    }

    public MaterialReference GetMaterialRef(MaterialIndex materialIndex)
    {
        int n = (int)materialIndex;
        // Bounds check, so Default (-1) and Count return null instead of indexing outside the
        // array.
        if(n < 0 || n >= materialRefs.Length) return null;
        return materialRefs[n];
    }

    public void ApplyMaterial(MaterialIndex materialIndex)
    {
        // Nothing is drawn before the wall side exists. SetWallSide calls this again for the main
        // face once the side is assigned.
        if(wallSide == null) return;
        MaterialReference materialRef = GetMaterialRef(materialIndex);
        if(materialIndex == MaterialIndex.WallSide)
        {
            materialRef.ApplyMaterial(wallSide.gameObject);
            return;
        }
        // A cap slot whose cap side does not exist falls through and applies nothing.
        if(materialIndex == MaterialIndex.StartCap)
        {
            WallSide sideCap = GetWallSide(WallSideType.StartCap);
            if(sideCap != null)
            {
                materialRef.ApplyMaterial(sideCap.gameObject);
                return;
            }
        }
        else if(materialIndex == MaterialIndex.EndCap)
        {
            WallSide sideCap = GetWallSide(WallSideType.EndCap);
            if(sideCap != null)
            {
                materialRef.ApplyMaterial(sideCap.gameObject);
                return;
            }
        }
        else if(materialIndex == MaterialIndex.Skirting)
        {
            skirting.ApplyMaterial(materialRef);
            return;
        }
        else if(materialIndex == MaterialIndex.Cornice)
        {
            cornice.ApplyMaterial(materialRef);
            return;
        }
    }

    public void ApplyAllMaterials()
    {for(int i = 0; i < (int)MaterialIndex.Count; i++) ApplyMaterial((MaterialIndex)i);}

    public void CopyMaterialFrom(MaterialIndex toIndex, WallVec fromVec, MaterialIndex fromIndex = MaterialIndex.Default)
    {
        // Default copies the same slot. For example, ConsiderMerging copies the absorbed wall's
        // EndCap into this EndCap.
        if(fromIndex == MaterialIndex.Default) fromIndex = toIndex;
        GetMaterialRef(toIndex).Set(fromVec.GetMaterialRef(fromIndex), null);
    }

    public void CopyAllMaterialsFrom(WallVec fromVec)
    {for(int i = 0; i < materialRefs.Length; i++) CopyMaterialFrom((MaterialIndex)i, fromVec, MaterialIndex.Default);}

    /// <summary>
    /// Works in two modes. By default the side adopts this WallVec's room, and becomes the room's
    /// firstSide when this is its firstWallVec. With inheritToWallVec, data flows the other way:
    /// room, view id, winding and radius come from the side. The side's radius is measured at its
    /// face, so it is converted to the centreline radius by half the wall thickness.
    /// </summary>
    public void SetWallSide(WallSide side, bool inheritToWallVec = false)
    {
        wallSide = side;
        if(side == null) return;
        ApplyMaterial(MaterialIndex.WallSide);      // the side made after its material was set gets it too
        if (!inheritToWallVec)
        {
            if (_room != null)
            {
                side.room = _room;
                if (_room.firstWallVec == this) _room.firstSide = side;
            }
            return;
        }

        if (side.room != null)
        {
            // Written to the field directly, bypassing the room setter.
            _room = side.room;
            if (_room.firstSide == side) _room.firstWallVec = this;
        }

        viewId = side.GetComponent<PhotonView>().viewID;
        arcClockwise = side.arcClockwise;
        // A negative side radius marks a straight side, and -1 is stored.
        if (side.radius < 0f)
        {
            radius = -1f;
            return;
        }

        radius = side.radius;
        // Example: thickness 0.2 and side radius 3 give sideModif 0.1, so the result is 2.9 for a
        // convex curve and 3.1 otherwise.
        float sideModif = side.wall.thickness / 2f;
        // When half the thickness exceeds the radius, the offset is capped at 90% of the radius.
        // For example, radius 0.05 with thickness 0.2 uses 0.045, leaving 0.005 on the convex
        // case.
        if (sideModif > radius)
        {
            Utils.LogError("WallVec.SetWallSide(): thickness too great for radius");
            sideModif = radius * 0.9f;
        }

        // IsCurvedConvex is evaluated with the radius just copied from the side, and the winding
        // set above.
        if(IsCurvedConvex()) radius -= sideModif;
        else                 radius +=sideModif;
    }

    public Storey GetStorey()
    {
        if(wall == null) return null;
        return wall.storey;
    }

    /// <summary>
    /// Formats: "S" gives only the start and end joint indices (-1 when missing). "" adds the
    /// prefix, the offset end points, the flags in hex and indoor/outdoor/exterior. "L" adds span
    /// name and length, lock length, thickness and wall name.
    /// </summary>
    public string ToString(string format = "")
    {
        if(descriptionBusy) return "";      // Prevents infinite recursion.
        // The static flag is shared by every instance, so any description built while another is
        // in progress comes back empty.
        descriptionBusy = true;
        string s = "";
        if (format != "S") s = "WallVec: ";
        WallJoint end = null;
        if (otherWay != null)       end = endJoint;
        s +=            (startJoint == null ? -1 : startJoint.index) + "-" +     (end == null ? -1 : end.index);
        // Without both joints the point text is replaced by nullStartOrEnd, and the long form is
        // forced so the wall details still print.
        if (startJoint == null || end == null) format = "L";

        if (format != "S")
        {
            if (startJoint != null && end != null)  s += ", " + Utils.To2D(offsetStartPt).ToString("f3") + " - " + Utils.To2D(offsetEndPt).ToString("f3");
            else                                    s += ", nullStartOrEnd";
            s +=    ", 0x" + flags.ToString("x");
            s += ", " + (isIndoor ? "indoor" : (isOutdoor ? "outdoor" : "exterior"));
        }
        if (format == "L" && otherWay != null)
        {
            s   += ", " + spanName + " " + spanLength + ", ";
            if (IsLocked())     s += "lock " + GetLockedLength() + ", ";
            if(wall != null)
            {
                s += wall.thickness + " thick, wall " + wall.name;
                if (wall.isBeingDeleted) s += ": WALL DELETED";
            }
            else                s += "wall null";
        }
        descriptionBusy = false;
        return s;
    }

    public string description {get{return ToString("L");}}
    public static string SafeDescription(WallVec wallVec) {return wallVec == null ? "null" : wallVec.description;}

    public string ShortName() {return ToString("S");}
    public string spanName
    {
        // Names the span by the joint indices at its two ends, using -1 when a joint is missing.
        get {
            WallVec start = StartOfSpan();
            WallVec end = EndOfSpan();
            return "Span " + (start.startJoint == null ? -1 : start.startJoint.index) + "-" + (end.endJoint == null ? -1 : end.endJoint.index);
        }
    }

    public string Name() {return ToString("");}
    public string LongName() {return ToString("L");}

    /// <summary>
    /// Sets only the field. The ring links and the joint's own list are left alone, unlike AddWall
    /// and RemoveFromJoint.
    /// </summary>
    public void SetStartJoint(WallJoint joint)  {startJoint = joint;}

    /// <summary>
    /// Detaches this WallVec from startJoint and clears startJoint. It resets the alignment offset,
    /// flags the joint and the next neighbour for updates, and hands the joint's firstWall on to
    /// the next WallVec. When this was the joint's only WallVec, the joint is emptied and
    /// optionally deleted. Finally prev is linked directly to next, closing the ring.
    /// </summary>
    public void RemoveFromJoint(bool deleteEmptyJoint = true)
    {
        // An already detached WallVec returns at once, so repeated calls have no effect.
        if (startJoint == null) return;

        Utils.LogAssert(nextInJoint != null);
        Utils.LogAssert(prevInJoint != null);
        // The wall is added to the undo action before the joint changes, once per action.
        if (UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo))
        {
            UndoAction.Log("RemoveFromJoint: " + wall.description);
            UndoAction.Add(UndoType.RemoveFromJoint, wall.gameObject);
        }

        alignmentOffset = 0f;
        startJoint.NeedUpdate();
        // The next WallVec's ConnectionChanged queues its wall pair for a room rebuild. Excluding
        // this keeps a lone WallVec from flagging itself through this path.
        if(nextInJoint != this && nextInJoint != null)
            nextInJoint.ConnectionChanged();        // This will do for its roomVec as well.

        if (startJoint.firstWall == this)
        {
            startJoint.firstWall = nextInJoint;     // May be null.
            // nextInJoint was this WallVec itself, so it was the joint's only member.
            if (startJoint.firstWall == this)
            {
                startJoint.firstWall = null;
                if(deleteEmptyJoint)    startJoint.DeleteJoint();
            }
        }

        // Disconnect, and attach the two opposite neighbour walls to each other.
        if(prevInJoint != null)     prevInJoint.nextInJoint = nextInJoint;

        // When there were neighbours, the setter calls in the relink above have already cleared
        // this WallVec's links. For a lone WallVec that relink pointed it back at itself, and
        // these lines undo that.
        nextInJoint = null;
        prevInJoint = null;
        startJoint = null;
    }

    public void SetDirection(Vector3 _dir)          // Sets otherWay.dir as well.
    {
        dir = _dir;     otherWay.dir = -dir;
    }

    /// <summary>
    /// Sets or clears DirectionLocked on both directions and returns the previous state, so a
    /// caller can restore it. Unlocking recomputes dir at once.
    /// </summary>
    public bool LockDirection(bool lockDir)
    {
        bool wasLocked = HasBit(WallVecFlags.DirectionLocked);
        SetBitTo(WallVecFlags.DirectionLocked, lockDir);
        otherWay.SetBitTo(WallVecFlags.DirectionLocked, lockDir);
        if (!lockDir) UpdateDirection();
        return wasLocked;
    }

    /// <summary>
    /// Works from the joint points. When the two ends are offset sideways by different amounts, the
    /// line between the offset points is tilted relative to the joint chord. Its sine is s = -(a +
    /// b) / L, where a and b are this and otherWay's offsets and L is the joint-to-joint length,
    /// and the chord is rotated by that angle. Example: L 4 with a = b = 0.1 gives s = -0.05 and
    /// cosine about 0.99875. A pure sideways shift has b = -a, which gives s = 0 and no rotation.
    /// </summary>
    public void UpdateDirection()                   // From the joint points and offsets.
    {
        if (startJoint != null && endJoint != null && !HasBit(WallVecFlags.DirectionLocked))
        {
            Vector2 vec = Utils.To2D(endPt - startPt);
            float chordLength = vec.magnitude;
            float alignOffsetRatio = -(otherWay.alignmentOffset + alignmentOffset) / chordLength;
            float preX = 1f - (alignOffsetRatio*alignOffsetRatio);
            // Clamped at zero, so when the offsets exceed the chord the cosine is 0 and the result
            // is perpendicular to the chord rather than NaN.
            preX = preX <= 0f ? 0f : Mathf.Sqrt(preX);
            Vector2 newDir = new Vector2(vec.x * preX + vec.y * alignOffsetRatio,
                                        -vec.x * alignOffsetRatio + vec.y * preX);
            newDir.Normalize();
            // Writes both directions. A locked direction skips the whole computation and keeps its
            // value.
            SetDirection(Utils.To3D(newDir, 0f));
            return;
        }
    }

    /// <summary>
    /// Tangent angle at the start in radians, from Atan2. Angles within half a degree above -π are
    /// moved up by 2π, so a wall pointing along -X always reports about +π rather than sometimes
    /// -π.
    /// </summary>
    public float GetAngle()
    {
        if (startJoint == null || endJoint == null) return 0f;
        Vector2 vec = GetDirection(Utils.To2D(startPt), SubdivisionType.Smooth);
        float angle = Mathf.Atan2(vec.y, vec.x);
        if (angle < -Mathf.PI + Utils.DegToRad(0.5f)) angle += 2 * Mathf.PI;
        return angle;
    }

    /// <summary>
    /// Thin wrappers over the owned Curve. The chord ones work on the offset start-to-end line, and
    /// the arc ones on the centreline.
    /// </summary>
    public float        Dist(Vector3 pt)                            {return curve.ChordDist(pt);}         // Dist from pt to chord.
    public float        Ratio(Vector3 pt)                           {return curve.ChordRatio(pt);}        // Ratio of dist along chord from offsetStart to offsetEnd.
    public float        Length()                                    {return curve.ChordLength();}
    public bool         IsCurved()                                  {return curve.IsCurved();}          // True if curved.
    public bool         IsCurvedConvex()                            {return curve.IsCurvedConvex();}    // True if curved and bulging out.
    public void         SetCurve(Curve curve2)                      {curve.Set(curve2); otherWay.curve.Set(curve2, true);}

    public float        ArcAngle(Vector3 pt)                        {return curve.ArcAngle(pt);}
    public float        ArcAngle()                                  {return curve.ArcAngle(null);}
    public float        ArcDist(Vector3 pt)                         {return curve.ArcDist(pt);}           // Dist along centreline.
    public float        ArcLength()                                 {return curve.ArcLength(null);}       // Curved wall length, using wall centre line.
    public float        ArcRatio(Vector3 pt)                        {return curve.ArcRatio(pt);}          // Ratio of dist along centreline.

    public Vector3      GetPtAtDist(float dist)                     {return curve.GetPtAtDist(dist, 0);}  // New point at dist along centreline.
    public Vector3      GetPtAtRatio(float ratio)                   {return curve.GetPtAtRatio(ratio, 0);} // Get pt on wall centreline at the dist from start as a ratio of wall length 0-1.

    public Vector2      GetNormalUncurved2D()                       {return curve.GetNormalUncurved2D();} // Normal of the offset start-end vector.
    public Vector3      GetNormalUncurved3D()                       {return curve.GetNormalUncurved3D();} // Same as GetNormalUncurved2D, but Vector3 with y == 0.
    public Vector2      GetNormal(Vector2 pt)                       {return curve.GetNormal(pt);}
    public Vector3      GetNormal(Vector3 pt)                       {return curve.GetNormal(pt);}
    public Vector2      GetDirection(Vector2 pt, SubdivisionType subDiv = SubdivisionType.Smooth)
                                                                    {return curve.GetDirection(pt, true, subDiv);}     // Tangent to wall at the 2D point.
    public Vector3      GetDirection(Vector3 pt, SubdivisionType subDiv = SubdivisionType.Smooth) {return curve.GetDirection(pt, true, subDiv);}   // Tangent to wall at the 3D point.

    /// <summary>
    /// Any joint other than startJoint, including an unrelated joint or null, reports End.
    /// </summary>
    public WhichEnd     GetWhichEnd(WallJoint joint)                // Returns Start or End.
    {
        if (joint == startJoint)    return WhichEnd.Start;
        else                        return WhichEnd.End;
    }

    public WallJoint    GetJoint(WhichEnd whichEnd)                 {return whichEnd == WhichEnd.Start ? startJoint : endJoint;}
    /// <summary>
    /// A joint that is not startJoint, including a foreign one, yields startJoint.
    /// </summary>
    public WallJoint    GetOtherJoint(WallJoint joint)              {return joint != startJoint ? startJoint : endJoint;}

    public WallJoint    FindSharedJoint(WallVec wallVec)
    {
        if (wallVec == null)                                        return null;
        // Start joint is tested first, so two WallVecs sharing both joints report startJoint.
        if (startJoint == wallVec.startJoint || startJoint == wallVec.endJoint) return startJoint;
        if (endJoint == wallVec.startJoint || endJoint == wallVec.endJoint)     return endJoint;
        return null;
    }

    public Vector3      GetOffsetEndpoint(WhichEnd whichEnd)        {return whichEnd == WhichEnd.Start ?     offsetStartPt : offsetEndPt;}
    /// <summary>
    /// Treats either direction of the wall as a member.
    /// </summary>
    public bool         ContainedBy(List<WallVec> list)             {return list.Contains(this) || list.Contains(otherWay);}
    /// <summary>
    /// Removes only the first occurrence of each direction.
    /// </summary>
    public void         RemoveFrom(List<WallVec> list)
    {
        int index = list.IndexOf(this);
        if (index >= 0) list.RemoveAt(index);
        index = list.IndexOf(otherWay);
        if (index >= 0) list.RemoveAt(index);
    }

    /// <summary>
    /// True when any end joint of one WallVec matches an end joint of the other, which includes
    /// this WallVec and otherWay themselves.
    /// </summary>
    public bool         IsNeighbour(WallVec wallVec)            {return wallVec.startJoint == startJoint || wallVec.startJoint == endJoint
                                                                                                || wallVec.endJoint == startJoint || wallVec.endJoint == endJoint;}

    public WallVec      NextInJoint(bool getNext)               {return getNext ? nextInJoint : prevInJoint;}       // Don't confuse this with nextInRoom.
    /// <summary>
    /// Steps round a room in either direction. sideIdx 0 walks the loop this WallVec belongs to.
    /// Any other sideIdx walks the loop on the wall's other face but returns results reversed into
    /// this face's orientation (for example otherWay.prevInRoom.otherWay). With skipPinchedSides,
    /// WallVecs flagged PinchedSide on the face being walked are passed over, stopping at null or
    /// on coming back to this.
    /// </summary>
    public WallVec      NextInRoom(WhichEnd whichEnd, int sideIdx = 0, bool skipPinchedSides = false)
    {
        if (skipPinchedSides)
        {
            WallVec inRoom = NextInRoom(whichEnd, sideIdx, false);
            if (sideIdx == 0)
                while (inRoom != null && inRoom != this && inRoom.HasBit(WallVecFlags.PinchedSide))            inRoom = inRoom.NextInRoom(whichEnd, sideIdx, false);
            else
                while (inRoom != null && inRoom != this && inRoom.otherWay.HasBit(WallVecFlags.PinchedSide))   inRoom = inRoom.NextInRoom(whichEnd, sideIdx, false);
            return inRoom;
        }

        if (whichEnd == WhichEnd.End)
        {
            if(sideIdx != 0)        return otherWay.prevInRoom.otherWay;
            return nextInRoom;
        }
        if(sideIdx != 0)            return otherWay.nextInRoom.otherWay;
        return prevInRoom;
    }

    /// <summary>
    /// Offsets each line by half its own wall's thickness, so the result is where the side faces
    /// meet, and the neighbour found skips pinched sides.
    /// </summary>
    public bool         GetNextSideCornerPoint(out Vector3 isectPt) {WallVec nextVec = NextInRoom(WhichEnd.End, 0, true); return GetNextCornerPoint(out isectPt, nextVec, wall.thickness / 2f, nextVec.wall.thickness / 2f);}       // Intersect end lines at sides, not at centrelines.
    public bool         GetPrevSideCornerPoint(out Vector3 isectPt) {WallVec nextVec = NextInRoom(WhichEnd.Start, 0, true); return GetPrevCornerPoint(out isectPt, nextVec, wall.thickness / 2f, nextVec.wall.thickness / 2f);}

    /// <summary>
    /// The neighbour defaults to the next or previous WallVec round the room, and MayExtend.Both
    /// lets either line be extended to reach the intersection.
    /// </summary>
    public bool         GetNextCornerPoint(out Vector3 isectPt, WallVec nextVec = null, float offset = 0f, float offset2 = 0f) {if (nextVec == null) nextVec = nextInRoom;    return GetIntersectionPt(out isectPt, WhichEnd.End, nextVec, null, MayExtend.Both, offset, offset2);}
    public bool         GetPrevCornerPoint(out Vector3 isectPt, WallVec prevVec = null, float offset = 0f, float offset2 = 0f) {if (prevVec == null) prevVec = prevInRoom;    return GetIntersectionPt(out isectPt, WhichEnd.Start, prevVec, null, MayExtend.Both, offset, offset2);}

    // Calculate intersection points with independently specified points rather than walls.
    public bool         GetIntersectionPt(out Vector3 isectPt, WhichEnd whichEnd, Vector3 startPt2, Vector3 endPt2, Vector3 dir2, Vector3 arcCentre2 = default, float radius2 = -1f, bool clockwise2 = true, Vector3? keepPt = null, MayExtend mayExtend = MayExtend.Neither, float offset = 0, float offset2 = 0, Vector3? nearIsect = null, bool wholeSpan = false)
    {
        // Fails with isectPt zero when this WallVec is missing a joint. wholeSpan replaces the
        // chord ends with the ends of the whole aligned span, so a line crossing any wall of the
        // span is found.
        isectPt = Vector3.zero;
        if (startJoint == null || endJoint == null) return false;
        Vector3 startPt = wholeSpan ? StartOfSpan().startPt : this.startPt;
        Vector3 endPt = wholeSpan ? EndOfSpan().endPt : this.endPt;
        return curve.GetIntersectionPt(out isectPt, whichEnd, startPt2, endPt2, dir2, arcCentre2, radius2, clockwise2, keepPt, mayExtend, offset, offset2, null, null, nearIsect, startPt, endPt, null, null, "curve2");
    }

    // ... using all parameters from two walls.
    public bool         GetIntersectionPt(out Vector3 isectPt, WhichEnd whichEnd, WallVec wallVec, Vector3? keepPt, MayExtend mayExtend, float offset = 0, float offset2 = 0)
    {
        // Passing null or otherWay gives a null second curve. The other WallVec must have both
        // joints or the test fails with isectPt zero.
        isectPt = Vector3.zero;
        if (startJoint == null || endJoint == null) return false;
        Curve curve2 = null;
        if (wallVec != null && wallVec != otherWay)
        {
            if (wallVec.startJoint == null || wallVec.endJoint == null) return false;
            curve2 = wallVec.curve;
        }
        return curve.GetIntersectionPt(out isectPt, whichEnd, curve2, keepPt, mayExtend, offset, offset2, null, null);
    }

    // Check if an outline - polygon - passes through this wall.
    public bool         OutlineStraddlesWall(ref Vector2[] outline, float offset = 0)
    {
        // Walks each edge of the closed outline, starting with the edge from the last vertex to
        // the first, and intersects it with this whole span. A hit at an edge's start vertex is
        // ignored, because the previous edge reported it as its end. A hit at an edge's end vertex
        // counts only when the outline really crosses the wall there.
        Vector3 isectPt, testPt, oldPt = Utils.To3D(outline[outline.Length - 1], 0);
        for (int i = 0; i < outline.Length; i++)
        {
            testPt = Utils.To3D(outline[i], 0);
            Vector3 testDir = (testPt - oldPt).normalized;
            if(GetIntersectionPt(out isectPt, WhichEnd.Start, oldPt, testPt, testDir, offset:offset, wholeSpan:true))
            {
                if(!Utils.AlmostEqual(isectPt, oldPt))
                {
                    if(Utils.AlmostEqual(isectPt, testPt))
                    {   // If the next pt is on the same side as the oldPt, then the edge folds back without passing through.
                        Vector3 normal = GetNormal(testPt);
                        // Signed distances from the wall's normal line for the previous vertex and
                        // the following vertex (IncMod wraps to the first vertex).
                        float oldDot = Vector3.Dot(oldPt - testPt, normal), newDot = Vector3.Dot(Utils.To3D(outline[Utils.IncMod(i, outline.Length)], 0) - testPt, normal);
                        // A negative product means the two vertices lie on opposite sides, so the
                        // outline crosses there. For example, +0.3 and -0.2 give -0.06.
                        if(oldDot * newDot < 0) return true;
                    }
                    else return true;
                }
            }
            oldPt = testPt;
        }
        return false;
    }

    /// <summary>
    /// Distance from the joint line to side 0 along the normal. Thickness 0.2 and offset 0.05 give
    /// 0.15 here and -0.05 for otherSideOffset.
    /// </summary>
    public float        sideOffset                          {get {return wall.thickness / 2f + alignmentOffset;}}       // Offset to side0.
    public float        otherSideOffset                     {get {return sideOffset - wall.thickness;}}                 // Offset to side1.

    /// <summary>
    /// At the end it reads otherWay's start offsets. They are negated because otherWay's normal
    /// points the other way, and the side indices are swapped because side 0 of otherWay is side 1
    /// seen from here.
    /// </summary>
    public float        GetSideOffset(WhichEnd whichEnd, int sideIdx = 0)
    {
        if (whichEnd == WhichEnd.Start)
        {
            if (sideIdx == 0)   return sideOffset;
            else                return otherSideOffset;
        }
        else
        {
            if (sideIdx == 0)   return -otherWay.otherSideOffset;
            else                return -otherWay.sideOffset;
        }
    }

    /// <summary>
    /// Curved walls never count as parallel.
    /// </summary>
    public bool IsParallel(WallVec wallVec)             {return wallVec!=null && !IsCurved() && !wallVec.IsCurved() && Utils.AlmostParallel(dir, wallVec.dir);}
    /// <summary>
    /// True when nextVec continues straight on from this end: it starts at this end joint, is
    /// straight and parallel, points the same way and has the same side 0 offset, so the side faces
    /// line up.
    /// </summary>
    public bool IsAligned(WallVec nextVec)              // Parallel with side offsets coinciding.
    {
        if(nextVec == null || nextVec.wall == wall) return false;
        if(endJoint != nextVec.startJoint || !IsParallel(nextVec)) return false;
        if(Vector3.Dot(dir, nextVec.dir) < 0) return false;
        return Utils.AlmostEqual(GetSideOffset(WhichEnd.End), nextVec.GetSideOffset(WhichEnd.Start));
    }

    public bool Misaligned(WhichEnd whichEnd, int sideIdx = 0)        // Parallel to the next wall it is connected to, but not aligned with it.
    {
        // Compares with the wall on the requested face round the room. A neighbour that is the
        // same wall never counts.
        WallVec otherVec = NextInRoom(whichEnd, sideIdx);
        if(otherVec == null || otherVec.wall == wall) return false;
        WhichEnd other = WallSide.OtherEnd(whichEnd);

        return Utils.AlmostParallel(dir, otherVec.dir) && !Utils.AlmostEqual(GetSideOffset(whichEnd, sideIdx), otherVec.GetSideOffset(other, sideIdx));
    }

    public void Align(WhichEnd whichEnd)
    {
        // Only acts when the neighbour is parallel but offset.
        if(!Misaligned(whichEnd)) return;
        WhichEnd other = WallSide.OtherEnd(whichEnd);
        WallVec otherVec = whichEnd == WhichEnd.End ?      nextInRoom : prevInRoom;
        // Example: neighbour side offset 0.15 and this wall's 0.10 give misalign 0.05, so the wall
        // is moved 0.05 along the normal at its chord midpoint, with a snap distance of 0.001.
        float misalign = otherVec.GetSideOffset(other) - GetSideOffset(whichEnd);
        Vector3 midPt = offsetMidPt;
        wall.MoveWall(midPt + misalign * GetNormal(midPt), midPt, 0.001f, false);
    }

    // Assuming that the other way is snapped, calculate the distance that this side will snap to.
    public float PredictSnappedSideOffset()
    {
        // Moving from the old middle to the new one keeps the orientation and shifts only
        // sideways.
        if (wall.isThicknessLocked) return 0;       // Don't change thickness if locked.
        // When this face was not interior before its room change but the other face was, the
        // result is the inner thickness setting minus the current thickness. For example, 0.1 with
        // a current 0.2 gives -0.1.
        if (!HasBit(WallVecFlags.WasInterior) && otherWay.HasBit(WallVecFlags.WasInterior)) return CameraController.self.settings.innerWallThickness.GetBaseUnitValue() - wall.thickness;
        return 0;
    }

    public WallVec NextInSpan(WhichEnd whichEnd = WhichEnd.End)
    {
        // A span continues only through straight walls that are parallel, point the same way (dot
        // above 0.001) and are not misaligned; any other case ends it with null.
        if (IsCurved()) return null;
        WallVec nextInRoom = NextInRoom(whichEnd, 0);
        if (nextInRoom == null || nextInRoom.wall == wall || nextInRoom.IsCurved()) return null;

        if (!Utils.AlmostParallel(dir, nextInRoom.dir)) return null;   // Must be parallel.
        if (Vector3.Dot(dir, nextInRoom.dir) <= 0.001f) return null;    // Must be the same way.

        if (Misaligned(whichEnd)) return null;

        return nextInRoom;
    }
    public WallVec PrevInSpan() {return NextInSpan(WhichEnd.Start);}

    /// <summary>
    /// True when nothing continues the span in the given direction.
    /// </summary>
    public bool IsStartOfSpan(WhichEnd whichEnd = WhichEnd.Start) {return NextInSpan(whichEnd) == null;}
    public WallVec StartOfSpan() {return EndOfSpan(WhichEnd.Start);}
    /// <summary>
    /// Follows NextInSpan until it returns null. When stop joints are given, each step first checks
    /// the current WallVec's joint on the walked end and stops there if it is one of them.
    /// </summary>
    public WallVec EndOfSpan(WhichEnd whichEnd = WhichEnd.End, WallJoint stopJoint1 = null, WallJoint stopJoint2 = null)        // If stop joints are supplied, it will stop when it finds either.
    {
        WallVec lastVec = null, vec = this;
        while (vec != null)
        {
            lastVec = vec;
            if (stopJoint1 != null)
            {
                WallJoint testJoint = lastVec.GetJoint(whichEnd);
                if (testJoint == stopJoint1 || testJoint == stopJoint2) break;
            }
            vec = vec.NextInSpan(whichEnd);
        }
        return lastVec;
    }

    // Span length, which is the length that would be locked by LockLength().
    public float spanLength
    {
        get
        {
            WallVec start = StartOfSpan();   // Start at the left end of the span.
            float length = 0f;
            while (start != null)
            {
                // Sums the built side lengths from the span's start. A WallVec without a side adds
                // 0, so callers such as LockLength first run Wall.UpdateAllFromWallVecs to build
                // the sides.
                if (start.wallSide != null) length += start.wallSide.Length();
                start = start.NextInSpan();
            }
            return length;
        }
    }

    /// <summary>
    /// A single-wall span has no neighbour either way.
    /// </summary>
    public bool isSpan {get{return NextInSpan() != null || PrevInSpan() != null;}}       // True if this wallVec is in a span with more than one wallVec.

    // Prevents a wall (via its sides) from going past its neighbours' end points.
    public Vector3      ClampPointToJoint(Vector3 pt)
    {
        // Works in distances along firstDir, the direction pointing away from the start joint. The
        // limit starts as the furthest side start among the WallVecs at the joint. It is then
        // pulled back to where a ray from pt meets that neighbour's left side and the right side
        // of the WallVec before it round the room. pt is moved back along firstDir if it lies
        // beyond the limit.
        if (wallSide == null) return pt;
        Vector3 firstPt = wallSide.start;
        Vector3 firstDir = -GetDirection(firstPt);     // Away from the joint of this wall.
        float firstDist, bestClamp = Single.MinValue;
        WallVec neighbourVec = null, bestjNeighbour = null;
        Vector3 neighbourPt, neighbourDir, isectPt;

        // ForEachWallVec is fed the previous result and returns null after the last WallVec at the
        // joint.
        while ((neighbourVec = startJoint.ForEachWallVec(neighbourVec)) != null)
        {
            if(neighbourVec.wallSide == null) continue;
            firstDist = Vector3.Dot(neighbourVec.wallSide.start, firstDir);
            if (firstDist > bestClamp) {bestClamp = firstDist; bestjNeighbour = neighbourVec;}
        }

        // Check neighbour sides.
        if (bestjNeighbour == null) return pt;
        neighbourVec = bestjNeighbour;

        // Left side of the neighbour.
        neighbourPt = neighbourVec.wallSide.start;
        neighbourDir = neighbourVec.GetDirection(neighbourPt);
        // Neighbours belonging to this same wall are not used for clamping.
        if(neighbourVec.wall != wall && Utils.IsectRaysXZ(out isectPt, pt, firstDir, neighbourPt, neighbourDir))
        {
            firstDist = Vector3.Dot(isectPt, firstDir);
            if(firstDist < bestClamp) bestClamp = firstDist;
        }

        // Right side of prevInRoom.
        neighbourVec = neighbourVec.prevInRoom;
        if(neighbourVec != null && neighbourVec.wallSide != null && neighbourVec.wall != wall)
        {
            neighbourPt = neighbourVec.wallSide.end;     neighbourDir = neighbourVec.GetDirection(neighbourPt);
            if(Utils.IsectRaysXZ(out isectPt, pt, firstDir, neighbourPt, neighbourDir))
            {
                firstDist = Vector3.Dot(isectPt, firstDir);
                if(firstDist < bestClamp) bestClamp = firstDist;
            }
        }

        // Clamp pt at the joint.
        firstDist = Vector3.Dot(pt, firstDir);
        // Example: pt at 2.3 along firstDir with a limit of 2.0 is moved back by 0.3.
        if (firstDist > bestClamp) pt -= (firstDist - bestClamp) * firstDir;
        return pt;
    }


    // Get the distance that a wall needs to be extended out to meet the side of the highest wall at the joint.
    public float        GetDistanceToExtendHighStub(WhichEnd whichEnd, bool towardsNext, float minLen)
    {
        // Finds the tallest WallVec at the chosen end by walking that joint's ring in the given
        // direction, keeping the first on ties within 0.001. It then intersects this side's end
        // line with the far side of that wall. Returns the dot product of the meeting point with
        // the outward direction, never less than minLen, and minLen when no wall or no
        // intersection is found.
        WallVec otherWall = this;
        if (whichEnd == WhichEnd.End) otherWall = otherWay;
        WallVec neighbourVec = otherWall.NextInJoint(towardsNext), highestVec = null;
        float highestHeight = Single.MinValue;

        // Find the highest.
        for (; neighbourVec != null && neighbourVec != otherWall; neighbourVec = neighbourVec.NextInJoint(towardsNext))
        {
            // Every WallVec in the ring leaves the joint, so its start height is the height at
            // this joint.
            float currentHeight = neighbourVec.GetHeight(WhichEnd.Start);
            if (currentHeight > highestHeight + 0.001f) {highestVec = neighbourVec; highestHeight = currentHeight;}
        }

        if (highestVec == null) return minLen;
        // At the start end the tallest wall is used through otherWay, so its side end meets this
        // side's start.
        if (whichEnd == WhichEnd.Start) highestVec = highestVec.otherWay;

        // Get the intersection of the sides (not centrelines).
        Vector3 startPt = wallSide.GetEndpoint(whichEnd), dir = GetDirection(startPt);
        // At the start the outward direction is reversed.
        if (whichEnd == WhichEnd.Start) dir = -dir;

        Vector3 farPt = highestVec.wallSide.GetEndpoint(WallSide.OtherEnd(whichEnd)), farDir = highestVec.GetDirection(farPt);
        Vector3 isectPt;
        if (!Utils.IsectRaysXZ(out isectPt, startPt, dir, farPt, farDir)) return minLen;

        float resultLen = Vector3.Dot(isectPt, dir);

        return Mathf.Max(minLen, resultLen);
    }

    /// <summary>
    /// Walks round the loop from this WallVec counting the room each member holds, and stops if the
    /// loop breaks (a next whose prev is not the current WallVec). Picks the room with the highest
    /// count, the first met on ties. With preferInterior, interior rooms only are considered first,
    /// with a fallback to any room. Returns null when no member has a room.
    /// </summary>
    public ArchRoom     FindMostCommonRoom(bool preferInterior = false)
    {
        List<ArchRoom>  rooms = new List<ArchRoom>();
        List<int>       counts = new List<int>();
        int             roomIndex;
        WallVec         testVec = this;

        do      // Count rooms. 'while' at end.
        {
            if (testVec.room != null)
            {
                roomIndex = rooms.IndexOf(testVec.room);
                if (roomIndex < 0) {rooms.Add(testVec.room); counts.Add(1);}
                else counts[roomIndex]++;
            }
            if (testVec.nextInRoom == null || testVec.nextInRoom.prevInRoom != testVec) break;
            testVec = testVec.nextInRoom;
        } while (testVec != null && testVec != this);

        int pass, bestRoomIndex = -1, bestCount = 0;
        for (pass = 0; pass < 2; pass++)            // Pick the most frequent interior; if we can't find it, repeat without requiring interior.
        {
            for (roomIndex = 0; roomIndex < counts.Count; roomIndex++)
            {
                if(counts[roomIndex] > bestCount)
                if(!preferInterior || rooms[roomIndex].isInterior)
                    {bestCount = counts[roomIndex]; bestRoomIndex = roomIndex;}
            }
            // One pass is enough when a room was found or interior is not required; otherwise the
            // second pass drops the interior requirement.
            if(bestRoomIndex >= 0 || !preferInterior) break;
            else preferInterior = false;
        }
        
        if (CameraController.self.logRoomInheritance)
        {
            Utils.Log("    FindMostCommonRoom from " + Name());
            for (roomIndex = 0; roomIndex < counts.Count; roomIndex++)
                Utils.Log("     Count " + counts[roomIndex] + ": " + rooms[roomIndex].description);
            if (bestRoomIndex >= 0)
                 Utils.Log("     Best " + bestRoomIndex + ", count " + counts[bestRoomIndex] + ": " + rooms[bestRoomIndex].description);
            else Utils.Log("     Best not found");
        }
        if (bestRoomIndex >= 0) return rooms[bestRoomIndex];
        else return null;
    }

    /// <summary>
    /// Gives every WallVec of this loop one room: this WallVec's current room, or a new one created
    /// on the storey. Rooms displaced from members go into lostRooms for the caller to delete if
    /// orphaned. A loop that does not close is recorded in badRooms and null is returned. When the
    /// caller passed no badRooms list, the bad rooms collected are deleted here.
    /// </summary>
    public ArchRoom     CreateRoom(ArchRoom inheritFrom = null, List<ArchRoom> lostRooms = null, List<ArchRoom> badRooms = null)
    {
        // A WallVec with no neighbours in either direction forms no room.
        if (nextInRoom == null && prevInRoom == null) 
        {
            return null;
        }
        bool closeBadRooms = false;
        if (badRooms == null)
            {badRooms = new List<ArchRoom>(); closeBadRooms = true;}
        if (lostRooms == null)
            lostRooms = new List<ArchRoom>();

        string name = "Room";
        // Inheriting from the room being reused does nothing, so it is dropped.
        if (inheritFrom == room) inheritFrom = null;

        WallVec vec;
        ArchRoom newRoom = room;
        if (newRoom == null) newRoom = GetStorey().CreateRoomObject(name);
        newRoom.firstWallVec = this;

        vec = this;
        do                                               // Assign to room. 'while' at end.
        {
            if (vec.room != null && vec.room != newRoom && !lostRooms.Contains(vec.room)) lostRooms.Add(vec.room);
            vec.room = newRoom;
            // Members lose ConnectivityChanged, so CheckChangedConnections skips pairs whose loop
            // has just been rebuilt.
            vec.ClearBit(WallVecFlags.ConnectivityChanged);
            vec = vec.nextInRoom;
        } while (vec != this && vec != null);

        // The walk reached a null link before returning to this, so the loop is open.
        if (vec == null)
        {
            Utils.LogError("WallVec.CreateRoom(): " + Name() + " failed to close room");
            if(!badRooms.Contains(newRoom)) badRooms.Add(newRoom);
            return null;
        }

        // Checked again after the loop, because the room setter clears a room's firstWallVec when
        // that WallVec leaves it.
        vec = newRoom.firstWallVec;
        if (vec == null)
        {
            if(!badRooms.Contains(newRoom)) badRooms.Add(newRoom);
            return null;
        }

        // Destroy the bad rooms.
        if(closeBadRooms)
            foreach (ArchRoom badRoom in badRooms)
                badRoom.DeleteRoom();

        // Inheriting copies the given room's settings into the new room. Otherwise the room just
        // rebuilds its geometry.
        if (inheritFrom != null)
        {
            newRoom.InheritFrom(inheritFrom);
            if (CameraController.self.logRoomInheritance)
                Utils.Log("  WallVec.CreateRoom: " + Name() + ", inheritFrom " + inheritFrom.name + " " + inheritFrom.area);
        }
        else newRoom.RequestGeometryUpdate(true);

        return newRoom;
    }

    /// <summary>
    /// An island is judged by the room this face belongs to.
    /// </summary>
    public bool         IsIsland()          {return room != null && room.IsIsland();}

    // True if there is an exterior part of the wall.
    public bool         HasExteriorSide()   {return !isInterior || !otherWay.isInterior;}

    // True if side has an exterior side and is not inside an island.
    public bool         HasTrueExteriorSide()   {return HasExteriorSide() && !IsIsland();}

    // Similar to HasTrueExteriorSide(), but in terms of apparent indoors or outdoors.
    public bool         HasOutdoorSide()        {return !isIndoor || !otherWay.isIndoor;}

    /// <summary>
    /// A locked thickness wins. Facing no interior room, the result is 0 when the other face is
    /// interior and the outer thickness setting otherwise. Facing an interior room, an apparently
    /// outdoor face takes the room's own preference. The outer thickness applies when the wall has
    /// a true exterior face or the other face has no room or is outdoors. Every other case takes
    /// the inner thickness.
    /// </summary>
    public float        GetPreferredThickness()
    {
        if(wall.isThicknessLocked)      return wall.thickness;
        var settings = CameraController.self.settings;
        ArchRoom r = apparentRoom, other = otherWay.apparentRoom;
        if(r == null || !r.isInterior)
        {
            if(other != null && other.isInterior) return 0;
            else return settings.outerWallThickness.FloatValue;
        }

        // Along interior walls.
        if(isOutdoor) return r.preferredWallThickness;
        if(HasTrueExteriorSide() || other == null || other.isOutdoor) return settings.outerWallThickness.FloatValue;

        return settings.innerWallThickness.FloatValue;
    }

    /// <summary>
    /// A locked height wins. A non-interior face gives 0 when the other face is interior and keeps
    /// the current height otherwise. Interior faces take their apparent room's preferred wall
    /// height.
    /// </summary>
    public float        GetPreferredHeight()
    {
        if(wall.isHeightLocked) return wall.internalHeight;

        ArchRoom room = apparentRoom;
        if(!isInterior)
        {
            if(otherWay.isInterior) return 0;
            else return wall.internalHeight;
        }

        // Along interior walls, take room height.
        return room.preferredWallHeight;
    }

    // Apply the room type's wall material, unless the wall material is locked.
    public void UpdateMaterialsFromRoomType(bool initialising = false)
    {
        // The material comes from the room type's wall material, else from the user's interior or
        // exterior default. An outdoor face whose other face is indoor always takes the exterior
        // default. An empty id falls back to the basic default material. The main face and both
        // cap slots get the same material, each only when it differs, with an undo record unless
        // initialising.
        if(HasLockBit(LockMask.WallMaterial)) return;
        ArchRoom room = apparentRoom;
        RoomType roomType = room != null ? room.roomType : null;
        string materialId;
        Color colour;
        if(roomType != null)
        {
            materialId = roomType.wallMaterial;
            colour = roomType.wallMaterialColor;
        }
        else if(room != null && room.isInterior)
        {
            materialId = MainSystem.userPrefs.defaultInteriorWallMaterial;
            colour = MainSystem.userPrefs.defaultInteriorWallColor;
        }
        else
        {
            materialId = MainSystem.userPrefs.defaultExteriorWallMaterial;
            colour = MainSystem.userPrefs.defaultExteriorWallColor;
        }
        if(isOutdoor && otherWay.isIndoor)
        {
            materialId = MainSystem.userPrefs.defaultExteriorWallMaterial;
            colour = MainSystem.userPrefs.defaultExteriorWallColor;
        }
        if(string.IsNullOrEmpty(materialId)) materialId = BasicMaterial.GetDefault().id;

        MaterialReference materialRef = GetMaterialRef(MaterialIndex.WallSide);
        if (materialRef != null && !materialRef.Equals(materialId, (Color32)colour))
        {
            if (!initialising && UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo)) UndoAction.Add(UndoType.ChangeMaterial, wall.gameObject);
            materialRef.Set(materialId, (Color32)colour);
            ApplyMaterial(MaterialIndex.WallSide);
        }
        materialRef = GetMaterialRef(MaterialIndex.StartCap);
        if (materialRef != null && !materialRef.Equals(materialId, (Color32)colour))
        {
            if (!initialising && UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo)) UndoAction.Add(UndoType.ChangeMaterial, wall.gameObject);
            materialRef.Set(materialId, (Color32)colour);
            ApplyMaterial(MaterialIndex.StartCap);
        }
        materialRef = GetMaterialRef(MaterialIndex.EndCap);
        if (materialRef != null && !materialRef.Equals(materialId, (Color32)colour))
        {
            if (!initialising && UndoAction.isOpen && !wall.HasBit(BaseFlags.AddedToUndo)) UndoAction.Add(UndoType.ChangeMaterial, wall.gameObject);
            materialRef.Set(materialId, (Color32)colour);
            ApplyMaterial(MaterialIndex.EndCap);
        }
    }

    void UpdateInteriorExterior()                   // DON'T CALL THIS DIRECTLY. CALL NeedInteriorExterior().
    {
        // A null startJoint here means the wall is being deleted.
        if (!BaseObject.IsValid(wall) || room == null || startJoint == null || endJoint == null) return;       // startJoint == null if being deleted.
        // Rebuilds the room's rough outline, then clears NeedInteriorExterior on every member of
        // the loop, so UpdateAllInteriorExterior skips them. The walk stops early if the loop is
        // broken.
        room.UpdateRoughOutline();

        WallVec vec = this;
        do
        {
            vec.ClearBit(WallVecFlags.NeedInteriorExterior);
            WallVec nextVec = vec.nextInRoom;
            if (nextVec == null || nextVec.prevInRoom != vec) break;
            vec = nextVec;
        } while (vec != this);
    }

    /// <summary>
    /// Recomputes the rooms on both faces after a topology change. For each face still flagged
    /// ConnectivityChanged, the most common room round its loop becomes its room, and rooms it lost
    /// are collected. Both loops are rebuilt with CreateRoom, each inheriting from the best
    /// candidate. Lost rooms left without their firstWallVec are deleted, and the wall, its joint
    /// neighbours and both rooms are flagged for update.
    /// </summary>
    void PostConnectionChange()                    // DON'T CALL THIS DIRECTLY. CALL ConnectionChanged().
    {
        WallVec roomVec1 = this, roomVec2 = otherWay;
        List<ArchRoom> lostRooms = new List<ArchRoom>();

        // Find possibly-changed rooms and set the room property accordingly.
        ArchRoom commonRoom1 = null, commonRoom2 = null;
        for (int pass = 0; pass < 2; pass++)
        {
            WallVec vec = pass == 0 ? roomVec1 : roomVec2;
            if (vec.HasBit(WallVecFlags.ConnectivityChanged))
            {
                ArchRoom room = vec.room;
                ArchRoom commonRoom = vec.FindMostCommonRoom();
                if (pass == 0)  commonRoom1 = commonRoom;
                else            commonRoom2 = commonRoom;
                vec.room = commonRoom;
                // The common room is dropped if it does not list this WallVec, and CreateRoom then
                // makes a fresh room for the loop.
                if (vec.room != null && !vec.room.HasWallVec(vec)) vec.room = null;
                if (vec.room != room && room != null && !lostRooms.Contains(room)) lostRooms.Add(room);
            }
            
        }
        // Only when both faces changed and ended up with different rooms.
        if (roomVec1.HasBit(WallVecFlags.ConnectivityChanged) && roomVec2.HasBit(WallVecFlags.ConnectivityChanged) && roomVec1.room != roomVec2.room) 
        {
            // Swaps so roomVec1 is the interior face, or the interior face with the larger room
            // when both are interior. It is rebuilt first and keeps its room.
            if(roomVec1.room == null || !roomVec1.isInterior) {Utils.Swap(ref roomVec1, ref roomVec2); Utils.Swap(ref commonRoom1, ref commonRoom2);}
            else if(roomVec2.room != null && roomVec2.isInterior && roomVec2.room.area > roomVec1.room.area) {Utils.Swap(ref roomVec1, ref roomVec2); Utils.Swap(ref commonRoom1, ref commonRoom2);}
        }

        // Always re-create the rooms, or they will still be assigned to old walls.
        ArchRoom roomToInheritFrom = null;
        // Inheritance is needed only when roomVec1 has no room, in which case CreateRoom makes a
        // new one that copies the common room's settings.
        if(roomVec1.room == null) roomToInheritFrom = commonRoom1;
        if (CameraController.self.logRoomInheritance)
        {
            ArchRoom.LogBriefRoomList("Pre PostConnectionChange, frame " + Time.frameCount);
            string inheritFromStr = ", InheritFrom null"; if(roomToInheritFrom != null) inheritFromStr = ", InheritFrom " + roomToInheritFrom.name + " " + roomToInheritFrom.area;
            Utils.Log("PostConnectionChange: " + roomVec1.ShortName() + ": Room1 " + (roomVec1.room == null ? "null" : roomVec1.room.name) + " " + (roomVec1.room == null ? 0 : roomVec1.room.area) + ", Room2 " + (roomVec2.room == null ? "null" : roomVec2.room.name) + " " + (roomVec2.room == null ? 0 : roomVec2.room.area) + inheritFromStr);
            Utils.Log("  roomVec1 " + roomVec1.description);
            Utils.Log("  roomVec2 " + roomVec2.description);
            if(!roomVec1.HasBit(WallVecFlags.ConnectivityChanged)) Utils.Log("  roomVec1 already done");
            if(!roomVec2.HasBit(WallVecFlags.ConnectivityChanged)) Utils.Log("  roomVec2 already done");
            Utils.Log("  commonRoom1 " + (commonRoom1 == null ? "null" : commonRoom1.description));
            Utils.Log("  commonRoom2 " + (commonRoom2 == null ? "null" : commonRoom2.description));
            for(int i = 0; i < lostRooms.Count; i++)
                Utils.Log("  lostRoom " + i + ": " + lostRooms[i].description);
        }

        if (roomVec1.HasBit(WallVecFlags.ConnectivityChanged))
        {
            roomVec1.CreateRoom(roomToInheritFrom, lostRooms);
        }
        // Skipped when roomVec2 already holds roomVec1's room, as happens when CreateRoom's walk
        // reached it too. The inheritance source is tried in order: its own room, the common room
        // of its loop, then the room just made for roomVec1.
        if (roomVec2.room != roomVec1.room && roomVec2.HasBit(WallVecFlags.ConnectivityChanged))
        {
            // Try to use the room we originally had. If that's no use, then use the new neighbour. If that's no use, use the old neighbour.
            roomToInheritFrom = roomVec2.room;
            if(roomToInheritFrom == null) roomToInheritFrom = commonRoom2;
            if(roomToInheritFrom == null) roomToInheritFrom = roomVec1.room;
            if (CameraController.self.logRoomInheritance && roomToInheritFrom != null)    Utils.Log(" Room2 " + (roomVec2.room == null ? "null" : roomVec2.room.name + " " + roomVec2.room.area) + ", InheritFrom2 " + roomToInheritFrom.name + " " + roomToInheritFrom.area);
            roomVec2.CreateRoom(roomToInheritFrom, lostRooms);
        }
        // After the room list is refreshed, each lost room whose firstWallVec is gone or now
        // belongs to another room is deleted.
        Toolbar.NeedRoomUpdate();

        // Check for lost rooms and destroy them if needed.
        foreach (ArchRoom lostRoom in lostRooms)
            if (lostRoom.firstWallVec == null || lostRoom.firstWallVec.room != lostRoom) lostRoom.DeleteRoom();

        CameraController.self.sketch.AddUpdatedWalls(wall);
        if (wallSide != null) wallSide.OnUpdateWallVec();
        wall.NeedUpdate();
        // Needs both joint neighbours. CheckChangedConnections only calls this for WallVecs that
        // still have both joints, and a lone WallVec points at itself.
        prevInJoint.wall.NeedUpdate();
        nextInJoint.wall.NeedUpdate();
        if (room != null)
        {
            room.RequestGeometryUpdate(true);
            MainSystem.recentUpdatedArea.TryAddRoom(room);
        }
        if (otherWay.room != null)
        {
            otherWay.room.RequestGeometryUpdate(true);
            MainSystem.recentUpdatedArea.TryAddRoom(otherWay.room);
        }
    }

    /// <summary>
    /// Holds one WallVec per wall pair. ConnectionChanged flags both directions but queues only one
    /// of them, and PostConnectionChange then handles both faces.
    /// </summary>
    static List<WallVec> pendingConnectivityChanges = new List<WallVec>();
    /// <summary>
    /// Clears the connectivity bit on both directions of every queued WallVec and empties the
    /// queue, so none is rebuilt later.
    /// </summary>
    public static void CancelPendingConnectionChanges()     // When undoing or aborting a load.
    {
        for (int i = 0; i < pendingConnectivityChanges.Count; i++)
        {
            WallVec vec = pendingConnectivityChanges[i];
            if(vec != null)
            {
                vec.ClearBit(WallVecFlags.ConnectivityChanged);
                vec.otherWay.ClearBit(WallVecFlags.ConnectivityChanged);
            }
        }
        pendingConnectivityChanges.Clear();
    }

    /// <summary>
    /// Unlike the connectivity queue, both directions are queued.
    /// </summary>
    static List<WallVec> pendingInteriorExterior = new List<WallVec>();
    /// <summary>
    /// Only this side's bit is tested; both directions are flagged and queued together.
    /// </summary>
    public void         NeedInteriorExterior()  {if(!HasBit(WallVecFlags.NeedInteriorExterior)) {SetBit(WallVecFlags.NeedInteriorExterior); pendingInteriorExterior.Add(this); otherWay.SetBit(WallVecFlags.NeedInteriorExterior); pendingInteriorExterior.Add(otherWay);}}
    /// <summary>
    /// Queues the pair only once per batch, but always asks for interior/exterior to be recomputed,
    /// which is itself deduplicated by its own bit.
    /// </summary>
    public void         ConnectionChanged()                                 // Cases include: merging, snapping, adding and removing at joints.
    {
        if(!HasBit(WallVecFlags.ConnectivityChanged))
        {
            SetBit(WallVecFlags.ConnectivityChanged);   otherWay.SetBit(WallVecFlags.ConnectivityChanged);
            pendingConnectivityChanges.Add(this);
        }
        NeedInteriorExterior();
    }

    /// <summary>
    /// Always updates the immediate neighbour round the room, then continues only through
    /// neighbours flagged PinchedSide, stopping at the first one that is not pinched or on
    /// returning to this.
    /// </summary>
    public void NeedNeighbouringWallSideUpdate(WhichEnd whichEnd)       // Tell the neighbours in the room to update themselves.
    {
        WallVec neighbour = NextInRoom(whichEnd);
        while (neighbour != null && neighbour != this)
        {
            neighbour.wall.NeedUpdateFromWallVecs();
            neighbour = neighbour.NextInRoom(whichEnd);
            if(neighbour == null || !neighbour.HasBit(WallVecFlags.PinchedSide)) break;
        }
    }

    public static bool DoesNeedUpdate()                                                     // True if there are any WallVec updates to do.
    {
        // True while any of the connectivity, interior/exterior or auto-thickness queues holds
        // entries.
        return pendingInteriorExterior.Count > 0 || pendingConnectivityChanges.Count > 0 || wallThicknessesToChange.Count > 0;
    }

    /// <summary>
    /// Parallel lists: wallThicknesses[i] is the target for wallThicknessesToChange[i].
    /// UpdateAllInteriorExterior fills both and UpdateAutoThicknesses clears them together.
    /// </summary>
    static List<Wall>   wallThicknessesToChange = new List<Wall>();
    static List<float>  wallThicknesses = new List<float>();
    /// <summary>
    /// When set, UpdateAllInteriorExterior skips collecting thickness changes after rebuilding the
    /// room trees.
    /// </summary>
    public static bool  blockAutoWallThicknessForOneFrame = false;
    static bool         descriptionBusy = false;

    /// <summary>
    /// Deferred while a room is being moved, keeping the queue for a later call. Each still-flagged
    /// WallVec is processed and its storey collected, and the queue is emptied even after an
    /// exception. Each storey's room tree is then rebuilt. If auto thickness is enabled, every
    /// unlocked wall whose preferred thickness differs is queued for UpdateAutoThicknesses.
    /// </summary>
    public static void UpdateAllInteriorExterior()          // Called from Wall.UpdateAllFromWallVecs.
    {
        if (pendingInteriorExterior.Count == 0 || MovingRoom.IsMoving()) return;

        List<Storey> storeys = new List<Storey>();
        Storey storey;
        int i;
        try
        {
            Utils.LogUpdateOverview("UpdateAllInteriorExterior: " + pendingInteriorExterior.Count + " WallVecs");
            for (i = 0; i < pendingInteriorExterior.Count; i++)
            {
                WallVec vec = pendingInteriorExterior[i];
                if (vec == null || !BaseObject.IsValid(vec.wall)) continue;      // wall might have been deleted since NeedInteriorExterior() was called.
                // Flagged WallVecs of a loop already processed were cleared by
                // UpdateInteriorExterior and are skipped here.
                if (!vec.HasBit(WallVecFlags.NeedInteriorExterior)) continue;    // Perhaps already done.
                Utils.LogUpdate(" Pending " + vec.description);
                vec.UpdateInteriorExterior();
                storey = vec.GetStorey();
                if (storey != null && !storeys.Contains(storey)) storeys.Add(storey);
            }

        } catch (Exception e)
        {
            Utils.LogError("WallVec.UpdateAllInteriorExterior: " + e);
        }
        pendingInteriorExterior.Clear();

        if (storeys.Count == 0) return;
        Utils.LogUpdateOverview("UpdateRoomTree for " + storeys.Count + " storeys");
        for (i = 0; i < storeys.Count; i++)
            ArchRoom.UpdateRoomTree(storeys[i]);

        CameraController camCon = CameraController.self;
        if (blockAutoWallThicknessForOneFrame || !camCon.enableAutoWallThickness) return;

        for (i = 0; i < storeys.Count; i++)
        {
            storey = storeys[i];
            for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
            {
                if (wall.isThicknessLocked) continue;
                float thickness = wall.GetPreferredThickness();
                // A wall already queued keeps its first target thickness.
                if (!Utils.AlmostEqual(thickness, wall.thickness) && !wallThicknessesToChange.Contains(wall))
                {
                    wallThicknessesToChange.Add(wall);
                    wallThicknesses.Add(thickness);
                }
            }
        }

        if (CameraController.self.logUpdates && wallThicknessesToChange.Count > 0)
        {
            string str = "wallThicknessesToChange:";
            for (i = 0; i < wallThicknessesToChange.Count; i++)
            {
                WallVec vec = wallThicknessesToChange[i].wallVecs[0];
                str += " " + vec.ShortName() + " " + wallThicknesses[i].ToString("f2") + ",";
            }
            Utils.LogUpdate(str);
        }
    }

    // Applies the automatic wall thicknesses gathered by UpdateAllInteriorExterior.
    public static void UpdateAutoThicknesses()
    {
        // Deferred while a room moves, like UpdateAllInteriorExterior. For each queued wall it
        // finds the straight run of queued walls the wall belongs to, then walks that run twice.
        // The first pass chooses an anchor side for each wall and whether it lines up with the
        // previous one. The second pass applies the thickness with those anchors and alignment
        // corrections. Walls next to unchanged neighbours are then offered for merging, and the
        // queues are cleared at the end in every case.
        if (wallThicknessesToChange.Count == 0 || MovingRoom.IsMoving()) return;
        try
        {
            CameraController camCon = CameraController.self;

            if (CameraController.self.logUpdateOverview || CameraController.self.logUpdates)
            {
                string str = "UpdateAutoThicknesses: " + wallThicknessesToChange.Count + " walls:";
                for (int i = 0; i < wallThicknessesToChange.Count; i++)
                    str += " " + wallThicknessesToChange[i].ShortName() + ",";
                Utils.LogUpdateOverview(str);
            }

            // Budget of SetThickness calls for this call, from the camera controller's setting.
            int         numVecsLeft = camCon.maxAutoThicknessWalls;
            for (int tci = 0; tci < wallThicknessesToChange.Count && numVecsLeft > 0; tci++)
            {
                Wall wall = wallThicknessesToChange[tci];
                if (!BaseObject.IsValid(wall)) continue;
                if (wall.startJoint == null || wall.endJoint == null) continue;
                if (Utils.AlmostEqual(wall.thickness, wallThicknesses[tci])) continue;

                WallVec[]   lastVecs = new WallVec[2];
                bool[]      hasUnchangingNeighbour = new bool[2];

                WallVec     vec = wall.wallVecs[0], paraVec;
                // j = 0 walks forward from wallVecs[0] and j = 1 from wallVecs[1], each to the
                // last queued wall in a straight line. hasUnchangingNeighbour notes a run that
                // ends against a wall not being changed. A count of 200 steps breaks out of a loop
                // that never ends.
                for (int j = 0; j < 2; j++)
                {
                    lastVecs[j] = null;
                    hasUnchangingNeighbour[j] = false;

                    int count = 0;
                    while (true)                                    // Searches for next in straight line.
                    {
                        paraVec = vec.endJoint.FindParallelWallVec(vec.dir, vec.otherWay, false);
                        if (count++ > 200) {Utils.Log("UpdateAutoThicknesses: stuck in infinite loop"); Utils.Log(" paraVec " + (paraVec == null ? "null" : paraVec.description)); Utils.Log(" wallVec " + vec.description);    Utils.Log(" wallVecs[0] " + wall.wallVecs[0].description);   WallJoint.LogJoints("Stuck in UpdateAutoThicknesses");  break;}
                        if (paraVec == vec || paraVec == wall.wallVecs[0]) break;                         // It went round in a circle.
                        if (paraVec == null)    {lastVecs[j] = vec;                         break;}       // Last in straight line.
                        if(!wallThicknessesToChange.Contains(paraVec.wall)) {lastVecs[j] = vec; hasUnchangingNeighbour[j] = true; break;}     // Neighbour wall is not scheduled to change.
                        else vec = paraVec;
                    }
                    vec = wall.wallVecs[1];
                }

                // The walk below starts at one end of the run and heads back along it. It uses the
                // end found by the second search if that search stopped at an unchanging wall,
                // else the end found by the first search.
                vec = lastVecs[0];
                if (hasUnchangingNeighbour[1]) vec = lastVecs[1];
                if (vec != null) vec = vec.otherWay;

                Utils.LogUpdate(" UpdateAutoThicknesses: Wall " + wall.description);
                Utils.LogUpdate("  lastVecs[0] " + (lastVecs[0] == null ? "null" : lastVecs[0].description));
                Utils.LogUpdate("  lastVecs[1] " + (lastVecs[1] == null ? "null" : lastVecs[1].description));
                Utils.LogUpdate("  hasUnchangingNeighbour: " + hasUnchangingNeighbour[0].ToString() + ", " + hasUnchangingNeighbour[1].ToString());
                Utils.LogUpdate("  Start at " + (vec == null ? "null" : vec.description));

                WallVec     startVec = vec;
                var		    bestAnchors = new List<AnchorSide>();
                var         bestDoAlign = new List<bool>();
                int         paraIdx = 0;
                for(int dir = 0; dir < 2; dir++)                        // Two passes - first to work out anchor sides, second to make changes.
                {
                    int         anchorIdx = 0;
                    WallVec     lastWallVec = null;
                    vec = startVec;
                    while (vec != null && BaseObject.IsValid(vec.wall))
                    {
                        paraVec = null;
                        if(vec.endJoint != null) paraVec = vec.endJoint.FindParallelWallVec(vec.dir, vec.otherWay, false);
                        // A parallel wall that is not queued ends the walk along the run.
                        if(paraVec != null && !wallThicknessesToChange.Contains(paraVec.wall)) paraVec = null;

                        int     which = wallThicknessesToChange.IndexOf(vec.wall);
                        if(which >= 0)
                        {
                            WallJoint favourJoint = null;
                            // A WallVec with a queued wall behind or ahead of it in the run passes
                            // its start joint as favourJoint; a wall alone in its run passes null.
                            if(lastWallVec != null || paraVec != null) favourJoint = vec.startJoint;
                            if(dir == 0)
                            {
                                AnchorSide anchorSide = vec.wall.GetBestAnchorSide(wallThicknesses[which], favourJoint);
                                bestAnchors.Add(anchorSide);
                                bool doAlign = false;
                                if(lastWallVec != null && anchorSide != AnchorSide.Middle)
                                {   // Figure out whether the wall segments are aligned or not.
                                    // Alignment is tested on the face the anchor keeps: this
                                    // WallVec's own face when the anchor side matches its side
                                    // index, otherwise the opposite faces in reverse.
                                    if((anchorSide == AnchorSide.Side0) == (vec.sideIndex == 0))
                                            doAlign = lastWallVec.IsAligned(vec);
                                    else    doAlign = vec.otherWay.IsAligned(lastWallVec.otherWay);
                                }
                                bestDoAlign.Add(doAlign);
                            }
                            else
                            {   // Actually set the thickness.
                                Utils.LogUpdate("  paraIdx " + paraIdx++ + ", Wall " + vec.ShortName() + ": thickness " + wallThicknesses[which] + " <- " + vec.wall.thickness + ", favourJoint " + (favourJoint == null ? -1 : favourJoint.index));
                                AnchorSide anchorSide = AnchorSide.Auto;
                                float extraOffset = 0f;
                                if(anchorIdx < bestAnchors.Count)
                                {
                                    anchorSide = bestAnchors[anchorIdx];
                                    if(bestDoAlign[anchorIdx])
                                    {
                                        // extraOffset is the gap between the previous wall's end
                                        // offset and this wall's start offset on the anchored
                                        // face, negated for side 1, so the new thickness closes
                                        // the step. For example, 0.15 and 0.10 give 0.05.
                                        if((anchorSide == AnchorSide.Side0) == (vec.sideIndex == 0))
                                              extraOffset = lastWallVec.GetSideOffset(WhichEnd.End, 0) - vec.GetSideOffset(WhichEnd.Start, 0);
                                        else  extraOffset = lastWallVec.GetSideOffset(WhichEnd.End, 1) - vec.GetSideOffset(WhichEnd.Start, 1);
                                        if(vec.sideIndex != 0) extraOffset = -extraOffset;
                                    }
                                }
                                vec.wall.SetThickness(wallThicknesses[which], anchorSide, false, false, favourJoint, true, extraOffset);
                                // When the budget runs out, both the inner walk and the outer pass
                                // stop.
                                if (--numVecsLeft <= 0) break;     // The rest must wait for another frame.
                            }
                            anchorIdx++;
                        }
                        lastWallVec = vec;
                        vec = paraVec;
                    }
                    if(numVecsLeft <= 0) break;
                }
            }

            // Consider merging walls with changed neighbours.
            for (int tci = 0; tci < wallThicknessesToChange.Count; tci++)
            {
                Wall wall = wallThicknessesToChange[tci];
                if (!BaseObject.IsValid(wall)) continue;
                for (int i = 0; i < 2; i++)
                {
                    // Offers a merge with the next wall round each face when that wall is not
                    // itself being re-thickened. ConsiderMerging checks whether they actually
                    // match.
                    WallVec vec = wall.wallVecs[i];
                    WallVec next = vec.nextInRoom;
                    if (next.wall != wall)
                    if (!wallThicknessesToChange.Contains(next.wall))
                        vec.ConsiderMerging(next, true, false, false, false);
                }
            }

        } catch (Exception e)
        {
            Utils.LogError("WallVec.UpdateAutoThicknesses: " + e);
        }
        wallThicknessesToChange.Clear();
        wallThicknesses.Clear();
    }

    /// <summary>
    /// Runs PostConnectionChange once for each queued WallVec whose pair still carries
    /// ConnectivityChanged, skipping deleted or detached walls. CreateRoom clears the bit on loops
    /// already rebuilt, so a loop shared by several queued pairs is handled once. On an exception
    /// the remaining flags are cleared. Room deletion tests requested along the way are then
    /// performed.
    /// </summary>
    public static void CheckChangedConnections()
    {
        if (pendingConnectivityChanges.Count == 0) return;
        try
        {
            Utils.LogUpdateOverview("CheckChangedConnections: " + pendingConnectivityChanges.Count + " WallVecs pending");
            if (CameraController.self.logRoomInheritance) ArchRoom.LogBriefRoomList("Pre CheckChangedConnections");

            for (int i = 0; i < pendingConnectivityChanges.Count; i++)
            {
                WallVec vec = pendingConnectivityChanges[i];
                if (vec == null || !BaseObject.IsValid(vec.wall) || vec.startJoint == null || vec.endJoint == null) continue;      // wall might have been deleted since ConnectionChanged() was called.
                if (vec.HasBit(WallVecFlags.ConnectivityChanged) || vec.otherWay.HasBit(WallVecFlags.ConnectivityChanged))     // Room could have already been recreated by a previous element.
                {
                    Utils.LogUpdate(" Pending " + vec.description);
                    vec.PostConnectionChange();
                    vec.ClearBit(WallVecFlags.ConnectivityChanged);
                    vec.otherWay.ClearBit(WallVecFlags.ConnectivityChanged);
                }
            }
            if (CameraController.self.logRoomInheritance) ArchRoom.LogBriefRoomList("Post CheckChangedConnections");

        } catch (Exception e)
        {
            Utils.LogError("WallVec.CheckChangedConnections: " + e);
            CancelPendingConnectionChanges();
        }
        pendingConnectivityChanges.Clear();
        ArchRoom.PerformAllDeletionTests();
    }

    static List<WallVec> pendingLockTests = new List<WallVec>();    // Of wall vecs, NOT walls.
    public static bool clearPendingLockTests = false;
    public static bool unlockPendingFailedLocks = false;
    /// <summary>
    /// Only this direction is queued; PerformLockTests tests the span's first WallVec anyway.
    /// </summary>
    public void NeedLockTest()  {if(!HasBit(WallVecFlags.NeedLockTest)) {SetBit(WallVecFlags.NeedLockTest); pendingLockTests.Add(this);}}      // otherWay not added.
    /// <summary>
    /// One-shot requests that the next PerformLockTests reads and then resets.
    /// </summary>
    public static void ClearLockTests()             {clearPendingLockTests = true;}
    public static void UnlockPendingFailedLocks()   {unlockPendingFailedLocks = true;}

    /// <summary>
    /// For each queued WallVec the lock on its span's first WallVec is checked. A lock counts as
    /// broken when LockBroke was set, when the span's end differs from endOfLockedSpan (the lock is
    /// then removed), or when the span length no longer matches. A break is reported once:
    /// LockAlreadyBroken keeps repeat tests quiet and is cleared when the lock matches again or is
    /// gone. Returns true when a newly broken lock should be tested again.
    /// </summary>
    public static bool PerformLockTests()
    {
        // An empty queue still resets the one-shot request flags.
        if(pendingLockTests.Count == 0) {clearPendingLockTests = false; unlockPendingFailedLocks = false; return false;}
        bool needTestAgain = false;

        try
        {
            Utils.LogUpdateOverview("PerformLockTests: " + pendingLockTests.Count + " WallVecs");
            for (int i = 0; i < pendingLockTests.Count; i++)
            {
                WallVec vec = pendingLockTests[i];      if (vec == null || !BaseObject.IsValid(vec.wall)) continue;     // wall might have been deleted since NeedLockTest() was called.
                Utils.LogUpdate(" PerformLockTests: " + vec.description);
                vec.ClearBit(WallVecFlags.NeedLockTest);
                bool remove = false;

                WallVec mergedVec = vec.StartOfSpan();
                // LockBroke is set by UnlockLength with flagAsBroken and is consumed here before
                // the lock itself is tested.
                if (mergedVec.HasBit(WallVecFlags.LockBroke))   // Do this first before testing the lock.
                {
                    mergedVec.ClearBit(WallVecFlags.LockBroke);
                    if (!mergedVec.HasBit(WallVecFlags.LockAlreadyBroken))
                    {
                        Utils.LogUpdate(" LockBroke: " + vec.description);
                        remove = true;
                    }
                }
                if(!remove)
                {
                    if (!mergedVec.IsLocked()) {mergedVec.ClearBit(WallVecFlags.LockAlreadyBroken); continue;}
                    if (mergedVec.endOfLockedSpan != null && vec.EndOfSpan() != mergedVec.endOfLockedSpan)
                    {
                        if (!mergedVec.HasBit(WallVecFlags.LockAlreadyBroken))
                        {
                            Utils.LogUpdate(" Span changed: " + vec.description + ", oldEndOfSpan " + mergedVec.endOfLockedSpan.ShortName());
                            remove = true;
                        }
                        mergedVec.UnlockLength();
                    }
                    else if (! mergedVec.MatchesLockedLength())
                    {
                        if (!mergedVec.HasBit(WallVecFlags.LockAlreadyBroken))
                        {
                            Utils.LogUpdate(" Lock mismatch: " + vec.description);
                            remove = true;
                        }
                    }
                    else mergedVec.ClearBit(WallVecFlags.LockAlreadyBroken);
                }
                if(remove)
                {
                    // With unlockPendingFailedLocks the broken lock is removed; otherwise it stays
                    // and is marked as already broken.
                    if(unlockPendingFailedLocks) mergedVec.UnlockLength();
                    else
                    {
                        mergedVec.SetBit(WallVecFlags.LockAlreadyBroken);
                        if(!clearPendingLockTests)  needTestAgain = true;
                    }
                }
            }
        } catch (Exception e)
        {
            Utils.LogError("WallVec.PerformLockTests: " + e);
            for (int i = 0; i < pendingLockTests.Count; i++)
            {
                WallVec vec = pendingLockTests[i];
                if (vec != null && BaseObject.IsValid(vec.wall)) vec.ClearBit(WallVecFlags.NeedLockTest);
            }
        }
        pendingLockTests.Clear();
        clearPendingLockTests = false;
        unlockPendingFailedLocks = false;
        return needTestAgain;
    }

    // Non-static skirting functions.
    PolyMesh    PrepareSkirtingMesh(PolyMesh polyMesh, int startIndex, Vector3 sideStart, Vector3 sideEnd,
                                    Vector3 origin, Vector3 sideDir, Vector3 startSideDir, Vector3 endSideDir, Vector3 worldNextDir, Vector3 worldPrevDir,
                                    int numSubdivs, bool trimStart, bool trimEnd)
    {
        // Cuts the board at numSubdivs - 1 evenly spaced points along the side (numSubdivs 4 cuts
        // at 1/4, 2/4 and 3/4) and maps it from wall-parametric to storey space. For curved sides
        // it then trims the ends with planes through the side end points.
        if (polyMesh != null) polyMesh.GenerateNormals();
        PolyMesh    polyMesh2 = polyMesh;
        if(polyMesh2 != null)
        {
            for (int i = 1; i < numSubdivs; i++)
                polyMesh2 = polyMesh2.Subdivide(Utils.Interp(sideStart, sideEnd, (float)i / numSubdivs), sideDir, 0.001f);
        }

        Wall    wall = wallSide.wall;
        wall.ParametricToStoreySpace(polyMesh2);

        if (wallSide.IsCurved())
        {
            if (trimStart && polyMesh2 != null)
            {
                // Plane through the side start whose normal lies between the reversed start
                // direction and the reversed previous-side direction.
                Vector3 planeNorm = -startSideDir - worldPrevDir;     planeNorm.Normalize();
                Vector4 trimPlane = Utils.CalcPlaneEqn(wallSide.start, planeNorm);
                // distToChop is the arc centre's distance from the trim plane, so trimRadSqr = r²
                // − d² is the squared half-chord where the plane cuts the circle. For example, r 5
                // and d 3 give 16.
                float distToChop = Utils.ApplyPlaneEqn(wall.arcCentre, trimPlane);
                float trimRadSqr = wallSide.radius * wallSide.radius - distToChop * distToChop;
                Vector3     _arcCentre = wallSide.start;   _arcCentre.y += origin.y;
                polyMesh2 = polyMesh2.Trim(trimPlane, 0.001f, _arcCentre, trimRadSqr);
            }

            if (trimEnd && polyMesh2 != null)
            {
                // Same construction at the end, using the end direction and the next side's
                // direction.
                Vector3 planeNorm = endSideDir + worldNextDir;     planeNorm.Normalize();
                Vector4 trimPlane = Utils.CalcPlaneEqn(wallSide.end, planeNorm);
                float distToChop = Utils.ApplyPlaneEqn(wall.arcCentre, trimPlane);
                float trimRadSqr = wallSide.radius * wallSide.radius - distToChop * distToChop;
                Vector3 _arcCentre = wallSide.end;  _arcCentre.y += origin.y;
                polyMesh2 = polyMesh2.Trim(trimPlane, 0.001f, _arcCentre, trimRadSqr);
            }
        }
        return polyMesh2;
    }

    void        PrepareSkirtingMeshes(List<PolyMesh> meshes, int startIndex, Vector3 sideStart, Vector3 sideEnd, Vector3 origin, Vector3 sideDir, Vector3 startSideDir, Vector3 endSideDir, Vector3 worldNextDir, Vector3 worldPrevDir, int numSubdivs, bool trimStart, bool trimEnd)
    {
        // Only meshes from startIndex onwards are processed, so boards added earlier by the caller
        // are not subdivided and trimmed twice.
        for(int i = startIndex; i < meshes.Count; i++)
            meshes[i] = PrepareSkirtingMesh(meshes[i], startIndex, sideStart, sideEnd, origin, sideDir, startSideDir, endSideDir, worldNextDir, worldPrevDir, numSubdivs, trimStart, trimEnd);
    }

    /// <summary>
    /// Triangulates the merged mesh into the Skirting's game object, creating or emptying the Unity
    /// mesh as needed, and names both. It then removes any highlight and registers the object with
    /// its Skirting. Architrave objects also go through CameraController.ApplyMaterialReference
    /// with a null reference.
    /// </summary>
    void        FinaliseSkirtingMesh(PolyMesh polyMesh, string name, ReadIFC.GeometryType type, Skirting skirting)
    {
        if(skirting == null) return;
        ReadIFC.self.currentStorey = GetStorey();

        GameObject obj = skirting.GetGameObject(true);
        if(obj == null) return;
        Mesh mesh = Utils.GetObjectMesh(obj, false);
        if (polyMesh != null) mesh = polyMesh.Triangulate(mesh, 0.001f);
        else
        {
            if(mesh == null) mesh = new Mesh();
            mesh.Clear();
        }
        mesh.name = name;
        Utils.SetObjectMesh(obj, mesh, null, 0f, true);
        obj.name = mesh.name;

        SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>();
        CameraController.sceneHighlighter.RemoveHighlight(obj);
        if (skirtingObj != null)
        {
            skirtingObj.skirting = skirting;
            skirting.AddSkirtingObject(obj);
            if (skirting.IsArchitrave()) CameraController.ApplyMaterialReference(obj, null, ApplyType.NONE);
        }
    }

    // Remakes the skirting board or cornice meshes of this wall side and its caps, plus door and window architraves, sills and aprons.
    void        CreateSkirtingBoards(bool isCornice = false)
    {
        // Builds boards for the main face and any caps in the wall's parametric space, where
        // distances along the wall run along the x axis (along). Board ends are extended or
        // bridged past lower neighbours that have no board. The side is cut into segments at
        // openings whose architrave breaks the board. For skirting, each opening's architrave,
        // sill and apron are built and finalised on their own. All board segments are merged into
        // one mesh at the end.
        Skirting skirting;  if(isCornice) skirting = cornice; else skirting = this.skirting;
        // Always true here, so aprons use the architrave profile and go into the architrave
        // meshes.
        bool oneSingleDoor = true;
        ReadIFC.self.currentStorey = GetStorey();

        Vector2[]   profile = null, sillProfile = null, apronProfile = null;
        int         i, j, startIndex;
        float       leftDist, rightDist, lastDist, segEndDist, profileHeight;
        float       archHeight = 0f, archDepth, sillHeight;
        bool        reversed, alignToSide1;
        Vector3     normal, up, along, sideDir, pt1, pt2, segStart, segEnd;
        Vector3[]   sillArcClips = new Vector3[4], sillArcNormals = new Vector3[4];
        Vector2[]   archProfile;
        Wall        sideWall;
        WallSide    side, prevSide, nextSide;
        Opening     opening, otherOpening;
        string      nameBase = "Skirt";
        string      archName;
        ReadIFC.GeometryType resultType = ReadIFC.GeometryType.SKIRTING;  if (isCornice) {nameBase = "Cornice"; resultType = ReadIFC.GeometryType.CORNICE;}
        List<PolyMesh>  meshLines = new List<PolyMesh>();

        if(skirting != null) skirting.GetSkirtingObjects.Clear();
        profile = Skirting.GetProfile(skirting);
        profileHeight = Utils.GetProfileHeight(profile);
        MaterialReference materialRef;
        for (int sideType = 0; sideType < (int)WallSideType.Count; sideType++)
        {
            side = GetWallSide((WallSideType)sideType);
            if(side == null) continue;
            bool hasSkirting = side.HasSkirtingBoard(isCornice);
            // A side with no board is still processed for skirting when it has architraves or
            // sills; cornices need a board.
            if(!(hasSkirting || (!isCornice && (side.HasArchs() || side.HasSill())))) continue;

            // Prepare.
            sideWall = side.wall;
            int sideIdx = side.GetSideIndex();
            bool capStart = false, capEnd = false;
            along = Vector3.right;
            int which = side.GetSideIndex();
            reversed = which != 0;
            alignToSide1 = reversed;
            // Cornices use the opposite face-alignment flag from skirtings on the same side.
            if (isCornice) alignToSide1 = !alignToSide1;
            Vector3 sideStart = side.start, sideEnd = side.end;

            prevSide = side.prevInRoom;
            nextSide = side.nextInRoom;
            // Both neighbours round the room are needed for the corner directions.
            if(prevSide == null || nextSide == null) continue;
            Vector3 prevDir = prevSide.GetDirection(WhichEnd.End, isCornice, SubdivisionType.Smooth);
            Vector3 nextDir = nextSide.GetDirection(WhichEnd.Start, isCornice, SubdivisionType.Smooth);
            Vector3 startSideDir = side.GetDirection(WhichEnd.Start, isCornice, SubdivisionType.Smooth);
            Vector3 endSideDir = side.GetDirection(WhichEnd.End, isCornice, SubdivisionType.Smooth);
            up = new Vector3(0f, 1f, 0f);
            if (isCornice) up = -up;
            Vector3 worldPrevDir = prevDir, worldNextDir = nextDir;

            // Skip past lower neighbouring sides without skirting, so the skirting runs up to the first side that is tall enough.
            if (hasSkirting && !side.IsCurved())
            {
                // When the previous side has no board and is lower at this corner by more than
                // 0.001, the search walks back past such sides to the first that has a board or is
                // tall enough. The board's start then meets it at the ray intersection, or halfway
                // between when the lines do not meet and run the same way. When they face each
                // other, the corner direction points straight from that side's end to this start.
                Vector3 isect;
                float height = side.startHeight;
                if (!prevSide.HasSkirtingBoard(isCornice) && prevSide.endHeight < height - 0.001f)
                {
                    WallSide searchSide = prevSide;
                    do searchSide = searchSide.PrevEnteringJunction();
                    while (searchSide != null && searchSide != prevSide && !searchSide.HasSkirtingBoard(isCornice) && searchSide.endHeight < height - 0.001f);
                    if (searchSide != null && searchSide != prevSide)
                    {
                        prevSide = searchSide;
                        prevDir = prevSide.GetDirection(WhichEnd.End, isCornice, SubdivisionType.Smooth);
                        if (Utils.IsectRaysXZ(out isect, side.start, side.dir, prevSide.start, prevDir)) sideStart = isect;
                        else if (Vector2.Dot(Utils.To2D(side.dir), Utils.To2D(prevDir)) > 0f) sideStart = (side.start + prevSide.end) / 2f;
                        else
                        {
                            prevDir = side.start - prevSide.end;
                            prevDir.Normalize();
                        }
                        worldPrevDir = prevDir;
                    }
                }
                height = side.endHeight;
                // Same at the end. When the lines face each other, a short extra board bridges the
                // gap from this side's end to the found side's start.
                if (!nextSide.HasSkirtingBoard(isCornice) && nextSide.startHeight < height - 0.001f)
                {
                    WallSide searchSide = nextSide;
                    do searchSide = searchSide.NextLeavingJunction();
                    while (searchSide != null && searchSide != nextSide && !searchSide.HasSkirtingBoard(isCornice) && searchSide.startHeight < height - 0.001f);
                    if (searchSide != null && searchSide != nextSide)
                    {
                        nextSide = searchSide;
                        nextDir = nextSide.GetDirection(WhichEnd.Start, isCornice, SubdivisionType.Smooth);
                        if (Utils.IsectRaysXZ(out isect, side.start, side.dir, nextSide.start, nextDir)) sideEnd = isect;
                        else if (Vector2.Dot(Utils.To2D(side.dir), Utils.To2D(nextDir)) > 0f) sideEnd = (side.end + nextSide.start) / 2f;
                        else
                        {   // Bridge the gap to the next side with a short extra board.
                            nextDir = nextSide.start - side.end;
                            nextDir.Normalize();
                            Vector3 capPt1 = side.end, capPt2 = nextSide.start;
                            if (isCornice)
                            {
                                capPt1.y = side.endCeilingHeight;
                                capPt2.y = nextSide.startCeilingHeight;
                            }
                            // Bridge end points go to parametric space. Its normal is the
                            // horizontal perpendicular of the gap, (z, 0, -x).
                            capPt1 = sideWall.StoreySpaceToParametric(capPt1);
                            capPt2 = sideWall.StoreySpaceToParametric(capPt2);
                            normal = capPt2 - capPt1;
                            normal = new Vector3(normal.z, 0f, -normal.x);
                            normal.Normalize();
                            sideDir = sideWall.StoreySpaceToParametricUnitVec(capPt1, side.dir);
                            Vector3 capDir2 = sideWall.StoreySpaceToParametricUnitVec(capPt2, nextSide.dir);
                            startIndex = meshLines.Count;
                            Utils.CreateSkirtingBoard(meshLines, "", resultType, profile, capPt1, capPt2, sideDir, capDir2, up, normal, true, false, skirting, 0f, null, null);
                            PrepareSkirtingMeshes(meshLines, startIndex, sideStart, sideEnd, Vector3.zero, sideDir, startSideDir, endSideDir, nextDir, prevDir, 1, false, false);
                        }
                        worldNextDir = nextDir;
                    }
                }
            }

            // Corner directions are converted into the wall's parametric frame at each end.
            prevDir = sideWall.StoreySpaceToParametricUnitVec(sideStart, prevDir);
            nextDir = sideWall.StoreySpaceToParametricUnitVec(sideEnd, nextDir);
            if (side.IsCurved())
            {
                // On curved sides, one unit is added to or taken from x or z before normalising,
                // with the branch chosen by the quadrant the direction lies in.
                if (prevDir.z < 0f && prevDir.x < -prevDir.z)       prevDir.x--;
                else if (prevDir.z > 0f && prevDir.x < prevDir.z)   prevDir.x++;
                else                                                prevDir.z--;
                prevDir.Normalize();
                if (nextDir.z > 0f && nextDir.x < nextDir.z)        nextDir.x--;
                else if (nextDir.z < 0f && nextDir.x < -nextDir.z)  nextDir.x++;
                else                                                nextDir.z++;
                nextDir.Normalize();
            }
            // On side 1 the board runs the other way, so both corner directions flip and swap
            // ends.
            if (reversed)
            {
                prevDir = -prevDir;
                nextDir = -nextDir;
                Utils.Swap(ref prevDir, ref nextDir);
            }
            Vector3 lastNextDir = nextDir;
            int numSubdivs = side.NumSubdivs();
            // Cornices sit at each end's ceiling height; skirtings sit at the room's floor offset.
            if (isCornice)
            {
                sideStart.y = side.startCeilingHeight;
                sideEnd.y = side.endCeilingHeight;
            }
            else if (room != null)
            {
                sideStart.y = room.floorHeightOffset;
                sideEnd.y = room.floorHeightOffset;
            }
            sideStart = sideWall.StoreySpaceToParametric(sideStart);
            sideEnd = sideWall.StoreySpaceToParametric(sideEnd);
            sideDir = sideEnd - sideStart;
            float sideLength = Utils.To2D(sideDir).magnitude;
            // A side of length below 0.001 uses its own direction, which avoids dividing by zero.
            if (sideLength < 0.001f) sideDir = sideWall.StoreySpaceToParametricUnitVec(sideStart, side.dir);
            else                     sideDir /= sideLength;
            normal = Utils.Clock90(sideDir);
            // Cornices rebuild up as perpendicular to the side direction and normal, so a sloping
            // ceiling line tilts it. sideDir is flattened only after this.
            if (isCornice) up = Vector3.Cross(normal, sideDir).normalized;
            sideDir.y = 0f;
            if (reversed)
            {
                Utils.Swap(ref sideStart, ref sideEnd);
                sideDir = -sideDir;
            }
            // The side's extent along x in parametric space. Opening startDist and endDist are
            // compared in the same units.
            leftDist = Vector3.Dot(sideStart, along);
            rightDist = Vector3.Dot(sideEnd, along);
            lastDist = leftDist;
            segStart = sideStart;
            // origin is the side start's position along the normal, keeping its y and z, so origin
            // + d * along is the point on the side at distance d.
            Vector3 origin = Vector3.Dot(sideStart, normal) * normal;
            origin.z = sideStart.z;
            origin.y = sideStart.y;
            bool firstSegment = true;

            // Skirting segments between openings, plus architraves, sills and aprons of each opening.
            for (i = 0; i <= sideWall.openings.Count; i++)
            {
                // One pass per opening plus a final pass (i == Count, or any pass on a cap side),
                // which closes the last board segment at the side's end.
                bool breaksSkirting = false, wantArchitrave = false;
                if (side.isCap || i >= sideWall.openings.Count)
                {
                    opening = null;
                    segEndDist = rightDist;
                    segEnd = sideEnd;
                    nextDir = lastNextDir;
                }
                else
                {
                    opening = sideWall.openings[i];
                    // Openings starting before the side's left edge are skipped.
                    if (opening.startDist < leftDist - 0.001f) continue;
                    archProfile = Skirting.GetProfile(opening.arch[which]);
                    sillProfile = Skirting.GetProfile(opening.sill[which]);
                    if (oneSingleDoor) apronProfile = archProfile;
                    else               apronProfile = Skirting.GetProfile(opening.apron[which]);
                    // When the sill and apron profiles are the same object, only the sill is
                    // built.
                    if (sillProfile == apronProfile) apronProfile = null;
                    archDepth = Utils.GetProfileDepth(archProfile);
                    archHeight = Utils.GetProfileHeight(archProfile);
                    sillHeight = Utils.GetProfileHeight(sillProfile);
                    bool hasSill = false;
                    if (sillProfile != null || (!oneSingleDoor && apronProfile != null && !Skirting.Same(opening.apron[which], opening.arch[which]))) hasSill = true;
                    if (opening.isDoor) archName = "DoorArch";
                    else                archName = "WinArch";
                    // Whether the board stops at this opening, decided from the board and
                    // architrave profile heights.
                    breaksSkirting = opening.BreakSkirting(profileHeight, archHeight, isCornice);
                    segEndDist = opening.startDist;
                    float borderLeft, borderRight, borderBottom, borderTop;
                    opening.GetOpeningBorders(out borderLeft, out borderRight, out borderBottom, out borderTop, -1, true);
                    float otherLeft, otherRight, otherBottom, otherTop, ratio, meet;

                    // Clip the architrave where it meets neighbouring openings.
                    float archLeft = leftDist;
                    // Left clip for the architrave, scanning openings to the left that overlap
                    // vertically. Touching openings clip at this opening's edge. Otherwise, where
                    // the borders would overlap, the meeting point splits the gap in proportion to
                    // the border widths. Example: other border 0.1, this border 0.05, gap from 2.0
                    // to 2.12 gives ratio 0.667 and a meeting at 2.08.
                    for (j = i - 1; j >= 0; j--)
                    {
                        otherOpening = sideWall.openings[j];
                        if (otherOpening.bottom >= opening.top - 0.001f || otherOpening.top <= opening.bottom + 0.001f) continue;
                        if (otherOpening.endDist >= opening.startDist - 0.001f)
                        {
                            archLeft = opening.startDist;
                            break;
                        }
                        otherOpening.GetOpeningBorders(out otherLeft, out otherRight, out otherBottom, out otherTop, -1, true);
                        if (otherOpening.endDist + otherRight > opening.startDist - borderLeft)
                        {
                            ratio = otherRight / (otherRight + borderLeft);
                            meet = Utils.Interp(otherOpening.endDist, opening.startDist, ratio);
                            if (meet > archLeft) archLeft = meet;
                        }
                    }
                    // Right clip, by the same rule against openings to the right.
                    float archRight = rightDist;
                    for (j = i + 1; j < sideWall.openings.Count; j++)
                    {
                        otherOpening = sideWall.openings[j];
                        if (otherOpening.bottom >= opening.top - 0.001f || otherOpening.top <= opening.bottom + 0.001f) continue;
                        if (otherOpening.startDist <= opening.endDist + 0.001f)
                        {
                            archRight = opening.endDist;
                            break;
                        }
                        otherOpening.GetOpeningBorders(out otherLeft, out otherRight, out otherBottom, out otherTop, -1, true);
                        if (opening.endDist + borderRight > otherOpening.startDist - otherLeft)
                        {
                            ratio = borderRight / (borderRight + otherLeft);
                            meet = Utils.Interp(opening.endDist, otherOpening.startDist, ratio);
                            if (meet < archRight) archRight = meet;
                        }
                    }
                    // Vertical clips from openings that overlap horizontally. The one with the
                    // larger mid height (bottom + top) lies above and limits the top; the others
                    // limit the bottom, with the same proportional split.
                    float archBottom = 0f;
                    // Without an opening above, the top limit is the wall's internal height,
                    // measured from origin.
                    float archTop = sideWall.internalHeight - origin.y;
                    for (j = 0; j < sideWall.openings.Count; j++)
                    {
                        if (j == i) continue;
                        otherOpening = sideWall.openings[j];
                        if (otherOpening.startDist >= opening.endDist - 0.001f || otherOpening.endDist <= opening.startDist + 0.001f) continue;
                        otherOpening.GetOpeningBorders(out otherLeft, out otherRight, out otherBottom, out otherTop, -1, true);
                        if (otherOpening.bottom + otherOpening.top > opening.bottom + opening.top)
                        {   // Other opening is above.
                            if (otherOpening.bottom <= opening.top + 0.001f) archTop = opening.top;
                            if (opening.top + borderTop > otherOpening.bottom - otherBottom)
                            {
                                ratio = borderTop / (borderTop + otherBottom);
                                meet = Utils.Interp(opening.top, otherOpening.bottom, ratio);
                                if (meet < archTop) archTop = meet;
                            }
                        }
                        else
                        {   // Other opening is below.
                            if (otherOpening.top >= opening.bottom - 0.001f) archBottom = opening.bottom;
                            if (otherOpening.top + otherTop > opening.bottom - borderBottom)
                            {
                                ratio = otherTop / (otherTop + borderBottom);
                                meet = Utils.Interp(otherOpening.top, opening.bottom, ratio);
                                if (meet > archBottom) archBottom = meet;
                            }
                        }
                    }
                    wantArchitrave = opening.WantArchitrave(sideIdx);
                    nextDir = along;
                    // An opening outside the side gets no architrave. A breaking opening with an
                    // architrave shortens the board by archHeight so it butts the leg. A breaking
                    // opening without an architrave also caps the board end, turning into the wall
                    // (-normal).
                    if (opening.startDist > rightDist - 0.001f || opening.endDist < leftDist + 0.001f) wantArchitrave = false;
                    else if (!isCornice && wantArchitrave && breaksSkirting) segEndDist -= archHeight;
                    else if (breaksSkirting)
                    {
                        capEnd = true;
                        segEndDist -= archHeight;
                        nextDir = -normal;
                    }
                    if (!isCornice)
                    {
                        List<PolyMesh> archMeshes = new List<PolyMesh>();
                        List<PolyMesh> sillMeshes = new List<PolyMesh>();
                        List<PolyMesh> apronMeshes = new List<PolyMesh>();
                        List<PolyMesh> apronTarget;
                        if (oneSingleDoor) apronTarget = archMeshes;
                        else               apronTarget = apronMeshes;
                        if (opening.arch[which] != null) opening.arch[which].GetSkirtingObjects.Clear();
                        if (opening.sill[which] != null && opening.sill[which].GetSkirtingObjects != null) opening.sill[which].GetSkirtingObjects.Clear();
                        if (opening.apron[which] != null && opening.apron[which].GetSkirtingObjects != null) opening.apron[which].GetSkirtingObjects.Clear();
                        // Opening heights are shifted by the opening's height offset relative to
                        // the board origin.
                        float heightOffset = opening.GetHeightOffset() - origin.y;
                        float archTopY = opening.top + heightOffset;
                        float archBottomY = opening.bottom;
                        // Openings at floor level keep a bottom of 0 instead of being shifted.
                        if (archBottomY > 0.001f) archBottomY += heightOffset;
                        // Four clip planes (left, right, top, bottom) with outward normals, built
                        // from the limits found above, stop architrave pieces overlapping
                        // neighbouring openings.
                        sillArcClips[0] = origin + archLeft * along;     sillArcNormals[0] = -along;
                        sillArcClips[1] = origin + archRight * along;    sillArcNormals[1] = along;
                        sillArcClips[2] = segStart + archTop * up;       sillArcNormals[2] = up;
                        sillArcClips[3] = segStart + archBottom * up;    sillArcNormals[3] = -up;
                        // Sets how the legs' lower ends finish: pointing down to the floor for
                        // doors, openings at or below the floor, or when a sill exists; otherwise
                        // turned along the wall.
                        bool legsToFloor = (opening.isDoor || opening.bottom <= 0f) | hasSill;

                        // Left leg.
                        pt2 = origin + opening.startDist * along;
                        pt1 = pt2 + archTopY * up;
                        pt2 += archBottomY * up;
                        Utils.CreateSkirtingBoard(archMeshes, "", ReadIFC.GeometryType.ARCHITRAVE, archProfile, pt1, pt2, -along, legsToFloor ? -up : along, -along, normal, alignToSide1, true, opening.arch[which], 0f, sillArcClips, sillArcNormals);
                        // Right leg.
                        pt1 = origin + opening.endDist * along;
                        pt2 = pt1 + archTopY * up;
                        pt1 += archBottomY * up;
                        Utils.CreateSkirtingBoard(archMeshes, "", ReadIFC.GeometryType.ARCHITRAVE, archProfile, pt1, pt2, legsToFloor ? up : along, -along, along, normal, alignToSide1, true, opening.arch[which], 0f, sillArcClips, sillArcNormals);
                        // Top.
                        pt1 = origin + opening.endDist * along + archTopY * up;
                        pt2 = origin + opening.startDist * along + archTopY * up;
                        Utils.CreateSkirtingBoard(archMeshes, "", ReadIFC.GeometryType.ARCHITRAVE, archProfile, pt1, pt2, up, -up, up, normal, alignToSide1, true, opening.arch[which], 0f, sillArcClips, sillArcNormals);
                        // Windows raised above the floor get a sill, widened by archHeight at each
                        // end. Below it goes an apron, set in by the architrave depth and lowered
                        // by the sill height. Without a sill profile only the apron piece is
                        // built.
                        if (opening.isWindow && archBottomY > 0f)
                        {   // Sill and apron.
                            pt1 = origin + opening.startDist * along;
                            pt1 += archBottomY * up;
                            pt2 = origin + opening.endDist * along;
                            pt2 += archBottomY * up;
                            if (hasSill)
                            {
                                pt1 -= archHeight * along;
                                pt2 += archHeight * along;
                                Utils.CreateSkirtingWithTurnedEnds(sillMeshes, "", ReadIFC.GeometryType.ARCHITRAVE, sillProfile, pt1, pt2, -up, normal, !alignToSide1, !hasSill, opening.sill[which], sillArcClips, sillArcNormals);
                                if (apronProfile != null)
                                {
                                    pt1 += archDepth * along;
                                    pt2 -= archDepth * along;
                                    pt1 -= sillHeight * up;
                                    pt2 -= sillHeight * up;
                                    Utils.CreateSkirtingWithTurnedEnds(apronTarget, "", ReadIFC.GeometryType.ARCHITRAVE, apronProfile, pt1, pt2, -up, normal, !alignToSide1, !hasSill, opening.apron[which], sillArcClips, sillArcNormals);
                                }
                            }
                            else Utils.CreateSkirtingBoard(apronTarget, "", ReadIFC.GeometryType.ARCHITRAVE, apronProfile, pt1, pt2, -up, up, -up, normal, alignToSide1, !hasSill, opening.apron[which], 0f, sillArcClips, sillArcNormals);
                        }
                        PrepareSkirtingMeshes(archMeshes, 0, sideStart, sideEnd, origin, sideDir, startSideDir, endSideDir, worldNextDir, worldPrevDir, numSubdivs, false, false);
                        PrepareSkirtingMeshes(sillMeshes, 0, sideStart, sideEnd, origin, sideDir, startSideDir, endSideDir, worldNextDir, worldPrevDir, numSubdivs, false, false);
                        PrepareSkirtingMeshes(apronMeshes, 0, sideStart, sideEnd, origin, sideDir, startSideDir, endSideDir, worldNextDir, worldPrevDir, numSubdivs, false, false);
                        FinaliseSkirtingMesh(PolyMesh.MergeMeshes(archMeshes), archName, ReadIFC.GeometryType.ARCHITRAVE, opening.arch[which]);
                        FinaliseSkirtingMesh(PolyMesh.MergeMeshes(sillMeshes), "Sill", ReadIFC.GeometryType.ARCHITRAVE, opening.sill[which]);
                        FinaliseSkirtingMesh(PolyMesh.MergeMeshes(apronMeshes), "Apron", ReadIFC.GeometryType.ARCHITRAVE, opening.apron[which]);
                    }
                    // An opening that does not break the board lets it run through to the next
                    // opening.
                    if (!breaksSkirting) continue;
                    if (segEndDist > rightDist) segEndDist = rightDist;
                    segEnd = origin + segEndDist * along;
                    if (isCornice) segEnd.y = side.GetHeightAtWallDist(segEndDist);
                }

                // Skirting segment up to this opening or the end of the side.
                if (lastDist < segEndDist - 0.001f || side.isCap)
                {
                    // The first and last segments end in a cap when the neighbour's ceiling height
                    // differs by more than the profile height. Which direction variable holds the
                    // cap depends on reversed, because the corner directions were swapped.
                    if (firstSegment && Mathf.Abs(prevSide.endCeilingHeight - side.startCeilingHeight) > profileHeight)
                    {
                        if (reversed) nextDir = Utils.CapSkirtingAndShorten;
                        else          prevDir = Utils.CapSkirtingAndShorten;
                    }
                    if (i == sideWall.openings.Count && Mathf.Abs(nextSide.startCeilingHeight - side.endCeilingHeight) > profileHeight)
                    {
                        if (reversed) prevDir = Utils.CapSkirtingAndShorten;
                        else          nextDir = Utils.CapSkirtingAndShorten;
                    }
                    if (capStart) prevDir = Utils.CapSkirtingAndShorten;
                    if (capEnd)   nextDir = Utils.CapSkirtingAndShorten;
                    startIndex = meshLines.Count;
                    if (hasSkirting)
                    {
                        Utils.CreateSkirtingBoard(meshLines, "", resultType, profile, segStart, segEnd, prevDir, nextDir, up, normal, alignToSide1, false, skirting, 0f, null, null);
                        // Only the first segment trims its start, and only the closing segment
                        // (opening null) trims its end.
                        PrepareSkirtingMeshes(meshLines, startIndex, sideStart, sideEnd, origin, sideDir, startSideDir, endSideDir, worldNextDir, worldPrevDir, numSubdivs, firstSegment, opening == null);
                    }
                    capStart = false;
                    capEnd = false;
                }
                firstSegment = false;
                // Stops after the closing pass, or at an opening that starts beyond the side's
                // end.
                if (opening == null || opening.startDist >= rightDist) break;
                lastDist = opening.endDist;
                // The next segment starts past the opening plus archHeight. With an architrave it
                // meets it square along the wall; otherwise its start is capped facing the normal.
                if (!isCornice && wantArchitrave && breaksSkirting)
                {
                    lastDist += archHeight;
                    prevDir = along;
                }
                else
                {
                    capStart = true;
                    lastDist += archHeight;
                    prevDir = normal;
                }
                segStart = origin + lastDist * along;
                if (isCornice) segStart.y = side.GetHeightAtWallDist(lastDist);
            }
        }
        // All board segments from every face of this WallVec become one mesh and object, and the
        // skirting's material reference is then reapplied.
        FinaliseSkirtingMesh(PolyMesh.MergeMeshes(meshLines), nameBase, resultType, skirting);
        materialRef = skirting.GetMaterialRef();
        if (materialRef != null) skirting.SetMaterial(materialRef);
    }

    public void NeedSkirting(bool isCornice = false)
    {
        // Queued the first time either bit is set; the bits tell UpdateSkirting which of skirting
        // and cornice to rebuild.
        if(!Utils.HasAnyBit(flags, (int)(WallVecFlags.NeedSkirting | WallVecFlags.NeedCornice)))
            pendingSkirtUpdates.Add(this);

        if (isCornice) SetBit(WallVecFlags.NeedCornice);
        else           SetBit(WallVecFlags.NeedSkirting);
    }

    /// <summary>
    /// Rebuilds what was requested. Every object on the storey snapped to this face, unless it
    /// ignores mouldings, is then asked to recompute its snap against the new boards.
    /// </summary>
    public void UpdateSkirting()
    {
        bool createSkirting = false;
        Utils.LogUpdate(" Update " + (HasBit(WallVecFlags.NeedSkirting) ? "skirting, " : "")
                                 + (HasBit(WallVecFlags.NeedCornice)    ? "cornice, "  : "") + description);

        if(HasBit(WallVecFlags.NeedSkirting))
        {
            ClearBit(WallVecFlags.NeedSkirting);
            CreateSkirtingBoards();
            createSkirting = true;
        }
        if(HasBit(WallVecFlags.NeedCornice))
        {
            ClearBit(WallVecFlags.NeedCornice);
            CreateSkirtingBoards(true);
            createSkirting = true;
        }

        if(createSkirting)
        {   // Objects snapped to this wall side need their transforms recalculated.
            for (ObjectInfo objectInfo = GetStorey().firstObject; objectInfo != null; objectInfo = objectInfo.nextInStorey)
                if(!objectInfo.ignoreMouldings && objectInfo.snappedWall != null && objectInfo.snappedWall.GetWallVec() == this)
                    objectInfo.NeedSnapUpdate();
        }
    }

    static List<WallVec> pendingSkirtUpdates = new List<WallVec>();
    public static void UpdateAllSkirting()
    {
        // Drains the queue built by NeedSkirting. On an exception the remaining NeedSkirting bits
        // are cleared so those WallVecs can be queued again, and the list is always emptied.
        if(pendingSkirtUpdates.Count == 0) return;
        try
        {
            Utils.LogUpdateOverview("UpdateAllSkirting: " + pendingSkirtUpdates.Count + " WallVecs");
            for (int i = 0; i < pendingSkirtUpdates.Count; i++)
            {
                WallVec vec = pendingSkirtUpdates[i];      if (vec == null || !BaseObject.IsValid(vec.wall)) continue;     // wall might have been deleted since NeedSkirting() was called.
                vec.UpdateSkirting();
            }
        }
        catch (Exception e) {
            Utils.LogError("WallVec.UpdateAllSkirting: " + e);
            for (int i = 0; i < pendingSkirtUpdates.Count; i++)
            {
                WallVec vec = pendingSkirtUpdates[i];
                if (vec != null && BaseObject.IsValid(vec.wall)) vec.ClearBit(WallVecFlags.NeedSkirting);
            }
        }
        pendingSkirtUpdates.Clear();
    }

    public bool ShouldMerge(WallVec wallVec2 = null, bool checkOnlyTwoWalls = true)       // Walls must be in same direction (concentric for curves), and have same thickness, alignment and heights.
    {
        if (wallVec2 == null)                       wallVec2 = nextInRoom;
        // Merging with itself or its own reverse is refused.
        if (wallVec2 == this || wallVec2 == otherWay) return false;                              // Can't merge with self!
        WallJoint joint = endJoint;
        // wallVec2 must start where this WallVec ends.
        if (joint == null || joint != wallVec2.startJoint) 
        {
            Utils.LogError("ConsiderMerging: WallVec not set up: " + Name() + ", being deleted: " + wall.isBeingDeleted);
            return false;
        }
        // With checkOnlyTwoWalls, a third wall at the shared joint blocks merging.
        if (checkOnlyTwoWalls && joint.GetNumWallVecs() != 2) return false;

        if (IsCurved() != wallVec2.IsCurved()) return false;
        Wall wall2 = wallVec2.wall;
        if (IsCurved())
        {
            if (!Utils.AlmostEqual(arcCentre, wallVec2.arcCentre))      return false;
            if (!Utils.AlmostEqual(radius, wallVec2.radius))            return false;
        }
        else if(!Utils.AlmostParallel(dir, wallVec2.dir))               return false;

        if (!Utils.AlmostEqual(wall.thickness, wall2.thickness))        return false;
        // The end offset of this WallVec, seen here as -otherWay.alignmentOffset, must equal
        // wallVec2's start offset so the faces continue.
        if (!Utils.AlmostEqual(-otherWay.alignmentOffset, wallVec2.alignmentOffset)) return false;
        float thisEndHeight  = GetHeight(WhichEnd.End);
        float otherStartHeight = wallVec2.GetHeight(WhichEnd.Start);
        if(!Utils.AlmostEqual(thisEndHeight, otherStartHeight)) return false;                 // Not same height.
        // Check slope.
        float thisSlope = (thisEndHeight - GetHeight(WhichEnd.Start)) / Length();
        float otherSlope = (wallVec2.GetHeight(WhichEnd.End) - otherStartHeight) / wallVec2.Length();

        if (!Utils.AlmostEqual(thisSlope, otherSlope)) return false;

        return true;
    }

    // Tries to merge with the next wall if both are in the same direction and match.
    public bool ConsiderMerging(WallVec wallVec2 = null, bool checkOnlyTwoWalls = true, bool force = false, bool unlockThisSideIfAligned = true, bool unlockOtherSideIfAligned = false)
    {
        // Absorbs wallVec2's wall into this one. The sides are extended, otherWay is moved to
        // wallVec2's far joint, and the lock length, cap materials, openings, child objects and
        // snap references are carried over. The merged wall takes the far end height, then wall2
        // is deleted. force skips ShouldMerge and computes a new offset when thickness or
        // alignment differ.
        if (wallVec2 == null)                       wallVec2 = nextInRoom;
        if (!force && !ShouldMerge(wallVec2, checkOnlyTwoWalls)) return false;
        Wall wall2 = wallVec2.wall;

        if (UndoAction.isOpen)
        {
            if(!wall.HasBit(BaseFlags.AddedToUndo))     {UndoAction.Log("Merge wall A: " + wall.description);   UndoAction.Add(UndoType.MergeWalls, wall.gameObject);}
            if(!wall2.HasBit(BaseFlags.AddedToUndo))    {UndoAction.Log("Merge wall B: " + wall2.description);  UndoAction.Add(UndoType.MergeWalls, wall2.gameObject);}
        }
        if (CameraController.self.logRoomInheritance)    ArchRoom.LogBriefRoomList("Pre ConsiderMerging " + Name() + " & " + wallVec2.Name());

        // A lock that no longer matches is removed before the shapes change.
        if (unlockThisSideIfAligned && !MatchesLockedLength()) UnlockLength();
        if (unlockOtherSideIfAligned && !otherWay.MatchesLockedLength()) otherWay.UnlockLength();

        // The curve definition switches to Radius during the merge and back to ArcHeight
        // afterwards.
        if(IsCurved()) curveMethod = DefineCurveUsing.Radius;
        // Rooms whose firstWallVec is this WallVec or one about to change are pointed at a
        // neighbour round the loop, together with that neighbour's side.
        if (room != null && room.firstWallVec == this && prevInRoom != null)  // Fix first vec and wall of room.
        {
            room.firstWallVec = prevInRoom;
            room.firstSide = prevInRoom.wallSide;
        }
        ArchRoom r = wallVec2.room;
        WallVec rVec;
        if (r != null && r.firstWallVec == wallVec2)
        {
            rVec = wallVec2.nextInRoom;
            if (rVec != null)
            {
                r.firstWallVec = rVec;
                r.firstSide = rVec.wallSide;
            }
        }
        r = otherWay.room;
        if (r != null && r.firstWallVec == otherWay)
        {
            rVec = otherWay.nextInRoom;
            if (rVec != null)
            {
                r.firstWallVec = rVec;
                r.firstSide = rVec.wallSide;
            }
        }
        r = wallVec2.otherWay.room;
        if (r != null && r.firstWallVec == wallVec2.otherWay)
        {
            rVec = wallVec2.otherWay.prevInRoom;
            if (rVec != null)
            {
                r.firstWallVec = rVec;
                r.firstSide = rVec.wallSide;
            }
        }

        // By default the far end keeps wallVec2's end offset.
        float newAlignmentOffset = wallVec2.otherWay.alignmentOffset;
        Vector3 startLoc, endLoc;
        WallSide leftWallSide, rightWallSide;
        if(force)
        {
            if(!Utils.AlmostEqual(wall.thickness, wall2.thickness) || !Utils.AlmostEqual(-otherWay.alignmentOffset, wallVec2.alignmentOffset))
            {
                Vector3 sideNormal = otherWay.GetNormalUncurved3D();
                // For a forced merge of walls that do not match, the offset is measured along the
                // normal so the new far end passes through wallVec2's offset end point.
                newAlignmentOffset = Vector3.Dot(offsetEndPt - wallVec2.endPt, sideNormal);
            }
        }
        
        float spanLengthAdd = 0f;
        // Openings are measured along wallVecs[0] from its start. When this is side 1, that start
        // moves back by the length of the absorbed piece, so opening distances grow by it. For
        // example, an absorbed length of 2 moves an opening at 1.5 to 3.5.
        if (sideIndex != 0)
        {
            if(wall.wallVecs[0].prevInRoom != null)         spanLengthAdd = wall.wallVecs[0].prevInRoom.ArcLength();
            else if (wall.firstSide != null && wall.firstSide.prevInRoom != null) spanLengthAdd = wall.firstSide.prevInRoom.ArcLength();
            for (int i = 0; i < wall.openings.Count; i++)
            {
                Opening opening = wall.openings[i];
                opening.startDist += spanLengthAdd;           opening.endDist += spanLengthAdd;
            }
        }

        if (Wall.lockedWallVecs != null) Wall.ReplaceMergedWall(wallVec2, this);
        if (wallSide != null && wallVec2.wallSide != null) wallSide.SetEndPoints(wallSide.start, wallVec2.wallSide.end);
        if (otherWay.wallSide != null && wallVec2.otherWay.wallSide != null) otherWay.wallSide.SetEndPoints(wallVec2.otherWay.wallSide.start, otherWay.wallSide.end);

        // wallVec2 leaves the shared joint, then otherWay leaves it, and otherWay is attached to
        // wallVec2's far joint, so this wall now reaches there.
        wallVec2.RemoveFromJoint();     // Sets startJoint = null.
        otherWay.RemoveFromJoint();

        otherWay.alignmentOffset = newAlignmentOffset;
        wallVec2.endJoint.AddWall(otherWay, UpdateOptions.Now);
        // The absorbed wall's far-face lock length is carried over, and both faces' spans are
        // stamped again.
        otherWay.SetLockLength(wallVec2.otherWay.lockedSideLength);
        otherWay.SetEndOfSpan();
        SetEndOfSpan();
        ConnectionChanged();            // because we removed wallVec2.
        CopyMaterialFrom(MaterialIndex.EndCap, wallVec2, MaterialIndex.Default);
        otherWay.CopyMaterialFrom(MaterialIndex.StartCap, wallVec2.otherWay, MaterialIndex.Default);

        // Move openings of the removed wall to this wall.
        wall.UpdateTransform(null, null);
        // Each opening keeps its world position: its end points are converted to distances along
        // this wall, and it is flipped if they come out reversed.
        for (int i = wall2.openings.Count - 1; i >= 0; i--)     // Opening positions have to be relative to this wall, not the other one.
        {
            Opening opening = wall2.openings[i];    opening.GetWorldEndPoints(out startLoc, out endLoc, null, 0f);
            wall2.RemoveOpening(opening);           opening.startDist = wall.GetDistanceFromWorldPt(startLoc, true);      opening.endDist = wall.GetDistanceFromWorldPt(endLoc, true);
            if(opening.endDist < opening.startDist) opening.Flip();
            wall.AddOpening(opening);
        }

        // Make ObjectInfos children of this wall's sides.
        ObjectInfo objectInfo;
        for (int pass = 0; pass < 2; pass++)
        {
            if(pass == 0) {leftWallSide = wallSide;         rightWallSide = wallVec2.wallSide;}
            else          {leftWallSide = otherWay.wallSide; rightWallSide = wallVec2.otherWay.wallSide;}
            if (leftWallSide == null || rightWallSide == null) continue;
            for (int i = rightWallSide.transform.childCount - 1; i >= 0; i--)      // Count down since this changes the hierarchy.
            {
                objectInfo = rightWallSide.transform.GetChild(i).GetComponent<ObjectInfo>();
                if (objectInfo != null) {objectInfo.PickUp(false, true, false, true); objectInfo.PutDown(leftWallSide.gameObject, true, true, false);}
            }
        }

        // Update snapping references in items snapped to the wall being consumed.
        for (objectInfo = GetStorey().firstObject; objectInfo != null; objectInfo = objectInfo.nextInStorey)
        {
            int snapIndex = -1;
            // Objects snapped to a face of the absorbed wall are re-snapped to the matching face
            // of this wall. A reference to a side that is neither face is left as it is.
            WallSide[] wallSides = { objectInfo.snappedWall, objectInfo.snappedWall2, objectInfo.snappedWall3 };
            if (objectInfo.snappedWall != null && objectInfo.snappedWall.wall == wall2) snapIndex = 0;
            if (objectInfo.snappedWall2 != null && objectInfo.snappedWall2.wall == wall2) snapIndex = 1;
            if (objectInfo.snappedWall3 != null && objectInfo.snappedWall3.wall == wall2) snapIndex = 2;

            if (snapIndex >= 0)
            {
                leftWallSide = wallSides[snapIndex];
                if      (leftWallSide == wallVec2.wallSide) leftWallSide = wallSide;
                else if (leftWallSide == wallVec2.otherWay.wallSide) leftWallSide = otherWay.wallSide;
                else continue;

                wallSides[snapIndex] = leftWallSide;
                objectInfo.SnapToWall(wallSides[0], wallSides[1], wallSides[2], true);
            }
        }

        // The merged wall takes the absorbed wall's far end height.
        SetHeight(WhichEnd.End, wallVec2.GetHeight(WhichEnd.End), false, false);
        Wall.DeleteWall(wall2, false, false);
        if(IsCurved()) curveMethod = DefineCurveUsing.ArcHeight;

        wall.NeedUpdate();
        if (CameraController.self.logRoomInheritance)    ArchRoom.LogBriefRoomList("Post ConsiderMerging");
        return true;
    }

    /// <summary>
    /// If merging fails, locks spanning an aligned joint are removed on the requested faces. Any
    /// neighbour whose length no longer matches its remaining lock is then set back to it with
    /// AutoLock, after the sides are rebuilt.
    /// </summary>
    public void ConsiderMergingOrFixLocks(bool unlockThisSideIfAligned = true, bool unlockOtherSideIfAligned = false)
    {
        if(ConsiderMerging(null, true, false, unlockThisSideIfAligned, unlockOtherSideIfAligned)) return;

        // Walls are not merged, bad locks must be fixed.
        WallVec nextVec = nextInRoom;
        if (unlockThisSideIfAligned && IsAligned(nextVec))              {UnlockLength(); nextVec.UnlockLength();}
        WallVec prevVec = otherWay.prevInRoom;
        // The other face's previous wall is the one before otherWay round its loop.
        if (unlockOtherSideIfAligned && prevVec.IsAligned(otherWay))    {otherWay.UnlockLength(); prevVec.UnlockLength();}

        if (unlockThisSideIfAligned)
        {
            Wall.UpdateAllFromWallVecs(false);
            if(!MatchesLockedLength())  SetSideLength(GetLockedLength(), WhichEnd.End, AutoLock);
            if(!nextVec.MatchesLockedLength())  nextVec.SetSideLength(nextVec.GetLockedLength(), WhichEnd.Start, AutoLock);
        }
        if (unlockOtherSideIfAligned)
        {
            Wall.UpdateAllFromWallVecs(false);
            if(!otherWay.MatchesLockedLength())  otherWay.SetSideLength(otherWay.GetLockedLength(), WhichEnd.Start, AutoLock);
            if(!prevVec.MatchesLockedLength())  prevVec.SetSideLength(prevVec.GetLockedLength(), WhichEnd.End, AutoLock);
        }
    }

    /// <summary>
    /// Finds a WallVec at the joint parallel to this one, turned to run the same way, and measures
    /// along this wall's normal how far each face of this wall at newPt, and its centre, lies from
    /// the matching face of that wall at the joint. Example: both 0.2 thick with newPt 0.03 off the
    /// line gives 0.03 for all three. Returns null, with zeros, when there is no parallel WallVec.
    /// </summary>
    public WallVec GetAlignmentDistances(Vector3 newPt, WallJoint joint, out float distToSide0, out float distToSide1, out float distToCentre)
    {
        distToSide0 = 0f;
        distToSide1 = 0f;
        distToCentre = 0f;
        WallVec otherVec = joint.FindParallelWallVec(dir, this, false);
        if(otherVec == null) return null;
        WhichEnd joinOtherWhich = WhichEnd.Start;
        if(Vector3.Dot(otherVec.dir, dir) < 0) {otherVec = otherVec.otherWay; joinOtherWhich = WhichEnd.End;}
        Vector3 normal = GetNormalUncurved3D(), side0Pt = newPt + wall.thickness / 2f * normal;
        float dot0 = Vector3.Dot(side0Pt, normal), dot = Vector3.Dot(joint.pt + otherVec.GetSideOffset(joinOtherWhich, 0) * normal, normal);
        distToSide0 = dot0 - dot;
        Vector3 side1Pt = newPt - wall.thickness / 2f * normal;
        float dot1 = Vector3.Dot(side1Pt, normal), dot1v = Vector3.Dot(joint.pt + otherVec.GetSideOffset(joinOtherWhich, 1) * normal, normal);
        distToSide1 = dot1 - dot1v;
        distToCentre = (dot0+dot1)/2f - (dot+dot1v)/2f;
        return otherVec;
    }

    public WallJoint SnapToJoint(Vector3 newPt, WallJoint joint, Vector3 travelDir, out float dot, float newDot, ref float snapDist)
    {
        // Projection of the joint on the travel direction, returned to the caller for progress
        // tests.
        dot = Vector3.Dot(joint.pt, travelDir);
        float distToSide0, distToSide1, distToCentre;
        WallVec otherVec = GetAlignmentDistances(newPt, joint, out distToSide0, out distToSide1, out distToCentre);
        if (otherVec != null)
        {
            // With a parallel WallVec, snap when the two face distances bracket zero within
            // snapDist, which means the faces overlap.
            if (distToSide0 <= snapDist && distToSide1 >= -snapDist) return joint;        // If alignment is about right, snap.
            if (distToSide0 >= -snapDist && distToSide1 <= snapDist) return joint;        // If alignment is about right, snap.
        }
        else
        {
            // Without one, snap when the projections on travelDir are within snapDist. snapDist is
            // then narrowed to the actual gap, at least 0.001, so later snaps must be closer.
            if(Utils.AlmostEqual(dot, newDot, snapDist))
            {
                snapDist = Mathf.Abs(newDot - dot);
                if(snapDist < 0.001f) snapDist = 0.001f;
                return joint;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds where this wall's line through pt meets wallVec, splits wallVec there, and attaches
    /// this wall's start together with both halves to the split joint. If the split fails, this
    /// start goes to the nearer end joint of wallVec instead, with an error logged if that end is
    /// more than 0.1 away along dir. Interior rooms on this wall's faces are handed to the halves
    /// on the matching side. Returns the new half, or null.
    /// </summary>
    public Wall TeeToOtherWall(out Vector3 isectPt, WallVec wallVec, Vector3 pt)
    {
        if(!Utils.IsectRaysXZ(out isectPt, wallVec.offsetStartPt, wallVec.dir, pt, dir))
        {
            Utils.LogError("TeeToOtherWall: Couldn't split, no intersection");
            Utils.LogError(" at " + pt.ToString("f3") + ", dir " + dir.ToString("f3"));
            Utils.LogError(" " + description);
            Utils.LogError(" " + wallVec.description);
            isectPt = pt;
            return null;
        }
        pt = isectPt;
        SketchLog(" Truncate to wallVec " + wallVec.Name() + ", split at " + pt.ToString("f2"));

        bool makeKeepJoinEnd = false, addedToJoint = false;
        if(wallVec.wall.WhichSideIsPointOn(endPt, wallVec.startPt) == 0)
              makeKeepJoinEnd = true;
        else  addedToJoint = true;
        Wall newWall2 = wallVec.wall.Split(pt, false, makeKeepJoinEnd, addedToJoint);

        if (newWall2 == null)
        {
            WallJoint   bestJoint = wallVec.startJoint, otherJoint = wallVec.endJoint;
            if ((otherJoint.pt - pt).sqrMagnitude   <   (bestJoint.pt - pt).sqrMagnitude) bestJoint = otherJoint;
            float bestDist = Vector3.Dot(bestJoint.pt - pt, dir);
            SketchLog(" Failed to split " + wallVec.Name() + ", snapping to joint " + bestJoint.index + " instead, dist " + bestDist);
            if (!Utils.AlmostZero(bestDist, 0.1f))    Utils.LogError("TeeToOtherWall: Couldn't split " + wallVec.Name() + " at " + pt + ", but nearest end is " + bestDist + " away");
            isectPt = bestJoint.pt;
        
            RemoveFromJoint();
            bestJoint.AddWall(this, UpdateOptions.Now);
            SketchLog("*Added to joint TeeA: " + Name());
        }
        else
        {
            // A detached start gets a new joint at the split point; an attached one is moved
            // there.
            if (startJoint == null) {new WallJoint(pt, GetStorey()).AddWall(this, UpdateOptions.Now); SketchLog("*Added to joint TeeB: " + Name());}
            else startJoint.SetPt(pt);
                
            SketchLog(" this " + Name());    SketchLog("  wallVec " + wallVec.wall.wallVecs[1].Name());     SketchLog("  wallVec2 " + newWall2.wallVecs[0].Name());  
            startJoint.AddWall(wallVec.wall.wallVecs[1], UpdateOptions.Now);     startJoint.AddWall(newWall2.wallVecs[0], UpdateOptions.Now);
            wallVec.curveMethod = DefineCurveUsing.ArcHeight;        newWall2.wallVecs[0].curveMethod = DefineCurveUsing.ArcHeight;

            WallVec wallVec0 = wallVec.wall.wallVecs[0], prewrittenVec0 = newWall2.wallVecs[0];
            // Which halves receive this wall's rooms depends on whether this wall points along
            // wallVec0's direction.
            if (Utils.DotNorm(dir, wallVec0.dir) > 0) {wallVec0 = newWall2.wallVecs[1];  prewrittenVec0 = wallVec.wall.wallVecs[1];}

            if (room != null && room.isInterior)                                     wallVec0.room = room;
            if (otherWay.room != null && otherWay.room.isInterior)                   prewrittenVec0.room = otherWay.room;
        }
        return newWall2;
    }

    /// <summary>
    /// Used while a dragged wall slides along walls. neighbourWallVec is the wall at this wall's
    /// other end. If a wall met while sliding ends more than 0.1 beyond the new position, the drag
    /// continues from it. Otherwise the neighbour has run out of space. At a two-wall joint the
    /// neighbour is deleted when it points against the travel, or else teed onto the wall that was
    /// hit. This wall is then deleted and null returned.
    /// </summary>
    private WallVec CheckIfRanOutOfSpace(Vector3 newPt, Vector3 oldPt, WallVec slideAlongVec, bool towardsNext, Vector3 travelDir)
    {
        WallVec neighbourWallVec = towardsNext ? otherWay.prevInRoom : nextInRoom.otherWay;
        // A neighbour already detached means this wall is deleted at once.
        if(neighbourWallVec.startJoint == null) {Wall.DeleteWall(wall, true, false); return null;}
        Vector3      neighbourDir = neighbourWallVec.dir, neighbourNorm = neighbourWallVec.GetNormalUncurved3D();
        // Both directions are turned to face the travel and this wall, so the dot products below
        // compare progress.
        if (Vector3.Dot(neighbourDir, travelDir) < 0) neighbourDir = -neighbourDir;
        if (Vector3.Dot(neighbourNorm, dir) < 0) neighbourNorm = -neighbourNorm;
        
        float finalDirDot = Vector3.Dot(newPt, neighbourDir), startDirDot = Vector3.Dot(oldPt, neighbourDir), neighbourPointDot = Vector3.Dot(neighbourWallVec.offsetStartPt, neighbourNorm);

        int         neighIndex = towardsNext ? 0 : 1;
        SketchLog("  CheckIfRanOutOfSpace: " + Name());        SketchLog("   neighVec: " + neighbourWallVec.Name());      SketchLog("   slideAlong " + slideAlongVec.Name());      SketchLog("   neighDir: " + neighbourDir + ", neighNorm " + neighbourNorm + ", finalDirDot " + finalDirDot + ", startDirDot " + startDirDot + ", finalNormDot " + neighbourPointDot);

        float       oldDot;             // Dot products along walls.
        WallVec     hitWall = slideAlongVec;
        // Walks round from slideAlongVec until it reaches the neighbour. A wall end past the
        // neighbour's line and ahead of the start stops the search.
        while (hitWall != null && hitWall != neighbourWallVec) 
        {
            SketchLog("   Try hitWall: " + hitWall.endPt.ToString("f3") + ", " + hitWall.ShortName());

            oldDot = Vector3.Dot(hitWall.endPt, neighbourDir);
            if (oldDot > finalDirDot + 0.1f)
            {
                SketchLog("   Keep dragging other end");
                return hitWall;
            }
            if (Vector3.Dot(hitWall.endPt, neighbourNorm) >= neighbourPointDot - 0.001f && oldDot > startDirDot) break;
            hitWall = hitWall.NextInRoom(WhichEnd.End, neighIndex);
        }

        // Neighbour ran out of space.
        if(endJoint.GetNumWallVecs() == 2)
        {
            if (Vector3.Dot(neighbourWallVec.dir, travelDir) < 0) 
            {
                SketchLog("   Delete neighbour " + neighbourWallVec.ShortName());
                Wall.DeleteWall(neighbourWallVec.wall, true, false);
            }
            else
            {   // Tee the neighbour onto the wall that was hit.
                otherWay.RemoveFromJoint();
                SketchLog("   Tee hitWall " + hitWall.Name());                SketchLog("    Across neigh " + neighbourWallVec.otherWay.Name());      SketchLog("    neighVec.startPt " + neighbourWallVec.startPt.ToString("f3"));      SketchLog("    neighVec.offsetStartPt " + neighbourWallVec.offsetStartPt.ToString("f3"));
                Vector3 teePt;
                neighbourWallVec.otherWay.TeeToOtherWall(out teePt, hitWall, neighbourWallVec.offsetStartPt);
                SketchLog("    Tee at pt " + teePt.ToString("f3"));
            }
        }
        Wall.DeleteWall(wall, true, false);
        return null;
    }

    // "newPt" is the finishing point of the centre of the wall.
    public Vector3? MoveWall(Vector3 newPt, Vector3 oldPt, ref float snapDist)
    {
        // cos 80°, about 0.174. A wall whose direction has less than this component along the
        // travel is treated as folding back.
        float   halfSideAngle = Mathf.Cos(Utils.DegToRad(80f));
        float   originalSnapDist = snapDist;
        Vector3 isectPt;
        Vector3 vec = (newPt - oldPt);        // Move the entire wall.
        Vector3 returnVector = Vector3.zero;
        vec.y = 0;      // Only move on floor plane.
        // The move is applied at the offset start point, shifted by vec but kept in the floor
        // plane.
        oldPt = offsetStartPt;
        newPt = oldPt + vec;
        Vector3 normal = GetNormalUncurved3D();
        float oldDot = Vector3.Dot(oldPt, normal), newDot = Vector3.Dot(newPt, normal), jointDot;
        bool    remove = false, keepOriginalJoint = false, merged = false, stepBackFirst = false, dangling = false, adjustNeighbouringOpenings = false;
        bool    anyWallsLeft = true;

        WallJoint       originalStartJoint = startJoint, snapJoint = null;
        WallVec         newStartVec = null, hitVec, neighVec, lastVec;

        Vector3         travelDir = normal;
        // Travel is measured along the normal. Moving against the normal is towardsNext, and the
        // dots are negated so that newDot > oldDot always means progress.
        bool            towardsNext = newDot < oldDot;
        // Face index passed to NextInRoom when stepping past joints in the travel direction.
        int             beyondInJointIndex = towardsNext ? 0 : 1;
        if (towardsNext)
        {
            travelDir = -travelDir;
            oldDot = -oldDot; 
            newDot = -newDot;
        }
        if (CameraController.self.logRoomInheritance && !ArchRoom.RoomsMatchSides()) ArchRoom.LogBriefRoomList("MoveWall start, " + Name());
        Wall.CheckForBadJoints("Pre MoveWall");
        int             numWallsAtOldJoint = startJoint.GetNumWallVecs();
        Wall            wallToDelete = null;
        bool            deletedNeighbour = false;
        SketchLog("");
        SketchLog("MoveWall " + Name() + ": dir " + dir + ", norm " + normal);        SketchLog(" origOldPt " + offsetStartPt.ToString("f3"));         SketchLog(" oldPt " + oldPt.ToString("f3") + ", newPt" + oldPt.ToString("f3"));     SketchLog(" oldDot " + oldDot + ", newDot " + newDot + ", towardsNext " + towardsNext + ", vec " + vec + ", " + numWallsAtOldJoint+ " walls, travelDir " + travelDir);
        // Three cases by the walls at the start joint. Alone, the wall moves freely. With one
        // non-parallel neighbour, the end slides along it, overtaking and deleting whole neighbour
        // walls. Otherwise the wall is detached and something ahead is found to snap or tee to.
        if (numWallsAtOldJoint <= 1) newPt = startPt + vec;                 // No constraints. Move the entire wall.
        else if (numWallsAtOldJoint == 2 && !IsParallel(nextInJoint))
        {
            // Move the end of the wall being dragged along the neighbouring wall.
            Utils.IsectRaysXZ(out isectPt, prevInJoint.offsetEndPt, prevInJoint.dir, newPt, dir);
            // The new end lies where this wall's line through newPt meets the neighbour's line.
            newPt = isectPt;
            adjustNeighbouringOpenings = true;
            neighVec = towardsNext ? nextInJoint : prevInJoint;
            bool stoppedEarly = false;
            do
            {
                lastVec = neighVec;
                float tempSnapDist = snapDist;
                // Reaching a neighbour's far joint exactly deletes that neighbour and snaps there.
                snapJoint = SnapToJoint(newPt, neighVec.endJoint, travelDir, out jointDot, newDot, ref tempSnapDist);
                if (snapJoint != null)
                {   // Moved right on top of the far end of the neighbour.
                    if (wallToDelete != null) Wall.DeleteWall(wallToDelete, false, false);
                    wallToDelete = lastVec.wall;
                    deletedNeighbour = true;
                    SketchLog(" SnapJoint: Delete neighbour wall " + lastVec.Name());
                    newStartVec = neighVec;
                    remove = true;
                    anyWallsLeft = false;
                    adjustNeighbouringOpenings = false;
                    stoppedEarly = true;
                    break;
                }
                // Stops when newDot has not passed the neighbour's far joint, or the neighbour
                // does not run along the travel. Otherwise the neighbour is overtaken and queued
                // for deletion (the previously queued one is deleted now), and the next WallVec is
                // tried.
                if (!(newDot > jointDot) || !(Vector3.Dot(neighVec.dir, travelDir) > 0f)) {stoppedEarly = true; break;}
                neighVec = neighVec.NextInRoom(WhichEnd.End, beyondInJointIndex);
                newStartVec = neighVec;
                adjustNeighbouringOpenings = false;
                if (wallToDelete != null) Wall.DeleteWall(wallToDelete, false, false);
                wallToDelete = lastVec.wall;
                deletedNeighbour = true;
                SketchLog(" PassJoint: Delete neighbour wall " + lastVec.Name());
            } while (neighVec.startJoint == null || (neighVec.startJoint.GetNumWallVecs() < 2 && !IsParallel(neighVec)));
            // Carried past the neighbours without stopping, so the wall must be detached and slid
            // further.
            if (!stoppedEarly) remove = true;
        }
        else
        {
            // More than two walls, or a parallel neighbour: detach now and slide from the next
            // WallVec in the ring.
            newStartVec = NextInJoint(towardsNext);
            SketchLog("*RemoveFromJoint A: " + Name());
            RemoveFromJoint();
            SketchLog(" ConsiderMerging " + newStartVec.Name() + ", didMerge " + merged);
            remove = true;
            if (snapJoint == null) adjustNeighbouringOpenings = true;
        }

        // Try the start joint of the WallVec reached. If that fails, the original joint is reused
        // when CanMoveSafely allows it and nothing was deleted.
        if (remove & anyWallsLeft)      // Snap to other walls
        {
            if (!merged) stepBackFirst = true;
            snapJoint = SnapToJoint(newPt, newStartVec.startJoint, travelDir, out jointDot, newDot, ref snapDist);
            if (snapJoint != null)
            {
                SketchLog(" slideAlongWalls: snapVec " + newStartVec.Name() + ", dot " + jointDot);
                SketchLog("  snapJoint " + snapJoint.index + " at end");
                remove = false;
            }
            else
            {
                Vector3 clearingPt;
                if (!merged && !deletedNeighbour && originalStartJoint.CanMoveSafely(this, out clearingPt, false))
                    keepOriginalJoint = true;
            }
        }
        // Slides along the walls ahead, trying each one's end joint. A snap where the next wall
        // folds back the qualifying way means the wall ran past it, which CheckIfRanOutOfSpace
        // handles. Without a snap the slide steps on while newDot is beyond the joint, and a
        // fold-back the other way leaves the end dangling.
        if(remove)          // Slide along the walls in the way.
        {
            while (true)
            {
                snapJoint = SnapToJoint(newPt, newStartVec.endJoint, travelDir, out jointDot, newDot, ref snapDist);
                SketchLog(" slideAlongWalls: snapVec " + newStartVec.Name() + ", dot " + jointDot);
                // Once the wall moves off a reused original joint, that joint is abandoned and the
                // two parallel walls that met there are force-merged.
                if (((snapJoint != null || newDot > jointDot) & keepOriginalJoint) && newStartVec != null)
                {
                    keepOriginalJoint = false;
                    originalStartJoint = null;
                    neighVec = newStartVec.startJoint.FindParallelWallVec(newStartVec.dir, newStartVec, true);
                    if (neighVec != null)
                    {
                        neighVec = neighVec.otherWay;
                        neighVec.ConsiderMerging(newStartVec, true, true, false, false);
                        newStartVec = neighVec;
                    }
                }
                if (snapJoint != null)
                {
                    SketchLog("  snapJoint " + snapJoint.index + " at start");
                    neighVec = newStartVec.NextInRoom(WhichEnd.End, beyondInJointIndex);
                    // Continues only when the next wall folds back, with a travel component at
                    // most cos 80°, and turns the qualifying way; otherwise the snap stands.
                    if (!(Vector3.Dot(neighVec.dir, travelDir) <= halfSideAngle)) break;
                    Vector3 cross = Vector3.Cross(neighVec.dir, -newStartVec.dir);
                    if (towardsNext) cross = -cross;
                    if (!(cross.y < -0.001f)) break;
                    hitVec = newStartVec;
                    newPt = snapJoint.pt;
                    newStartVec = CheckIfRanOutOfSpace(newPt, oldPt, newStartVec, towardsNext, travelDir);
                    if (newStartVec == null) {PostMoveWall(newPt, adjustNeighbouringOpenings, wallToDelete, true); return null;}
                    neighVec = newStartVec.NextInRoom(WhichEnd.Start, beyondInJointIndex);
                    if (neighVec != hitVec) newStartVec = neighVec;       // Move onto the next wallVec and try again.
                    snapDist = originalSnapDist;            // In case it's been changed for another snap.
                }
                else
                {
                    // Stop once the end no longer passes this WallVec's far joint.
                    if (!(newDot > jointDot)) break;
                    if (stepBackFirst)
                    {
                        newStartVec = newStartVec.NextInRoom(WhichEnd.Start, beyondInJointIndex);
                        stepBackFirst = false;
                    }
                    neighVec = newStartVec.NextInRoom(WhichEnd.End, beyondInJointIndex);
                    if (Vector3.Dot(neighVec.dir, travelDir) <= halfSideAngle)
                    {   // Folds back.
                        SketchLog("  Next snapVec folded back: " + neighVec.Name());
                        Vector3 cross = Vector3.Cross(neighVec.dir, -newStartVec.dir);
                        if (towardsNext) cross = -cross;
                        if (cross.y > -0.001f)
                        {
                            dangling = true;
                            break;
                        }
                        newStartVec = neighVec;
                        newStartVec = CheckIfRanOutOfSpace(newPt, oldPt, newStartVec, towardsNext, travelDir);
                        if (newStartVec != null) continue;
                        PostMoveWall(newPt, adjustNeighbouringOpenings, wallToDelete, true);
                        return null;
                    }
                    newStartVec = neighVec;
                    SketchLog("  snapVec " + newStartVec.Name());
                }
            }
        }

        // A dangling end gets a new wall from the far end of the wall slid along.
        if (dangling && newStartVec != null)             // Dangling end - create a new wall from the end of the wall slid along.
        {
            bool parallelness = true;

            Vector3      nextDir = newStartVec.dir;
            // When the wall slid along is parallel to this one, the new wall runs along this
            // wall's normal and gets no alignment correction.
            if (IsParallel(newStartVec))           {nextDir = GetNormalUncurved3D();    parallelness = false;}

            Utils.IsectRaysXZ(out isectPt, newStartVec.endPt, nextDir, newPt, dir);
            newPt = isectPt;
            SketchLog(" Creating new wall: newPt " + newPt.ToString("f3") + " to end of " + newStartVec.description);
            SketchLog(" joint " + newStartVec.endPt.ToString("f3") + " snapVec alignment " + newStartVec.otherWay.alignmentOffset);
            Wall        newWall = Wall.CreateWall(newStartVec.endPt, newPt, wall.thickness, wall.internalHeight, GetStorey(), 9, -1f, -1);
            MainSystem.recentUpdatedArea.AddWall(newWall, false);
            MainSystem.recentUpdatedArea.AddWall(wall, false);

            if (parallelness)                   // Add alignment, compensating for width change.
            {
                Vector3 cross = Vector3.Cross(dir, newStartVec.dir);

                SketchLog(" cross " + cross + ", " + dir + " x " + newStartVec.dir);
                // Alignment compensates for the thickness difference, with the sign set by the
                // turn, less the slid wall's own offset. For example, 0.2 against 0.1 thick gives
                // 0.05 before the offset.
                float newAlign = (newWall.thickness - newStartVec.wall.thickness) / 2f;
                if(cross.y < 0) newAlign = -newAlign;
                newAlign -= newStartVec.otherWay.alignmentOffset;
                
                newWall.wallVecs[0].alignmentOffset = newAlign;
                newPt += newAlign * newWall.wallVecs[0].GetNormal(newWall.endPt);

                newWall.endJoint.SetPt(newPt);
            }

            newStartVec = null;
            snapJoint = newWall.endJoint;
            SketchLog(" Created new wall " + newWall.wallVecs[0].Name());
        }
        if (snapJoint != null)             // Snapping to a joint.
        {   
            SketchLog(" Do snapJoint " + snapJoint.index + ", " + snapJoint.pt.ToString("f3"));
            SketchLog("*RemoveFromJoint B: " + Name());
            RemoveFromJoint();
            snapJoint.AddWall(this, UpdateOptions.Now);
            SketchLog("*Added to joint B: " + Name());
            float   distToSide0, distToSide1, distToCentre;
            // With a parallel WallVec at the joint that starts there, running on the same way, the
            // wall has run out of space. Otherwise this wall is aligned to it by whichever of side
            // 0, side 1 or centre is closest within snapDist.
            WallVec otherVec = GetAlignmentDistances(newPt, snapJoint, out distToSide0, out distToSide1, out distToCentre);
            if (otherVec != null)
            {
                if (otherVec.startJoint == snapJoint)
                {
                    newStartVec = NextInJoint(towardsNext);
                    CheckIfRanOutOfSpace(newPt, oldPt, newStartVec, towardsNext, travelDir);
                    PostMoveWall(newPt, adjustNeighbouringOpenings, wallToDelete, true); return null;
                }
                else      // this wall and the other are parallel at the same joint; align.
                {
                    float   absHalfSide0 = Mathf.Abs(distToSide0), absHalfSide1 = Mathf.Abs(distToSide1), absDistToCentre = Mathf.Abs(distToCentre);
                    // Example: distances 0.02, 0.18 and 0.10 with snapDist 0.05 pick side 0, and
                    // snapDist becomes 0.02.
                    if (absHalfSide0 < absDistToCentre && absHalfSide0 < absHalfSide1 && absHalfSide0 < snapDist)
                    {
                        snapDist = absHalfSide0;
                        alignmentOffset += otherVec.GetSideOffset(WhichEnd.End, 0) - GetSideOffset(WhichEnd.Start, 0);
                    }
                    else if (absHalfSide1 < absDistToCentre && absHalfSide1 < absHalfSide0 && absHalfSide1 < snapDist)
                    {
                        snapDist = absHalfSide1;
                        alignmentOffset += otherVec.GetSideOffset(WhichEnd.End, 1) - GetSideOffset(WhichEnd.Start, 1);
                    }
                    else if (absDistToCentre < snapDist)
                    {
                        snapDist = absDistToCentre;
                        alignmentOffset = (otherVec.GetSideOffset(WhichEnd.End, 0) + otherVec.GetSideOffset(WhichEnd.End, 1)) / 2f;
                    }
                    if(snapDist < 0.001f) snapDist = 0.001f;
                    // The alignment shift is added to the move the caller sees.
                    returnVector = alignmentOffset * normal;
                    snapJoint.NeedUpdate();           ConnectionChanged();                   // Need rooms made again.
                }
            }
            newPt = snapJoint.pt;
        }
        else if(keepOriginalJoint && newStartVec != null)
        {
            // Reusing the original joint: the new position is where this wall's line meets the
            // WallVec slid to.
            Utils.IsectRaysXZ(out isectPt, newStartVec.startPt, newStartVec.dir, newPt, dir);
            newPt = isectPt;
            SketchLog(" Adding " + Name()+ " to joint B: " + originalStartJoint.description);
            SketchLog("  snapVec " + newStartVec.Name() + ", isectPt " + isectPt.ToString("f3"));
            originalStartJoint.AddWall(this, UpdateOptions.Now);
            SketchLog(" Added to joint B: " + Name());
        }
        else if(newStartVec != null)
        {
            // Otherwise tee into the WallVec reached, splitting it.
            Wall newWall2 = TeeToOtherWall(out isectPt, newStartVec, newPt);
            newPt = isectPt;        // Overwrite with snapped version.
            SketchLog(" Do snapVec " + newStartVec.Name() + ", split at " + newPt.ToString("f2"));
            // When remove is false, deletes the new half if the slid WallVec still starts at this
            // joint, else the slid wall itself.
            if(newWall2 != null && !remove)
            {
                if (newStartVec.startJoint == startJoint) Wall.DeleteWall(newWall2, true, false);
                else  Wall.DeleteWall(newStartVec.wall, true, false);
            }
        }
        SketchLog(" Finally, joint " + startJoint.index + " went from " + numWallsAtOldJoint + " walls to " + startJoint.GetNumWallVecs() + ", from " + oldPt + " to " + newPt + "\n");

        PostMoveWall(newPt, adjustNeighbouringOpenings, wallToDelete, false);
        startJoint.SetPt(newPt);

        if (CameraController.self.logRoomInheritance && !ArchRoom.RoomsMatchSides()) ArchRoom.LogBriefRoomList("MoveWall end, " + Name());
        // The actual move of the start point, including any alignment shift. A null return means
        // the dragged wall was deleted.
        return newPt + returnVector - oldPt;
    }

    void PostMoveWall(Vector3 newPt, bool adjustNeighbouringOpenings, Wall wallToDelete, bool deletedDraggedWall)        // Finish off
    {
        // Deletes the pending neighbour, then checks the joints.
        if (wallToDelete != null) Wall.DeleteWall(wallToDelete, deletedDraggedWall, false);
        Wall.CheckForBadJoints("PostMoveWall");
        // When the end slid along a neighbour, that neighbour's openings are shifted to keep their
        // world place. This uses the joint neighbour that is its wall's first WallVec and has
        // openings.
        if (adjustNeighbouringOpenings && startJoint.GetNumWallVecs() >= 2)      // Move the opening distances to compensate for the wall ends moving.
        {
            WallVec nextVec = nextInJoint, prevVec = prevInJoint;
            if (nextVec != null && nextVec.wall.openings.Count > 0 && nextVec == nextVec.wall.wallVecs[0])     AdjustOpeningDistance(newPt, nextVec);
            else if (prevVec != null && prevVec.wall.openings.Count > 0 && prevVec == prevVec.wall.wallVecs[0])  AdjustOpeningDistance(newPt, prevVec);
        }
    }

    void AdjustOpeningDistance(Vector3 newPt, WallVec wallVec)
    {
        // Distance the joint moved along wallVec, taken before startJoint is moved. For example, a
        // move of +0.3 along wallVec.dir gives -0.3, which keeps the openings fixed in the world.
        float dist = Vector3.Dot(startPt - newPt, wallVec.dir);
        for (int i = 0; i < wallVec.wall.openings.Count; i++)
        {
            Opening opening = wallVec.wall.openings[i];
            BaseObject parent = opening.GetBaseObject();
            if (UndoAction.isOpen && !parent.HasBit(BaseFlags.AddedToUndo))     UndoAction.Add(UndoType.ChangeOpening, parent.gameObject);
            opening.startDist += dist;                       opening.endDist += dist;    // Opening distances are relative to the wall containing them.
        }
    }

    /// <summary>
    /// Splits the wall at joint and reports the halves in this WallVec's direction. For side 0 the
    /// old wall holds firstPart; for side 1 the new wall does. Returns false when the wall could
    /// not be split, leaving firstPart as this.
    /// </summary>
    public bool Split(WallJoint joint, out WallVec firstPart, out WallVec secondPart)
    {
        firstPart = this;       secondPart = null;
        bool otherWallWasSmaller = this != wall.wallVecs[0];
        Wall oldWall = this.wall;
        Wall newWall = wall.Split(joint);
        if(newWall == null) return false;
        if(otherWallWasSmaller)
        {
            firstPart = newWall.wallVecs[1];
            secondPart = oldWall.wallVecs[1];
        }
        else 
        {
            firstPart = oldWall.wallVecs[0];
            secondPart = newWall.wallVecs[0];
        }
        return true;
    }

    // A span is a set of walls connected end on end, all in a straight line and aligned.
    public void         SetEndOfSpan(WallVec endOfSpan = null)
    {
        // Walks back from the span's end, stamping every member with the given end or, by default,
        // the current end.
        WallVec vec = EndOfSpan();
        if(endOfSpan == null) endOfSpan = vec;
        while(vec != null) {vec.endOfLockedSpan = endOfSpan; vec = vec.PrevInSpan();}
    }

    public void         UpdateLockedSpan()
    {
        // Stamps the span again after SetLockLength cleared it.
        if(endOfLockedSpan == null) SetEndOfSpan();
    }

    public float        GetPrivateLockedLength()                                            {return lockedSideLength;}

    /// <summary>
    /// The lock lives on the span's first WallVec.
    /// </summary>
    public float        GetLockedLength()                           {return StartOfSpan().lockedSideLength;}
    public void         SetLockLength(float lockedLength)
    {
        // Stores the value on this WallVec itself, clears the stamped end so it is set again, and
        // queues a lock test.
        lockedSideLength = lockedLength;       endOfLockedSpan = null;
        NeedLockTest();
    }

    public void         LockLength(float length = -1f)
    {
        if(wallSide == null) return;
        WallVec wallVec1 = StartOfSpan(), endVec = EndOfSpan();
		// When the other face's span covers exactly the same walls, its lock is removed, so only
		// one face is locked.
		if(wallVec1.otherWay == otherWay.EndOfSpan() && endVec.otherWay == otherWay.StartOfSpan())
            otherWay.UnlockLength(false);
        if (length < 0f)                                                                // If no length is supplied, lock to the current length.
        {
            // spanLength sums the built sides, so they are brought up to date first.
            Wall.UpdateAllFromWallVecs(false);
            length = wallVec1.spanLength;
        }
        wallVec1.lockedSideLength = length;
        SetEndOfSpan();
        wallVec1.NeedLockTest();
    }

    public void         UnlockLength(bool flagAsBroken = false)
    {
        // flagAsBroken sets LockBroke, so PerformLockTests reports the break once; the undo record
        // is added per locked member.
        for (WallVec vec = StartOfSpan(); vec != null; vec = vec.NextInSpan())
        {   // Delete old lock. 
            if (vec.lockedSideLength >= 0f && UndoAction.isOpen) UndoAction.Add(UndoType.UnlockWall, vec.wall.gameObject);

            vec.lockedSideLength = -1;   vec.endOfLockedSpan = null;
            if (flagAsBroken && !vec.HasBit(WallVecFlags.LockAlreadyBroken)) vec.SetBit(WallVecFlags.LockBroke);
            vec.ClearBit(WallVecFlags.LockAlreadyBroken);
        }
    }

    public bool IsLocked()                              {return  StartOfSpan().lockedSideLength >= 0f;}

    public bool         MatchesLockedLength()
    {
        // An unlocked face, or one without a built side, always matches.
        if (!IsLocked() || wallSide == null) return true;
        return Utils.AlmostEqual(GetLockedLength(), spanLength);
    }

    public static void FixOldLocks()
    {
        ArchRoom room = null;
        while ((room = CameraController.self.ForEachRoom(room, true)) != null)
        {
            WallVec vec = null;
            while ((vec = room.ForEachWallVec(vec)) != null)
            {
                // Removes locks on spans that hold more than one wall.
                if (vec.IsLocked() && vec.StartOfSpan() != vec.EndOfSpan()) vec.UnlockLength();
            }
        }
    }

    public bool IsStartConnected() {return prevInRoom != otherWay;}
    public bool IsEndConnected() {return nextInRoom != otherWay;}     // If a wall is in isolation, it is connected to its otherWay directly.

    /// <summary>
    /// Breadth-first flood over the joints reachable from joint without crossing stopJoint, moving
    /// each by offset (and stopJoint too when asked). Every wall touched is then merged back into
    /// the scene. Does nothing while undoing, and returns true either way.
    /// </summary>
    static bool PushConnectedJoints(Vector3 offset, WallJoint joint, WallJoint stopJoint, bool moveStopJoint)     // Offsets all joints connected to joint, not passing stopJoint.
    {
        if(UndoAction.isUndoing) return true;
        List<WallJoint>     foundJoints = new List<WallJoint>();
        if(moveStopJoint) stopJoint.SetPt(stopJoint.pt + offset);
        WallJoint testStartJoint = joint;        foundJoints.Add(joint);
        List <Wall>         walls = new List<Wall>();
        for (int passIndex = 0; passIndex < foundJoints.Count; passIndex ++)
        {
            joint = foundJoints[passIndex];
            joint.SetPt(joint.pt + offset);

            WallVec     vec = null;
            while ((vec = joint.ForEachWallVec(vec)) != null)
            {
                WallJoint   otherJoint = vec.GetOtherJoint(joint);
                // stopJoint is never queued, so walls beyond it stay put, and each joint is moved
                // once.
                if (otherJoint != stopJoint && !foundJoints.Contains(otherJoint)) foundJoints.Add(otherJoint);
                if (!walls.Contains(vec.wall)) walls.Add(vec.wall);
            }
        }
        Wall.PreMergeWalls(testStartJoint.storey);
        for (int i = 0; i < walls.Count; i++) 
            if (BaseObject.IsValid(walls[i]))  walls[i].MergeIntoScene();
        Wall.PostMergeWalls();
        return true;
    }

    bool PushConnectedWalls(Vector3 offset, WhichEnd whichEnd) {WallJoint joint = GetJoint(whichEnd), opp = GetOtherJoint(joint); return PushConnectedJoints(offset, joint, opp, false);}    // Push all connected walls, regardless of angles.

    // Same again, but moves this end too.
    bool PushConnectedWallsFromStart(Vector3 offset) {return PushConnectedJoints(offset, endJoint, startJoint, true);}

    /// <summary>
    /// For a straight neighbour with a lock, meeting at a right angle (or any angle with
    /// fixAngledWalls), computes how far to move this wall along its normal to restore the lock.
    /// That is the length error times |cos| between the neighbour and the normal, negated when side
    /// 1 moves, plus extraOffset divided by |cos|. Example: locked 3.0, current 2.8, perpendicular
    /// gives 0.2.
    /// </summary>
    public bool ShouldNeighbourLockBeFixed(WallVec neighbour, float extraOffset, out float finalOffset, out int whichSideToOffset, bool fixAngledWalls = false)
    {
        finalOffset = 0;        whichSideToOffset = 0;
        if(IsCurved() || neighbour == null || neighbour.IsCurved()) return false;
        if(neighbour.wall == wall) return false;
        if(IsParallel(neighbour) || !neighbour.IsLocked()) return false;

        Vector3 normal = GetNormalUncurved3D();
        if(!fixAngledWalls && !Utils.AlmostParallel(normal, neighbour.dir)) return false;

        // Which face moves depends on whether the neighbour heads along or against the normal, and
        // on whether it is next or previous round the room.
        if (neighbour == nextInRoom)         {if (Vector3.Dot(neighbour.dir, normal) < 0) whichSideToOffset = 1;}
        else                                 {if (Vector3.Dot(neighbour.dir, normal) > 0) whichSideToOffset = 1;}

        float vecDirDot;
        finalOffset = (neighbour.GetLockedLength() - neighbour.spanLength);
        vecDirDot = Mathf.Abs(Vector3.Dot(neighbour.dir, normal));
        finalOffset = finalOffset * vecDirDot;
        if (whichSideToOffset == 1) finalOffset = -finalOffset;         // Must happen last.
        finalOffset = finalOffset + extraOffset / vecDirDot;
        return true;
    }

    public bool WallsWouldChangeAngle(WhichEnd whichEnd, Wall ignoreWall = null)
    {   // Check if any other wallVec at the joint is not parallel, and it's not ignoreWall.
        // True when any other WallVec at the joint that is not on ignoreWall is not parallel to
        // this one.
        WallJoint joint = GetJoint(whichEnd);
        WallVec neighbour = null;
        while ((neighbour = joint.ForEachWallVec(neighbour)) != null)
        {
            if(neighbour == this || neighbour.wall == ignoreWall) continue;
            if(!Utils.AlmostParallel(neighbour.dir, dir)) return true;
        }
        return false;
    }

    /// <summary>
    /// Diagnostic output. It checks that the stable chord runs along stableSideDir and that the arc
    /// centre lies on the perpendicular through the chord midpoint.
    /// </summary>
    public void LogStableInfo(string title)
    {
        Utils.Log(title + ": " + ShortName() + " method " + curveMethod + ", sideArcH " + wall.sideArcHeight +
                  ", arcH " + arcHeight + ", arcC " + arcCentre.ToString("f3") + ", rad " + radius +
                  ", stable " + stableSidePt.ToString("f3") + ", " + stableSideEndPt.ToString("f3"));
        Vector3 chordMid = (stableSidePt + stableSideEndPt) / 2f;
        if (!Utils.AlmostParallel(stableSideEndPt - stableSidePt, wall.stableSideDir)) Utils.Log(" ERROR: stableSideDir wrong: " + wall.stableSideDir.ToString("f3"));
        if (!Utils.AlmostParallel(chordMid - arcCentre, Utils.Clock90(wall.stableSideDir))) Utils.Log(" ERROR: centre out of alignment");
        Utils.Log(" stabRad " + (stableSidePt - arcCentre).magnitude + ", " + (stableSideEndPt - arcCentre).magnitude + ", distCentToChord " + (chordMid - arcCentre).magnitude + ", centRad " + (startPt - arcCentre).magnitude + ", " + (endPt - arcCentre).magnitude);
    }

    // If "updateDir", the wall's stableSideDir is recalculated from the stable side points.
    public void SetStableSidePt(WhichEnd whichEnd, Vector3 pt, bool updateDir)
    {
        // Setting the end writes otherWay.stableSidePt through stableSideEndPt.
        if(whichEnd == WhichEnd.Start) stableSidePt = pt;
        else                           stableSideEndPt = pt;
        if(updateDir) wall.stableSideDir = (stableSideEndPt - stableSidePt).normalized;
    }

    // Moves the side end point of this wall to newEnd, keeping the neighbouring wall at the joint where possible.
    public bool SetSideEndPoint(Vector3 newEnd, WhichEnd whichEnd)
    {
        // Moves this side's end (or start) to newEnd while the neighbour wall adapts. It counts
        // the WallVecs and locked spans at the neighbour's far joint to choose what stays fixed:
        // t1's far end (SameSide), the other face's t2 (OtherSide), or the neighbour's joint
        // (Middle). It then aims the neighbour from the kept point towards newEnd, moves the
        // joints and updates the stable points of curved neighbours.
        Wall.UpdateAllFromWallVecs(false);

        WallVec sourceVec = this, nextVec = nextInRoom;
        if (whichEnd == WhichEnd.Start) {sourceVec = otherWay;       nextVec = prevInRoom.otherWay;}
        WallVec otherVec = nextVec.otherWay;
        WallVec cntVec = otherVec.nextInJoint;
        WallVec lockedVec = null;
        int     count = 1, numLocked = 0;
        for (; cntVec != otherVec; cntVec = cntVec.nextInJoint)
        {   
            if (cntVec.IsLocked()) {lockedVec = cntVec;  numLocked++;}
            if (cntVec.otherWay.IsLocked()) {lockedVec = cntVec.otherWay;  numLocked++;}
            count++;
        }
        WallVec t1 = nextVec.nextInRoom;
        WallVec t2 = nextVec.otherWay.prevInRoom;        if (whichEnd == WhichEnd.Start) Utils.Swap(ref t1, ref t2);
        // A tee whose other two walls are in line counts as a plain corner.
        if (count == 3 && Utils.AlmostParallel(t1.dir, t2.dir)) count = 2;
        KeepWhich keepWhich;
        // Several locks, or three or more unlocked walls, keep the neighbour's joint. Otherwise t1
        // is kept when it is locked or nothing is locked, and t2 when it is the locked one.
        if (numLocked > 1) keepWhich = KeepWhich.Middle;
        else if (numLocked == 0 && count > 2) keepWhich = KeepWhich.Middle;
        else
        {
            if ((count > 1) && (numLocked == 0 || lockedVec == t1))
            {
                lockedVec = t1;
                keepWhich = KeepWhich.SameSide;
            }
            else if(lockedVec == t2) keepWhich = KeepWhich.OtherSide;
            else                         keepWhich = KeepWhich.Middle;
        }

        Vector3 keepPt;
        float offset;
        WhichEnd otherWhichEnd = WallSide.OtherEnd(whichEnd);
        if (keepWhich == KeepWhich.SameSide)
        {
            keepPt = t1.wallSide.GetEndpoint(otherWhichEnd);
            offset = 0f;
            // A locked t1 that is part of a longer span loses the lock. Otherwise the kept point
            // is shifted by the lock error so the locked length is restored.
            if(t1.IsLocked())
            {
                if(t1.NextInSpan(otherWhichEnd) != null) t1.UnlockLength(true);
                else {Vector3 dir = t1.dir; if(otherWhichEnd == WhichEnd.Start) dir = -dir; keepPt += (t1.GetLockedLength() - t1.spanLength) * dir;}
            }
        }
        else if(keepWhich == KeepWhich.OtherSide)
        {
            keepPt = t2.wallSide.GetEndpoint(whichEnd);
            offset = nextVec.wall.thickness;
            if(t2.IsLocked())
            {
                if(t2.NextInSpan(whichEnd) != null) t2.UnlockLength(true);
                else {Vector3 dir = t2.dir; if(whichEnd == WhichEnd.Start) dir = -dir; keepPt += (t2.GetLockedLength() - t2.spanLength) * dir;}
            }
        }
        else
        {
            keepPt = nextVec.endPt;
            offset = nextVec.wall.thickness / 2f;
        }
        Vector3 movePt = newEnd - keepPt;     float moveLen = movePt.magnitude;          // Get distance to move.
        if (keepWhich != KeepWhich.SameSide)
        {   // Rotate movePt to allow for the offset from the kept point.
            // Rotates the move direction by asin(offset / moveLen), because the neighbour's face
            // lies offset from the kept point. For example, 0.1 over 2.0 is about 2.87°.
            float angle = Utils.RadToDeg(Mathf.Asin(offset / moveLen));       if(whichEnd == WhichEnd.Start) angle = -angle;
            movePt = Quaternion.Euler(0, angle, 0) * movePt;
        }
        movePt /= moveLen;        // Normalise.

        Vector3        nextVecEndPt = nextVec.endPt, nextEndPt = nextVecEndPt;
        if(keepWhich != KeepWhich.Middle && lockedVec != null)
        {
            Vector3 movePerp = Utils.Clock90(movePt);       if(whichEnd == WhichEnd.Start) movePerp = -movePerp;
            nextVecEndPt = newEnd + nextVec.wall.thickness/2f * movePerp;
            // With a locked wall kept, the neighbour's far joint goes to where its new line meets
            // the locked wall's line. If the lines do not meet, nothing is changed and false is
            // returned.
            if(!Utils.IsectRaysXZ(out nextEndPt, lockedVec.offsetStartPt, lockedVec.dir, nextVecEndPt, movePt)) return false;
        }

        Vector3 isectPt;
        Vector3 oldEnd = wallSide.GetEndpoint(otherWhichEnd), dirToNew = (newEnd - oldEnd).normalized, normToNew = Utils.CounterClock90(dirToNew);
        if(whichEnd == WhichEnd.Start) normToNew = -normToNew;
        // Start of this wall's new centreline, half a thickness in from the opposite end of the
        // side.
        Vector3 nextStartPt = oldEnd + normToNew * wall.thickness/2f;
        if(!Utils.IsectRaysXZ(out isectPt, nextStartPt, dirToNew, nextVecEndPt, movePt))
            isectPt = newEnd + normToNew * wall.thickness/2f;

        // Stable curve sides are locked until late update while the joints move.
        Wall.LockStableCurveSides(LockStableSide.UntilLateUpdate);
        // If the direction changes, the near joint slides along the paired wall's line so that
        // wall keeps its direction.
        if (!Utils.AlmostEqual(dirToNew, sourceVec.dir))
        {
            Vector3 newJointPos;
            WallVec pairedVec = whichEnd == WhichEnd.End ? prevInRoom : nextInRoom;
            Vector3 pairedDir = pairedVec.dir;
            if (Utils.IsectRaysXZ(out newJointPos, nextStartPt, dirToNew, sourceVec.offsetStartPt, pairedDir))
            {
                sourceVec.startJoint.SetPt(newJointPos);
                if (pairedVec.IsCurved() && pairedVec.isStableSide) {pairedVec.SetStableSidePt(whichEnd, wallSide.GetEndpoint(otherWhichEnd), true); pairedVec.wall.NeedCurveUpdate();}
            }
        }
        if(nextEndPt != nextVecEndPt) nextVec.endJoint.SetPt(nextEndPt);
        sourceVec.endJoint.SetPt(isectPt);
        var otherOtherVec = whichEnd == WhichEnd.End ? nextInRoom : prevInRoom;
        if (otherOtherVec.IsCurved() && otherOtherVec.isStableSide) {otherOtherVec.SetStableSidePt(otherWhichEnd, newEnd, true); otherOtherVec.wall.NeedCurveUpdate();}
        return true;
    }

    /// <summary>
    /// Older length-setting path. Middle splits the change between both ends: the start goes to the
    /// average of the old and new lengths, then the end to the full length, so 4 → 5 sets 4.5 then
    /// 5. Otherwise it tries, in turn: moving the next non-parallel wall, pushing everything
    /// connected inside a closed room, pushing from an isolated neighbour, extending along a
    /// parallel neighbour, then SetSideEndPoint.
    /// </summary>
    private bool SetSideLengthPrivate(float length, WhichEnd whichEnd, int options = DefaultSetLengthOptions)
    {
        if(wallSide == null) return false;
        if(IsCurved()) return false;           // No setLength option for curved walls.
        bool keepAlignmentAndSpans = Utils.HasBit(options, JustMoveNeighbourWall);
        bool keepFullSpan = Utils.HasBit(options, MoveNeighbourWallIfSafe);
        Wall.UpdateAllFromWallVecs(false);          // startPt and endPt may be stale.
        float currentLength = spanLength;
        if (whichEnd == WhichEnd.Middle)
        {
            bool done = SetSideLengthPrivate((currentLength + length) / 2f, WhichEnd.Start, options);
            done = SetSideLengthPrivate(length, WhichEnd.End, options) & done;
            return done;
        }
        float addLength = length - currentLength;
        // Growing at the start moves that end backwards along dir, so the sign flips.
        if(whichEnd == WhichEnd.Start) addLength = -addLength;

        WallVec endOfSpan = EndOfSpan(whichEnd);
        if (keepAlignmentAndSpans | keepFullSpan)
        {   // Move the neighbouring wall instead.
            WallVec resizedVec = endOfSpan.NextInRoom(whichEnd, 0);
            // If the next wall on this face is in line, the other face's next wall is tried, and
            // none is moved when that is in line too.
            if (resizedVec.wall != wall && Utils.AlmostParallel(dir, resizedVec.dir))
            {
                resizedVec = endOfSpan.NextInRoom(whichEnd, 1);
                if (resizedVec.wall != wall && Utils.AlmostParallel(dir, resizedVec.dir)) resizedVec = null;
            }
            if ((resizedVec != null & keepFullSpan) && !resizedVec.wall.SafeToMoveWall(endOfSpan.GetJoint(whichEnd))) resizedVec = null;
            if (resizedVec != null)
            {
                Vector3 origPt = resizedVec.wall.midpoint, movedPt;
                movedPt = origPt + dir * addLength;
                resizedVec.wall.MoveWall(movedPt, origPt, 0.001f, false);
                return true;
            }
        }
        if (room == otherWay.room)            // Room is closed.
        {
            Vector3 vec = addLength * dir;
            // Pushes every joint reachable from the span end without crossing its other end.
            return endOfSpan.PushConnectedWalls(vec, whichEnd);
        }

        Vector3 jointPt = endOfSpan.wallSide.end;
        WallVec pairJointVec = endOfSpan, otherJointVec = pairJointVec.NextInRoom(whichEnd, 0);
        if(whichEnd == WhichEnd.Start) {jointPt = endOfSpan.wallSide.start; pairJointVec = pairJointVec.otherWay; otherJointVec = otherJointVec.otherWay;}

        // The neighbour has the same room on both faces, so everything beyond it is pushed.
        if (otherJointVec.room == otherJointVec.otherWay.room)
        {
            return otherJointVec.PushConnectedWallsFromStart(addLength * dir);
        }
        if (Utils.AlmostParallel(dir, otherJointVec.dir))
        {
            Vector3 newPt = pairJointVec.endPt + addLength * dir;
            pairJointVec.endJoint.SetPt(newPt);
            return true;
        }
        // A three-way joint whose other two walls are in line and share a room on both faces is
        // pushed the same way.
        if (pairJointVec.endJoint.GetNumWallVecs() == 3 && Utils.AlmostParallel(otherJointVec.prevInJoint.dir, otherJointVec.nextInJoint.dir) && otherJointVec.room == otherJointVec.otherWay.room)
        {
            return otherJointVec.PushConnectedWallsFromStart(dir * addLength);
        }
        Vector3 newEnd = jointPt + addLength * dir;
        return endOfSpan.SetSideEndPoint(newEnd, whichEnd);
    }

    public bool SetSideLength(float length, WhichEnd whichEnd, int options = DefaultSetLengthOptions)
    {
        // The new length is locked first, so the spread satisfies it.
        if(Utils.HasBit(options, AutoLock)) LockLength(length);
        bool done = JointNode.SpreadToFixLocks("SetSideLength " + length + ": " + ShortName(), this, whichEnd);
        // The old path runs only when the spread fails and fallbackOldLocking is on.
        if (!done && CameraController.self.fallbackOldLocking)
                      done = SetSideLengthPrivate(length, whichEnd, options);       // Fallback to the old system.
        return done;
    }

    private bool SetRiseOrRunPrivate(float length, RiseOrRun riseOrRun, WhichEnd whichEnd)
    {
        if(wallSide == null) return false;
        if(IsCurved()) return false;           // No rise or run mode for curved walls.
        // Index 0 is x and 2 is z. Run sets the x extent and Rise the z extent, keeping the other
        // coordinate.
        int     idxAlignedA = 0, idxAlignedB = 2;       // Axis index A receives the new length.
        if (riseOrRun == RiseOrRun.Rise)
            Utils.Swap(ref idxAlignedA, ref idxAlignedB);

        Wall.UpdateAllFromWallVecs(false);
        Vector3 startLoc = wallSide.start, endLoc = wallSide.end;
        // Signs of the direction components, with near-zero values as 0. For example, (0.6, 0,
        // -0.8) gives (1, 0, -1). A wall lying along an axis is rejected.
        Vector3 thisDirAligned = new Vector3(Utils.Sign(dir.x, 0.001f), 0, Utils.Sign(dir.z, 0.001f));
        if (thisDirAligned.x == 0 || thisDirAligned.z == 0)  return false;
        // Example: run 3 from a start x of 1, heading +x, puts the end at x 4.
        endLoc[idxAlignedA] = startLoc[idxAlignedA] + length * thisDirAligned[idxAlignedA];
        Vector3 lineDir = (endLoc - startLoc);
        float lineLength = lineDir.magnitude;
        lineDir /= lineLength;
        
        WhichEnd        otherWhichEnd = WallSide.OtherEnd(whichEnd);
        Vector3         horizontalNormal = Utils.CounterClock90(lineDir);
        WallVec         neighbourVec = prevInRoom;
        Vector3         neighbourNormal = Utils.CounterClock90(neighbourVec.dir);
        Vector3         checkPt = startLoc + wall.thickness/2f * horizontalNormal, checkToThis = startLoc + neighbourVec.wall.thickness/2f * neighbourNormal;
        Vector3         startOffset;
        // The new face line's start is where it meets the previous wall's face, or the offset
        // point itself when there is none.
        if(neighbourVec.wall == wall || !Utils.IsectRaysXZ(out startOffset, checkPt, lineDir, checkToThis, neighbourVec.dir)) startOffset = checkPt;
        
        neighbourVec = nextInRoom;                                                                  // As above, but at the end.
        neighbourNormal = Utils.CounterClock90(neighbourVec.dir);
        checkPt = endLoc + wall.thickness/2f * horizontalNormal;
        checkToThis = endLoc + neighbourVec.wall.thickness/2f * neighbourNormal;
        Vector3 endOffset;
        if(neighbourVec.wall == wall || !Utils.IsectRaysXZ(out endOffset, checkPt, lineDir, checkToThis, neighbourVec.dir)) endOffset = checkPt;

        // How far the new face-to-face span differs from the current joint chord, which is the
        // joint shift needed.
        Vector3 setPtOffsetBy = endOffset - startOffset - (endPt - startPt);

        Vector3 offsetForEnd = Vector3.zero, offsetForStart = Vector3.zero;
        // The shift goes to the end, the start (reversed), or half to each.
        if (whichEnd == WhichEnd.End) {offsetForEnd = setPtOffsetBy;}
        else if (whichEnd == WhichEnd.Start) {offsetForStart = -setPtOffsetBy;}
        else                         {offsetForStart = -setPtOffsetBy/2f; offsetForEnd = setPtOffsetBy/2f;}
        
        otherWay.UnlockLength(false);
        bool wasLocked = IsLocked();    // Before unlocking, remember whether the wall was locked.

        UnlockLength(false);
        if (JointNode.SpreadToFixLocks("RiseOrRun: " + ShortName(), startJoint, endJoint, offsetForStart, offsetForEnd))
        {
            if (wasLocked || !Utils.AlmostZero(length, 0.001f)) LockLength(lineLength);     // Don't lock a length of 0.
            Wall.UpdateAllFromWallVecs(false);
            wall.UpdateStableSidePoints();
            ConsiderMergingOrFixLocks(true, true);
            otherWay.ConsiderMergingOrFixLocks(true, true);
            return true;
        }
        // The older path runs only when the spread fails and fallbackOldLocking is on.
        if (!CameraController.self.fallbackOldLocking) return false;

        startLoc = wallSide.start;
        endLoc = wallSide.end;
        // Middle splits the change between both ends, as in SetSideLengthPrivate.
        if (whichEnd == WhichEnd.Middle) {float distToMove = Mathf.Abs(endLoc[idxAlignedA] - startLoc[idxAlignedA]);
                                          bool done = SetRiseOrRunPrivate((distToMove + length) / 2f, riseOrRun, WhichEnd.Start);
                                          done = SetRiseOrRunPrivate(length, riseOrRun, WhichEnd.End) & done;
                                          return done;}
        Vector3 stationaryPt, keepingPt;
        if (whichEnd == WhichEnd.Start) {startLoc[idxAlignedA] = endLoc[idxAlignedA] - length * thisDirAligned[idxAlignedA];  stationaryPt = startLoc;    keepingPt = endLoc;}
        else                            {endLoc[idxAlignedA] =   startLoc[idxAlignedA] + length * thisDirAligned[idxAlignedA];     stationaryPt = endLoc;   keepingPt = startLoc;}
        
        // A wall with the same room on both faces pushes its connected walls. Otherwise the side
        // end point is moved directly.
        if (room == otherWay.room)
        {
            checkPt = stationaryPt + wall.thickness/2f * horizontalNormal;
            WallVec nextNeighbour = nextInRoom, prevNeighbour = prevInRoom;
            if (whichEnd == WhichEnd.Start) Utils.Swap(ref nextNeighbour, ref prevNeighbour);
            Vector3 neighbourSidePt = stationaryPt - nextNeighbour.wall.thickness/2f * nextNeighbour.GetNormalUncurved3D();
            Vector3 sideIsectPt;
            if(nextNeighbour.wall == wall || !Utils.IsectRaysXZ(out sideIsectPt, checkPt, lineDir, neighbourSidePt, nextNeighbour.dir)) sideIsectPt = checkPt;
            setPtOffsetBy = sideIsectPt - GetOffsetEndpoint(whichEnd);
            neighbourSidePt = keepingPt - prevNeighbour.wall.thickness/2f * prevNeighbour.GetNormalUncurved3D();
            if(prevNeighbour.wall == wall || !Utils.IsectRaysXZ(out sideIsectPt, checkPt, lineDir, neighbourSidePt, prevNeighbour.dir)) sideIsectPt = keepingPt + wall.thickness/2f * horizontalNormal;
            setPtOffsetBy -= sideIsectPt - GetOffsetEndpoint(otherWhichEnd);
            if (!PushConnectedWalls(setPtOffsetBy, whichEnd)) return false;
        }
        else if (!SetSideEndPoint(stationaryPt, whichEnd)) return false;
        
        if (wasLocked || !Utils.AlmostZero(length, 0.001f))
        LockLength((endLoc - startLoc).magnitude);
        ConsiderMergingOrFixLocks(true, true);
        otherWay.ConsiderMergingOrFixLocks(true, true);
        return true;
    }

    public bool SetRiseOrRun(float length, RiseOrRun riseOrRun, WhichEnd whichEnd)
    {
        if(wallSide == null) return false;
        if(IsCurved()) return false;
        // One undo record covers the whole rise or run change, including the recursive halves.
        UndoAction.Add(UndoType.WallRiseOrRun, wall.gameObject);
        return SetRiseOrRunPrivate(length, riseOrRun, whichEnd);
    }

    public bool CanAdjustEnd(bool lockedIsOK)
    {
        // Adjustable when at most three WallVecs meet at the end (three only if the other two are
        // in line) and at most one locked span is there, or none when locked ones are not
        // acceptable.
        int     numJoints = endJoint.GetNumWallVecs();
        if (numJoints > 3) return false;
        if (numJoints == 3 && !Utils.AlmostParallel(nextInRoom.dir, otherWay.prevInRoom.dir)) return false;
        int     numLocked = 0;
        for (WallVec vec = nextInRoom; vec != otherWay; vec = vec.nextInJoint)
        {
            if (vec.IsLocked()) numLocked++;
            if (vec.otherWay.IsLocked()) numLocked++;
        }
        if (numLocked > 1) return false;
        if(!lockedIsOK && numLocked > 0) return false;
        return true;
    }

    public bool CanAdjustStart(bool lockedIsOK) {return otherWay.CanAdjustEnd(lockedIsOK);}
    public KeepWhich KeepWhichAtStart()
    {
        // Keeps the previous wall when it is locked, the other face's neighbour when that is
        // locked, and the middle otherwise.
        if (!CanAdjustStart(true)) return KeepWhich.Middle;
        if (prevInRoom.IsLocked())          return KeepWhich.SameSide;
        if (otherWay.nextInRoom.IsLocked()) return KeepWhich.OtherSide;
        return KeepWhich.Middle;
    }

    public bool AdjustEndToKeepAngle(Vector3 keepDir)
    {
        Wall.UpdateAllFromWallVecs(false);
        // keepDir is turned to run the same way as the wall.
        if (Vector3.Dot(keepDir, dir) < 0) keepDir = -keepDir;
        Vector3 leftDir = Utils.CounterClock90(keepDir);
        // Moves the end joint sideways by the offset between the ends measured across keepDir, so
        // the wall ends up parallel to it. For example, keepDir +X with ends at z 0 and z 0.3
        // moves the end by -0.3 in z.
        Vector3 compensateOffset = Vector3.Dot(offsetStartPt - offsetEndPt, leftDir) * leftDir;
        return JointNode.SpreadToFixLocks("AdjustEndToKeepAngle: " + ShortName(), startJoint, endJoint, Vector3.zero, compensateOffset,
                                          SpreadFlags.ChangingAngleMask, this, 0f, 0f);
    }

    /// <summary>
    /// Heights are stored per wall end. Side 0's start is the wall's start, and side 1's start is
    /// the wall's end.
    /// </summary>
    public float GetHeight(WhichEnd whichEnd) {return (whichEnd == WhichEnd.Start) == (sideIndex == 0) ? wall.startHeight : wall.endHeight;}
    // Only updates from this wall end.
    public void SetHeight(WhichEnd whichEnd, float height, bool adjustStoreyHeight = false, bool updateUndo = false) {if((whichEnd == WhichEnd.Start) == (sideIndex == 0)) wall.SetStartHeight(height, adjustStoreyHeight, updateUndo); else wall.SetEndHeight(height, adjustStoreyHeight, updateUndo);}

    public WallVec FindPrevManualCeilingReacher()
    {
        WallVec spurReacher = null;
        for (WallVec bestVec = prevInJoint; bestVec != null && bestVec != this; bestVec = bestVec.prevInJoint)
        {
            if (bestVec.wall.autoReachCeiling) continue;
            if (bestVec.wall.reachesCeiling) return bestVec;
            else if (spurReacher == null) spurReacher = bestVec;
        }
        return spurReacher;
    }
    public WallVec FindNextManualCeilingReacher()       // As above.
    {
        WallVec spurReacher = null;
        for (WallVec bestVec = nextInJoint; bestVec != null && bestVec != this; bestVec = bestVec.nextInJoint)
        {
            if (bestVec.wall.autoReachCeiling) continue;
            if (bestVec.wall.reachesCeiling) return bestVec;
            else if (spurReacher == null) spurReacher = bestVec;
        }
        return spurReacher;
    }

    public WallVec FindPrevStepUp()
    {
        float currentHeight = GetHeight(WhichEnd.Start);
        for (WallVec bestVec = prevInJoint; bestVec != null && bestVec != this; bestVec = bestVec.prevInJoint)
        {
            if (bestVec.GetHeight(WhichEnd.Start) > currentHeight + 0.001f) return bestVec;
        }
        return null;
    }
    public WallVec FindNextStepUp()
    {
        float currentHeight = GetHeight(WhichEnd.Start);
        for (WallVec bestVec = nextInJoint; bestVec != null && bestVec != this; bestVec = bestVec.nextInJoint)
        {
            if (bestVec.GetHeight(WhichEnd.Start) > currentHeight + 0.001f) return bestVec;
        }
        return null;
    }

    // ICurveUser.
    public Vector3 GetCurveStart   () {return offsetStartPt;}
    /// <summary>
    /// The curve's chord uses the offset points, so alignment offsets move the curve as well.
    /// </summary>
    public Vector3 GetCurveEnd     () {return offsetEndPt;}
    public Vector3 GetChordDirection(){return dir;}
    public string  GetCurveName    () {return Name();}


    /// <summary>
    /// Writes the side index, the start point, the offset, this WallVec's own locked length, the
    /// lock mask, the flags when enabled, the mouldings, the materials and the area group ids. Read
    /// must consume the same fields in the same order.
    /// </summary>
    public void Write(ApexFormat io, short ioFlags = ApexFormat.isCreating)
	{
        io.WriteToken(Token.WallVec, ioFlags);
        io.WriteByte((byte)sideIndex);
        // Only start points are stored; on load, joints are rebuilt by finding or creating one at
        // each point.
        io.WriteVector3(startPt, true);
        io.WriteFloat(alignmentOffset);
        io.WriteFloat(GetPrivateLockedLength());
        io.WriteInt((int)lockMask);
        
        if (io.saveAndLoadInteriorFlags) {io.WriteInt(flags);}
        io.WriteSkirting(skirting);
        io.WriteSkirting(cornice);

        io.Write(ref materialRefs);
        AreaMesh areaMesh = wallSide != null ? wallSide.areaMesh : null;
        AreaMesh.WriteGroupIDs(io, areaMesh);
    }

    /// <summary>
    /// Reads into the WallVec already created for io.wall at the stored index. The joint is found
    /// by position or created, so walls meeting at a point share it. Files before version 12 carry
    /// radius and winding per WallVec, and the lock mask appears from version 18. Of the saved
    /// flags, only WasInterior is restored.
    /// </summary>
    public static WallVec Read(ApexFormat io, short ioFlags = ApexFormat.isCreating)
    {
        if(io.wall == null) {Utils.LogError("WallVec.Read(): not called within a Token.CurrentWall group"); return null;}
        int index = io.ReadByte();              // WallVec index.
        WallVec vec = io.wall.wallVecs[index];
        Vector3 pt = io.ReadVector3("WallVec.startPt", true, true) + io.readOffset;
        WallJoint   joint = WallJoint.Find(io.storey, pt);      // The file gives only the start point of each WallVec.
        if(joint == null) joint = new WallJoint(pt, io.storey);      // Create a new one.
        // A WallVec already on a different joint is detached first, so it is never on two joint
        // rings.
        if(vec.startJoint != joint)
        {
            if (vec.startJoint != null) vec.RemoveFromJoint();
            joint.AddWall(vec, UpdateOptions.Now);
        }
        joint.NeedUpdate();
    
        vec.alignmentOffset = io.ReadFloat("alignmentOffset");
        // The direction is recomputed from the joints and the offset just read.
        vec.UpdateDirection();
        vec.SetLockLength(io.ReadFloat("lockedSideLength"));
        if(io.version < 12)
        {
            vec.radius = io.ReadFloat("radius");
            vec.arcClockwise = io.ReadBool("arcClockwise");
        }
        if(io.version >= 18) vec.lockMask = (LockMask)io.ReadInt("LockMask");
        if(io.saveAndLoadInteriorFlags && Utils.HasBit(io.ReadInt("InteriorFlags"), (int)WallVecFlags.WasInterior)) vec.SetBit(WallVecFlags.WasInterior);

        io.ReadSkirting(vec.skirting);
        io.ReadSkirting(vec.cornice);

        io.Read(ref vec.materialRefs, false);
        // Applies the loaded materials at once; a wall side not yet built receives its material
        // later in SetWallSide.
        vec.ApplyAllMaterials();

        if (index > 0)      // Both wallVecs of a wall hold the same curve data, so the second one triggers the curve update.
        {
            vec.curveMethod = DefineCurveUsing.ArcHeight;           // Convert.
            vec.wall.NeedUpdateCurveFromWallVec();
            if (io.debug > ApexDebugLevel.None) io.Log("  -> " + vec.wall.description);
        }

        // Area group ids are read only from versions CanLoadV1 accepts, and handed on for
        // assignment.
        if(AREA_VERSIONS.CanLoadV1(io.version))
            MainSystem.areaGroups.RequestWallVecAssign(vec, AreaMesh.ReadGroupIDs(io));
        return vec;
    }
}
