/*
 * Manages each placed object in a storey-based building scene, such as kitchen benches, columns,
 * beams and stairs, covering placement, snapping, collision filtering, hole cutting and save/load.
 * Each object joins a doubly linked list on its storey, and OnMoved walks that list to build snap
 * guides and dimension lines against objects of the same type. While an object is handled,
 * FixedUpdate resets collision state on the shared CameraController and the collision callbacks
 * refill it. Each contact is classified as blocking, as a wall-side hit or as a snapping
 * candidate. Snap, geometry and skirting work is deferred: request methods set an ObjectFlags bit
 * and join a static queue that UpdateAllSnaps, UpdateAllGeometry and UpdateAllSkirting drain.
 * PickUp and PutDown are called in pairs around reparenting, and Write and Read emit and consume
 * fields in the same order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Photon;

/// <summary>
/// Holds per-instance placement and snapping state plus copies of the shared type settings made by
/// InheritFrom; several queries prefer the SharedObjectInfo from GetSharedInfo over these copies
/// when one exists.
/// </summary>
public class ObjectInfo : BaseObject, ISelectionObject
{
	// how much can we rotate the object (beyond 90 degrees) so that it is considered
	// to have snapped to a wall
	public const float snapAngleTolerance = 10;
	/// <summary>
	/// Default snap step for SnapAngle and the modulus used by IsAtSnappedAngle, so rotations snap
	/// to quarter turns.
	/// </summary>
	public const float snapAngleStep = 90;
	public const float snapArcAngleStep = 45;

	public PlaceOn placement = PlaceOn.Floor;
	public int snapSides = (int)SnapSides.Front;         // bit mask of snappable sides; use Utils.HasBit(), Utils.ClearBits(), Utils.SetBits()
	/// <summary>
	/// Copied by InheritFrom; CanParentOtherObjects reads the shared info's categories rather than
	/// this array.
	/// </summary>
	public string[] categories;
	public string[] canSitOn;
	public ScaleType scaleType = ScaleType.Free;
	public Vector3 dimensions = Vector3.one;
	public VariantInfo[] variants;
	/// <summary>
	/// -1 means no variant chosen. Init sets it to 0 when the shared info lists more than one
	/// variant, ApplyVariant ignores negative indices, and Write/Read store it as an int.
	/// </summary>
	public int currentVariant = -1;
	public bool ignoreMouldings = false;
	/// <summary>
	/// Parallel to objectsWhoAcceptHoles: entry i holds the uncut mesh of surface i while holes are
	/// cut into it, and null while the surface shows its original mesh; HasHoles is true when any
	/// entry is non-null.
	/// </summary>
	[HideInInspector]
	public List<Mesh> originalMeshes = new List<Mesh>();
	/// <summary>
	/// Marked serializable so Unity can store the hole outlines on the component.
	/// </summary>
	[Serializable]
	public class Hole
	{
		/// <summary>
		/// Hole outline in this object's local space; UpdateHoles transforms the first four points
		/// by index, so each hole needs at least four.
		/// </summary>
		public Vector3[] hole;
	};
	public bool usePrefabHeight = false;
	/// <summary>
	/// A non-empty array makes CutsHoles true (unless isPlaceHolder), so this object cuts into the
	/// surfaces of a parent whose UpdateHoles collects it.
	/// </summary>
	public Hole[] holes;
	/// <summary>
	/// Surfaces that receive holes, captured once in Start and only for kitchen benches;
	/// originalMeshes gets a null slot per entry so both lists share indices.
	/// </summary>
	private List<GameObject> objectsWhoAcceptHoles = new List<GameObject>();

	/// <summary>
	/// Type identifier copied by InheritFrom and written first after the object header; IsSameType
	/// treats equal values as the same type.
	/// </summary>
	public int uniqueId = -1;

	public Storey storey                    { get; private set; }       // which storey this object is parented to
	[NonSerialized]
	public ObjectInfo nextInStorey;                                     // next object on this storey (null if last one)
	[NonSerialized]
	public ObjectInfo prevInStorey;                                     // prev object on this storey (null if first one)

	/// <summary>
	/// Created lazily by OnMoved(ref Vector3, float) and released by DestroyDimensionLines; null
	/// while no lines exist.
	/// </summary>
	[NonSerialized]
	public Dimension3D dimensionLines;

	[HideInInspector]
	public WallSideRef parentWallRef;                                   // can be null
	public float wallDistance               { get; private set; }       // distance of centre of this object from start of wall, in m
	[HideInInspector]
	public WallSideRef snappedWallRef;                                  // wall this object is snapped to; can be null if not snapped
	[HideInInspector]
	public WallSideRef snappedWallRef2;                                 // optional wall this object is snapped to (if snapSides is one of BackLeft, BackRight)
	[HideInInspector]
	public WallSideRef snappedWallRef3;                                 // optional wall this object is snapped to (if snapSides is one of BackLeft, BackRight)
	/// <summary>
	/// The three ref objects are created in the constructor and never replaced, so these getters
	/// can always call Get; an unsnapped slot reads back as null.
	/// </summary>
	public WallSide snappedWall             {
		get { return snappedWallRef.Get(); }
		private set { snappedWallRef.Set(value); }
	}
	public WallSide snappedWall2            {
		get { return snappedWallRef2.Get(); }
		private set { snappedWallRef2.Set(value); }
	}
	public WallSide snappedWall3            {
		get { return snappedWallRef3.Get(); }
		private set { snappedWallRef3.Set(value); }
	}
	[HideInInspector]
	public bool isPlaceHolder = false;                                  // prevents holes, snapping, etc
	/// <summary>
	/// Built in Init only when the snap mask passes the HasAnyBit test there. When it is null,
	/// object-to-object snapping, curve lookups and connection queries return early with false or
	/// null.
	/// </summary>
	[HideInInspector]
	public SnapShape snapShape;
	/// <summary>
	/// Also carries transient bits such as IsPickedUp, NeedSnap, NeedGeometry and NeedSkirting; the
	/// Need bits pair with the static queues so an object is queued at most once.
	/// </summary>
	public ObjectFlags flags = 0;                                       // see ObjectFlags enum
	/// <summary>
	/// One bit per user-locked property. GetLockBit maps an ApplyType to the bit for this object's
	/// kind, and the whole mask is saved as an int.
	/// </summary>
	[Flags]
	public enum LockMask
	{
		None               = 0,
		Variant            = 1 << 0,
		TopMaterial        = 1 << 1,
		FrontMaterial      = 1 << 2,
		SideMaterial       = 1 << 3,
		TopLipShape        = 1 << 4,
		StairSupportType   = 1 << 5,
		StairBeneathType   = 1 << 6,
		NumSteps           = 1 << 7
	}
	private LockMask lockMask = LockMask.None;
	/// <summary>
	/// Created on first use of relatedRoom and then reused.
	/// </summary>
	private PlaceObjectRooms _relatedRooms;

	public SceneElement element {
		// Looked up from SceneTrackers on every access; Init registers the object with
		// SceneTrackers.CreateObject.
		get { return SceneTrackers.GetObject(this); }
	}

	/// <summary>
	/// Creates the wall references before anything can read them, because the snappedWall
	/// properties and description call Get on them without null checks.
	/// </summary>
	public ObjectInfo()
	{
		parentWallRef = new WallSideRef(null, SideRefType.Side);
		snappedWallRef = new WallSideRef(null, SideRefType.Side);
		snappedWallRef2 = new WallSideRef(null, SideRefType.Side);
		snappedWallRef3 = new WallSideRef(null, SideRefType.Side);
		wallDistance = 0.0f;
	}
	
	/// <summary>
	/// Runs once when Unity starts the component. For kitchen benches it records the surfaces that
	/// holes are cut into and adds a matching null entry to originalMeshes, so UpdateHoles and
	/// RemoveHoles can index both lists together.
	/// </summary>
	void Start()
	{
		if(GetKitchenBench()!=null)
		{
			for(int i = 0;i<GetObjectsToReceiveHoles().Count;i++)
			{
				objectsWhoAcceptHoles.Add(GetObjectsToReceiveHoles()[i]);
				originalMeshes.Add(null);
			}
		}
	}

	/// <summary>
	/// Runs once the object is placed. It links the object into its storey list, picks the snap
	/// mask, builds the SnapShape from the collider box or dimensions, and registers the object for
	/// 2D and scene tracking. Ceiling fixtures then take the camera's show setting.
	/// </summary>
	public void Init()
	{
		AddToStoreyList();

		var sharedInfo = GetSharedInfo();

		// The shared type's mask overrides this instance's field whenever shared info exists.
		int snap = snapSides;
		if(sharedInfo != null)
		{
			snap = sharedInfo.snapSides;
			if(HasVariants() && currentVariant < 0)
			{
				currentVariant = 0;
			}
		}

		// Only masks sharing a bit with this fixed mask get a SnapShape; all others keep snapShape
		// null.
		if(Utils.HasAnyBit(snap, 4080))
		{
			// Scaling is applied to the child tagged ScaleNode when there is one, so the box is
			// measured relative to it.
			var scaleNode = Utils.FindChildWithTag(gameObject, "ScaleNode");
			if(scaleNode == null)
			{
				scaleNode = gameObject;
			}
			Vector3 min, max;
			// Without a collider box the rectangle comes from dimensions, centred in x and z and
			// standing on y = 0: dimensions (2, 1, 0.6) give min (-1, 0, -0.3) and max (1, 1,
			// 0.3).
			if(!Utils.GetRelativeColliderBBox(CameraController.GetGeometryObject(gameObject), scaleNode.transform, out min, out max))
			{
				 min = new Vector3(-dimensions.x / 2, 0.0f, -dimensions.z / 2);
				 max = new Vector3( dimensions.x / 2, dimensions.y,  dimensions.z / 2);
			}
			// Only dynamic geometry kinds (bench, column, beam, stairs) get a SnapShape created
			// with canHaveHoles set.
			bool canHaveHoles = false;
			if (GetSnappableDynamicObject() != null)
			{
				canHaveHoles = true;
			}
			snapShape = new SnapShape(transform, scaleNode.transform, canHaveHoles);

			snapShape.SetRect(min, max, snap);
		}

		CameraController.self.InformNewObject2D(this);

		SceneTrackers.CreateObject(this);

		// the original outline is no longer needed
		if (snapShape != null)
		{
			snapShape.origOutline = null;
		}

		// show/hide ceiling objects correctly
		if(CameraController.IsOnCeiling(gameObject))
		{
			gameObject.SetActive(CameraController.self.isShowingCeilingFixtures);
		}
	}

	/// <summary>
	/// Creates one PlaceObjectRooms helper on first access and returns the same instance
	/// afterwards.
	/// </summary>
	public FindRelatedRooms relatedRoom
	{
		get
		{
			return _relatedRooms ?? (_relatedRooms = new PlaceObjectRooms(this));
		}
	}

	/// <summary>
	/// Any logging level other than None writes to the log and also replaces the on-screen debug
	/// text; FullLog below writes only at Full level and never touches the screen.
	/// </summary>
	public void Log(string str)
	{
		if(CameraController.self.logCollisions != ApexDebugLevel.None)
		{
			Utils.Log(str);
			CameraController.self.debugText.text = str;
		}
	}

	public void FullLog(string str)
	{
		if(CameraController.self.logCollisions == ApexDebugLevel.Full)
		{
			Utils.Log(str);
		}
	}

	/// <summary>
	/// One-line summary for logs: name, network id, dimensions, local and world position, local y
	/// rotation and flags. It then lists the snapped walls, only when the first slot is set, and
	/// the wall the object is mounted on.
	/// </summary>
	public string description {
		get {
			string desc = name + ": id " + Multiplayer.GetNetIdString(gameObject) + ", dims " + dimensions.ToString("f1") + ", " +
				"pos " + transform.localPosition.ToString("f1") + ", " +
				"world " + transform.position.ToString("f1") + ", " +
				"rot " + transform.localEulerAngles.y + ", " +
				flags;
			if (snappedWall != null)
			{
				desc += ", snap " + snappedWall.ShortName();
				desc += ", " + (snappedWall2 == null ? "null" : snappedWall2.ShortName());
				desc += ", " + (snappedWall3 == null ? "null" : snappedWall3.ShortName());
			}
			WallSide wallSide = parentWallRef.Get();
			if (wallSide != null)
			{
				desc += ", mounted on " + wallSide.ShortName();
			}
			return desc;
		}
	}

	/// <summary>
	/// Clears the new-item flag and records a CreateObject undo step; PutDown calls this for a
	/// just-created item, and Read calls it when the reader asks for undo records.
	/// </summary>
	public void OnCreationComplete()
	{
		CameraController.self.createdNewItem = false;
		UndoAction.Add(UndoType.CreateObject, gameObject, 2048);
	}

	/// <summary>
	/// Appends this object at the tail of a storey's doubly linked list, looking the storey up from
	/// the object when none is given. It first leaves any list it is in, so calling again with the
	/// same storey moves it to the tail. A null storey leaves it unlisted. OnMoved runs at the end
	/// so stairs and columns refresh.
	/// </summary>
	public void AddToStoreyList(Storey _storey = null)
	{
		if (_storey == null)
		{
			_storey = CameraController.self.GetStorey(gameObject);
		}

		if (storey != null)
		{
			RemoveFromStoreyList();
		}

		storey = _storey;

		if (storey == null)
		{
			return;
		}

		// Tail insert: the old last object, if any, links forward to this one; an empty list also
		// gets this object as its first.
		prevInStorey = storey.lastObject;
		if (storey.lastObject != null)
		{
			storey.lastObject.nextInStorey = this;
		}
		else
		{
			storey.firstObject = this;
		}
		storey.lastObject = this;

		OnMoved();
	}

	/// <summary>
	/// Unlinks in constant time, relying on the invariant that a non-first object has a
	/// prevInStorey and a non-last object has a nextInStorey. Example: removing B from A-B-C sets
	/// A.next to C and C.prev to A; removing the only object sets both first and last to null.
	/// </summary>
	public void RemoveFromStoreyList()
	{
		if (storey != null)
		{
			if(storey.firstObject == this)
			{
				storey.firstObject = nextInStorey;
			}
			else
			{
				prevInStorey.nextInStorey = nextInStorey;
			}

			if(storey.lastObject == this)
			{
				storey.lastObject = prevInStorey;
			}
			else
			{
				nextInStorey.prevInStorey = prevInStorey;
			}

			// Clearing the links and storey makes a second call a no-op and lets AddToStoreyList
			// relink cleanly.
			nextInStorey = null;
			prevInStorey = null;
			storey = null;
		}
	}

	/// <summary>
	/// True only for a sunk object (see IsSunk) whose related rooms, as found through relatedRoom,
	/// include the given room; a null room gives false.
	/// </summary>
	public bool IsObjectSunkInRoom(ArchRoom room)
	{
		if (room == null)
		{
			return false;
		}
		if (!IsSunk())
		{
			return false;
		}

		FindRelatedRooms related = relatedRoom;
		foreach (ArchRoom rm in related.FindRooms())
		{
			if (room == rm)
			{
				return true;
			}
		}
		return false;
	}

	// returns the next descendant object after objInfo, or null if there are no more
	// includeSelf    - also consider this object itself
	public ObjectInfo ForEachDescendantObject(ObjectInfo objInfo, bool includeSelf)
	{
		// Iterator over descendant ObjectInfo components: pass null to start, then pass each
		// result back until null returns. With no cursor, includeSelf starts Utils.NextInTree from
		// a null position and otherwise from this transform. This transform is always passed as
		// the root argument, and first is true only on the first step. Transforms without an
		// ObjectInfo are skipped. LogInfo uses this iterator to list descendants.
		Transform parent = null;
		if (objInfo != null)
		{
			parent = objInfo.transform;
		}
		else if (!includeSelf)
		{
			parent = transform;
		}

		bool first = true;
		while ((parent = Utils.NextInTree(parent, transform, first)) != null)
		{
			first = false;
			ObjectInfo node = parent.GetComponent<ObjectInfo>();
			if (node != null)
			{
				return node;
			}
		}
		return null;
	}

	public WallSide ForEachSnappedWallSide(WallSide wallSide)
	{
		// Iterator over the snapped wall slots in order: null gives slot 1, slot 1 gives slot 2,
		// and slot 2 gives slot 3. Iteration ends at the first empty slot, so an object with no
		// first snapped wall yields nothing.
		if (wallSide == null)
		{
			return snappedWall;
		}
		else if (wallSide == snappedWall)
		{
			return snappedWall2;
		}
		else if (wallSide == snappedWall2)
		{
			return snappedWall3;
		}
		return null;
	}

	/// <summary>
	/// These wrappers cast ObjectFlags to int for the Utils bit helpers and store the result back
	/// in flags; SetBitTo sets or clears depending on on.
	/// </summary>
	public bool HasBit(ObjectFlags bit)
	{
		return Utils.HasBit((int)flags, (int)bit);
	}

	public void ClearBit(ObjectFlags bit)
	{
		flags = (ObjectFlags)Utils.ClearBits((int)flags, (int)bit);
	}

	public void SetBit(ObjectFlags bit)
	{
		flags = (ObjectFlags)Utils.SetBits((int)flags, (int)bit);
	}

	public void SetBitTo(ObjectFlags bit, bool on)
	{
		flags = (ObjectFlags)Utils.SetBitsTo((int)flags, (int)bit, on);
	}

	/// <summary>
	/// Maps an ApplyType to the lock bit it controls for this object's kind. Variant is checked
	/// first for every kind; then benches, columns or beams, and stairs are tested in turn, and the
	/// first match wins. Benches compare BENCH_TOP exactly but test the other types as bits.
	/// Example: stairs given a type with the STAIR_RISER bit get FrontMaterial, and a column given
	/// MATERIAL gets SideMaterial. Anything unmatched gives None, which the lock methods treat as
	/// not lockable.
	/// </summary>
	private LockMask GetLockBit(BaseObject subObj, ApplyType applyType)
	{
		if (applyType == ApplyType.VARIANT)
		{
			return LockMask.Variant;
		}
		if (GetKitchenBench() != null)
		{
			if (applyType == ApplyType.BENCH_TOP)
			{
				return LockMask.TopLipShape;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.BENCH_FRONT))
			{
				return LockMask.FrontMaterial;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.MATERIAL))
			{
				return LockMask.TopMaterial;
			}
		}
		if (GetColumn() != null || GetBeam() != null)
		{
			if (Utils.HasBit((int)applyType, (int)ApplyType.MATERIAL))
			{
				return LockMask.SideMaterial;
			}
		}
		if (GetStairs() != null)
		{
			if (Utils.HasBit((int)applyType, (int)ApplyType.STAIR_STEP))
			{
				return LockMask.TopMaterial;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.STAIR_RISER))
			{
				return LockMask.FrontMaterial;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.STAIR_SUPPORT))
			{
				return LockMask.SideMaterial;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.STAIR_SUPPORT_TYPE))
			{
				return LockMask.StairSupportType;
			}
			else if (Utils.HasBit((int)applyType, (int)ApplyType.STAIR_BENEATH_TYPE))
			{
				return LockMask.StairBeneathType;
			}
		}
		return LockMask.None;
	}

	/// <summary>
	/// Locked only when the mapped bit is set; an apply type that maps to None is never locked.
	/// </summary>
	public override bool HasLockBit(BaseObject subObj, ApplyType applyType)
	{
		LockMask lockBit = GetLockBit(subObj, applyType);
		return HasLockBit(lockBit);
	}

	public bool HasLockBit(LockMask lockBit)
	{
		if (lockBit == LockMask.None)
		{
			return false;
		}
		return Utils.HasBit((int)lockMask, (int)lockBit);
	}

	/// <summary>
	/// Only ever sets a lock; clearing goes through SetLockBitTo with false.
	/// </summary>
	public override void SetLockBit(BaseObject subObj, ApplyType applyType)
	{
		LockMask lockBit = GetLockBit(subObj, applyType);
		SetLockBitTo(lockBit, true);
	}

	/// <summary>
	/// Ignores None, so unmappable apply types leave the mask untouched.
	/// </summary>
	public void SetLockBitTo(LockMask lockBit, bool val)
	{
		if (lockBit == LockMask.None)
		{
			return;
		}
		lockMask = (LockMask)Utils.SetBitsTo((int)lockMask, (int)lockBit, val);
	}

	/// <summary>
	/// Needs at least two shared variants; a single variant leaves nothing to switch between.
	/// </summary>
	public bool HasVariants()
	{
		SharedObjectInfo sharedInfo = GetSharedInfo();
		return (sharedInfo != null && sharedInfo.variants != null && sharedInfo.variants.Length > 1);
	}

	// copy shared settings
	public void InheritFrom(ObjectInfo from)
	{
		// Copies the shared type settings from another instance. The arrays are assigned by
		// reference, so both objects then share the same array instances. A null source changes
		// nothing.
		if(from == null)
		{
			return;
		}
		placement = from.placement;
		categories = from.categories;
		canSitOn = from.canSitOn;
		snapSides = from.snapSides;
		ignoreMouldings = from.ignoreMouldings;
		scaleType = from.scaleType;
		variants = from.variants;
		usePrefabHeight = from.usePrefabHeight;
		holes = from.holes;
		uniqueId = from.uniqueId;
	}

	/// <summary>
	/// Looks up the shared type data registered for this GameObject in ObjectIdMap; null when none
	/// is registered.
	/// </summary>
	public SharedObjectInfo GetSharedInfo()
	{
		return ObjectIdMap.Find(gameObject);
	}

	/// <summary>
	/// Each of these getters looks for one component on the geometry object from
	/// CameraController.GetGeometryObject, and returns null when there is no geometry object.
	/// </summary>
	public KitchenBench GetKitchenBench()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		if (geomObj == null)
		{
			return null;
		}
		return geomObj.GetComponent<KitchenBench>();
	}

	public Column GetColumn()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		if (geomObj == null)
		{
			return null;
		}
		return geomObj.GetComponent<Column>();
	}

	public Beam GetBeam()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		if (geomObj == null)
		{
			return null;
		}
		return geomObj.GetComponent<Beam>();
	}

	public Stairs GetStairs()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		if (geomObj == null)
		{
			return null;
		}
		return geomObj.GetComponent<Stairs>();
	}

	/// <summary>
	/// Returns the first dynamic geometry component found, checked in the order bench, column,
	/// beam, stairs. A non-null result makes GetLocalBBox build the box from dimensions, and
	/// SetSize rebuild the geometry instead of scaling, except for asset columns.
	/// </summary>
	public ISnappableDynamicObject GetSnappableDynamicObject()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		if (geomObj == null)
		{
			return null;
		}

		KitchenBench kitchenBench = geomObj.GetComponent<KitchenBench>();
		if (kitchenBench != null)
		{
			return kitchenBench;
		}
		Column column = geomObj.GetComponent<Column>();
		if (column != null)
		{
			return column;
		}
		Beam beam = geomObj.GetComponent<Beam>();
		if (beam != null)
		{
			return beam;
		}
		Stairs stairs = geomObj.GetComponent<Stairs>();
		if (stairs != null)
		{
			return stairs;
		}
		return null;
	}

	/// <summary>
	/// Columns have both a skirting and a cornice, beams only a cornice. A beam asked for a
	/// skirting gives null, as does any other kind.
	/// </summary>
	public Skirting GetSkirting(bool wantCornice)
	{
		Column column = GetColumn();
		Beam beam = GetBeam();
		if (column != null)
		{
			if(!wantCornice)
			{
				return column.skirting;
			}
			else
			{
				return column.cornice;
			}
		}
		else if (beam != null && wantCornice)
		{
			return beam.cornice;
		}
		return null;
	}

	/// <summary>
	/// Same rules as GetSkirting, but returns the generated GameObjects.
	/// </summary>
	public GameObject GetSkirtingObj(bool wantCornice)
	{
		Column column = GetColumn();
		Beam beam = GetBeam();
		if (column != null)
		{
			if(!wantCornice)
			{
				return column.skirtingObj;
			}
			else
			{
				return column.corniceObj;
			}
		}
		else if (beam != null)
		{
			if (!wantCornice)
			{
				return null;
			}
			else
			{
				return beam.corniceObj;
			}
		}
		return null;
	}

	/// <summary>
	/// Stores the generated moulding object on the column or beam. Returns false when there is
	/// nowhere to store it, for example a beam given wantCornice false, or a plain object.
	/// </summary>
	public bool SetSkirtingObj(GameObject skirtObj, bool wantCornice)
	{
		Column column = GetColumn();
		Beam beam = GetBeam();
		if (column != null)
		{
			if (wantCornice)
			{
				column.corniceObj = skirtObj;
			}
			else
			{
				column.skirtingObj = skirtObj;
			}
			return true;
		}
		else if (beam != null && wantCornice)
		{
			beam.corniceObj = skirtObj;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Midpoint of the box from GetLocalBBox; when no box is available it returns
	/// transform.localPosition instead.
	/// </summary>
	public Vector3 GetLocalCentre()
	{
		Vector3 min;
		Vector3 max;
		if (!GetLocalBBox(out min, out max))
		{
			return transform.localPosition;
		}
		return (min + max) / 2;
	}

	public Vector3 GetCentre()
	{
		return transform.TransformPoint(GetLocalCentre());
	}

	// returns 4 points in world space
	public Vector2[] GetWorldBBox()
	{
		// Returns the four x/z corners of the local box in the order (min.x,min.z), (min.x,max.z),
		// (max.x,max.z), (max.x,min.z), each transformed to world space and flattened to 2D.
		// Returns null when there is no box. Example: min (-1,0,-0.5) and max (1,1,0.5) with an
		// identity transform give (-1,-0.5), (-1,0.5), (1,0.5), (1,-0.5); a rotated object gives a
		// rotated rectangle.
		Vector3 min;
		Vector3 max;
		if (!GetLocalBBox(out min, out max))
		{
			return null;
		}

		Vector2[] points = new Vector2[4];
		points[0] = new Vector2(min.x, min.z);
		points[1] = new Vector2(min.x, max.z);
		points[2] = new Vector2(max.x, max.z);
		points[3] = new Vector2(max.x, min.z);

		points[0] = Utils.To2D(transform.TransformPoint(Utils.To3D(points[0])));
		points[1] = Utils.To2D(transform.TransformPoint(Utils.To3D(points[1])));
		points[2] = Utils.To2D(transform.TransformPoint(Utils.To3D(points[2])));
		points[3] = Utils.To2D(transform.TransformPoint(Utils.To3D(points[3])));
		return points;
	}

	/// <summary>
	/// Dynamic geometry objects report a box built from dimensions, centred in x and z with its
	/// base at 0, or at baseHeight for stairs. Example: stairs with baseHeight 0.2 and dimensions
	/// (1, 3, 4) give min (-0.5, 0.2, -2) and max (0.5, 3.2, 2). Other objects use the geometry
	/// object's collider box relative to this transform, and the return value says whether one was
	/// found.
	/// </summary>
	public bool GetLocalBBox(out Vector3 min, out Vector3 max)
	{
		if (GetSnappableDynamicObject() != null)
		{
			float baseHeight = 0;
			Stairs stairs = GetStairs();
			if (stairs != null)
			{
				baseHeight = stairs.baseHeight;
			}
			min = new Vector3(-dimensions.x / 2, baseHeight, -dimensions.z / 2);
			max = new Vector3( dimensions.x / 2, baseHeight + dimensions.y,  dimensions.z / 2);
			return true;
		}
		return Utils.GetRelativeColliderBBox(CameraController.GetGeometryObject(gameObject), transform, out min, out max);
	}

	/// <summary>
	/// Local endpoints across the object's width. With no curve or a straight one they are plus and
	/// minus half the width at the origin. When curved, half the width is an arc length, so the
	/// half angle is width / 2 / radius: width 2 and radius 4 give 0.25 rad and an end near (0.99,
	/// 0, 3.88). z flips for an anticlockwise arc, the start mirrors x, and both shift by the arc
	/// centre.
	/// </summary>
	public void GetLocalEndpoints(Curve curve, out Vector3 startPt, out Vector3 endPt)
	{
		if (curve == null || !curve.IsCurved())
		{
			startPt = new Vector3( -dimensions.x / 2, 0.0f, 0.0f);
			endPt   = new Vector3(  dimensions.x / 2, 0.0f, 0.0f);
			return;
		}

		float angle  = dimensions.x / 2 / curve.radius;
		endPt        = new Vector3(curve.radius * Mathf.Sin(angle), 0.0f, curve.radius * Mathf.Cos(angle));
		if(!curve.arcClockwise)
		{
			endPt.z = -endPt.z;
		}
		startPt      = endPt;
		startPt.x    = -startPt.x;
		startPt      += curve.arcCentre;
		endPt        += curve.arcCentre;
	}

	/// <summary>
	/// Decides whether this object may go under the given parent. Walls accept wall or wall-bottom
	/// objects, ceilings accept ceiling objects, and rooms accept floor objects. Another object
	/// accepts it only when the shared info's CanSitOn allows it with an up normal. Parents without
	/// a BaseObject are rejected, and so is placement on an object when there is no shared info;
	/// parent must not be null.
	/// </summary>
	public bool CanMoveTo(GameObject parent, Vector3 pos)
	{
		BaseObject parentObj = parent.GetComponent<BaseObject>();
		if (parentObj == null)
		{
			return false;
		}
		WallSide wallSide = parentObj as WallSide;
		ArchRoom room = parentObj as ArchRoom;
		Ceiling ceiling = parentObj as Ceiling;
		ObjectInfo objInfo = parentObj as ObjectInfo;

		// wall object on wall
		if (wallSide != null && CameraController.IsAllowedOnWall(gameObject))
		{
			return true;
		}
		// wall object under bottom of wall
		if (wallSide != null && CameraController.IsAllowedOnWallBottom(gameObject))
		{
			return true;
		}
		// ceiling object on ceiling
		if (ceiling != null && CameraController.IsAllowedOnCeiling(gameObject))
		{
			return true;
		}
		// floor object on floor
		if (room != null && CameraController.IsAllowedOnFloor(gameObject))
		{
			return true;
		}
		// object on object
		if (objInfo != null)
		{
			var sharedInfo = GetSharedInfo();
			if (sharedInfo != null)
			{
				bool can = sharedInfo.CanSitOn(parent, Vector3.up);
				return can;
			}
		}
		return false;
	}

	// returns True if we are snapping
	public bool SnapToOtherObjects(ref Vector3 newWorldPos)
	{
		// Runs SnapShape snapping against the objects collected by the collision callbacks; on a
		// snap, newWorldPos becomes the transform's current position. Stairs that snapped or are
		// connected then take their storey's elevation plus the room's floor offset: elevation 3.0
		// and offset -0.1 give y 2.9. Returns false when there is no SnapShape.
		if (snapShape == null)
		{
			return false;
		}

		bool isSnapping = snapShape.SnapToOtherObjects(MainSystem.shared.objectCollisions);
		if (isSnapping)
		{
			newWorldPos = transform.position;
		}

		// stairs keep the floor height of their storey and room
		if (GetStairs() != null)
		{
			if (isSnapping || IsConnected())
			{
				if (storey != null)
				{
					newWorldPos.y = storey.GetElevation();
					ArchRoom room = GetRoom();
					if (room != null)
					{
						newWorldPos.y += room.floorHeightOffset;
					}
				}
			}
		}
		return isSnapping;
	}

	// size is in the object's local space
	public bool SetSize(Vector3 size, bool applyToAllSnappedObjects = true, SharedObjectInfo sharedInfo = null)
	{
		// Sets dimensions in local space and updates the visible size; a size with any component
		// failing Utils.IsValid is rejected with nothing changed. Dynamic geometry keeps a unit
		// scale on the scale node and queues a rebuild, while other objects scale the scale node.
		// On success it refreshes the rotation widget radius when this object is selected.
		if (!Utils.IsValid(size.x) || !Utils.IsValid(size.y) || !Utils.IsValid(size.z))
		{
			return false;
		}

		var oldDimensions = dimensions;

		dimensions = size;

		GameObject scaleNode = Utils.FindChildWithTag(gameObject, "ScaleNode");
		if (scaleNode == null)
		{
			scaleNode = gameObject;
		}
		ISnappableDynamicObject snappableDynamicObject = GetSnappableDynamicObject();
		bool useDynamicMesh = snappableDynamicObject != null;

		// fallback to scaling solution if column has asset geometry
		if (useDynamicMesh)
		{
			Column column = GetColumn();
			if (column != null && !column.HasBit(ColumnFlags.AutoGeometry))
			{
				useDynamicMesh = false;
			}
		}

		// Dynamic path: the scale node stays at 1 so the rebuilt mesh alone carries the size.
		if (useDynamicMesh)
		{
			scaleNode.transform.localScale = Vector3.one;
			RequestGeometryUpdate();

			// Manually update Stairs height now if objects are correctly snapped
			if (applyToAllSnappedObjects)
			{
				Stairs stairs = GetStairs();
				if (stairs != null)
				{
					// With applyToAllSnappedObjects, a width (x) change makes the stairs recompute
					// heights and a depth (z) change is pushed to connected objects; Read and
					// UpdateWallSnap pass false to skip both.
					if (!Utils.AlmostEqual(dimensions.x, oldDimensions.x))
					{
						stairs.RequestUpdateHeights();
					}
					if (!Utils.AlmostEqual(dimensions.z, oldDimensions.z))
					{
						snappableDynamicObject.SendPropertiesToConnectedObjects();
					}
				}
			}
		}
		else
		{
			if (sharedInfo == null)
			{
				sharedInfo = GetSharedInfo();
			}
			// Scale is the wanted size over the asset's full size (twice the extents): extents
			// (0.5, 0.4, 0.3) and size (2, 0.8, 0.3) give scale (2, 1, 0.5).
			if (sharedInfo != null)
			{
				scaleNode.transform.localScale = new Vector3(dimensions.x / (sharedInfo.extents.x * 2),
															 dimensions.y / (sharedInfo.extents.y * 2),
															 dimensions.z / (sharedInfo.extents.z * 2));
			}
			else
			{
				// Without shared info, the current scale is multiplied by the ratio of new to old
				// dimensions, so a width going from 1 to 1.5 at scale 2 gives scale 3.
				Vector3 localScale = scaleNode.transform.localScale;
				scaleNode.transform.localScale = new Vector3(dimensions.x / oldDimensions.x * localScale.x,
															 dimensions.y / oldDimensions.y * localScale.y,
															 dimensions.z / oldDimensions.z * localScale.z);
			}
		}

		if (gameObject == CameraController.self.selectedObj)
		{
			CameraController.self.rotationWidget.GetComponent<RotationWidget>().UpdateObjectRadius();
		}

		return true;
	}

	// same as SetSize, but also tries to preserve positions of pivot and origin
	// WARNING: this does NOT handle rotations of *pivot* relative to origin;
	// all it can do is move origin as far as possible so it is still same distance and same direction from pivot,
	// but the pivot can stay at original position or be moved by we *can't* determine this,
	// and we can't rotate object so angle between pivot-origin is preserved.
	public bool SetSize(Vector3 size, Vector3 pivotRatios, Vector3 originRatios, bool applyToAllSnappedObjects = true)
	{
		// Pivot and origin are fractions of the dimensions, so their separation is recomputed
		// after resizing and the object shifts by the change. Example: origin ratio x 0.5, pivot
		// ratio x 0 and width 2 to 3 change the separation from 1 to 1.5. That 0.5 shift along
		// local x goes through TransformVector and is added to localPosition. Returns false
		// without moving when the inner SetSize rejects the size.
		Vector3 curPos = transform.localPosition;
		// Half the old width; the curved branch adds the x compensation to it as a distance along
		// the curve.
		float oldWidth = dimensions.x / 2;

		Vector3 oldOrigin = new Vector3(dimensions.x * originRatios.x, dimensions.y * originRatios.y, dimensions.z * originRatios.z);
		Vector3 oldPivot  = new Vector3(dimensions.x * pivotRatios.x,  dimensions.y * pivotRatios.y,  dimensions.z * pivotRatios.z);

		// resize object
		if(!SetSize(size, applyToAllSnappedObjects))
		{
			return false;
		}

		// where's the origin and pivot now?
		Vector3 origin = new Vector3(dimensions.x * originRatios.x, dimensions.y * originRatios.y, dimensions.z * originRatios.z);
		Vector3 pivot  = new Vector3(dimensions.x * pivotRatios.x,  dimensions.y * pivotRatios.y,  dimensions.z * pivotRatios.z);

		Vector3 curvedObjectMovementComp = origin - pivot - (oldOrigin - oldPivot);

		Vector3 localMove;
		Stairs stairs = GetStairs();
		Curve curve = GetCurve();

		// adjust, since origins/pivots are measured from the border of the curve,
		// whereas we want them to be measured along the curve radius
		if (stairs == null || curve == null || !curve.IsCurved())
		{
			localMove = transform.TransformVector(curvedObjectMovementComp);
		}
		else
		{
			// Curved stairs: the radius grows by the z change, and the x change is rescaled by the
			// ratio of old to new radius. The stairs turn by the arc angle of that x change, and
			// their new origin is read from the curve at that distance before the stairs take the
			// new curvature.
			float radius   = curve.radius + curvedObjectMovementComp.z;
			curvedObjectMovementComp.x = (origin.x - pivot.x) * curve.radius / radius - (oldOrigin.x - oldPivot.x);

			float angle    = Utils.RadToDeg(curve.ArcAngle(curvedObjectMovementComp.x));

			Vector3 newOrigin  = curve.GetPtAtDist(oldWidth + curvedObjectMovementComp.x, curvedObjectMovementComp.z);
			stairs.SetCurvature(radius, curve.arcClockwise);
			localMove = transform.TransformVector(newOrigin);
			var localAngles = transform.localEulerAngles;
			localAngles.y += angle;
			transform.localEulerAngles = localAngles;
		}
		// Stairs and columns never move vertically when resized.
		if (stairs != null)
		{
			localMove.y = 0;
		}
		if (GetColumn() != null)
		{
			localMove.y = 0;
		}
		curPos += localMove;
		transform.localPosition = curPos;

		// Queues a plain rebuild rather than the stairs heights shortcut, then refreshes the
		// highlight outline for the new size.
		RequestGeometryUpdate(false);
		CameraController.sceneHighlighter.UpdateHighlight(gameObject, true);

		return true;
	}

	/// <summary>
	/// Only types with at least one shared category can have child objects; without shared info the
	/// answer is no.
	/// </summary>
	public bool CanParentOtherObjects()
	{
		var sharedInfo = GetSharedInfo();
		if (sharedInfo == null)
		{
			return false;
		}
		return (sharedInfo.categories != null && sharedInfo.categories.Length > 0);
	}

	// update the geometry first, before calling this function!
	public void UpdateChildHeights()
	{
		// Applies any pending dynamic geometry at once so the collider box is current. It then
		// moves every direct child that is a scene object to the top of that box: a top at 0.9
		// gives children local y 0.9. Nothing moves when there is no collider box.
		var snappableDynamicObject = GetSnappableDynamicObject();
		if (snappableDynamicObject != null)
		{
			snappableDynamicObject.ApplyGeometryUpdate();
		}
		Vector3 min, max;
		if (!Utils.GetRelativeColliderBBox(CameraController.GetGeometryObject(gameObject), transform, out min, out max))
		{
			return;
		}
		for (int i = 0; i < transform.childCount; i++)
		{
			Transform child = transform.GetChild(i);
			if (CameraController.IsObject(child.gameObject))
			{
				Vector3 pos = child.localPosition;
				pos.y = max.y;
				child.localPosition = pos;
			}
		}
	}

	// dim lines are visible when edit walls
	public bool HasSeparationDimensions()
	{
		// Only columns show separation dimensions.
		return GetColumn() != null;
	}

	/// <summary>
	/// Dropping the reference makes the next OnMoved create a new Dimension3D.
	/// </summary>
	public void DestroyDimensionLines()
	{
		if(dimensionLines != null)
		{
			dimensionLines.DestroyDimensions();
			dimensionLines = null;
		}
	}

	/// <summary>
	/// Removes the lines when show is false, in sketch mode, or for non-columns. Otherwise it
	/// reruns OnMoved at the current position with snapDist -1, which turns snapping off so only
	/// guides and lines are rebuilt.
	/// </summary>
	public void ShowSeparationDimensions(bool show)
	{
		if (!show || MainSystem.shared.sketchMode || !HasSeparationDimensions())
		{
			DestroyDimensionLines();
			return;
		}

		// update the dims
		Vector3 pos = transform.position;
		OnMoved(ref pos, -1);
	}

	/// <summary>
	/// Per-move hook. During a tap-drop it shows the hidden dragged object, unless the pointer is
	/// over the UI, in which case it returns before the stairs and column refreshes run.
	/// </summary>
	public void OnMoved()
	{
		CameraController cc = CameraController.self;
		if(cc.isTapDroppingPlaceObject && !cc.touchingObj.activeSelf)
		{
			// show object when moving it about - needs to happen AFTER we move it
			if (cc.IsOverUI())
			{
				return;
			}
			cc.touchingObj.SetActive(true);
		}

		Stairs stairs = GetStairs();
		if (stairs != null)
		{
			stairs.OnMoved(true);
		}
		Column column = GetColumn();
		if (column != null)
		{
			column.RequestUpdateHeight();
		}
	}

	/// <summary>
	/// Drag handler. It gathers snap guides from same-type objects on this storey, snaps pos to
	/// them when snapDist is not negative, and draws the guides. It then draws up to two dimension
	/// lines from this outline to the nearest objects or room walls and calls OnMoved(). A negative
	/// snapDist skips the object guides and leaves pos unchanged. The storey must be set, since the
	/// list is walked from storey.firstObject.
	/// </summary>
	public void OnMoved(ref Vector3 pos, float snapDist = 0.5f)
	{
		CameraController cc = CameraController.self;
		if(cc.isTapDroppingPlaceObject && !cc.touchingObj.activeSelf && cc.IsOverUI())
		{
			// object being tap-dropped is still hidden while over the UI
			return;
		}

		// Guides are drawn up to three times the snap distance, so the default 0.5 draws within
		// 1.5.
		float drawDist = snapDist * 3;
		SnapItems.Clear();
		bool wantSnapping = (snapDist >= 0);

		ArchRoom room = GetRoom();
		if (room != null)
		{
			SnapItems.yOffset = room.floorHeightOffset;
		}

		Transform keepTouchingParent = null;
		if(cc.touchingParent != null)
		{
			keepTouchingParent = cc.touchingParent.transform;
		}

		ObjectInfo closest = null;      // we snap to point between centre of this and the second closest
		ObjectInfo secondClosest = null;
		float minDist = Mathf.Infinity;
		float secondMinDist = Mathf.Infinity;
		ObjectInfo objInfo = storey.firstObject;
		while(objInfo != null)
		{
			// Skips this object, objects of other types, and objects the IsAncestor test relates
			// to this transform.
			if(objInfo != this && IsSameType(objInfo, false) && !Utils.IsAncestor(transform, objInfo.transform))
			{
				Vector3 objInfoPos = objInfo.transform.position;

				if (wantSnapping)
				{
					// Each candidate adds two axis-aligned guides through its position, along
					// world x and z.
					SnapItems.AddLine(SnapLineType.AxisAligned, pos, objInfoPos, Vector3.right,   drawDist, snapDist, true);
					SnapItems.AddLine(SnapLineType.AxisAligned, pos, objInfoPos, Vector3.forward, drawDist, snapDist, true);
				}

				// we don't snap to children because this allows feedback loops
				if (!Utils.IsAncestor(objInfo.transform, keepTouchingParent))
				{
					Vector3 delta = objInfoPos - pos;
					float sqrDist = delta.sqrMagnitude;
					// Keeps the two nearest by squared distance: a candidate nearer than the
					// second replaces it and is swapped up if it is also nearer than the first.
					// Squared distances 4, 1, 9 leave closest at 1 and second at 4. Objects at
					// practically the same spot (squared distance up to 1e-6) are ignored.
					if (sqrDist < secondMinDist && sqrDist > 0.000001f)
					{
						secondClosest = objInfo;
						secondMinDist = sqrDist;
						if (sqrDist < minDist)
						{
							Utils.Swap(ref closest, ref secondClosest);
							Utils.Swap(ref minDist, ref secondMinDist);
						}
					}
				}
			}
			objInfo = objInfo.nextInStorey;
		}

		Vector3 closeDim1Pt = Vector3.zero;
		Vector3 closeDim2Pt = Vector3.zero;
		// With a nearest object, every other candidate adds a pair of between-object guides along
		// the direction to the nearest, and likewise to the second nearest. All points are
		// flattened to pos.y, and candidates at the same flattened spot are skipped because the
		// direction would be undefined.
		if (closest != null && wantSnapping)
		{
			closeDim1Pt = closest.transform.position;
			closeDim1Pt.y = pos.y;
			if(secondClosest != null)
			{
				closeDim2Pt = secondClosest.transform.position;
				closeDim2Pt.y = pos.y;
			}
			objInfo = storey.firstObject;
			while (objInfo != null)
			{
				// choose to calc projection-line between dummy centre and objects which are a different parent to this (moved) object
				if (objInfo != this && IsSameType(objInfo, false) && !Utils.IsAncestor(transform, objInfo.transform) && !Utils.IsAncestor(objInfo.transform, keepTouchingParent))
				{
					Vector3 objInfoPos = objInfo.transform.position;
					objInfoPos.y = pos.y;

					if (objInfo != closest && !Utils.AlmostEqual(objInfoPos, closeDim1Pt))
					{
						Vector3 diff = closeDim1Pt - objInfoPos;
						Vector3 normal = diff.normalized;
						SnapItems.AddLine(SnapLineType.BetweenObjects, pos, closeDim1Pt, normal, drawDist, snapDist, true);
						SnapItems.AddLine(SnapLineType.BetweenObjects, pos, objInfoPos,  normal, drawDist, snapDist, true);
					}
					if (secondClosest != null)
					{
						if (objInfo != secondClosest && !Utils.AlmostEqual(objInfoPos, closeDim2Pt))
						{
							Vector3 diff = closeDim2Pt - objInfoPos;
							Vector3 normal = diff.normalized;
							SnapItems.AddLine(SnapLineType.BetweenObjects, pos, closeDim2Pt, normal, drawDist, snapDist, true);
							SnapItems.AddLine(SnapLineType.BetweenObjects, pos, objInfoPos,  normal, drawDist, snapDist, true);
						}
					}
				}
				objInfo = objInfo.nextInStorey;
			}
		}

		var stairs = GetStairs();
		// Stairs held by a single wall, and whose top is snapped to a wall, get one guide per
		// opening in that wall along the wall normal at pos.
		if (stairs != null && snappedWall != null && snappedWall2 == null)
		{
			List<WallSide> wallSides = new List<WallSide>();
			if (stairs.IsTopSnappedToWall(wallSides, null))
			{
				var wallSide = wallSides[0];
				var wall = wallSide.wall;
				for (int i = 0; i < wall.openings.Count; i++)
				{
					var opening = wall.openings[i];
					var openingCentre = opening.GetCenter();
					var normal = wallSide.GetNormal(pos);
					SnapItems.AddLine(SnapLineType.AlignWithOpening, pos, openingCentre, normal, drawDist, snapDist, false);
				}
			}
		}

		if (wantSnapping)
		{
			Vector3 snapPos;
			// pos is replaced only when FindSnapPoint reports a snap point.
			if (SnapItems.FindSnapPoint(out snapPos, pos, snapDist, true))
			{
				pos = snapPos;
			}
		}

		SnapItems.self.Draw(storey);

		// With no nearest object the old lines are dropped, so a fresh Dimension3D is created
		// further down.
		if (closest == null)
		{
			DestroyDimensionLines();
		}

		// Close and far line endpoints start at zero with infinite lengths; a pair left with equal
		// ends is never drawn.
		Vector2[] outline = GetOutline();
		Vector3 closePt1 = Vector3.zero;
		Vector3 closePt2 = Vector3.zero;
		Vector3 farPt1   = Vector3.zero;
		Vector3 farPt2   = Vector3.zero;
		float closeDist = Mathf.Infinity;
		float farDist = Mathf.Infinity;
		// The close line joins the nearest points of this outline and the nearest object's
		// outline; the far line does the same for the second nearest.
		if (closest != null && outline != null)
		{
			Vector2[] oOutline = closest.GetOutline();
			Vector2 newPt1;
			Vector2 newPt2;
			Utils.FindClosestPoints(ref outline, ref oOutline, out newPt1, out newPt2);
			closePt1 = Utils.To3D(newPt1, pos.y);
			closePt2 = Utils.To3D(newPt2, pos.y);
			if(secondClosest != null)
			{
				oOutline = secondClosest.GetOutline();
				if (oOutline != null)
				{
					Utils.FindClosestPoints(ref outline, ref oOutline, out newPt1, out newPt2);
					farPt1 = Utils.To3D(newPt1, pos.y);
					farPt2 = Utils.To3D(newPt2, pos.y);
				}
			}

			Vector3 delta = closePt2 - closePt1;
			closeDist = delta.magnitude;
			if (secondClosest != null)
			{
				delta = farPt2 - farPt1;
				farDist = delta.magnitude;
			}
		}

		// Each wall side of the room can replace the far line, or become the close line if
		// shorter. The outline point furthest along the negative wall normal is measured to the
		// nearest clamped wall point. A point on the negative-normal side of the wall counts as
		// infinitely far, and gaps of 1 mm or less are ignored.
		if(room != null && outline != null)
		{
			WallSide wallSide = null;
			while ((wallSide = room.ForEachWallSide(wallSide)) != null)
			{
				Vector2 normal      = Utils.To2D(wallSide.GetNormal(pos));
				int outlinePtInDir  = Utils.GetMaxPolygonPtIndex(ref outline, -normal);
				Vector2 oLinePt     = outline[outlinePtInDir];
				Vector2 onWallPt    = Utils.To2D(wallSide.GetNearestPtClamped(Utils.To3D(oLinePt, 0)));
				float dist = (onWallPt - oLinePt).magnitude;
				if(Vector2.Dot(oLinePt - onWallPt, normal) < 0)
				{
					dist = Mathf.Infinity;
				}
				if (dist < farDist && dist > 0.001f)
				{
					bool lposWallSide = false;
					Vector2 objDir = Utils.CounterClock90(normal);
					Vector2 next = outline[Utils.DecMod(outlinePtInDir, outline.Length)];
					Vector2 dir2 = next - oLinePt;
					// On straight walls, when an outline edge beside that point runs along the
					// wall direction, both endpoints are replaced by the centre of the overlap
					// between that edge and the wall.
					if(!wallSide.IsCurved())
					{
						if (Utils.AlmostParallel(dir2, objDir, 0.001f))
						{
							lposWallSide = true;
						}
						else
						{
							next = outline[Utils.IncMod(outlinePtInDir, outline.Length)];
							dir2 = next - oLinePt;
							if (Utils.AlmostParallel(dir2, objDir, 0.001f))
							{
								lposWallSide = true;
							}
						}
					}

					if(lposWallSide)
					{
						// make visual pts where wallSide is parallel to objInfo's relevant edge
						Vector2 newPt1, newPt2;
						Utils.FindCentreOfOverlap(Utils.To2D(wallSide.start), Utils.To2D(wallSide.end), oLinePt, next, out newPt1, out newPt2);
						onWallPt = newPt1;
						oLinePt  = newPt2;
					}

					Vector3 w, o;
					w = Utils.To3D(oLinePt, pos.y);
					o = Utils.To3D(onWallPt, pos.y);

					// don't redraw if it's already drawn
					if (!Utils.AlmostEqual(w, farPt1) || !Utils.AlmostEqual(o, farPt2))
					{
						if (Utils.AlmostEqual(w, closePt1) && Utils.AlmostEqual(o, closePt2))
						{
							// not allowed to be close and far of same type
						}
						else
						{
							farDist = dist;
							farPt1 = Utils.To3D(oLinePt, pos.y);
							farPt2 = Utils.To3D(onWallPt, pos.y);

							if (dist < closeDist)
							{
								// swap close with far, since closest object could be in corner
								Utils.Swap(ref closeDist, ref farDist);
								Utils.Swap(ref closePt1,  ref farPt1);
								Utils.Swap(ref closePt2,  ref farPt2);
							}
						}
					}
				}
			}
		}

		bool isSketchMode = MainSystem.shared.sketchMode;
		// Sketch mode draws on the sketch layer with the sketch camera; otherwise the dimension
		// layer and camera are used.
		int dimLayer = isSketchMode ? UnityLayer.Sketch : UnityLayer.Dimension;
		Camera dimLinesCamera = isSketchMode ? MainSystem.sketch.structure.camera.unityCamera : cc.camDimension;

		bool justCreated = (dimensionLines == null);
		if (dimensionLines == null)
		{
			dimensionLines = new Dimension3D(dimLinesCamera, dimLayer);
		}
		if (!Utils.AlmostEqual(closePt1, closePt2))
		{
			dimensionLines.DrawDimensionLine(Dimension3D.LinePosition.Distance1, closePt1, closePt2, null, "Bars", 20.0f, dimLayer);
		}
		if (!Utils.AlmostEqual(farPt1, farPt2))
		{
			dimensionLines.DrawDimensionLine(Dimension3D.LinePosition.Distance2, farPt1,   farPt2,   null, "Bars", 20.0f, dimLayer);
		}
		// A new Dimension3D is configured once: update-only mode, lines parented under its own
		// object, labels shown.
		if (justCreated)
		{
			dimensionLines.updateOnly = true;
			dimensionLines.SetLinesParent(dimensionLines.go.transform);
			dimensionLines.ShowDimensionLabels(dimLayer);
		}

		OnMoved();
	}

	public void EndMoving()
	{
		DestroyDimensionLines();
	}

	// onlySnapStartOfStairs usually means we're curving, and we don't want to match the stairs curvature exactly
	public float SnapAngle(float angle, float snapAngle = snapAngleStep, float tolerance = snapAngleTolerance, bool onlySnapStartOfStairs = false)
	{
		// Snaps a y angle to multiples of snapAngle within tolerance. For curved objects both arc
		// ends are tested, at angle minus and plus half the arc. The end that snaps wins, and when
		// both snap the smaller change wins. Example: a 60 degree arc (half 30) at 118 tests 88
		// for the start; if 88 snaps to 90, the result is 120. onlySnapStartOfStairs skips the end
		// test.
		Curve curve = GetCurve();
		if (curve == null || !curve.IsCurved())
		{
			Utils.SnapToMultiple(ref angle, snapAngle, tolerance);
		}
		else
		{
			float halfArc = Utils.RadToDeg(curve.ArcAngle()) / 2;
			float testAngle = angle - halfArc;
			bool snapStart = Utils.SnapToMultiple(ref testAngle, snapAngle, tolerance);
			testAngle += halfArc;

			float testAngle2 = angle;
			bool snapEnd = false;
			if(!onlySnapStartOfStairs)
			{
				testAngle2 = angle + halfArc;
				snapEnd = Utils.SnapToMultiple(ref testAngle2, snapAngle, tolerance);
				testAngle2 -= halfArc;
			}

			if (snapStart)
			{
				if(!snapEnd)
				{
					angle = testAngle;
				}
				else
				{
					float d1 = Utils.StandardAngleDiff(testAngle - angle);
					float d2 = Utils.StandardAngleDiff(testAngle2 - angle);
					if (d1 < d2)
					{
						angle = testAngle;
					}
					else
					{
						angle = testAngle2;
					}
				}
			}
			else if (snapEnd)
			{
				angle = testAngle2;
			}
		}
		return angle;
	}

	// angle is global angle along y axis
	// if forceSnap is True, we snap BEFORE we adjust angle for being attached to wall segments
	public void SetAndSnapAngle(float angle, bool forceSnap = false)
	{
		// forceSnap widens the tolerance to 360 so any angle snaps. When wall-snapped, the angle
		// is made relative to that wall first: wall angle 30 and requested 125 give 95, within the
		// default 10 degrees of 90, so the result is 120. A second wall refines it the same way,
		// except under forceSnap. Afterwards a snap update is queued, and the move hook and scale
		// widget refresh.
		float tolerance = snapAngleTolerance;
		if(forceSnap)
		{
			tolerance = 360;
		}

		if (snappedWall == null)
		{
			angle = SnapAngle(angle, tolerance: tolerance);
		}
		else
		{
			Vector3 centre = CameraController.self.rotationWidget.transform.position;

			float wallAngle = snappedWall.GetAngle(centre);
			angle -= wallAngle;
			angle = SnapAngle(angle, tolerance: tolerance);
			angle += wallAngle;

			if(snappedWall2 != null && !forceSnap)
			{
				wallAngle = snappedWall2.GetAngle(centre);
				angle -= wallAngle;
				angle = SnapAngle(angle, tolerance: tolerance);
				angle += wallAngle;
			}
		}

		Vector3 euler = transform.eulerAngles;
		euler.y = angle;
		transform.eulerAngles = euler;

		NeedSnapUpdate();
		OnMoved();
		CameraController.self.scaleWidget.UpdateWidget();
	}

	public bool IsAtSnappedAngle(WallSide wallSide)
	{
		// Only the object's own snapped walls count. The y-rotation difference from the wall,
		// modulo 90, must be within 1 degree of 0 or 90: an object at 120.5 against a wall at 30
		// leaves 0.5, so the result is true.
		if (wallSide != snappedWall && wallSide != snappedWall2 && wallSide != snappedWall3)
		{
			return false;
		}

		float angle = transform.eulerAngles.y;

		Vector3 pos = transform.localPosition;
		float wallAngle = wallSide.GetAngle(pos);

		float angleDiff = Utils.StandardAngleDiff(angle - wallAngle);
		angleDiff = Utils.Mod(angleDiff, snapAngleStep);

		var retVal = Utils.AlmostZero(angleDiff, 1) || Utils.AlmostEqual(angleDiff, snapAngleStep, 1);
		return retVal;
	}

	/// <summary>
	/// Records the variant index and swaps materials on this transform and every descendant. Each
	/// renderer has its first min(variant materials, renderer slots) materials replaced: three
	/// slots with a two-material variant change slots 0 and 1 and keep slot 2. Transforms without
	/// MeshVariants, or with the index out of range, keep theirs. Only the top call can add an undo
	/// step, because the recursion passes undoable false.
	/// </summary>
	public void ApplyVariant(int index, bool undoable = false, Transform thisTransform = null)
	{
		if(index < 0)
		{
			return;
		}
		if (undoable)
		{
			UndoAction.Add(UndoType.ObjectVariant, gameObject, 0);
		}
		if(thisTransform == null)
		{
			thisTransform = transform;
		}
		currentVariant = index;
		MeshVariants meshVariants = thisTransform.GetComponent<MeshVariants>();
		Renderer renderer = thisTransform.GetComponent<Renderer>();
		if(meshVariants != null && meshVariants.variants != null && index >= 0 && index < meshVariants.variants.Length)
		{
			if(renderer != null)
			{
				// Unity returns a copy of sharedMaterials, so the edited array has to be assigned
				// back.
				Material[] copiedArray = renderer.sharedMaterials;
				int numMaterials = meshVariants.variants[index].materials.Length;
				if(numMaterials > copiedArray.Length)
				{
					numMaterials = copiedArray.Length;
				}
				for(int j = 0; j < numMaterials; j++)
				{
					copiedArray[j] = meshVariants.variants[index].materials[j];
				}
				renderer.sharedMaterials = copiedArray;
			}
		}

		// update all children recursively
		foreach(Transform child in thisTransform)
		{
			ApplyVariant(index, false, child);
		}
	}

	/// <summary>
	/// Starts a move. It marks the object picked up, optionally starts a long undo action and saves
	/// the last good position. It then reparents the object to the storey, or to the wall of its
	/// wall side when moveWallSideObjectsToWall is set. A former parent object recuts its holes
	/// without this child. Objects without a storey are ignored, and a repeated PickUp is logged
	/// and repaired with a PutDown first.
	/// </summary>
	public void PickUp(bool takeOwnership = true,
					   bool keepWorldPos = true,
					   bool moveWallSideObjectsToWall = false,
					   bool startDelayUndo = true)
	{
		if (storey == null)
		{
			return;
		}
		if (HasBit(ObjectFlags.IsPickedUp))
		{
			Utils.LogError("PickUp: missing call to PutDown(): " + Utils.GetObjectPath(gameObject));
			PutDown(CameraController.self.touchingParent ?? transform.parent.gameObject, true, true);
		}
		SetBit(ObjectFlags.IsPickedUp);
		if (startDelayUndo)
		{
			UndoAction.StartLongAction();
		}

		CameraController.self.SetLastGoodPos(gameObject);

		Transform parentT = transform.parent;
		Transform newParent = storey.transform;
		WallSide wallSide = null;
		if (parentT != null)
		{
			wallSide = parentT.GetComponent<WallSide>();
		}
		if (moveWallSideObjectsToWall && wallSide != null)
		{
			parentWallRef.Set(wallSide);
			newParent = wallSide.wall.transform;
		}

		if (newParent != parentT)
		{
			transform.SetParent(newParent, keepWorldPos);
			if(parentT != null)
			{
				var parentObjInfo = parentT.GetComponent<ObjectInfo>();
				if(parentObjInfo != null)
				{
					parentObjInfo.UpdateHoles();
				}
			}
		}

		// Starts the SnapShape's move; PutDown later calls DiscardOrigOutlines on it.
		if (snapShape != null)
		{
			snapShape.StartMove();
		}

		// takeOwnership false skips the multiplayer ownership request, as Read does.
		if (takeOwnership)
		{
			UndoMultiplayer.instance.RequestOwnershipAndSendLostOwnership(gameObject);
		}
	}

	/// <summary>
	/// Ends a move under parentObj. It clears the picked-up bit, resolves the storey, parents the
	/// object and relinks it into that storey's list. It records the mounting wall side and its
	/// wall distance, and lets a parent object recut holes. New items complete creation, and the
	/// snap guides are cleared. Without a prior PickUp it logs an error unless
	/// pickUpFirstIfNecessary is set.
	/// </summary>
	public void PutDown(GameObject parentObj,
						bool takeOwnership = true,
						bool keepWorldPos = true,
						bool pickUpFirstIfNecessary = false)
	{
		if (!HasBit(ObjectFlags.IsPickedUp))
		{
			if (pickUpFirstIfNecessary)
			{
				PickUp(takeOwnership, keepWorldPos, true);
			}
			else
			{
				Utils.LogError("PutDown: missing call to PickUp(): " + Utils.GetObjectPath(gameObject));
			}
		}

		ClearBit(ObjectFlags.IsPickedUp);

		// check for storey
		Storey parentStorey = CameraController.self.GetStorey(parentObj);
		if (parentStorey == null)
		{
			// this is really bad
			Utils.LogError("PutDown " + name + ", parentObj null");
			// Falling back to the current storey keeps the object parented and listed even when
			// the target has no storey.
			parentStorey = CameraController.self.currentStorey;
			parentObj = parentStorey.gameObject;
		}

		if (snapShape != null)
		{
			snapShape.DiscardOrigOutlines();
		}

		// Only objects, wall sides and walls remain direct parents; any other target is replaced
		// by its storey below.
		ObjectInfo     parentObjInfo = parentObj.GetComponent<ObjectInfo>();
		WallSide       wallSide = parentObj.GetComponent<WallSide>();
		Wall           parentWall = parentObj.GetComponent<Wall>();

		if (parentObjInfo == null && wallSide == null && parentWall == null && parentStorey != null)
		{
			// normal behaviour
			parentObj = parentStorey.gameObject;
		}

		transform.SetParent(parentObj.transform, keepWorldPos);

		AddToStoreyList(parentStorey);

		// The mount reference changes only when the parent is not a wall, so a wall parent keeps
		// the wall side recorded by PickUp. Curved wall sides that are not convex ask their wall
		// to update its objects.
		if (parentWall == null)
		{
			parentWallRef.Set(wallSide);
			if(wallSide != null && wallSide.IsCurved() && !wallSide.IsCurvedConvex())
			{
				wallSide.wall.RequestObjectUpdate();
			}
		}
		UpdateWallDistance();

		// update new parent hole list
		if (parentObjInfo != null)
		{
			parentObjInfo.UpdateHoles();
		}

		if (CameraController.self.createdNewItem)
		{
			OnCreationComplete();
		}

		// tidy up all references to objects currently intersecting
		SnapItems.Clear();
	}

	/// <summary>
	/// Distance from the mounted wall side's centre along the wall to this object's position, via
	/// DistAlongWallFromCentre; 0 when not mounted.
	/// </summary>
	public float CalcWallDistance()
	{
		WallSide wallSide = parentWallRef.Get();
		if (wallSide != null)
		{
			return wallSide.DistAlongWallFromCentre(transform.position);
		}
		return 0;
	}

	public void UpdateWallDistance()
	{
		wallDistance = CalcWallDistance();
	}

	/// <summary>
	/// Re-seats a wall-mounted object at wallDistance along its wall side, at its current height,
	/// facing the wall normal. Straight walls first refresh wallDistance from the current position,
	/// while curved walls reuse the stored value. Unmounted objects are left alone.
	/// </summary>
	public void UpdateWallMount()
	{
		WallSide wallSide = parentWallRef.Get();
		if (wallSide != null)
		{
			if(!wallSide.IsCurved())
			{
				UpdateWallDistance();
			}

			Vector3 newWorldPt = wallSide.GetPtAtDistFromCentre(wallDistance, transform.position.y);
			Vector3 newWorldNormal = wallSide.GetNormal(newWorldPt);

			if(wallSide.IsCurved() && !wallSide.IsCurvedConvex())
			{
				// move object in, based on the length of our object
				newWorldPt += Utils.ChordToArcHeight(dimensions.x, wallSide.radius) * newWorldNormal;
			}

			transform.position = newWorldPt;
			Utils.FaceHorizontalNormal(transform, newWorldNormal);
		}
	}

	// pixel is local space, so you could do something like Input.mousePosition - camera.pixelRect.min
	public Vector3 GetPixelOffsetToBase(Vector3 pixel, out Vector3 offset3D, Camera cam = null)
	{
		// Screen offset from a pixel to the object's base point, using the main camera by default.
		// The base is the stairs' bottom at the object's height, or the object position otherwise.
		// offset3D is that base minus localPosition, with y zeroed.
		CameraController cc = CameraController.self;
		if (cam == null)
		{
			cam = cc.cam;
		}
		Vector3 basePt;
		Stairs stairs = GetStairs();
		if (stairs != null)
		{
			basePt = stairs.GetBottomPos();
			basePt.y = transform.position.y;
		}
		else
		{
			basePt = transform.position;
		}
		offset3D = basePt - transform.localPosition;
		offset3D.y = 0;
		return cam.WorldToScreenPoint(basePt) - pixel;
	}

	///////////////////////////////////////////
	// storey / wall helpers
	///////////////////////////////////////////

	public Storey GetStorey()
	{
		return storey;
	}

	/// <summary>
	/// Finds the room in this order: a wall side parent's room, then the first interior room of the
	/// storey containing the object's centre, then the first snapped wall's interior room, else
	/// null. The object must have a parent transform.
	/// </summary>
	public ArchRoom GetRoom()
	{
		WallSide wallSide = transform.parent.GetComponent<WallSide>();
		if (wallSide != null)
		{
			return wallSide.room;
		}
		if (storey != null)
		{
			Vector3 centre = GetCentre();
			ArchRoom room = null;
			while ((room = storey.ForEachInteriorRoom(room)) != null)
			{
				if (room.IsPointInRoom(centre))
				{
					return room;
				}
			}
		}
		if (snappedWall != null && snappedWall.room != null && snappedWall.room.isInterior)
		{
			return snappedWall.room;
		}
		return null;
	}

	public WallSide GetWallSide()
	{
		WallSide wallSide = transform.parent.GetComponent<WallSide>();
		return wallSide;
	}

	/// <summary>
	/// Two objects are the same type when their uniqueId values match, when both are stairs, or
	/// when both are columns. With mustTakeMaterial, both columns also need AllowMaterial. OnMoved
	/// passes false to pick which objects to snap and measure against.
	/// </summary>
	public bool IsSameType(ObjectInfo objInfo, bool mustTakeMaterial)
	{
		if (objInfo == null)
		{
			return false;
		}
		// if they have the same object id
		if (uniqueId == objInfo.uniqueId)
		{
			return true;
		}
		// if they match all stairs
		Stairs stairs = GetStairs();
		Stairs otherStairs = objInfo.GetStairs();
		if (stairs != null && otherStairs != null)
		{
			return true;
		}
		// if they match all columns with this condition on
		Column column = GetColumn();
		Column otherColumn = objInfo.GetColumn();
		if (column != null && otherColumn != null)
		{
			if (!mustTakeMaterial)
			{
				return true;
			}
			else if (column.HasBit(ColumnFlags.AllowMaterial) && otherColumn.HasBit(ColumnFlags.AllowMaterial))
			{
				return true;
			}
		}

		return false;
	}

	public bool IsSameType(GameObject obj, bool mustTakeMaterial)
	{
		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
		return IsSameType(objInfo, mustTakeMaterial);
	}

	/// <summary>
	/// Placeholders never cut holes; otherwise any hole entry is enough.
	/// </summary>
	public bool CutsHoles()
	{
		if (isPlaceHolder)
		{
			return false;
		}
		return (holes != null) && (holes.Length > 0);
	}

	public bool HasHoles()
	{
		for (int i = 0; i < originalMeshes.Count; i++)
		{
			if (originalMeshes[i] != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the children named Top and Sides of a kitchen bench's geometry object, when present;
	/// other kinds get an empty list.
	/// </summary>
	public List<GameObject> GetObjectsToReceiveHoles()
	{
		GameObject geomObj = CameraController.GetGeometryObject(gameObject);
		List<GameObject> objectsWithHoles = new List<GameObject>();
		KitchenBench kb = GetKitchenBench();
		if(kb != null)
		{
			Transform top = geomObj.transform.Find("Top");
			Transform sides = geomObj.transform.Find("Sides");
			if(top != null)
			{
				objectsWithHoles.Add(top.gameObject);
			}
			if(sides != null)
			{
				objectsWithHoles.Add(sides.gameObject);
			}
		}
		return objectsWithHoles;
	}

	/// <summary>
	/// Restores saved surface meshes in index order and clears their slots; the loop stops at the
	/// first slot with no saved mesh. Placeholders are skipped.
	/// </summary>
	public void RemoveHoles()
	{
		if (isPlaceHolder)
		{
			return;
		}
		for(int i = 0; i < originalMeshes.Count; i++)
		{
			if (originalMeshes[i] == null)
			{
				return;
			}
			// restore original mesh
			Utils.SetObjectMesh(objectsWhoAcceptHoles[i], originalMeshes[i], null);
			originalMeshes[i] = null;
		}
	}

	/// <summary>
	/// Recuts holes in each surface. It removes old holes, gathers child objects that cut holes,
	/// and moves their hole points from child space through world space into the surface's space.
	/// It then keeps the uncut mesh in originalMeshes and installs the cut mesh. Placeholders are
	/// skipped, and so is any object with a pending rebuild, since RequestGeometryUpdate has
	/// already removed its holes. With no hole-cutting child it returns, leaving the original mesh.
	/// </summary>
	public void UpdateHoles()
	{
		if (isPlaceHolder)
		{
			return;
		}

		if (AwaitingGeometryUpdate())
		{
			return;
		}
		RemoveHoles();

		for (int i = 0; i < objectsWhoAcceptHoles.Count; i++)
		{
			GameObject surface = objectsWhoAcceptHoles[i];

			// find all ObjectInfo children
			Mesh originalMesh = Utils.GetObjectMesh(surface);
			List<ObjectInfo> objsWithHoles = new List<ObjectInfo>();
			foreach (Transform child in transform)
			{
				GameObject child1st = CameraController.GetGeometryObject(child.transform.gameObject);
				ObjectInfo cInfo = child1st.transform.GetComponent<ObjectInfo>();
				if (cInfo != null)
				{
					if (cInfo.CutsHoles())
					{
						if (CameraController.IsAllowedOnObjectSide(cInfo.gameObject))
						{
							// A child resolving to this object while the touch normal is mostly
							// vertical stops the update.
							if(cInfo == this && Utils.GetMajorAxis(CameraController.self.touchingNormal) == 1)
							{
								return;
							}
						}
						objsWithHoles.Add(cInfo);
					}
				}
			}

			if (objsWithHoles.Count == 0)
			{
				return;
			}

			// scale and position all the ObjectInfo children into our space
			List<Vector3[]> holes = new List<Vector3[]>();
			foreach (ObjectInfo child in objsWithHoles)
			{
				for (int j = 0; j < child.holes.Length; j++)
				{
					// Clone copies the point array, so transforming it leaves the child's stored
					// hole unchanged.
					Vector3[] cParentSpaceHole = (Vector3[])child.holes[j].hole.Clone();
					cParentSpaceHole[0] = child.transform.TransformPoint(cParentSpaceHole[0]);
					cParentSpaceHole[1] = child.transform.TransformPoint(cParentSpaceHole[1]);
					cParentSpaceHole[2] = child.transform.TransformPoint(cParentSpaceHole[2]);
					cParentSpaceHole[3] = child.transform.TransformPoint(cParentSpaceHole[3]);
					cParentSpaceHole[0] = surface.transform.InverseTransformPoint(cParentSpaceHole[0]);
					cParentSpaceHole[1] = surface.transform.InverseTransformPoint(cParentSpaceHole[1]);
					cParentSpaceHole[2] = surface.transform.InverseTransformPoint(cParentSpaceHole[2]);
					cParentSpaceHole[3] = surface.transform.InverseTransformPoint(cParentSpaceHole[3]);
					holes.Add(cParentSpaceHole);
				}
			}

			// save a copy of existing mesh if there is one
			originalMeshes[i] = originalMesh;

			Mesh meshWithHoles = Utils.CutMesh(originalMesh, holes, false);
			Utils.SetObjectMesh(surface, meshWithHoles, null);
		}
	}

	/////////////////////
	// Snapping
	/////////////////////

	static private List<ObjectInfo> updateSnapList = new List<ObjectInfo>();
	/// <summary>
	/// These static queues hold objects waiting for deferred snap, geometry and skirting work. The
	/// matching ObjectFlags bit is set on joining, so an object is queued at most once until the
	/// drain clears the bit.
	/// </summary>
	static private List<ObjectInfo> updateGeometryList = new List<ObjectInfo>();
	static private List<ObjectInfo> pendingSkirtUpdates = new List<ObjectInfo>();

	/// <summary>
	/// Curve and connection queries defer to the SnapShape and report none without one.
	/// </summary>
	public Curve GetCurve()
	{
		if (snapShape == null)
		{
			return null;
		}
		return snapShape.GetCurve();
	}

	public bool IsConnected()
	{
		if(snapShape == null)
		{
			return false;
		}
		return snapShape.IsConnected();
	}

	public bool IsConnected(ObjectInfo objInfo)
	{
		if (objInfo == null || snapShape == null)
		{
			return false;
		}
		return snapShape.IsConnected(objInfo.snapShape);
	}

	public bool IsConnectedViaJoiner(ObjectInfo objInfo)
	{
		if (snapShape == null)
		{
			return false;
		}
		return snapShape.IsConnectedViaJoiner(objInfo.snapShape);
	}

	/// <summary>
	/// Only round columns may sink into walls; UpdateWallSnap reads this for AutoSink.
	/// </summary>
	public bool CanSinkIntoWalls()
	{
		Column column = GetColumn();
		return column != null && column.HasBit(ColumnFlags.Round);
	}

	/// <summary>
	/// Collision handling runs only for the object being handled: the selected object while it is
	/// resized, the touched object, the selected object while a widget is touched, or a just-pasted
	/// object. Returns false before the CameraController exists.
	/// </summary>
	bool WantCollisions()
	{
		if (CameraController.self == null)
		{
			return false;
		}

		if (isResizingByResizeHandler && gameObject == CameraController.self.selectedObj)
		{
			return true;
		}
		if(gameObject == CameraController.self.touchingObj)
		{
			return true;
		}
		if (CameraController.IsObjectWidget(CameraController.self.touchingObj)
		 && gameObject == CameraController.self.selectedObj)
		{
			return true;
		}
		if (gameObject == CameraController.self.pastedObject)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Unity runs FixedUpdate before each physics step's collision callbacks, so this resets the
	/// shared collision state that the callbacks then rebuild. The wall side slots start from the
	/// snapped walls, so those count as already hit.
	/// </summary>
	void FixedUpdate()
	{
		if (WantCollisions())
		{
			CameraController.self.isObjectColliding = false;
			CameraController.self.tooManyWallSideCollisions = false;
			CameraController.self.wallSideCollision1 = snappedWall;
			CameraController.self.wallSideCollision2 = snappedWall2;
			CameraController.self.wallSideCollision3 = snappedWall3;
			CameraController.self.objectCollisions.Clear();
		}
	}

	/// <summary>
	/// A contact that persists across physics steps is handled exactly like a new one.
	/// </summary>
	void OnCollisionStay(Collision collision)
	{
		OnCollisionEnter(collision);
	}

	/// <summary>
	/// Collects the contact points, maps the collider to its main object and classifies the hit.
	/// For a pasted object the outcome is then checked here. If it left the paste colliding, or
	/// touching too many wall sides, the paste is undone by selecting and deleting it. The same
	/// happens when it touches an object not snapped to the first wall side hit.
	/// </summary>
	void OnCollisionEnter(Collision collision)
	{
		int numContacts = collision.contacts.Length;
		Vector3[] checkPts = new Vector3[numContacts];
		for (int i = 0; i < numContacts; i++)
		{
			checkPts[i] = collision.contacts[i].point;
		}
		GameObject obj = CameraController.GetMainObject(collision.gameObject);
		OnCollisionEnter(obj, checkPts);

		// delete copy objects (only do the "not wanted" check once at ObjectInfo)
		if (CameraController.self.pastedObject == gameObject)
		{
			bool collisionWanted = !CameraController.self.isObjectColliding && !CameraController.self.tooManyWallSideCollisions;

			// disallow pasted object wallside collisions
			if (collisionWanted && CameraController.self.wallSideCollision1 != null)
			{
				ObjectInfo colObjInfo = obj.GetComponent<ObjectInfo>();
				collisionWanted = (colObjInfo == null || colObjInfo.IsSnappedToWallSide(CameraController.self.wallSideCollision1));
			}

			if (!collisionWanted)
			{
				Log(Time.frameCount + " DELETING: Pasted " + Utils.GetObjectPath(CameraController.self.pastedObject));
				Log(" gameObject " + Utils.GetObjectPath(gameObject));
				Log(" collider " + Utils.GetObjectPath(obj));
				Log(" touchingParent " + Utils.GetObjectPath(CameraController.self.touchingParent));
				Utils.Notify("Paste prevented:\ncollision detected");
				CameraController.self.SelectWithoutEvent(CameraController.self.pastedObject);
				CameraController.self.DeleteSelectedObj();
				CameraController.self.pastedObject = null;
			}
		}
	}

	/// <summary>
	/// Classifies one contact while this object is handled. Each filter either returns, ignoring
	/// the hit, or lets it fall through. A surviving hit records a wall side in the three collision
	/// slots, joins objectCollisions as a snapping candidate, or sets isObjectColliding to block
	/// placement. Earlier filters decide which later ones see the hit, so their order matters.
	/// </summary>
	public void OnCollisionEnter(GameObject obj, params Vector3[] points)
	{
		if (!WantCollisions())
		{
			return;
		}
		CameraController cc = CameraController.self;
		// filter things we're not interested in ..
		if (obj == null || CameraController.IsObjectWidget(obj) || cc.IsWallWidget(obj) || cc.IsPolygonCornerWidget(obj))
		{
			return;
		}
		// Only layers in the scene mask but not the sketch mask count: an object on layer 9 is
		// considered only if bit 512 is in that set.
		if (!Utils.HasBit(Utils.ClearBits(UnityLayer.SceneMask, UnityLayer.SketchMask), 1 << obj.layer))
		{
			return;
		}

		// don't check against me and descendants
		GameObject mainObj = CameraController.GetMainObject(gameObject);
		obj = CameraController.GetMainObject(obj);
		if (Utils.IsAncestor(mainObj, obj))
		{
			FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore collision with descendants");
			return;
		}

		// object on top of material (i.e. hitting material we're sitting on - allow it)
		if (Utils.IsAncestor(obj, cc.touchingParent) && cc.touchingCanSitOnParent)
		{
			if (cc.logCollisions != ApexDebugLevel.None)
			{
				if (CameraController.self.pastedObject != null)
				{
					ShowCollisionPoints(ref points, Color.green, 5);
				}
				else
				{
					ShowCollisionPoints(ref points, Color.green);
				}
			}

			// if we're trying to place an object on on a surface (e.g. a table), we'll hit other objects *vertically* adjacent to it
			// that's ok - but if you hit something *horizontally* adjacent, reject the collision
			float baseDot = Vector3.Dot(mainObj.transform.position, cc.touchingNormal);
			for (int i = 0; i < points.Length; i++)
			{
				float dot = Vector3.Dot(points[i], cc.touchingNormal);
				if (!Utils.AlmostEqual(dot, baseDot, 0.01f) && !CameraController.IsAllowedOnWallBottom(gameObject) && !CameraController.IsAllowedOnObjectSide(gameObject))
				{
					Log(Time.frameCount + ": " + name + " hit " + obj.name + ", hit off-plane part of surface we're sitting on, " +
					    "parent " + (cc.touchingParent == null ? "null" : cc.touchingParent.name) + ", path " + Utils.GetUniquePath(obj) +
					    ", normal " + cc.touchingNormal +
					    "\nbaseDot " + baseDot + ", dot " + dot);
					cc.isObjectColliding = true;
					return;
				}
			}
			return;
		}

		// stop floor-type objects hitting wall-type objects (and floors?)
		if (Utils.GetMajorAxis(cc.touchingNormal) == 1 || CameraController.IsAllowedOnFloor(mainObj) || CameraController.IsAllowedOnCeiling(mainObj))
		{
			if (CameraController.IsAllowedOnCeiling(mainObj))
			{
				if (obj.CompareTag("Ceiling"))
				{
					FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore ceilings for ceiling-mounted object");
					return;
				}
			}
			else if (obj.CompareTag("Floor"))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore floors for floor object");
				return;
			}
			// allow, hole in wall (e.g. below a door, or the door itself)
			if (obj.CompareTag("Wall"))
			{
				// Wall contacts all no higher than 0.01 above the storey elevation are ignored: at
				// elevation 3.0, contacts at 3.005 pass, while one at 3.02 keeps the hit.
				Wall wallObj = obj.GetComponent<Wall>();
				float storeyHeight = wallObj.storey.GetElevation();
				bool allBelow = true;
				foreach (Vector3 point in points)
				{
					if (point.y > storeyHeight + 0.01f)
					{
						allBelow = false;
						break;
					}
				}
				if (allBelow)
				{
					FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore strip below door");
					return;
				}
			}
		}

		// ignore ceilings for stairs and columns, and ceilings of other storeys
		if (obj.CompareTag("Ceiling") || obj.CompareTag("Downlight"))
		{
			if (GetStairs() != null || GetColumn() != null)
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", allow stairs & columns to hit ceiling");
				return;
			}
			if (cc.GetStorey(obj) != storey)
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore ceilings below");
				return;
			}
		}

		// A wall-snapped object ignores its wall's room floor, and ceiling objects also ignore
		// that room's ceiling.
		if (snappedWall != null)
		{
			if (obj == snappedWall.room.gameObject)
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore floor when snapped to wall");
				return;
			}
			if (CameraController.IsAllowedOnCeiling(gameObject) && obj == snappedWall.room.ceilingObj)
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore ceiling when snapped to wall");
				return;
			}
		}

		WallSide wallSide = obj.GetComponent<WallSide>();
		SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>();
		Wall wall = obj.GetComponent<Wall>();
		// Mouldings act as their wall side, except that objects set to ignore mouldings pass
		// through anything other than architraves.
		if (skirtingObj != null)
		{
			if (ignoreMouldings && !skirtingObj.skirting.IsArchitrave())
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore skirting/cornice");
				return;
			}
			wallSide = skirtingObj.skirting.GetWallSide();
		}

		Opening opening = CameraController.GetOpening(obj);
		if (opening != null)
		{
			// Openings in a wall this object is snapped to are ignored. For stairs, an opening is
			// replaced by the side of its wall nearest the stairs' position, so the wall-side
			// rules below apply.
			if (IsSnappedToWall(opening.wall))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore collision with openings on snapped wall");
				return;
			}
			if (GetStairs() != null)
			{
				Vector3 selfPtInOpeningWall = transform.position;
				Vector3 hitPt = opening.wall.wallVecs[0].curve.GetNearestPt(selfPtInOpeningWall);
				wallSide = opening.wall.GetSide(selfPtInOpeningWall, hitPt);
			}
		}

		if (wallSide != null && snappedWall != null)
		{
			// ignore wall sides we've already intersected
			if (IsSnappedToWallSpan(wallSide, true))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore snapped wall-side span");
				return;
			}
		}

		if (wall != null && snappedWall != null)
		{
			// ignore a wall we're snapped to (we might hit it though, because we stick up over its centre line)
			if (IsSnappedToWall(wall))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore snapped wall");
				return;
			}

			if (GetStairs() != null)
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore stair hitting top of wall");
				return;
			}
		}

		// if this object is mounted on a wall, ignore walls from an opposing span
		if (wallSide != null && cc.touchingParent != null)
		{
			WallSide parentWallSide = cc.touchingParent.GetComponent<WallSide>();
			if (parentWallSide != null)
			{
				if (wallSide.IsSameSpan(parentWallSide))
				{
					FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore wall span we're mounted on");
					return;
				}
			}
		}

		// ignore height collisions from stuff on the upper storey
		if (wall != null || wallSide != null)
		{
			// Walls count only when they are on the same storey as the current touching parent.
			if (cc.touchingParent != null && cc.GetStorey(obj) != cc.GetStorey(cc.touchingParent))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore collision with wall on lower storey");
				return;
			}
		}

		// Wall sides hit by objects that are not wall-mounted are kept in up to three slots
		// forming a chain of neighbours. A span already in a slot is ignored. A hit that cannot
		// extend the chain, because it is not a neighbour or is a fourth side, sets
		// wallCollisionOk. Here that flag means the hit may block. Later checks can clear it, and
		// if it survives, tooManyWallSideCollisions is set.
		if (wallSide != null && !CameraController.IsAllowedOnWall(gameObject) && !CameraController.IsAllowedOnWallBottom(gameObject))
		{
			WallSide hitWallSide1          = cc.wallSideCollision1;
			WallSide hitWallSide2          = cc.wallSideCollision2;
			WallSide hitWallSide3          = cc.wallSideCollision3;
			if (wallSide.IsSameSpan(hitWallSide1) || wallSide.IsSameSpan(hitWallSide2) || wallSide.IsSameSpan(hitWallSide3))
			{
				// already accounted for
				return;
			}

			bool wallCollisionOk = false;
			// assume more collisions = wall we're about to collide with
			// (think of two boxes slotting together, not a box into a corner)
			// can be wrong (if hit more than 3 sides)
			if (hitWallSide1 == null)
			{
				// first hit
				cc.wallSideCollision1 = wallSide;
			}
			else if (hitWallSide2 == null)
			{
				// second hit
				if (wallSide.IsNeighbour(hitWallSide1))
				{
					cc.wallSideCollision2 = wallSide;
				}
				else
				{
					wallCollisionOk = true;
				}
			}
			else if (hitWallSide3 == null)
			{
				if (wallSide.IsNeighbour(hitWallSide1))
				{
					cc.wallSideCollision3 = wallSide;
				}
				else if (wallSide.IsNeighbour(hitWallSide2))
				{
					// Swapping keeps slot 1 as the side that neighbours both others.
					Utils.Swap(ref cc.wallSideCollision1, ref cc.wallSideCollision2);
					cc.wallSideCollision3 = wallSide;
				}
				else
				{
					wallCollisionOk = true;
				}
			}
			else
			{
				wallCollisionOk = true;
			}

			if(wallCollisionOk)
			{
				// we've hit a wall and appear to be in a corner:
				// if the hit wallSide is a leg of a convex angle we're snapped to, disallow it
				WallSide nextWallSide = wallSide.NextInRoom(false, true);
				WallSide prevWallSide = wallSide.PrevInRoom(false, true);
				if(wallSide.IsJoinConvex(nextWallSide) && IsSnappedToWallSpan(nextWallSide) || prevWallSide.IsJoinConvex(wallSide) && IsSnappedToWallSpan(prevWallSide))
				{
					wallCollisionOk = false;
				}
			}

			if (wallCollisionOk)
			{
				// we're sticking out - this can happen if we're slotted into a box
				// if the object fits within the surrounding bounding box of the two walls, allow it
				if (!wallSide.IsCurved())
				{
					Vector2[] objBounds = GetWorldBBox();
					if (objBounds != null)
					{
						Vector2 wallNormal = Utils.To2D(wallSide.GetNormal(Vector3.zero));
						float wallNormalDist = Vector2.Dot(Utils.To2D(wallSide.start), wallNormal);
						int i;
						for (i = 0; i < objBounds.Length; i++)
						{
							if (Vector2.Dot(objBounds[i], wallNormal) < wallNormalDist - 0.001f)
							{
								break;
							}
						}
						if (i == objBounds.Length)
						{
							wallCollisionOk = false;
						}
					}
				}
			}
			if (wallCollisionOk)
			{
				cc.tooManyWallSideCollisions = true;
			}

			Log(Time.frameCount + ": " + name + " hitWall " + wallSide.ShortName() + ", "
				+ "parent " + (cc.touchingParent == null ? "null" : cc.touchingParent.name) + ", ok " + (!wallCollisionOk));
			return;
		}

		ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();

		// ignore very low floor objects (e.g. rugs)
		if (objInfo != null && objInfo.dimensions.y < 0.1f)
		{
			if (CameraController.IsAllowedOnFloor(obj))
			{
				FullLog(Time.frameCount + ": " + name + " hit " + obj.name + ", ignore collision with very low objects (eg rugs)");
				return;
			}
		}

		// check for hitting other objects which are snappable
		// even if they aren't snapped right now, we need to know EVERY object we collide with, because
		// we are going to try and snap with all of them (see UpdateSnap())
		if (snapShape != null && objInfo != null && objInfo.snapShape != null)
		{
			// Each candidate is listed once per physics step.
			if (cc.objectCollisions.Contains(objInfo))
			{
				return;
			}
			cc.objectCollisions.Add(objInfo);
			Log(Time.frameCount + ": " + name + " hitObject " + objInfo.name + ", "
				+ "parent " + (cc.touchingParent == null ? "null" : cc.touchingParent.name));
			return;
		}

		// Anything not filtered or recorded above blocks placement.
		cc.isObjectColliding = true;
		Log(Time.frameCount + ": " + name + " hit " + obj.name + ", parent "
			+ (cc.touchingParent == null ? "null" : cc.touchingParent.name) + ", path " + Utils.GetUniquePath(obj) + ", normal " + cc.touchingNormal);
	}

	public void ShowCollisionPoints(ref Vector3[] points, Color color, float duration = 0.0f)
	{
	}

	///////////////////////////////////////////
	// object snapping
	///////////////////////////////////////////

	// object is sunk into the centre of the snapped wall if it:
	// 1. has such a bit
	// 2. is on a snapped wall
	public bool IsSunk()
	{
		return (HasBit(ObjectFlags.CentreOnWallSide) || HasBit(ObjectFlags.CentreOnWall)) && snappedWall != null;
	}

	/// <summary>
	/// Delegates to the shared info; without shared info the object can sit on nothing.
	/// </summary>
	public bool CanSitOn(GameObject parent)
	{
		var sharedInfo = GetSharedInfo();
		if (sharedInfo == null)
		{
			return false;
		}
		return sharedInfo.CanSitOn(parent);
	}

	/// <summary>
	/// An object allowed on kitchen surfaces but not on floors is flagged out of bounds when no
	/// bench lies beneath it. It marks the camera controller and returns true.
	/// </summary>
	public bool IsSurfaceObjectSetToOutOfBounds()
	{
		CameraController cc = CameraController.self;
		if (CameraController.CanSitOnKitchenSurface(this) && !CameraController.IsAllowedOnFloor(gameObject) && !HasHitBench())
		{
			cc.SetObjectOutOfBounds();
			return true;
		}
		return false;
	}

	// is it directly above a floor with a kitchen bench on it?
	public bool HasHitBench()
	{
		// Casts a ray from 2 m above the object straight down for 50 m against scene layers, and
		// reports whether any hit belongs to a kitchen bench.
		Vector3 checkPt = transform.position + Vector3.up * 2;
		RaycastHit[] hits = Physics.RaycastAll(checkPt, -Vector3.up, 50, UnityLayer.SceneMask);
		for (int i = 0; i < hits.Length; i++)
		{
			if (CameraController.GetKitchenBench(hits[i].transform.gameObject) != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True when the mask has a front or back side and also a left or right side: Front|Left gives
	/// true, Front|Back gives false.
	/// </summary>
	private bool HasAdjacentSnapSides(int snapSides)
	{
		bool hasFrontOrBack = (Utils.HasBit(snapSides, (int)SnapSides.Front) || Utils.HasBit(snapSides, (int)SnapSides.Back));
		bool hasLeftOrRight = (Utils.HasBit(snapSides, (int)SnapSides.Left) || Utils.HasBit(snapSides, (int)SnapSides.Right));
		return (hasFrontOrBack && hasLeftOrRight);
	}

	/// <summary>
	/// Compares whole walls, so either face of a snapped wall matches.
	/// </summary>
	public bool IsSnappedToWall(Wall wall)
	{
		if (snappedWall != null && snappedWall.wall == wall)
		{
			return true;
		}
		if (snappedWall2 != null && snappedWall2.wall == wall)
		{
			return true;
		}
		if (snappedWall3 != null && snappedWall3.wall == wall)
		{
			return true;
		}
		return false;
	}

	public bool IsSnappedToWallSide(WallSide wallSide)
	{
		if (snappedWall == wallSide || snappedWall2 == wallSide || snappedWall3 == wallSide)
		{
			return true;
		}
		return false;
	}

	public bool IsSnappedToWallSpan(WallSide wallSide, bool includeSunkObjectsOnOtherSide = false, bool skipHidden = false)
	{
		// Walks every wall side of the span from its start. Normally a snapped side must lie in
		// the span. For sunk objects with includeSunkObjectsOnOtherSide, any side whose wall the
		// object is snapped to counts, which takes in the opposite face.
		bool sunkCheck = includeSunkObjectsOnOtherSide && IsSunk();
		wallSide = wallSide.StartOfSpan(skipHidden);
		while (wallSide != null)
		{
			if (sunkCheck)
			{
				if (IsSnappedToWall(wallSide.wall))
				{
					return true;
				}
			}
			else if (IsSnappedToWallSide(wallSide))
			{
				return true;
			}
			wallSide = wallSide.NextInSpan(skipHidden);
		}
		return false;
	}

	public void TryWallsideSnap(WallSide wallSide)
	{
		// already snapped to the wall side?
		if (wallSide == snappedWall)
		{
			return;
		}
		// already snapped to another wall side of the same span?
		if (wallSide == snappedWall2 || wallSide == snappedWall3)
		{
			SnapToWall(wallSide, snappedWall);
		}
		else
		{
			SnapToWall(wallSide);
		}
	}

	// once you're snapped to a wall, you keep snapping to that wall, overriding your y angle rotation
	// snapWall2 and snapWall3 are, in clockwise order, the two other wall sides this object should adjust its rotation to match (if one of BackLeft, BackRight, FrontLeft, FrontRight)
	public void SnapToWall(WallSide wallSide, WallSide wallSide2 = null, WallSide wallSide3 = null, bool takeOwnership = true)
	{
		// Replaces all three snapped walls. When the second and third are neighbours, the sides
		// are reordered so the primary neighbours both where the neighbour tests allow. Snap type
		// bits are cleared, and a snap update is queued while snapped. Geometry is rebuilt when
		// any slot changed, and the highlight refreshes when snapped state flips. wallSide2 must
		// be set whenever wallSide3 is.
		WallSide prevWallSide  = snappedWall;
		WallSide prevWallSide2 = snappedWall2;
		WallSide prevWallSide3 = snappedWall3;
		if (wallSide3 != null && wallSide2.IsNeighbour(wallSide3))
		{
			// order the wallSides clockwise
			if (!wallSide.IsNeighbour(wallSide2))
			{
				Utils.Swap(ref wallSide, ref wallSide3);
			}
			else if (!wallSide.IsNeighbour(wallSide3))
			{
				Utils.Swap(ref wallSide, ref wallSide2);
			}
		}
		snappedWall  = wallSide;
		snappedWall2 = wallSide2;
		snappedWall3 = wallSide3;

		// clear info about relative positions
		ClearBit(ObjectFlags.SnapTypeMask);

		if(snappedWall != null)
		{
			NeedSnapUpdate();
		}

		if (snappedWall != prevWallSide || snappedWall2 != prevWallSide2 || snappedWall3 != prevWallSide3)
		{
			RequestGeometryUpdate(true);
		}

		if ((snappedWall == null) != (prevWallSide == null))
		{
			CameraController.sceneHighlighter.UpdateHighlight(null, false);
		}
	}

	/// <summary>
	/// Clears all three slots through SnapToWall(null).
	/// </summary>
	public void UnsnapFromWalls()
	{
		SnapToWall(null);
	}

	// snapWall2: wall segment relative to this child object (used to snap wall positions)
	private bool GetSecondarySnapPoints(WallSide snapWall2, bool allowUnsnap, Vector3 wallDir, Vector3 wallNorm, Vector3 objCentre,
										float bottomY, float topY, ref Vector2[] outline, Vector3 vec,
										out Vector3 fromPt, out Vector3 toPt)
	{
		// For one secondary wall, finds the object point that should touch it (fromPt) and where
		// that point should go (toPt), after the move vec against the primary wall. When the
		// secondary wall comes before the primary in the room, the corner is taken from its end
		// and direction signs flip. Returns false with no wall, or when unsnapping is allowed and
		// the corner is convex or the move along the wall exceeds 0.1.
		fromPt = Vector3.zero;
		toPt = Vector3.zero;

		// for a snapWall2, calculate the extreme point in the direction of the snapWall2's normal
		if (snapWall2 == null)
		{
			return false;
		}
		WallSide effectiveSnapWall = snappedWall;
		float dirSignCorrection = 1;
		if (snapWall2 == snappedWall.prevInRoom)
		{
			effectiveSnapWall = snapWall2;
			dirSignCorrection = -1;
		}
		if (allowUnsnap && effectiveSnapWall.IsNextJoinConvex())
		{
			return false;
		}
		Vector3 snap2Normal = snapWall2.GetNormal(objCentre);
		Vector2 snap2Normal2D = Utils.To2D(snap2Normal);
		Vector2 extreme1Pt2D;
		// The two outline points furthest along the negative of the secondary wall's normal, at
		// bottom height and shifted by vec.
		fromPt = Utils.To3D(Utils.FindExtremePts(ref outline, -snap2Normal2D, out extreme1Pt2D), bottomY);
		toPt = Utils.To3D(extreme1Pt2D, bottomY);

		fromPt += vec;
		toPt += vec;
		// does using the hull vec move the point we'll snap to a long way from snappedWall? if so reverse it
		if (snappedWall.DistFromWall(toPt) < snappedWall.DistFromWall(fromPt))
		{
			Utils.Swap(ref fromPt, ref toPt);
		}

		// check if we should reverse "in from" and "away from"
		float dist1 = Vector3.Dot(fromPt, snap2Normal);
		float dist2 = Vector3.Dot(toPt, snap2Normal);
		if (Utils.AlmostEqual(dist1, dist2))
		{
			if (Vector3.Dot(toPt, wallNorm) > Vector3.Dot(fromPt, wallNorm))
			{
				fromPt = toPt;
			}
		}
		else if (dist2 < dist1)
		{
			fromPt = toPt;
		}

		// The target keeps fromPt's distance from the primary wall and is held off the secondary
		// wall by its moulding depth. Sunk objects subtract their centre offset, and CentreOnWall
		// also subtracts half the secondary wall's thickness.
		float ptDist = snappedWall.DistFromWall(fromPt);
		float offset2 = 0;

		float dist      = snapWall2.ArcDist(fromPt);
		offset2        += snapWall2.MaxMouldingDepth(dist, dist, bottomY, topY, ignoreMouldings, this);

		Vector3 fromExtreme;
		if (dirSignCorrection >= 0)
		{
			effectiveSnapWall.GetNextCornerPoint(out fromExtreme, ptDist, offset2);
		}
		else
		{
			effectiveSnapWall.GetNextCornerPoint(out fromExtreme, offset2, ptDist);
		}

		// if we're in the centre of the wall, include the thickness of the wall for this calculation
		if (HasBit(ObjectFlags.CentreOnWallSide))
		{
			offset2 -= Vector3.Dot(objCentre - fromPt, snap2Normal);
		}
		else if (HasBit(ObjectFlags.CentreOnWall))
		{
			offset2 -= Vector3.Dot(objCentre - fromPt, snap2Normal);
			offset2 -= snapWall2.wall.thickness / 2;
		}

		if (dirSignCorrection >= 0)
		{
			effectiveSnapWall.GetNextCornerPoint(out toPt, ptDist, offset2);
		}
		else
		{
			effectiveSnapWall.GetNextCornerPoint(out toPt, offset2, ptDist);
		}

		// test to see if we're going to snap too far around the corner
		const float maxSnapTollerance = 0.1f;

		// fromExtreme uses the unadjusted offset, so this is how far the object would travel along
		// the primary wall to reach the corner.
		vec = (fromExtreme - fromPt).SetY(0);
		if (allowUnsnap && Vector3.Dot(vec, wallDir * dirSignCorrection) > maxSnapTollerance)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// 2D outline used for snapping and measuring. Columns use their own outline, curved SnapShape
	/// objects use the snap shape outline, and the rest use the world box corners from
	/// GetWorldBBox, which is null without a box.
	/// </summary>
	public Vector2[] GetOutline()
	{
		Curve curve = GetCurve();
		Vector2[] outline;
		Column column = GetColumn();
		if (column != null)
		{
			outline = Utils.To2D(column.GetOutline(false, true));
		}
		else if (snapShape != null && curve != null && curve.IsCurved())
		{
			// curved objects use the snap shape outline
			outline = snapShape.GetOutline2D(false, false);
		}
		else
		{
			// other objects
			outline = GetWorldBBox();
			if (outline == null)
			{
				return null;
			}
		}
		return outline;
	}

	// returns the index of the first near wall of a sequence of near walls (wrapping around), or -1 if none are near
	static private int FindStartOfNearWallSequence(List<NearbyWallInfo> wallInfos)
	{
		// Returns the index that starts a run of near entries, treating the list as circular. If
		// entry 0 is not near, the first near index is returned. If entry 0 is near, the run may
		// wrap, so the search walks back from the end: near flags T, F, T, T give 2, where the run
		// 2, 3, 0 begins. Returns -1 when no entry is near.
		int start;
		for (start = 0; start < wallInfos.Count; start++)
		{
			if (wallInfos[start].isNear)
			{
				break;
			}
		}
		if (start >= wallInfos.Count)
		{
			// no near walls
			return -1;
		}
		if (start > 0)
		{
			return start;
		}
		// search from the end
		int end = 0;
		start = wallInfos.Count - 1;
		for (; start > 0; start--)
		{
			if (!wallInfos[start].isNear)
			{
				break;
			}
			end = start;
		}
		return end;
	}

	/// <summary>
	/// Finds where an unusable area ends beside one wall entry, walking in direction sign (-1
	/// toward the start, +1 toward the end). From the outline point nearest the wall it steps along
	/// both the object outline and the wall outline. Each step advances whichever is behind across
	/// the direction to the wall and interpolates the other to match. It stops once the gap exceeds
	/// thresholdCmp (unless the entry must reach the wall point) or neither can advance. The last
	/// step is then interpolated back to where the gap equals threshold.
	/// </summary>
	private void FindEdgeOfUnusableArea(List<NearbyWallInfo> wallInfos, int wallInfoIndex, List<Vector2> wallOutline, ref Vector2[] objOutline, int sign,
											float threshold, float thresholdCmp,
											out Vector2 objPt, out Vector2 wallPt, out int objIndex, out int wallIndex)
	{
		NearbyWallInfo wallInfo = wallInfos[wallInfoIndex];
		Vector2 proj      = (sign < 0) ? wallInfo.dirToWallAtStart : wallInfo.dirToWallAtEnd;
		bool goToWallPt   = (sign < 0) ? wallInfo.goToStartOfWall : wallInfo.goToEndOfWall;
		Vector2 perpToProj = Utils.Clock90(proj);
		int objOlIndex     = wallInfo.objOutlineIndex;
		objPt              = objOutline[objOlIndex];

		// if objPt is level with the previous corner, use that one instead
		Vector2 sPt        = objOutline[Utils.Mod(objOlIndex - sign, objOutline.Length)];
		float dist1        = Vector2.Dot(objPt, proj);
		float dist2        = Vector2.Dot(sPt, proj);
		if(Utils.AlmostEqual(dist1, dist2))
		{
			objOlIndex     = Utils.Mod(objOlIndex - sign, objOutline.Length);
			objPt          = sPt;
		}

		float ptOnPerpLine = Vector2.Dot(objPt, perpToProj);
		float dotWithProj  = 0;

		int i;
		// Finds the first inner wall outline point past the object point across the direction to
		// the wall; going forward, the point before it is used.
		for (i = 1; i < wallOutline.Count - 1; i++)
		{
			dotWithProj = Vector2.Dot(wallOutline[i], perpToProj);
			if (dotWithProj > ptOnPerpLine)
			{
				break;
			}
		}

		if(sign > 0)
		{
			i--;
		}

		dotWithProj = Vector2.Dot(wallOutline[i], perpToProj);
		float dot1 = ptOnPerpLine;
		float dot2 = dotWithProj;

		int newObjOlIndex = objOlIndex;
		int newWallIndex = i;
		bool dontAdvance = false;
		float oldPtOnPerpLine;
		do
		{
			if (newObjOlIndex == objOlIndex)
			{
				newObjOlIndex = Utils.Mod(objOlIndex + sign, objOutline.Length);
				dot1 = Vector2.Dot(objOutline[newObjOlIndex], perpToProj);
				if (dot1 * sign <= ptOnPerpLine * sign + 0.001f)
				{
					// this accounts for the corner being a T-junction vertex of another unsatisfied object
					dontAdvance = true;
				}
			}

			if (newWallIndex == i)
			{
				newWallIndex = i + sign;
				if(newWallIndex < 0 || newWallIndex >= wallOutline.Count)
				{
					dontAdvance = true;
				}
				else
				{
					dot2 = Vector2.Dot(wallOutline[newWallIndex], perpToProj);
					if (dot2 * sign <= dotWithProj * sign + 0.001f)
					{
						dontAdvance = true;
					}
				}
			}

			if (!dontAdvance)
			{
				if (dot1 * sign < dot2 * sign)
				{
					objOlIndex = newObjOlIndex;
					ptOnPerpLine   = dot1;
				}
				else
				{
					i = newWallIndex;
					dotWithProj = dot2;
				}
			}

			oldPtOnPerpLine = ptOnPerpLine;
			objPt   = objOutline[objOlIndex];
			wallPt  = wallOutline[i];

			// The side that is ahead is brought back to the other's position by interpolating
			// along its next edge.
			if (ptOnPerpLine * sign > dotWithProj * sign)
			{
				int adjustedWallIndex = i + sign;
				if(adjustedWallIndex < 0 || adjustedWallIndex >= wallOutline.Count)
				{
					dontAdvance = true;
				}
				else
				{
					Vector2 newPos      = wallOutline[adjustedWallIndex];
					float wallNewPerp   = Vector2.Dot(newPos, perpToProj);
					float ratio         = Utils.Ratio(ptOnPerpLine, dotWithProj, wallNewPerp);
					wallPt              = Vector2.Lerp(wallPt, newPos, ratio);
					oldPtOnPerpLine     = ptOnPerpLine;
				}
			}
			else
			{
				int adjustedObjIndex = Utils.Mod(objOlIndex + sign, objOutline.Length);
				Vector2 newPos      = objOutline[adjustedObjIndex];
				float objNewPerp    = Vector2.Dot(newPos, perpToProj);
				float ratio         = Utils.Ratio(dotWithProj, ptOnPerpLine, objNewPerp);
				objPt               = Vector2.Lerp(objPt, newPos, ratio);
				oldPtOnPerpLine     = dotWithProj;
			}

			if(Vector2.Dot(wallPt - objPt, proj) > thresholdCmp && !goToWallPt)
			{
				// cut off the edge of unusable area, so that we don't imply that you can't put an object within "threshold" distance of a corner
				break;
			}
		} while (!dontAdvance);

		int tempObjOlIndex = objOlIndex;
		int tempWallIndex = i;

		if (!dontAdvance)
		{
			if (ptOnPerpLine * sign > dotWithProj * sign)
			{
				tempObjOlIndex = Utils.Mod(objOlIndex - sign, objOutline.Length);
				ptOnPerpLine = Vector2.Dot(objOutline[tempObjOlIndex], perpToProj);
			}
			else
			{
				tempWallIndex = i - sign;
				if(tempWallIndex < 0 || tempWallIndex >= wallOutline.Count)
				{
					dontAdvance = true;
				}
				else
				{
					dotWithProj = Vector2.Dot(wallOutline[tempWallIndex], perpToProj);
				}
			}
		}

		if (!dontAdvance)
		{
			Vector2 newObjPt    = objOutline[tempObjOlIndex];
			Vector2 newWallPt   = wallOutline[tempWallIndex];

			float ratio;
			if (ptOnPerpLine * sign > dotWithProj * sign)
			{
				ratio = Utils.Ratio(ptOnPerpLine, dotWithProj, oldPtOnPerpLine);
				newWallPt = Vector2.Lerp(newWallPt, wallPt, ratio);
			}
			else
			{
				ratio = Utils.Ratio(dotWithProj, ptOnPerpLine, oldPtOnPerpLine);
				newObjPt = Vector2.Lerp(newObjPt, objPt, ratio);
			}

			// clip the edge where the gap between object and wall reaches the threshold
			float newGap = Vector2.Dot(newWallPt - newObjPt, proj);
			float oldGap = Vector2.Dot(wallPt - objPt, proj);
			ratio = Utils.Ratio(threshold, newGap, oldGap);
			objPt = Vector2.Lerp(newObjPt, objPt, ratio);
			wallPt = Vector2.Lerp(newWallPt, wallPt, ratio);
		}

		objOlIndex = tempObjOlIndex;
		i = tempWallIndex;
		objIndex = objOlIndex;
		wallIndex = i;
	}

	// polygons and room are passed when recursing into rooms the object straddles
	public List<List<Vector2>> GetUnusableAreaOutline(float threshold, List<List<Vector2>> polygons = null, ArchRoom room = null, bool doLog = false)
	{
		// Builds polygons for floor strips between a column and nearby walls that are too narrow
		// to use. Non-columns get the incoming list back as is. A column with no interior room,
		// walls or outline returns the list only when it already holds polygons, else null. The
		// top-level call also recurses, once per room, into interior rooms beyond walls the column
		// straddles, adding to the same list; recursive calls pass a room and go no deeper.
		if (GetColumn() == null)
		{
			return polygons;
		}

		if (polygons == null)
		{
			polygons = new List<List<Vector2>>();
		}
		List<ArchRoom> roomsVisitedForStraddle = null;
		if (room == null)
		{
			roomsVisitedForStraddle = new List<ArchRoom>();
		}
		if (room == null)
		{
			room = GetRoom();
		}
		if (room == null || !room.isInterior || room.firstSide == null)
		{
			if(polygons.Count > 0)
			{
				return polygons;
			}
			return null;
		}

		float nearThreshold = threshold + 0.001f;

		Vector2[] objOutline = GetOutline();
		if (objOutline == null)
		{
			if(polygons.Count > 0)
			{
				return polygons;
			}
			return null;
		}

		if (doLog)
		{
			Utils.Log("GetUnusableAreaOutline for " + description);
			Utils.Log(" threshold " + threshold + ", objOutline:");
			for (int i = 0; i < objOutline.Length; i++)
			{
				Utils.Log("  " + i + ": " + objOutline[i].ToString("f3"));
			}
		}

		// build a list of wall spans and how near they are to the object
		List<NearbyWallInfo> wallInfos = new List<NearbyWallInfo>();
		NearbyWallInfo nwInfo;

		bool allNear = true;
		// First pass: one entry per span of the room, from a span start to its end. Each holds the
		// nearest wall point, the closest outline index, the unit direction between them and the
		// distance. It also records whether that distance is within threshold + 1 mm, whether the
		// span faces the outline, whether it is hidden (wall height of 1 mm or less) and whether
		// it is straddled.
		WallSide firstWallSide = room.firstSide.StartOfSpan(false);
		WallSide wallSide = firstWallSide;
		do
		{
			// combine consecutive spans all in one straight line, otherwise we can end up
			// finding "satisfied" edges between spans, or skipping over parts of the objOutline
			WallSide nextWallSide = wallSide.EndOfSpan(false, WhichEnd.End);
			bool hidden = (wallSide.wall.internalHeight <= 0.001f);
			Vector3 nearestPt3D;
			int ptIndex;
			bool isFacing = WallSide.GetNearestPtConstrainedByNeighbours(ref objOutline, wallSide, nextWallSide, out nearestPt3D, out ptIndex);

			Vector2 nearestPt = Utils.To2D(nearestPt3D);
			Vector2 objPt = objOutline[ptIndex];
			Vector2 dir = nearestPt - objPt;
			float dist = dir.magnitude;
			if (Utils.AlmostZero(dist))
			{
				// happens if nearestPt = objPt
				dir = -Utils.To2D(wallSide.GetNormal(Utils.To3D(nearestPt, 0)));
			}
			else
			{
				dir /= dist;
			}

			bool isNear = (dist <= nearThreshold);
			nwInfo = new NearbyWallInfo();
			nwInfo.wallSide = wallSide;
			nwInfo.wallPt = nearestPt;
			nwInfo.objOutlineIndex = ptIndex;
			nwInfo.dirToWallAtStart = dir;
			nwInfo.dirToWallAtEnd = Vector2.zero;
			nwInfo.goToStartOfWall = false;
			nwInfo.goToEndOfWall = false;
			nwInfo.dist = dist;
			nwInfo.isNear = isNear;
			nwInfo.isFacing = isFacing;
			nwInfo.isHidden = hidden;
			nwInfo.straddlesWall = wallSide.OutlineStraddlesWall(ref objOutline);

			wallInfos.Add(nwInfo);

			if (roomsVisitedForStraddle != null && nwInfo.straddlesWall)
			{
				WallVec wallVec = wallSide.GetWallVec();
				while (wallVec != null)
				{
					var spanRoom = wallVec.otherWay.room;
					if (spanRoom != null && spanRoom != room && spanRoom.isInterior && !roomsVisitedForStraddle.Contains(spanRoom))
					{
						List<List<Vector2>> moreObjOutline = GetUnusableAreaOutline(threshold, polygons, spanRoom);
						if (moreObjOutline != null)
						{
							polygons = moreObjOutline;
						}
						roomsVisitedForStraddle.Add(spanRoom);
					}

					wallVec = wallVec.NextInSpan(WhichEnd.End);
				}
			}

			wallSide = nextWallSide.NextInRoom(false, false);
		} while (wallSide != firstWallSide);

		// Second pass refines each entry; NearbyWallInfo is a class, so writing to nwInfo updates
		// the stored entry.
		for (int i = 0; i < wallInfos.Count; i++)
		{
			nwInfo = wallInfos[i];
			WallSide seg = nwInfo.wallSide;
			WallSide nextWallSide = seg.EndOfSpan(false, WhichEnd.End);
			int ptIndex = nwInfo.objOutlineIndex;
			bool isNear = nwInfo.isNear;
			bool isFacing = nwInfo.isFacing;
			Vector2 nearestPt = nwInfo.wallPt;
			Vector2 dir = nwInfo.dirToWallAtStart;

			if (!isFacing || nwInfo.isHidden)
			{
				// walls not facing the object, and hidden wall segments, can't cause an unusable area
				isNear = false;
			}
			else if (nwInfo.straddlesWall)
			{
				// objects can poke through colinear wall internal wall segments to other rooms, meaning the area is not unusable
				isNear = false;
			}
			else if (Utils.AlmostEqual(nearestPt, Utils.To2D(seg.start)) || Utils.AlmostEqual(nearestPt, Utils.To2D(nextWallSide.end)))
			{
				// we hit a corner, and we don't yet know if we're near the corner
				dir = -Utils.To2D(seg.GetNormal(Utils.To3D(nearestPt, 0)));
				Vector2 wallCornerNormal;
				if (Utils.AlmostEqual(nearestPt, Utils.To2D(seg.start)))
				{
					wallCornerNormal = Utils.Clock90(dir);
				}
				else
				{
					wallCornerNormal = Utils.CounterClock90(dir);
				}
				// find corner of obj
				int cornerIndex = Utils.GetMaxPolygonPtIndex(ref objOutline, wallCornerNormal);
				Vector2 objPt = objOutline[cornerIndex];
				// The span is not near when the object's corner toward the wall corner, or a
				// corner level with it, lies past the wall point along the direction to the wall.
				if (Vector2.Dot(objPt - nearestPt, dir) > 0)
				{
					isNear = false;
					isFacing = false;
				}
				float objPt1 = Vector2.Dot(objPt, wallCornerNormal);
				Vector2 objNextPt = objOutline[Utils.IncMod(cornerIndex, objOutline.Length)];
				float objPt2 = Vector2.Dot(objNextPt, wallCornerNormal);
				if (Utils.AlmostEqual(objPt1, objPt2) && Vector2.Dot(objNextPt - nearestPt, dir) > 0)
				{
					isNear = false;
					isFacing = false;
				}

				objNextPt = objOutline[Utils.DecMod(cornerIndex, objOutline.Length)];
				objPt2 = Vector2.Dot(objNextPt, wallCornerNormal);
				if (Utils.AlmostEqual(objPt1, objPt2) && Vector2.Dot(objNextPt - nearestPt, dir) > 0)
				{
					isNear = false;
					isFacing = false;
				}
			}

			Vector2 dirAtEnd = dir;
			bool goToStartOfWall = false;
			bool goToEndOfWall = false;

			// Next to a straddled span the area has to run to the shared end. The direction comes
			// from the neighbouring wall, and ptIndex moves along the outline while points stay on
			// that wall's negative-normal side and keep getting closer to it.
			if (wallInfos[Utils.DecMod(i, wallInfos.Count)].straddlesWall)
			{
				goToStartOfWall = true;
				WallSide prevWallSide = seg.prevInRoom;
				dir = Utils.To2D(prevWallSide.GetDirection(Utils.To3D((Vector2)nextWallSide.end, 0), SubdivisionType.Smooth));
				float lastDistToWall = Mathf.NegativeInfinity;
				while (true)
				{
					Vector2 outlinePt = objOutline[ptIndex];
					Vector2 tempNearestPt = Utils.To2D(prevWallSide.GetNearestPt(Utils.To3D(outlinePt, 0)));
					Vector2 wallNormal = Utils.To2D(prevWallSide.GetNormal(Utils.To3D(outlinePt, 0)));
					float distToOutline = Vector2.Dot(outlinePt - tempNearestPt, wallNormal);
					if (distToOutline > 0 || distToOutline <= lastDistToWall)
					{
						break;
					}
					lastDistToWall = distToOutline;
					ptIndex = Utils.IncMod(ptIndex, objOutline.Length);
				}
			}
			else if (wallInfos[Utils.IncMod(i, wallInfos.Count)].straddlesWall)
			{
				goToEndOfWall = true;
				WallSide followingWallSide = nextWallSide.nextInRoom;
				dirAtEnd = -Utils.To2D(followingWallSide.GetDirection(Utils.To3D((Vector2)seg.start, 0), SubdivisionType.Smooth));
				float lastDistToWall = Mathf.NegativeInfinity;
				while (true)
				{
					Vector2 outlinePt = objOutline[ptIndex];
					Vector2 tempNearestPt = Utils.To2D(followingWallSide.GetNearestPt(Utils.To3D(outlinePt, 0)));
					Vector2 wallNormal = Utils.To2D(followingWallSide.GetNormal(Utils.To3D(outlinePt, 0)));
					float distToOutline = Vector2.Dot(outlinePt - tempNearestPt, wallNormal);
					if (distToOutline > 0 || distToOutline <= lastDistToWall)
					{
						break;
					}
					lastDistToWall = distToOutline;
					ptIndex = Utils.DecMod(ptIndex, objOutline.Length);
				}
			}

			if (!isNear)
			{
				allNear = false;
			}

			nwInfo.wallSide = seg;
			nwInfo.wallPt = nearestPt;
			nwInfo.objOutlineIndex = ptIndex;
			nwInfo.dirToWallAtStart = dir;
			nwInfo.dirToWallAtEnd = dirAtEnd;
			nwInfo.goToStartOfWall = goToStartOfWall;
			nwInfo.goToEndOfWall = goToEndOfWall;
			nwInfo.isNear = isNear;
			nwInfo.isFacing = isFacing;
		}

		// every wall is near, so there is nothing to mark
		if (allNear)
		{
			if (polygons.Count > 0)
			{
				return polygons;
			}
			return null;
		}

		int firstNear = FindStartOfNearWallSequence(wallInfos);
		if (firstNear < 0)
		{
			// no near walls
			if (polygons.Count > 0)
			{
				return polygons;
			}
			return null;
		}

		// going backwards around the room, mark walls lying between two near walls as near too
		int prevNearIndex = firstNear;
		int lastIndex = Utils.DecMod(prevNearIndex, wallInfos.Count);
		int index = lastIndex;
		do
		{
			nwInfo = wallInfos[index];
			if ((nwInfo.isFacing && !nwInfo.isHidden) || !(nwInfo.dist <= nearThreshold))
			{
				if (!nwInfo.isNear)
				{
					prevNearIndex = -1;
				}
				else
				{
					if (prevNearIndex >= 0)
					{
						int tempIndex = Utils.IncMod(index, wallInfos.Count);
						while (tempIndex != prevNearIndex)
						{
							wallInfos[tempIndex].isNear = true;
							tempIndex = Utils.IncMod(tempIndex, wallInfos.Count);
						}
					}
					prevNearIndex = index;
				}
			}
			index = Utils.DecMod(index, wallInfos.Count);
		} while (index != lastIndex);

		if (doLog)
		{
			Utils.Log(" wallInfos: firstNearWall " + firstNear);
			for (int i = 0; i < wallInfos.Count; i++)
			{
				nwInfo = wallInfos[i];
				Utils.Log("  " + i + ": " + nwInfo.wallSide.ShortName()
									  + ", wallPt " + nwInfo.wallPt
									  + ", objI " + nwInfo.objOutlineIndex
									  + ", goToS" + nwInfo.goToStartOfWall
									  + ", goToE" + nwInfo.goToEndOfWall
									  + ", dirToS " + nwInfo.dirToWallAtStart
									  + ", dirToE " + nwInfo.dirToWallAtEnd
									  + ", facing " + nwInfo.isFacing
									  + ", hid " + nwInfo.isHidden
									  + ", straddle " + nwInfo.straddlesWall
									  + ", dist " + nwInfo.dist + " (" + (nwInfo.isNear ? "NEAR" : "FAR") + ")");
			}
		}

		// Recomputed because the widening may have moved where the first run begins.
		firstNear = FindStartOfNearWallSequence(wallInfos);

		// each run of consecutive near walls makes one unusable area polygon
		for (int i2 = 0; i2 < wallInfos.Count; i2++)
		{
			int curIndex = Utils.Mod(firstNear + i2, wallInfos.Count);
			nwInfo = wallInfos[curIndex];
			if (!nwInfo.isNear)
			{
				continue;
			}

			// find the start edge of the unusable area
			List<Vector2> wallOutline = Utils.To2D(nwInfo.wallSide.GetOutline(true, false, false, true));
			Vector2 objEdgePt;
			Vector2 wallEdgePt;
			int objEdgeIndex;
			int wallEdgeIndex;
			// Start edge, using sign -1, against the first wall of the run; its wall index is
			// where copying of that wall's outline begins.
			FindEdgeOfUnusableArea(wallInfos, curIndex, wallOutline, ref objOutline, -1, threshold, nearThreshold, out objEdgePt, out wallEdgePt, out objEdgeIndex, out wallEdgeIndex);
			List<Vector2> polygon = new List<Vector2>();
			polygon.Add(objEdgePt);
			polygon.Add(wallEdgePt);

			int prevCurIndex = curIndex;
			int nearIndex   = curIndex;
			int farIndex    = curIndex;
			// now find the other side of the region, to see how big this loop has to be
			while (i2 < wallInfos.Count)
			{
				i2++;
				farIndex = Utils.Mod(firstNear + i2, wallInfos.Count);
				if (!wallInfos[farIndex].isNear)
				{
					break;
				}
				nearIndex = farIndex;
			}

			curIndex = prevCurIndex;
			// Copies wall outline points from each wall of the run, taking hidden walls only at
			// the run's ends. At the last wall it adds the far edge and closes back along the
			// object outline from the end index down to the start index.
			while (curIndex != farIndex)
			{
				int endObjIndex = -1;
				int endWallIndex = wallOutline.Count - 1;
				if (curIndex == nearIndex)
				{
					// find the far edge of the unusable area
					FindEdgeOfUnusableArea(wallInfos, curIndex, wallOutline, ref objOutline, 1, threshold, nearThreshold, out objEdgePt, out wallEdgePt, out endObjIndex, out endWallIndex);
				}
				if (!nwInfo.isHidden || curIndex == prevCurIndex || curIndex == nearIndex)
				{
					for (int j = wallEdgeIndex; j <= endWallIndex; j++)
					{
						polygon.Add(wallOutline[j]);
					}
				}
				// after we hit the final one, close the polygon along the object outline
				if (curIndex == nearIndex)
				{
					polygon.Add(wallEdgePt);
					polygon.Add(objEdgePt);
					int k = endObjIndex;
					while (k != objEdgeIndex)
					{
						polygon.Add(objOutline[k]);
						k = Utils.DecMod(k, objOutline.Length);
					}
					polygon.Add(objOutline[k]);
					break;
				}
				// ok, move on to next wall
				wallEdgeIndex = 0;      // iterate from start of next full wallOutline
				curIndex = Utils.IncMod(curIndex, wallInfos.Count);
				nwInfo = wallInfos[curIndex];
				wallOutline = Utils.To2D(nwInfo.wallSide.GetOutline(true, false, false, true));
			}

			List<Vector3> removedPts = null;
			// Polygons left with fewer than three points after FixDegeneracies are dropped.
			Utils.FixDegeneracies(ref polygon, ref removedPts);

			if (polygon.Count >= 3)
			{
				// add new polygon
				polygons.Add(polygon);
			}
		}

		if (polygons.Count > 0)
		{
			return polygons;
		}
		return null;
	}

	// If we're snapped to a wall corner with one object, and we snap to a second object on the meeting wall,
	// then we need to snap to both walls - we can't break away for the moment.
	// snappedWall and snappedWall2 have to be set before this is called.
	public void UpdateWallSnap(bool allowUnsnap = true, bool allowRotate = true)
	{
		// Moves and turns the object against its primary snapped wall and any secondary walls. It
		// may rotate the object to present an allowed side, then measures the outline against the
		// wall. With allowUnsnap it unsnaps when the object is over 0.1 off the wall or past its
		// ends. It then picks the depth for sunk objects, slides the object onto the wall and
		// adjusts it for the secondary walls. The y position is kept.
		if (snappedWall == null)
		{
			return;
		}

		Vector2[] outline = GetOutline();
		SharedObjectInfo sharedInfo = GetSharedInfo();

		Vector3 min, max;
		if(!GetLocalBBox(out min, out max))
		{
			return;
		}

		Bounds objBounds;
		objBounds = new Bounds();
		objBounds.min = min;
		objBounds.max = max;

		Curve curve = GetCurve();

		// Centre of the outline at the box's mid-height; all wall measurements start from it.
		Vector3 objCentre = Utils.To3D(Utils.GetCentre(ref outline), objBounds.center.y);
		Vector3 wallNormal = snappedWall.GetNormal(objCentre);

		int snapSides = (int)SnapSides.Front;
		bool ignoreMouldings = false;
		if (sharedInfo != null)
		{
			snapSides = sharedInfo.snapSides;
			ignoreMouldings = sharedInfo.ignoreMouldings;
		}
		// Curved objects rotate with forced angle snapping; other objects try the four sides of
		// their mask against the wall.
		if(allowRotate && curve != null && curve.IsCurved())
		{
			SetAndSnapAngle(transform.eulerAngles.y, true);
		}
		else if(allowRotate && Utils.HasAnyBit(snapSides, (int)(SnapSides.Back | SnapSides.Front | SnapSides.Left | SnapSides.Right)))
		{
			// try to align a backside or front with the wall - sets an initial rotation
			float snappedAngle = transform.eulerAngles.y;
			Utils.FaceHorizontalNormal(transform, wallNormal);
			float unsnappedAngle = transform.eulerAngles.y;
			PossibleSnap[] possibleSnaps = new PossibleSnap[4];
			// Candidate angles: back to the wall, turned 90 either way for the sides, or 180 for
			// the front, each with its change from the current angle; after sorting, the smallest
			// change comes first.
			possibleSnaps[0] = new PossibleSnap(SnapSides.Back,  unsnappedAngle, snappedAngle);
			possibleSnaps[1] = new PossibleSnap(SnapSides.Left,  unsnappedAngle + 90, snappedAngle);
			possibleSnaps[2] = new PossibleSnap(SnapSides.Right, unsnappedAngle - 90, snappedAngle);
			possibleSnaps[3] = new PossibleSnap(SnapSides.Front, unsnappedAngle + 180, snappedAngle);

			if(!Utils.HasBit(snapSides, (int)SnapSides.Back) && Utils.HasBit(snapSides, (int)SnapSides.Front) && possibleSnaps[3].deltaAngle < possibleSnaps[0].deltaAngle)
			{
				// if we just have a front side, make sure we're aligned with the front side so that collision box is minimised
				possibleSnaps[0].deltaAngle = possibleSnaps[3].deltaAngle;
			}

			Array.Sort(possibleSnaps);

			// pick the nearest snap side whose neighbouring sides fit the other snapped walls
			bool areAdjacent = HasAdjacentSnapSides(snapSides);
			for (int i = 0; i < possibleSnaps.Length; i++)
			{
				int snapSide = (int)possibleSnaps[i].side;
				if(Utils.HasBit(snapSides, snapSide))
				{
					// With a second or third wall at a neighbouring corner and a mask with
					// adjacent sides, a candidate is rejected when the side that would face that
					// neighbour is not in the mask.
					if (snappedWall2 != null && areAdjacent)
					{
						// make sure new angle is compatible with the angle of snappedWall2
						bool isReject = false;
						if (snappedWall2 == snappedWall.prevInRoom)
						{
							var nextSnapSide = (int)SharedObjectInfo.GetPrevSnapSide((SnapSides)snapSide);
							isReject = !Utils.HasBit(snapSides, nextSnapSide);
						}
						else if (snappedWall2 == snappedWall.nextInRoom)
						{
							var nextSnapSide = (int)SharedObjectInfo.GetNextSnapSide((SnapSides)snapSide);
							isReject = !Utils.HasBit(snapSides, nextSnapSide);
						}
						if (isReject)
						{
							continue;
						}
					}

					if (snappedWall3 != null && areAdjacent)
					{
						if (snappedWall3 == snappedWall.prevInRoom)
						{
							var nextSnapSide = (int)SharedObjectInfo.GetPrevSnapSide((SnapSides)snapSide);
							if (!Utils.HasBit(snapSides, nextSnapSide))
							{
								continue;
							}
						}
						else if (snappedWall3 == snappedWall.nextInRoom)
						{
							var nextSnapSide = (int)SharedObjectInfo.GetNextSnapSide((SnapSides)snapSide);
							if (!Utils.HasBit(snapSides, nextSnapSide))
							{
								continue;
							}
						}
					}

					Vector3 euler = transform.eulerAngles;
					euler.y = possibleSnaps[i].angle;
					transform.eulerAngles = euler;
					break;
				}
			}
		}

		// measure the extents of the object outline relative to the snapped wall
		float dist = snappedWall.DistFromWall(objCentre);

		Vector3 nearBottomPt = Utils.To3D(Utils.FindExtremePt(ref outline, -Utils.To2D(wallNormal)), objBounds.min.y);
		Vector3 farBottomPt  = Utils.To3D(Utils.FindExtremePt(ref outline, Utils.To2D(wallNormal)), objBounds.min.y);
		Vector3 wallDir      = snappedWall.GetDirection(objCentre, SubdivisionType.Smooth);
		Vector2 wallDir2D    = Utils.To2D(wallDir);
		float snappedWallArcDist = snappedWall.ArcDist(objCentre);

		Vector3 nearDirPt    = Utils.To3D(Utils.FindExtremePt(ref outline, -wallDir2D), objBounds.min.y);
		Vector3 farDirPt     = Utils.To3D(Utils.FindExtremePt(ref outline, wallDir2D), objBounds.min.y);

		float nearOffset     = Vector3.Dot(objCentre - nearBottomPt, wallNormal);
		float nearWallDist   = dist - nearOffset;
		float farOffset      = Vector3.Dot(farBottomPt - objCentre, wallNormal);
		float farWallDist    = dist + farOffset;

		float dirNearOffset  = snappedWallArcDist + Vector3.Dot(nearDirPt - objCentre, wallDir);
		float dirFarOffset   = snappedWallArcDist + Vector3.Dot(farDirPt - objCentre, wallDir);

		float bottomY        = objBounds.min.y;
		float topY           = objBounds.max.y;

		// On curved walls that are not convex, the gap is reduced by ChordToArcHeight of the
		// object's length along the wall.
		if (snappedWall.IsCurved() && !snappedWall.IsCurvedConvex())
		{
			float chordLen    = Vector3.Dot(farDirPt - nearDirPt, wallDir);
			nearWallDist     -= Utils.ChordToArcHeight(chordLen, snappedWall.radius);
		}

		// clamp the span along the wall to the wall's ends at concave corners
		float leftOffset    = dirNearOffset;
		float rightOffset   = dirFarOffset;

		// The span used for moulding depth is shifted, keeping its length, to start at 0 when it
		// hangs off a non-convex start. It is shifted to end at the wall length when it hangs off
		// a non-convex end. Offsets -0.2 to 0.8 become 0 to 1.0.
		if (dirNearOffset < 0)
		{
			if (!snappedWall.IsPrevJoinConvex())
			{
				rightOffset    -= dirNearOffset;
				leftOffset   = 0;
			}
		}
		else if (dirFarOffset > snappedWall.ArcLength() && !snappedWall.IsNextJoinConvex())
		{
			rightOffset     = snappedWall.ArcLength();
			leftOffset     += rightOffset - dirFarOffset;
		}

		nearWallDist        -= snappedWall.MaxMouldingDepth(leftOffset, rightOffset, bottomY, topY, ignoreMouldings, this);

		const float maxSnapTollerance = 0.1f;
		if (allowUnsnap)
		{
			// Unsnaps when the near face is over 0.1 from the wall, or the far face passes beyond
			// the wall thickness by over 0.1. It also unsnaps when the outline ends over 0.1
			// before the wall starts, or starts over 0.1 after it ends.
			if (nearWallDist > maxSnapTollerance || farWallDist < -snappedWall.wall.thickness - maxSnapTollerance || dirFarOffset < -maxSnapTollerance || dirNearOffset > snappedWall.ArcLength() + maxSnapTollerance)
			{
				// too far from the wall: let another wall be snapped to instead
				UnsnapFromWalls();
				return;
			}
		}

		float  newWallDist = nearWallDist;

		// figure out if we need to auto-sink into wall, even if we've not requested it directly
		float renderWallDist = dist + snappedWall.wall.thickness / 2;

		// AutoSink lets round columns choose the smallest move among touching the wall, centring
		// on the wall side (CentreOnWallSide) and centring in the wall (CentreOnWall).
		if(HasBit(ObjectFlags.AutoSink))
		{
			ClearBit(ObjectFlags.SnapTypeMask);
			if (CanSinkIntoWalls())
			{
				// if we're semi-close to the centre, choose that instead, so you can slide stuff smoothly
				if(Mathf.Abs(dist) < Mathf.Abs(newWallDist))
				{
					newWallDist = dist;
					SetBit(ObjectFlags.CentreOnWallSide);
				}
				if (Mathf.Abs(renderWallDist) < Mathf.Abs(newWallDist))
				{
					newWallDist = renderWallDist;
					ClearBit(ObjectFlags.SnapTypeMask);
					SetBit(ObjectFlags.CentreOnWall);
				}
			}
		}
		// CentreOnWall falls back to CentreOnWallSide when the object's near half-depth fits
		// within half the wall. A wall 0.2 thick with 0.08 to the near face gives 0.08 <= 0.101,
		// so it centres on the side instead.
		if (HasBit(ObjectFlags.CentreOnWall))
		{
			if (nearOffset <= snappedWall.wall.thickness / 2 + 0.001f)
			{
				ClearBit(ObjectFlags.SnapTypeMask);
				SetBit(ObjectFlags.CentreOnWallSide);
			}
			else
			{
				newWallDist = renderWallDist;
			}
		}
		if(HasBit(ObjectFlags.CentreOnWallSide))
		{
			newWallDist = dist;
		}

		// Slides along the wall normal by the chosen distance.
		Vector3 worldPos = transform.position;
		Vector3 vec = -newWallDist * wallNormal;
		worldPos += vec;

		bool set2 = false;
		bool set3 = false;
		Vector3 t2StartPt1 = Vector3.zero;
		Vector3 t2StartPt2 = Vector3.zero;
		Vector3 t3StartPt1 = Vector3.zero;
		Vector3 t3StartPt2 = Vector3.zero;
		if (snappedWall2 != null)
		{
			set2 = GetSecondarySnapPoints(snappedWall2, allowUnsnap, wallDir, wallNormal, objCentre, bottomY, topY, ref outline, vec, out t2StartPt1, out t2StartPt2);
		}

		if (snappedWall3 != null)
		{
			set3 = GetSecondarySnapPoints(snappedWall3, allowUnsnap, wallDir, wallNormal, objCentre, bottomY, topY, ref outline, vec, out t3StartPt1, out t3StartPt2);
		}

		// With no secondary snap, only the primary wall is kept. With one, the object moves on a
		// straight wall or rotates about the arc centre on a curved one, so its point reaches the
		// target. If a third wall was set, it resnaps to the primary plus the secondary that
		// worked. With both, curved walls rotate using the second; straight walls move by the
		// average of both moves and resize along the wall.
		if(snappedWall2 != null)
		{
			if(!set2 && !set3)
			{
				SnapToWall(snappedWall);
			}
			else if(!set2 || !set3)
			{
				WallSide snap3;
				if(set3)
				{
					t2StartPt1   = t3StartPt1;
					t2StartPt2   = t3StartPt2;
					snap3        = snappedWall3;
				}
				else
				{
					snap3        = snappedWall2;
				}
				if(snappedWall.IsCurved())
				{
					Vector3 wallArcCentre  = snappedWall.wall.arcCentre;
					Vector3 diff1          = t2StartPt1 - wallArcCentre;
					Vector3 diff2          = t2StartPt2 - wallArcCentre;
					diff1.y = diff2.y = 0;
					Quaternion rot         = Quaternion.FromToRotation(diff1, diff2);
					worldPos               = (rot * (worldPos - wallArcCentre)) + wallArcCentre;
					Quaternion worldRot    = transform.rotation;
					worldRot *= rot;
					transform.rotation = worldRot;
				}
				else
				{
					vec                    = (t2StartPt2 - t2StartPt1).SetY(0);
					worldPos               = worldPos + vec;
				}
				if(snappedWall3 != null)
				{
					SnapToWall(snappedWall, snap3);
				}
			}
			else
			{
				// shuffle object into place, scaling it's width
				if (snappedWall.IsCurved())
				{
					Vector3 wallArcCentre  = snappedWall.wall.arcCentre;
					Vector3 diff1          = t2StartPt1 - wallArcCentre;
					Vector3 diff2          = t2StartPt2 - wallArcCentre;
					diff1.y = diff2.y = 0;
					Quaternion rot         = Quaternion.FromToRotation(diff1, diff2);
					worldPos               = (rot * (worldPos - wallArcCentre)) + wallArcCentre;
					Quaternion worldRot    = transform.rotation;
					worldRot *= rot;
					transform.rotation     = worldRot;
				}
				else
				{
					vec = (t2StartPt2 - t2StartPt1 + t3StartPt2 - t3StartPt1).SetY(0) / 2;
					worldPos += vec;
					Vector3 localDim = transform.InverseTransformVector(wallDir);
					localDim.y = 0;
					int majorX = Utils.GetMajorAxis(localDim);

					// The axis that runs along the wall is found from the wall direction in local
					// space; the new size is the distance between the two targets. SetSize with
					// false skips the stairs follow-up updates.
					Vector3 newDim = dimensions;
					newDim[majorX]         = Mathf.Abs(Vector3.Dot(t2StartPt2 - t3StartPt2, wallDir));
					SetSize(newDim, false);
				}
			}
		}

		// Wall snapping never changes height.
		worldPos = worldPos.SetY(transform.position.y);

		transform.position = worldPos;

		return;
	}

	/// <summary>
	/// One candidate rotation in UpdateWallSnap; sorting by deltaAngle puts the smallest change
	/// first.
	/// </summary>
	public class PossibleSnap : IComparable
	{
		public SnapSides side;
		public float angle;
		public float deltaAngle;

		/// <summary>
		/// deltaAngle is the candidate's change from the current angle, as given by
		/// Utils.StandardAngleDiff.
		/// </summary>
		public PossibleSnap(SnapSides _side, float _angle, float origAngle)
		{
			side = _side;
			angle = _angle;
			deltaAngle = Utils.StandardAngleDiff(angle - origAngle);
		}

		/// <summary>
		/// A null or non-PossibleSnap argument compares as smaller than this one.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
			{
				return 1;
			}
			PossibleSnap otherSnap = obj as PossibleSnap;
			if (otherSnap == null)
			{
				return 1;
			}
			return deltaAngle.CompareTo(otherSnap.deltaAngle);
		}
	}

	// You need to call UpdateChildHeights() before here, if any children need their heights updating
	public void UpdateSnap(bool allowUnsnap = true, bool allowRotate = true, bool repairUnsnappedObjects = false)
	{
		// Wall snapping runs first, so the SnapShape then snaps from the wall-adjusted position;
		// repairUnsnappedObjects is passed straight to the SnapShape.
		UpdateWallSnap(allowUnsnap, allowRotate);

		if(snapShape != null)
		{
			snapShape.UpdateSnap(repairUnsnappedObjects);
		}
	}

	/// <summary>
	/// Queues the object once for UpdateAllSnaps; objects with neither a snapped wall nor a
	/// SnapShape are never queued.
	/// </summary>
	public void NeedSnapUpdate()
	{
		if (snappedWall != null || snapShape != null)
		{
			if (!HasBit(ObjectFlags.NeedSnap))
			{
				SetBit(ObjectFlags.NeedSnap);
				updateSnapList.Add(this);
			}
		}
	}

	// if a wall updates, all objects need to update
	public static void UpdateAllSnaps()
	{
		// Drains the snap queue with unsnapping and rotation off, refreshing each object's 2D
		// view. The bound is re-read on every pass, so objects queued during the loop are handled
		// too. On an exception every queued object loses its NeedSnap bit so it can be queued
		// again. The queue is always emptied, then stray sockets and outlines are updated.
		try
		{
			for (int i = 0; i < updateSnapList.Count; i++)
			{
				ObjectInfo objInfo = updateSnapList[i];
				if (objInfo != null)
				{
					objInfo.ClearBit(ObjectFlags.NeedSnap);
					objInfo.UpdateSnap(false, false, false);
					CameraController.self.InformFor2DRefresh(objInfo.gameObject);
				}
			}
		}
		catch(Exception ex)
		{
			Utils.LogError("ObjectInfo.UpdateAllSnaps: " + ex);
			for (int i = 0; i < updateSnapList.Count; i++)
			{
				if(updateSnapList[i] != null)
				{
					updateSnapList[i].ClearBit(ObjectFlags.NeedSnap);
				}
			}
		}
		updateSnapList.Clear();
		SnapShape.UpdateAllStraySockets();
		SnapShape.ShowOutlines();
	}

	/// <summary>
	/// changeSnapOrLength on stairs triggers only a heights update and leaves them out of the
	/// geometry queue. Otherwise the object is queued once and its holes are removed; UpdateHoles
	/// waits until NeedGeometry is cleared.
	/// </summary>
	public void RequestGeometryUpdate(bool changeSnapOrLength = false)
	{
		if (changeSnapOrLength)
		{
			Stairs stairs = GetStairs();
			if (stairs != null)
			{
				stairs.RequestUpdateHeights();
				return;
			}
		}
		if (!HasBit(ObjectFlags.NeedGeometry))
		{
			SetBit(ObjectFlags.NeedGeometry);
			updateGeometryList.Add(this);
			RemoveHoles();
		}
	}

	public bool AwaitingGeometryUpdate()
	{
		return HasBit(ObjectFlags.NeedGeometry);
	}

	/// <summary>
	/// Applies pending stairs and column heights first, then each queued dynamic object's geometry,
	/// clearing NeedGeometry. On an exception the bit is cleared on all queued objects. The queue
	/// is emptied and skirting updates run last.
	/// </summary>
	public static void UpdateAllGeometry()
	{
		Stairs.ApplyAllHeightUpdates();
		Column.ApplyAllHeightUpdates();
		try
		{
			for (int i = 0; i < updateGeometryList.Count; i++)
			{
				ObjectInfo objInfo = updateGeometryList[i];
				if (objInfo != null)
				{
					var snappableDynamicObject = objInfo.GetSnappableDynamicObject();
					if (snappableDynamicObject != null)
					{
						snappableDynamicObject.ApplyGeometryUpdate();
					}
					objInfo.ClearBit(ObjectFlags.NeedGeometry);
				}
			}
		}
		catch (Exception ex)
		{
			Utils.LogError("ObjectInfo.UpdateAllGeometry: " + ex);
			for (int i = 0; i < updateGeometryList.Count; i++)
			{
				if (updateGeometryList[i] != null)
				{
					updateGeometryList[i].ClearBit(ObjectFlags.NeedGeometry);
				}
			}
		}
		updateGeometryList.Clear();
		UpdateAllSkirting();
	}

	public void RequestSkirtingUpdate()
	{
		if (!HasBit(ObjectFlags.NeedSkirting))
		{
			SetBit(ObjectFlags.NeedSkirting);
			pendingSkirtUpdates.Add(this);
		}
	}

	/// <summary>
	/// Columns rebuild both skirting and cornice, and beams rebuild their cornices. NeedSkirting
	/// bits are cleared after the try block, so every queued object leaves the queue even if a
	/// rebuild throws. Storeys then refresh which skirting is shown.
	/// </summary>
	public static void UpdateAllSkirting()
	{
		if (pendingSkirtUpdates.Count == 0)
		{
			return;
		}

		try
		{
			Utils.LogUpdateOverview("UpdateAllSkirting: " + pendingSkirtUpdates.Count + " objects");
			for (int i = 0; i < pendingSkirtUpdates.Count; i++)
			{
				Column column = pendingSkirtUpdates[i].GetColumn();
				Beam beam = pendingSkirtUpdates[i].GetBeam();
				if (column != null)
				{
					column.CreateSkirtingBoards(false);
					column.CreateSkirtingBoards(true);
				}
				if (beam != null)
				{
					beam.CreateCornices();
				}
			}
		}
		catch (Exception)
		{
		}

		for (int i = 0; i < pendingSkirtUpdates.Count; i++)
		{
			pendingSkirtUpdates[i].ClearBit(ObjectFlags.NeedSkirting);
		}
		pendingSkirtUpdates.Clear();

		// do dynamic disappearing skirting thing
		Storey.UpdateSkirtingDisplay();
	}

	/// <summary>
	/// Snaps to another object's SnapShape unless either lacks one or they are already connected.
	/// Stairs snap only to stairs on the same storey, and non-stairs never snap to stairs. When
	/// wall-snapped, the primary wall's dir is passed along. A successful snap queues a geometry
	/// update that takes the stairs heights shortcut.
	/// </summary>
	public bool SnapToObject(ObjectInfo objInfo, bool allowJump = true, bool isInteractive = true)
	{
		if (snapShape == null || objInfo == null || objInfo.snapShape == null || IsConnected(objInfo))
		{
			return false;
		}

		// can't snap stairs onto non-stairs, or vice versa
		Stairs stairs = GetStairs();
		Stairs otherStairs = objInfo.GetStairs();
		if((stairs != null) != (otherStairs != null))
		{
			return false;
		}

		// can't snap stairs to different storeys
		if(stairs != null && stairs.GetStorey() != otherStairs.GetStorey())
		{
			return false;
		}

		Vector3 wallNorm = new Vector3();
		if(snappedWall != null)
		{
			wallNorm = snappedWall.dir;
		}

		bool isSnapped = snapShape.Snap(objInfo.snapShape, allowJump, wallNorm, isInteractive);
		if (isSnapped)
		{
			RequestGeometryUpdate(true);
		}
		return isSnapped;
	}

	public void UnsnapFromAllObjects(bool takeOwnership = true)
	{
		if (snapShape != null)
		{
			snapShape.Unsnap();
		}
	}

	#region Multiplayer funcs

	/// <summary>
	/// Remote call that runs when control of this object is lost. If it is the object this client
	/// is dragging, the drag is dropped, the selection cleared and the touch aborted; otherwise it
	/// does nothing.
	/// </summary>
	[PunRPC]
	void LostOwnership(PhotonMessageInfo info)
	{
		if(gameObject != CameraController.self.GetObjectBeingDragged())
		{
			return;
		}
		Multiplayer.Log("RPC: Lost control of " + name + " to player " + info.sender + ", " + info.sender.ID);
		CameraController.self.DropObjectState();
		CameraController.self.Deselect();
		CameraController.self.abortTouch = true;
	}

	/// <summary>
	/// Does nothing outside a multiplayer room; otherwise asks the current owner of the PhotonView
	/// to run LostOwnership.
	/// </summary>
	public void SendLostOwnership()
	{
		if (!Multiplayer.isInRoom) { return; }
		PhotonView photonView = GetComponent<PhotonView>();
		Multiplayer.Log("SendLostOwnership " + name + ", oldOwner '" + photonView.owner + "' " + photonView.ownerId);
		photonView.RPC("LostOwnership", photonView.owner);
	}

	#endregion Multiplayer funcs

	public GameObject selectionObjectGO {
		get { return gameObject; }
	}

	/// <summary>
	/// Checks direct children only.
	/// </summary>
	public bool HasChildObjects()
	{
		for (int i = 0; i < transform.childCount; i++)
		{
			if (transform.GetChild(i).GetComponent<ObjectInfo>() != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Writes each direct child that has an ObjectInfo; each Write goes deep by default, so
	/// grandchildren follow inside nested groups.
	/// </summary>
	static public void WriteChildObjects(ApexFormat io, Transform parent, short flags = 2048)
	{
		if (parent == null)
		{
			return;
		}

		for (int i = 0; i < parent.childCount; i++)
		{
			Transform child = parent.GetChild(i);
			ObjectInfo objInfo = child.GetComponent<ObjectInfo>();
			if (objInfo != null)
			{
				objInfo.Write(io, flags);
			}
		}
	}

	// socket indices on a snap side are packed above the region index
	const int sideSocketOffset = 10000;

	/// <summary>
	/// Packs a region index and an optional side-socket index into one int, adding sideSocketOffset
	/// (10000) per side socket above the region. Region 3 with side socket 2 gives 3 + 3 * 10000 =
	/// 30003, and region 3 alone gives 3. Regions must stay below 10000 for UnpackSocketIndices to
	/// recover them; a negative region is returned unchanged.
	/// </summary>
	private static int PackSocketIndices(int regionIndex, int sideSockIndex)
	{
		int packedIndex = regionIndex;
		if (regionIndex >= 0 && sideSockIndex >= 0)
		{
			packedIndex += (sideSockIndex + 1) * sideSocketOffset;
		}
		return packedIndex;
	}

	/// <summary>
	/// Inverse of PackSocketIndices: 30003 gives region 3 and side socket 2, 3 gives region 3 and
	/// -1, and any negative value gives -1 for both.
	/// </summary>
	private static void UnpackSocketIndices(out int regionIndex, out int sideSockIndex, int packedIndex)
	{
		regionIndex = -1;
		sideSockIndex = -1;
		if (packedIndex >= 0)
		{
			regionIndex = packedIndex % sideSocketOffset;
			sideSockIndex = (packedIndex / sideSocketOffset) - 1;
		}
	}


	/// <summary>
	/// Serialises the object in a fixed order that Read mirrors: header, uniqueId, centre and
	/// extents of the rendered geometry, geometry kind, position and rotation, scale, variant and
	/// dimensions. Then come AutoCreated, the lock mask, the kind-specific block, the three snapped
	/// wall refs, the two centring bits and the socket connection list. With deep set, child
	/// objects follow in a CurrentObject group.
	/// </summary>
	public void Write(ApexFormat io, short flags = 2048, bool deep = true)
	{
		io.WriteObjectHeader(Token.Object, flags, gameObject);
		io.WriteInt(uniqueId);

		GameObject scaleNode = Utils.FindChildWithTag(gameObject, "ScaleNode");
		if (scaleNode == null)
		{
			scaleNode = gameObject;
		}
		GameObject renderedGeom = null;
		Vector3 centreToFrom = Vector3.zero;
		// The defaults describe a unit box at the origin when there is no rendered child.
		Vector3 fromToExtents = new Vector3(0.5f, 0.5f, 0.5f);
		if (scaleNode != null && scaleNode.transform.childCount > 0)
		{
			renderedGeom = scaleNode.transform.GetChild(0).gameObject;
		}
		if(renderedGeom != null)
		{
			Vector3 min;
			Vector3 max;
			Utils.GetRelativeColliderBBox(renderedGeom, scaleNode.transform, out min, out max);
			centreToFrom = (min + max) / 2;
			fromToExtents = max - centreToFrom;
		}
		io.WriteVector3(centreToFrom, true);
		io.WriteVector3(fromToExtents, true);
		KitchenBench kitchenBench = GetKitchenBench();
		Stairs stairs = GetStairs();
		Column column = GetColumn();
		Beam beam = GetBeam();
		ObjectGeomType geomType = ObjectGeomType.Normal;
		if(kitchenBench != null)
		{
			geomType = ObjectGeomType.KitchenBench;
		}
		else if (column != null)
		{
			if (column.HasBit(ColumnFlags.AutoGeometry))
			{
				geomType = ObjectGeomType.ColumnAuto;
			}
			else
			{
				geomType = ObjectGeomType.ColumnAsset;
			}
		}
		else if (beam != null)
		{
			geomType = ObjectGeomType.Beam;
		}
		else if(stairs != null)
		{
			geomType = ObjectGeomType.Stairs;
		}
		io.WriteByte((byte)geomType);
		io.WritePosRot(transform);
		io.WriteVector3(scaleNode.transform.localScale, true);
		io.WriteInt(currentVariant);
		io.WriteVector3(dimensions, true);
		io.WriteBool(HasBit(ObjectFlags.AutoCreated));
		io.WriteInt((int)lockMask);

		if(kitchenBench != null)
		{
			io.WriteSkirting(kitchenBench.edgeShape);
			io.Write(ref kitchenBench.materialRefs);
		}
		else if(column != null)
		{
			io.WriteSkirting(column.skirting);
			io.WriteSkirting(column.cornice);
			io.Write(ref column.materialRefs);
			Walkthrough2D.AreaModule.AreaMesh.WriteGroupIDs(io, column.areaMesh);
		}
		else if(beam != null)
		{
			io.Write(ref beam.materialRefs);
		}
		else if(stairs != null)
		{
			io.WriteByte((byte)(int)stairs.type);
			// The step count is written only when locked; Read checks the same bit from the lock
			// mask it has already read, so both sides stay in step.
			if (HasLockBit(LockMask.NumSteps))
			{
				io.WriteInt(stairs.numSteps);
			}
			io.WriteBool(stairs.hasStepAtTop);
			io.WriteByte((byte)(int)stairs.supportType);
			io.WriteByte((byte)(int)stairs.underType);
			io.WriteBool(stairs.hasRisers);
			io.WriteFloat(stairs.radius);
			io.WriteBool(stairs.arcClockwise);
			io.WriteByte((byte)(int)stairs.curve.modifier);
			io.Write(ref stairs.materialRefs);
			Walkthrough2D.AreaModule.AreaMesh.WriteGroupIDs(io, stairs.areaMesh);
			Walkthrough2D.AreaModule.AreaMesh.WriteGroupIDs(io, stairs.holeMesh);
		}
		snappedWallRef.Write(io);
		snappedWallRef2.Write(io);
		snappedWallRef3.Write(io);
		io.WriteBool(HasBit(ObjectFlags.CentreOnWallSide));
		io.WriteBool(HasBit(ObjectFlags.CentreOnWall));

		// Connection list: for each connected socket, its packed index, then an index and
		// object-reference pair for every other socket at its junction, then -1. A final -1 ends
		// the list even when there is no SnapShape.
		if (snapShape != null)
		{
			// for each connected socket, write its index followed by the sockets it is joined to
			SnapSocket socket;
			int snapPt  = -1;
			int sidePt  = -1;
			while ((socket = snapShape.ForEachSocket(ref snapPt, ref sidePt)) != null)
			{
				if (socket.IsConnected())
				{
					SnapJunction junction = socket.junction;
					int index = PackSocketIndices(snapPt, sidePt);
					io.WriteInt(index);
					for (int i = 0; i < junction.sockets.Count; i++)
					{
						SnapSocket otherSocket = junction.sockets[i];
						if (otherSocket != socket)
						{
							SnapShape otherSnapShape = otherSocket.snapShape;
							int otherSnapPt;
							int otherSideSockPt;
							if (otherSocket.snapSide == null)
							{
								otherSnapPt = otherSnapShape.regions.IndexOf(otherSocket);
								otherSideSockPt = -1;
							}
							else
							{
								otherSnapPt = otherSnapShape.regions.IndexOf(otherSocket.snapSide);
								otherSideSockPt = otherSocket.snapSide.sockets.IndexOf(otherSocket);
							}
							index = PackSocketIndices(otherSnapPt, otherSideSockPt);
							// Pairs with a negative index are left out, so the reader never sees
							// them.
							if (index >= 0)
							{
								io.WriteInt(index);
								io.WriteObjectRef(otherSnapShape.gameObject);
							}
						}
					}
					io.WriteInt(-1);
				}
			}
		}

		io.WriteInt(-1);


		if (!deep)
		{
			return;
		}

		Transform parentT = gameObject.transform;
		if (HasChildObjects())
		{
			io.WriteGroupStart(Token.CurrentObject, gameObject, -1);
			WriteChildObjects(io, parentT, flags);
			io.WriteGroupEnd(Token.CurrentObject);
		}
	}

	/// <summary>
	/// Recreates an object from the stream, mirroring Write, and returns it or null. With flag bit
	/// 2048 the object is instantiated from its class and must be read inside a storey, wall or
	/// object group. Fields newer than the file's version are skipped. Objects are picked up before
	/// their transform is read and put down afterwards. Degenerate objects are removed, and objects
	/// without rendered geometry return null.
	/// </summary>
	public static GameObject Read(ApexFormat io, short flags = 2048)
	{
		if (Utils.HasBit(flags, 2048) && io.storey == null && io.wall == null && io.objInfo == null)
		{
			Utils.LogError("ObjectInfo.Read(): not called within a Token.CurrentStorey, CurrentWall or CurrentObject group");
		}

		string thisObjectClass;
		int netId;
		int uniqueId = -1;
		GameObject obj = io.ReadObjectHeader(flags, out thisObjectClass, out netId);

		if(io.version >= 28)
		{
			uniqueId = io.ReadInt("objId");
		}

		if (Utils.HasBit(flags, 1024))
		{
			io.skipNextGroup = true;
		}

		SharedObjectInfo objInfo = new SharedObjectInfo();
		// The centre is shifted by the reader's readOffset; extents are kept as read.
		objInfo.centre          = io.ReadVector3("centre", true) + io.readOffset;
		objInfo.extents         = io.ReadVector3("extents", true);
		objInfo.geomType        = (ObjectGeomType)io.ReadByte("geomType");

		if (Utils.HasBit(flags, 2048))
		{
			obj = ReadIFC.self.InstantiateObject(thisObjectClass, objInfo, uniqueId, false, io.version);
			if (obj != null)
			{
				Multiplayer.SetNetId(obj, netId);
			}
		}

		ObjectInfo obj_info = null;
		if (obj != null)
		{
			obj_info = obj.GetComponent<ObjectInfo>();
		}
		if (obj_info == null)
		{
			return null;
		}

		Transform initialParent = null;
		bool initialParentIsWallSide = false;
		// The parent comes from the enclosing group: an object, a wall side found by index within
		// the wall, the wall itself, or the storey. When the wall side cannot be resolved yet, the
		// wall updates its transform, and the pick-up and put-down then keep world position.
		if (io.objInfo != null)
		{
			initialParent = io.objInfo.transform;
		}
		else if (io.wall != null)
		{
			initialParent = io.wall.transform;
			if (io.currentIndex >= 0)
			{
				obj_info.parentWallRef.SetByIndexWithinWall(io.wall, io.currentIndex);
				WallSide wallSide = obj_info.parentWallRef.Get();
				if (wallSide != null)
				{
					initialParent = wallSide.transform;
					obj_info.UpdateWallDistance();
				}
				else
				{
					// the wall isn't initialised, but we may need to snap to it, so init it
					initialParentIsWallSide = true;
					io.wall.UpdateTransform();
				}
			}
		}
		else if (io.storey != null)
		{
			initialParent = io.storey.transform;
		}

		GameObject dimHelperObj = Utils.FindChildWithTag(obj, "ScaleNode");
		if (dimHelperObj == null)
		{
			dimHelperObj = obj;
		}
		GameObject renderWrapper = null;
		if (dimHelperObj.transform.childCount > 0)
		{
			renderWrapper = dimHelperObj.transform.GetChild(0).gameObject;
		}
		if (renderWrapper == null)
		{
			Utils.LogError("Object " + thisObjectClass + " unavailable!");
			return null;
		}

		if (initialParent != null)
		{
			// Picking up first, without requesting ownership, lets the PutDown below set the final
			// parent.
			obj_info.PickUp(false, initialParentIsWallSide, false);
		}
		io.ReadPosRot(obj.transform, io.objInfo == null);

		MainSystem.shared.InformFor2DRefresh(obj.gameObject);

		dimHelperObj.transform.localScale = io.ReadVector3("scale", true);

		int varId = io.ReadInt("variant");
		if (varId >= 0)
		{
			obj_info.ApplyVariant(varId);
		}

		Vector3 dims = io.ReadVector3("dimensions", true);

		// remove degenerate objects (two or more zero dimensions)
		int numZeros = 0;
		if (dims.x <= 0.001f)
		{
			numZeros++;
		}
		if (dims.y <= 0.001f)
		{
			numZeros++;
		}
		if (dims.z <= 0.001f)
		{
			numZeros++;
		}
		// Dimensions (0, 0, 1) count two zeros and the object is removed; (0, 1, 1) is kept.
		if (numZeros >= 2)
		{
			CameraController.self.RemoveObject(obj);
			return null;
		}

		// Sizing uses the shared info just read and skips the stairs follow-ups; the SnapShape
		// rectangle is then refreshed.
		obj_info.SetSize(dims, false, objInfo);
		if(obj_info.snapShape != null)
		{
			obj_info.snapShape.UpdateRect();
		}

		if (io.version >= 5)
		{
			obj_info.SetBitTo(ObjectFlags.AutoCreated, io.ReadBool());
		}

		if (io.version >= 18)
		{
			obj_info.lockMask = (LockMask)io.ReadInt("LockMask");
		}

		if (initialParent != null)
		{
			// this sets the correct parent regardless
			obj_info.PutDown(initialParent.gameObject, false, initialParentIsWallSide);
		}

		// Kind-specific data follows in the same order Write used; materials are applied after
		// their references are read.
		if (objInfo.geomType == ObjectGeomType.KitchenBench)
		{
			KitchenBench kitchenBench = obj_info.GetKitchenBench();
			kitchenBench.Init();

			io.ReadSkirting(kitchenBench.edgeShape);
			io.Read(ref kitchenBench.materialRefs);
			kitchenBench.ApplyAllMaterials();
		}
		else if(objInfo.geomType == ObjectGeomType.ColumnAuto || objInfo.geomType == ObjectGeomType.ColumnAsset)
		{
			Column column = obj_info.GetColumn();
			if (objInfo.geomType == ObjectGeomType.ColumnAuto)
			{
				column.SetBits(ColumnFlags.AutoGeometry | ColumnFlags.AllowMaterial);
			}
			column.InitGeometry();
			io.ReadSkirting(column.skirting);
			io.ReadSkirting(column.cornice);
			io.Read(ref column.materialRefs);
			column.ApplyAllMaterials();

			if (AREA_VERSIONS.CanLoadV1_2(io.version))
			{
				MainSystem.areaGroups.RequestColumnAssign(column, Walkthrough2D.AreaModule.AreaMesh.ReadGroupIDs(io));
			}
			if (AREA_VERSIONS.CanLoadV1_3(io.version))
			{
				if(io.version < 29)
				{
					// older files store an extra group list which is no longer used
					Walkthrough2D.AreaModule.AreaMesh.ReadGroupIDs(io);
				}
			}
		}
		else if (objInfo.geomType == ObjectGeomType.Beam)
		{
			Beam beam = obj_info.GetBeam();
			beam.Init();
			io.Read(ref beam.materialRefs);
			beam.ApplyAllMaterials();
		}
		else if(objInfo.geomType == ObjectGeomType.Stairs)
		{
			Stairs stairs = obj_info.GetStairs();
			// order is important here - SetType(), SetSize(), then SetCurveModifier
			stairs.Init();

			StairType sType = (StairType)io.ReadByte("stairType");

			stairs.SetType(sType);

			// numSteps is present only in files of version 30 or later, and only when the lock bit
			// is set, matching Write.
			if(io.version >= 30 && obj_info.HasLockBit(LockMask.NumSteps))
			{
				stairs.numSteps = io.ReadInt("numSteps");
			}
			stairs.hasStepAtTop = io.ReadBool("hasStepAtTop");
			stairs.supportType = (StairSupport)io.ReadByte("supportType");
			stairs.underType = (UnderStairs)io.ReadByte("underType");
			stairs.hasRisers = io.ReadBool("hasRisers");
			float stairRadius = io.ReadFloat("stairRadius");
			bool stairArcClockwise = io.ReadBool("stairArcClockwise");
			stairs.SetCurvature(stairRadius, stairArcClockwise);
			if (io.version >= 4)
			{
				CurveModifier curveMod = (CurveModifier)io.ReadByte("curveMod");
				if (curveMod == CurveModifier.None)
				{
					stairs.SetCurveUnmodified();
				}
				else if (curveMod == CurveModifier.Cornered)
				{
					stairs.SetCornered();
				}
			}

			io.Read(ref stairs.materialRefs);
			stairs.ApplyAllMaterials();

			if (AREA_VERSIONS.CanLoadV1(io.version))
			{
				MainSystem.areaGroups.RequestStairAssign(stairs, Walkthrough2D.AreaModule.AreaMesh.ReadGroupIDs(io));
			}
			if (AREA_VERSIONS.CanLoadV1_2(io.version))
			{
				MainSystem.areaGroups.RequestHoleAssign(stairs, Walkthrough2D.AreaModule.AreaMesh.ReadGroupIDs(io));
			}
		}

		obj_info.snappedWallRef.Read(io);
		obj_info.snappedWallRef2.Read(io);
		if (io.version >= 13)
		{
			obj_info.snappedWallRef3.Read(io);
		}

		if (ApexFormat.allowLoadingConnectivity && obj_info.snapShape != null)
		{
			// clear existing connections; the saved ones are read below
			SnapSocket socket;
			int snapPtA = -1;
			int sidePtA = -1;
			while ((socket = obj_info.snapShape.ForEachSocket(ref snapPtA, ref sidePtA)) != null)
			{
				if(socket.IsConnected())
				{
					socket.Unsnap(false);
				}
			}
		}
		if(io.version >= 20)
		{
			obj_info.SetBitTo(ObjectFlags.CentreOnWallSide, io.ReadBool());
			obj_info.SetBitTo(ObjectFlags.CentreOnWall, io.ReadBool());
		}

		SnapShape snapShape = obj_info.snapShape;

		int packedIndex;
		// Reads each saved socket of this object. A side socket list is grown with nulls up to the
		// index and a socket is created where one is missing. Side indices of 1000 or more are not
		// created.
		while ((packedIndex = io.ReadInt("snapA")) >= 0)
		{
			int snapPtA;
			int sidePtA;
			UnpackSocketIndices(out snapPtA, out sidePtA, packedIndex);
			bool hasRegionA = snapShape != null && snapPtA < snapShape.regions.Count;
			SnapSocket socketA = null;
			if (hasRegionA)
			{
				socketA = snapShape.regions[snapPtA] as SnapSocket;
			}
			if(hasRegionA && sidePtA >= 0)
			{
				SnapSide snapSideA = snapShape.regions[snapPtA] as SnapSide;
				if (snapSideA != null && sidePtA < 1000)
				{
					if (sidePtA >= snapSideA.sockets.Count)
					{
						int inc = (sidePtA + 1) - snapSideA.sockets.Count;
						snapSideA.sockets.AddRange(new SnapSocket[inc]);
					}

					if (snapSideA.sockets[sidePtA] == null)
					{
						snapSideA.sockets[sidePtA] = snapSideA.NewSideSocket();
					}
					socketA = snapSideA.sockets[sidePtA];
				}
			}

			// we need to do this after possibly adding sides and sockets above ...
			if (snapShape != null)
			{
				snapShape.RequestStraySocketUpdate();
			}

			// Every pair's object reference is read even when no connection is made, so the stream
			// stays aligned; matching sockets are joined into one junction.
			while ((packedIndex = io.ReadInt("snapB")) >= 0)
			{
				GameObject objA;
				io.ReadObjectRef(out objA, "Snapping objects together", null, false);

				ObjectInfo objInfoB = objA ? objA.GetComponent<ObjectInfo>() : null;
				if (ApexFormat.allowLoadingConnectivity && snapShape != null && objInfoB != null && objInfoB.snapShape != null)
				{
					SnapShape snapShapeB = objInfoB.snapShape;
					snapShapeB.RequestStraySocketUpdate();
					int snapPtB;
					int sidePtB;
					UnpackSocketIndices(out snapPtB, out sidePtB, packedIndex);
					if ((snapPtA < snapShape.regions.Count) && (snapPtB < snapShapeB.regions.Count))
					{
						SnapSocket socketB = snapShapeB.regions[snapPtB] as SnapSocket;
						if (sidePtB >= 0)
						{
							SnapSide snapSideB = snapShapeB.regions[snapPtB] as SnapSide;
							if (snapSideB == null || sidePtB >= 1000)
							{
								continue;
							}
							if (sidePtB >= snapSideB.sockets.Count)
							{
								int inc = (sidePtB + 1) - snapSideB.sockets.Count;
								snapSideB.sockets.AddRange(new SnapSocket[inc]);
							}

							if (snapSideB.sockets[sidePtB] == null)
							{
								snapSideB.sockets[sidePtB] = snapSideB.NewSideSocket();
							}
							socketB = snapSideB.sockets[sidePtB];
						}

						if (socketA != null && socketB != null)
						{
							socketA.GetOrCreateJunction().AddSocket(socketB);
						}
					}
				}
			}
		}

		// Undo records are added only when the reader asks for them and the object was
		// instantiated here.
		if (io.addUndoForObjectsWhenReading && Utils.HasBit(flags, 2048))
		{
			obj_info.OnCreationComplete();
		}

		if (CameraController.self.scaleWidget.gameObject.activeSelf)
		{
			CameraController.self.scaleWidget.UpdateWidget();
		}

		return obj;
	}

	/// <summary>
	/// Draws each unusable-area polygon, cycling through three fill and three border colours.
	/// </summary>
	public void DebugDrawUnusableAreas(float threshold)
	{
		List<List<Vector2>> polygons = GetUnusableAreaOutline(threshold);
		if (polygons == null)
		{
			return;
		}
		Color[] colourList = new Color[3] { new Color(0.17f, 0.57f, 1), new Color(1f, 0.20f, 0.80f), new Color(0f, 1f, 0.5f) };
		Color[] borderColourList = new Color[3] { new Color(0f, 1f, 0f), new Color(0f, 0.5f, 1f), new Color(1f, 0f, 0.6f) };
		for (int i = 0; i < polygons.Count; i++)
		{
			Utils.DebugDrawPoly(polygons[i].ToArray(), colourList[i % colourList.Length], 0, null, false, 1, true, borderColourList[i % borderColourList.Length]);
		}
	}

	/// <summary>
	/// Runs the unusable-area search with logging, at the shared threshold.
	/// </summary>
	public void LogUnusableAreas()
	{
		GetUnusableAreaOutline(MainSystem.unusableAreaThreshold, null, null, true);
	}

	/// <summary>
	/// Logs the description and, when there are direct child objects, the names of all descendant
	/// objects.
	/// </summary>
	public void LogInfo()
	{
		Utils.Log(" " + description);
		if (HasChildObjects())
		{
			string str = "  Descendants:";
			ObjectInfo child = null;
			while ((child = ForEachDescendantObject(child, false)) != null)
			{
				str += " " + child.name + ",";
			}
			Utils.Log(str);
		}
	}

	/// <summary>
	/// Logs every object on the current storey and checks the list links: each prevInStorey must be
	/// the object visited just before it, and lastObject must be the final one.
	/// </summary>
	public static void LogObjects()
	{
		Storey storey = CameraController.self.currentStorey;
		Utils.Log("");
		Utils.Log("Object list for storey " + storey.name);
		ObjectInfo prevObjInfo = null;
		ObjectInfo objInfo = storey.firstObject;
		while (objInfo != null)
		{
			objInfo.LogInfo();
			if (objInfo.prevInStorey != prevObjInfo)
			{
				Utils.Log("  BAD prevInStorey POINTER!");
			}
			prevObjInfo = objInfo;
			objInfo = objInfo.nextInStorey;
		}
		if (storey.lastObject != prevObjInfo)
		{
			Utils.Log("  BAD lastObject POINTER!");
		}
	}

	/// <summary>
	/// Static flag read by WantCollisions to keep collision checks on for the selected object while
	/// it is being resized.
	/// </summary>
	public static bool isResizingByResizeHandler = false;

	/// <summary>
	/// Per-span record built by GetUnusableAreaOutline. It holds the span start, the nearest wall
	/// point, the nearest outline index, and the directions to the wall at the area's start and
	/// end. It also records whether the area must run to either end of the span, plus the distance
	/// and the near, facing, hidden and straddle results.
	/// </summary>
	private class NearbyWallInfo
	{
		public WallSide wallSide;
		public Vector2 wallPt;
		public int objOutlineIndex;
		public Vector2 dirToWallAtStart;
		public Vector2 dirToWallAtEnd;
		public bool goToStartOfWall;
		public bool goToEndOfWall;
		public float dist;
		public bool isNear;
		public bool isFacing;
		public bool isHidden;
		public bool straddlesWall;
	}
}
