using System.Collections.Generic;
using UnityEngine;

/*
 * A single horizontal slice through the building. Keeps track of
 * everything on the storey, can be set visible or invisible, but only
 * one can be current at a time (updated & rendered every frame).
 */

public class Storey : BaseObject
{
	public const int maxAccessibleDepthForSkirting = 2;
	public const float defaultCeilingHeight = 2.4f; // using our system defaults instead of race defaults

	// The Storey object's gameObject has these two objects as children.
	// They are used as holders for wall sides and windows/doors.
	public const string wallSidesName = "WallSides";
	public const string wallSidesTag = "WallSideGroup";
	public const string architraveHolderName = "Architraves";

	public static Storey lowest;
	public static Storey highest;

	public Storey nextAbove;
	public Storey nextBelow;

	public Transform	wallSides;			// this holds all the wall sides owned by the storey
	public Transform	architraveHolder;	// this holds all the architraves
	public List<WallJoint>	joints;			// wall joints on this storey (though walls can span multiple storeys)
	public Wall			firstWall;			// first wall on this storey (not in the list because a wall can penetrate multiple storeys)
	public Wall			lastWall;
	public ArchRoom		firstRoom;			// first room on this storey
	public ArchRoom		lastRoom;
	public ArchRoom		firstRootRoom;		// first compound room on storey
	public ArchRoom		lastRootRoom;
	[System.NonSerialized]
	public ObjectInfo	firstObject;		// first ObjectInfo on this storey, objectInfo's are in a predefined order
	[System.NonSerialized]
	public ObjectInfo	lastObject;

	public Vector3 floorNamePosition { get; set; }	// text object position (local space to storey transform)
	public float floorNameScale { get; set; }
	public float floorNameAngle { get; set; }

	[System.NonSerialized] // catches a lot of errors!
	public Camera previewCamera; // the preview camera that is currently rendering this storey

	public float ceilingHeight { get; private set; }
	/// <summary>
	/// Index counting from bottom (starting at 0).
	/// </summary>
	public int index { get; private set; }

	public bool is2DPositionLocked { get; private set; }
	public Vector3 storey2Dposition { get; private set; }

	/// <summary>
	/// Assigns a 2DPosition to the storey used for the preview-camera.
	/// </summary>
	/// <param name="position">The storey to assign.</param>
	/// <param name="lockPosition">Recognised as a user-defined storey. Should not be changed by default assignment.</param>
	public void Assign2DPosition(Vector3 position, bool lockPosition = false)
	{
		this.storey2Dposition = position;
		if (lockPosition)
		{
			this.is2DPositionLocked = lockPosition;
		}
	}

	public void ResetStorey2DPosition()
	{
		storey2Dposition = Vector3.zero.ToInvalid();
		floorNamePosition = Vector3.zero;
		floorNameAngle = 0;
		floorNameScale = 0;
		is2DPositionLocked = false;
	}

	void WritePreviewPosition(ApexFormat io)
	{
		Vector3 toWriute3DPosition = is2DPositionLocked ? storey2Dposition : storey2Dposition.ToInvalid();
		io.WriteVector3(toWriute3DPosition);
	}

	public void ReadPreviewPosition(ApexFormat io)
	{
		Vector3 posInput = (io.readType == ReadType.Paste)
			? Vector3.zero.ToInvalid() 
			: io.ReadVector3("2DPosition");
		bool assignedPosition = !posInput.IsInvalid();
		
		this.Assign2DPosition(posInput, assignedPosition);
	}

	public Storey currentStorey
	{
		get { return CameraController.self.currentStorey; }
		set { CameraController.self.currentStorey = value; }
	}

	// return the correct category storey
	static Storey _newStorey = null;
	public static Storey newStorey
	{
		get
		{
			if (_newStorey == null) // This ensures that there exists only one 'new' storey
			{
				const string defaultLevelName = "Ground";
				FloorName defaultFloorName = MainSystem.shared.floorNameController.GetDefaultFloor();
				_newStorey = Storey.AddStorey(defaultFloorName?.name ?? defaultLevelName);
			}
			return _newStorey;
		}
	}

	// constructor
	Storey()
	{
		index = -1;
		joints = new List<WallJoint>();

		ceilingHeight = defaultCeilingHeight;

		// make sure no pointers are set wrongly before being initialised
		nextAbove = null;
		nextBelow = null;
		firstWall = null;
		lastWall = null;
		firstRoom = null;
		lastRoom = null;
		firstRootRoom = null;
		lastRootRoom = null;
		firstObject = null;
		lastObject = null;

		ResetStorey2DPosition();
	}

	// if the objects that hold walls and floors and things don't exist, create them
	void CreateHolders()
	{
		GameObject go = Utils.FindChild(gameObject, wallSidesName);

		if (go == null)
		{
			go = new GameObject();
			go.name = wallSidesName;
			go.tag = wallSidesTag;
			wallSides = go.transform;
			wallSides.SetParent(this.gameObject.transform, false);

			ResetStorey2DPosition();
		}

		go = Utils.FindChild(gameObject, architraveHolderName);

		if (go == null)
		{
			go = new GameObject();
			go.name = architraveHolderName;
			architraveHolder = go.transform;
			architraveHolder.SetParent(this.gameObject.transform, false);
		}
	}

	void Awake()
	{
		CreateHolders();
	}

	public static Storey AddStorey(string name, int viewId = -1)
	{
		Storey s = Multiplayer.Instantiate(ReadIFC.self.storeyPrefab, name, CameraController.self.building.transform, viewId).GetComponent<Storey>();
		s.CreateHolders();
		s.transform.localPosition = Vector3.zero;
		s.transform.localRotation = Quaternion.identity;
		s.transform.SetAsFirstSibling();
		s.AddToList();
		return (s);
	}

	public void ChangeName(string name, bool undoable = true)
	{
		if (undoable) UndoAction.Add(UndoType.RenameStorey, this.gameObject, 0, true, null); // contains children
		this.gameObject.name = name;
	}

	void AddToList()
	{
		// verify no pointers are assigned before we're added to a list!
		if (lowest == this || nextBelow != null || highest == this || nextAbove != null)
		{
			Utils.LogError("Storey.AddToList: " + index + " '" + this.name + "' already in list");
			LogAllStoreys();
			return;
		}

		nextAbove = null;
		nextBelow = highest;
		if (highest != null) { highest.nextAbove = this; index = highest.index + 1; }
		else { lowest = this; index = 0; }
		highest = this;
	}

	void RemoveFromList()
	{
		if ((lowest != this && nextBelow == null) || (highest != this && nextAbove == null))
		{
			Utils.LogError("Storey.RemoveFromList: " + index + " '" + this.name + "' not in list");
			LogAllStoreys();
			return;
		}

		// shuffle indexes
		for (Storey s = nextAbove; s != null; s = s.nextAbove)
			s.index--;

		if (lowest == this) lowest = nextAbove; else nextBelow.nextAbove = nextAbove;
		if (highest == this) highest = nextBelow; else nextAbove.nextBelow = nextBelow;
		nextAbove = nextBelow = null;
	}

	// remove all storeys from list
	public static void ClearList()
	{
		Storey s;
		for (Storey next = lowest; (s = next) != null; )
		{
			next = s.nextAbove;
			s.nextAbove = null;
			s.nextBelow = null;
		}
		lowest = null;
		highest = null;
	}

	public static int GetNumStoreys()
	{
		if (highest == null)
			return (0);
		else
			return (highest.index + 1);
	}

	public bool IsEmpty()
	{
		return (firstWall == null && lastWall == null
		        && firstRoom == null && lastRoom == null
		        && firstRootRoom == null && lastRootRoom == null);
	}

	// find a storey using its index instead of a name string
	public static Storey FindStoreyByBottomUpIndex(int _index)
	{
		for (Storey s = lowest; s != null; s = s.nextAbove)
		{
			if (_index-- == 0)
				return (s);
		}

		return (null);
	}

	public static Storey FindStoreyByTopDownIndex(int _index)
	{
		for (Storey s = highest; s != null; s = s.nextBelow)
		{
			if (_index-- == 0)
				return (s);
		}

		return (null);
	}

	/// <summary>
	/// Look for the storey with the given photon view ID.
	/// </summary>
	/// <param name="id">The photonview ID given to a storey.</param>
	/// <returns>The found storey with the photonview ID. Will return null if not found.</returns>
	public static Storey FindByPhotonId(int id)
	{
		for (Storey s = lowest; s != null; s = s.nextAbove)
		{
			PhotonView pv = s.GetComponent<PhotonView>();
			if (pv != null && pv.viewID == id) return s;
		}

		return null;
	}

	// return a short string only containing the storey number
	public string ShortName()
	{
		if (name.StartsWith("Level B"))
		{
			return name.Substring(6);
		}
		else
		{
			int skip = Utils.SkipDigits(name, 1);
			return name.Substring(0, skip) + "F";
		}
	}

	// concatenate all storey names in the active list
	public static string GetActiveListString()
	{
		string s = "";

		for (Storey storey = lowest; storey != null; storey = storey.nextAbove)
			if (storey.gameObject.activeSelf)
				s += storey.ShortName() + ", ";

		return (s);
	}

	// show all storeys...
	public static void ShowAllStoreys()
	{
		for (Storey storey = lowest; storey != null; storey = storey.nextAbove)
			storey.gameObject.SetActive(true);
	}

	// ...or just this one
	public static void HideAllButOneStorey(Storey storeyToShow)
	{
		for (Storey storey = lowest; storey != null; storey = storey.nextAbove)
			storey.gameObject.SetActive(storey == storeyToShow);
	}

	// get the position of the camera
	public Vector3 GetCameraPos()
	{
		if (CameraController.self.is3DPreviewMode && previewCamera != null)
			return previewCamera.transform.position;
		else
			return CameraController.self.transform.position;
	}

	// get the center of the camera
	public Vector3 GetCameraDir()
	{
		if (CameraController.self.is3DPreviewMode && previewCamera != null)
			return previewCamera.transform.forward;
		else
			return CameraController.self.transform.forward;
	}
	public float ScreenCMToWorld(float cm, float distanceFromCam = 1)
	{
		Camera camera;

		// do this here so this function works when called by other things than OnRenderObject
		if (CameraController.self.is3DPreviewMode && previewCamera != null)
			camera = previewCamera;
		else
			camera = CameraController.self.GetCamera();

		float oneMetre = ScalarConversion.WorldToPixel(camera, distanceFromCam);
		float onePx = 1 / oneMetre;

		return cm * 0.39370078f * UIHelper.dpi * onePx;
	}

	// get the transform of the storey above, null if top storey
	public Transform GetStoreyXformAbove()
	{
		if (nextAbove == null)
			return (null);

		return (nextAbove.transform);
	}

	// get the transform of the storey below, null if bottom storey
	public Transform GetStoreyXformBelow()
	{
		if (nextBelow == null)
			return (null);

		return (nextBelow.transform);
	}

	// get the y position of the storey (i.e 0 on ground floor)
	public float GetElevation()
	{
		return (transform.localPosition.y);
	}

	// get the elevation of the next storey up (or where it would be if it existed)
	// assumes next storey is grade I (by adding ceilingToFloor to ceiling height)
	public float GetNextStoreyElevation()
	{
		if (nextAbove != null)
		{
			return nextAbove.GetElevation();
		}
		else
		{
			return GetCeilingElevation() + ReadIFC.self.ceilingToFloor;
		}
	}

	// get the last known ceiling height
	public float GetCeilingHeight()
	{
		return (ceilingHeight);
	}

	/// <summary>
	/// Recalculate the ceiling height.
	/// </summary>
	/// <param name="useDefaultIfUnknown"></param>
	/// <returns></returns>
	public float CalcCeilingHeight(bool useDefaultIfUnknown = true)
	{
		float height = 0.0f;

		// first try walls
		for (Wall wall = firstWall; wall != null; wall = wall.nextWall)
		{
			float wallHeight = wall.internalHeight;
			if (wallHeight > height)
			{
				height = wallHeight;
			}
		}

		if (useDefaultIfUnknown && height <= 0)
		{
			height = defaultCeilingHeight;
		}

		ceilingHeight = height;
		return height;
	}

	// get the height of the ceiling on this storey above the floor below
	public float GetCeilingElevation()
	{
		return (GetElevation() + GetCeilingHeight());
	}

	public float GetMinStairHeightToCutHole()
	{
		ReadIFC readIFC = ReadIFC.self;
		return GetCeilingHeight() - readIFC.stairHeadHeight - 0.001f;
	}

	// check stair intersects with ceiling
	public Vector3[] GetCeilingHoleForStairs(GameObject obj, float y = 0.0f)
	{
		Vector3[] pts = null;
		Stairs stairs = CameraController.GetStairs(obj);

		if (stairs == null) return null;
		pts = stairs.GetCeilingHole(y);
		if (pts == null) return null;

		// return in world space
		Transform t = obj.transform;
		for (int i = 0; i < pts.Length; i++)
		{
			pts[i] = t.TransformPoint(pts[i]);
			pts[i].y = y;
		}

		return (pts);
	}

	// iterate all rooms that don't count as exterior
	public ArchRoom ForEachInteriorRoom(ArchRoom room)
	{
		if (room == null) room = firstRoom; else room = room.nextRoom;
		while (room != null && !room.isInterior) room = room.nextRoom;
		return (room);
	}

	public ArchRoom ForEachExteriorRoom(ArchRoom room)
	{
		if (room == null) room = firstRoom; else room = room.nextRoom;
		while (room != null && room.isInterior) room = room.nextRoom;
		return (room);
	}

	public Downlight ForEachDownlight(Downlight light, ref ArchRoom room, ref int index)
	{
		if (light == null)
		{
			room = firstRoom;
			index = 0;
		}
		else
		{
			index++;
		}

		while (room != null && (!room.isInterior || index >= room.downlights.Count))
		{
			room = room.nextRoom;
			index = 0;
		}

		if (room == null) return (null);
		return (room.downlights[index]);
	}

	/// <summary>
	/// Go through all skirting items (wall and object, in the right order) on this storey.
	/// </summary>
	/// <param name="flags">What to iterate over.</param>
	/// <param name="data">Must be stored in caller and initialised to 0 first.</param>
	/// <returns>The next skirting object or null when there are none left.</returns>
	public Skirting ForEachSkirting(SkirtFlags flags, ref SkirtIterationData data)
	{
	    Skirting skirt;
		bool onlyEnabled = ((flags & SkirtFlags.Enabled) != 0);

		// iterate walls...
		if (data.objInfo == null)
		{
			if (data.wall == null)
			{
				data.wall = firstWall;
				data.type = ProfileType.UNKNOWN;
				data.sideIndex = 0;
				data.openingIndex = -1;
			}
			while (data.wall != null)
			{
			    int sideIndex = data.sideIndex;
				
				if (data.openingIndex < 0)
				{
					WallVec side = data.wall.wallVecs[sideIndex];

					// return skirting for this side
					if (data.type == ProfileType.UNKNOWN)
					{
						data.type = ProfileType.SKIRTING;
						if ((flags & SkirtFlags.Skirting) != 0)
						{
							skirt = side.skirting;
							if (!onlyEnabled || skirt.isEnabled)
								return skirt;
						}
					}

					// return cornice for this side
					if (data.type == ProfileType.SKIRTING)
					{
						data.type = ProfileType.CORNICE;
						if ((flags & SkirtFlags.Cornice) != 0)
						{
							skirt = side.cornice;
							if (!onlyEnabled || skirt.isEnabled)
								return skirt;
						}
					}

					// go to next stage
					if (data.type == ProfileType.CORNICE)
					{
						data.type = ProfileType.UNKNOWN;
						data.openingIndex = 0;
					}
				}

				// return architrave for this side
				if ((flags & SkirtFlags.Architrave) != 0)
				{
					int num = data.wall.openings.Count;
					while (data.openingIndex < num)
					{
						Opening opening = data.wall.openings[data.openingIndex];

						if (data.type == ProfileType.UNKNOWN)
						{
							data.type = ProfileType.WINDOW_ARCH;
							skirt = opening.arch[sideIndex];
							if (skirt != null)
							{
								if (!onlyEnabled || skirt.isEnabled)
									return skirt;
							}
						}

						if (data.type == ProfileType.WINDOW_ARCH)
						{
							data.type = ProfileType.APRON;
							skirt = opening.apron[sideIndex];
							if (skirt != null)
							{
								if (!onlyEnabled || skirt.isEnabled)
									return skirt;
							}
						}

						if (data.type == ProfileType.APRON)
						{
							data.type = ProfileType.SILL;
							skirt = opening.sill[sideIndex];
							if (skirt != null)
							{
								if (!onlyEnabled || skirt.isEnabled)
									return skirt;
							}
						}

						// move onto next opening if applicable
						data.openingIndex++;
						data.type = ProfileType.UNKNOWN;
					}
				}

				// move onto next side/wall
				data.openingIndex = -1;
				if (sideIndex == 0)
				{
				    data.sideIndex = 1;
						
				}
				else
				{
					data.wall = data.wall.nextWall;
					data.sideIndex = 0;
				}
			}

			// move to objects
			data.objInfo = firstObject;
		}

		// iterate objects...
		while (data.objInfo != null)
		{
			// first skirting
			if (data.type == ProfileType.UNKNOWN)
			{
				data.type = ProfileType.SKIRTING;
				if ((flags & SkirtFlags.Skirting) != 0)
				{
					skirt = data.objInfo.GetSkirting(false);
					if (skirt != null)
					{
						if (!onlyEnabled || skirt.isEnabled)
							return skirt;
					}
				}
			}

			// then cornice
			if (data.type == ProfileType.SKIRTING)
			{
				data.type = ProfileType.CORNICE;
				if ((flags & SkirtFlags.Cornice) != 0)
				{
					skirt = data.objInfo.GetSkirting(true);
					if (skirt != null)
					{
						if (!onlyEnabled || skirt.isEnabled)
							return skirt;
					}
				}
			}

			// move onto next object
			data.objInfo = data.objInfo.nextInStorey;
			data.type = ProfileType.UNKNOWN;
		}

		data.objInfo = null;
		return null;
	}

	// return the number of interior rooms on this storey
	public int GetNumInteriorRooms()
	{
		int count = 0;
		ArchRoom ar = null;
		while ((ar = ForEachInteriorRoom(ar)) != null)
			count++;
		return (count);
	}

	// return the first wall below or around the specified point
	public Wall FindWall(Vector3 pt)
	{
		for (Wall w = firstWall; w != null; w = w.nextWall)
		{
			if (w.IsPtOnWall(pt))
				return (w);
		}

		return (null);
	}

	// returns true is the point is within the exterior walls
	public bool ContainsPoint(Vector3 pt)
	{
		Vector2 point = new Vector2(pt.x, pt.z);

		ArchRoom ar = null;
		while ((ar = ForEachExteriorRoom(ar)) != null)
		{
			if (ArchRoom.IsValid(ar) && ar.NumSides(false) > 1)
			{
				Vector2[] polygon = Utils.To2D(ar.GetOutline(OutlineType.IgnoreOpenings, false).ToArray());
				
				if (Utils.PtInPolygon(point, polygon, 0.001f) == InOutEnum.IN) return true;
			}
		}

		return (false);
	}

	// return the first room below or around the specified point
	// don't rely on the role of the point being exact - this should 'snap' a bit
	// allow search in roomHoles too
	public ArchRoom FindRoom(Vector3 pt, bool lookInHoles = false, bool mustHaveFloorOffset = false)
	{
		ArchRoom ar = null;

		while ((ar = ForEachInteriorRoom(ar)) != null)
		{
			if (!mustHaveFloorOffset || !Utils.AlmostZero(ar.floorHeightOffset))
			{
				if (lookInHoles)
				{
					if (ar.IsPointInRoom(pt))
						return ar;
				}
				else
				{
					if (CameraController.self.IsPtInRoom(pt, ar))
					{
						return (ar);
					}
				}
			}
		}
		return null;
	}

	// return the floor offset at the specified position
	// returns 0.0 if not on a storey with a floor offset
	public float FindFloorOffsetAtPoint(Vector3 pt)
	{
		ArchRoom ar = FindRoom(pt, true, true);
		return ar == null ? 0.0f : ar.floorHeightOffset;
	}

	// find the floor height of the storey above at this position
	// if no storey above, return the ceiling + floor height
	public float FindNextStoreyFloorHeight(ref Vector3[] polygon)
	{
		Storey storeyAbove = nextAbove;
		if (storeyAbove == null)
			return GetCeilingHeight() + ReadIFC.self.ceilingToFloor;

		float storeyGap = storeyAbove.GetElevation() - GetElevation();

		Vector3 pt = Utils.GetCentre(ref polygon);
		float height = storeyAbove.FindFloorOffsetAtPoint(pt);
		return (storeyGap + height);
	}

	// get the index of the room in the list for this storey
	// return -1 if not found
	public int GetRoomIndex(ArchRoom room)
	{
		int index = 0;
		for (ArchRoom ar = firstRoom; ar != null; ar = ar.nextRoom)
		{
			if (ar == room)
				return (index);
			index++;
		}

		return (-1);
	}

	public bool IsPtInAnyRoom(Vector3 pt)
	{
		ArchRoom ar = null;

		while ((ar = ForEachInteriorRoom(ar)) != null)
		{
			if (ar.IsPointInFlatMesh(pt))
				return (true);
		}

		return (false);
	}

	public float GetGEA()
	{
		float area = 0;

		for (ArchRoom ar = firstRootRoom; ar != null; ar = ar.nextChild)
			area += Mathf.Abs(ar.grossArea);

		return (area);
	}

	public float GetGIA()
	{
		float area = GetGEA();

		for (Wall w = firstWall; w != null; w = w.nextWall)
		{
			if (w.HasTrueExteriorSide())
				area -= w.GetArea();
		}

		return (area);
	}

	public float GetNIA()
	{
		ArchRoom ar = null;
		float area = 0.0f;

		while ((ar = ForEachInteriorRoom(ar)) != null)
		{
			area += ar.netArea;
		}

		return (area);
	}

	public void OnDelete(bool undoable = true)
	{
		CameraController cc = CameraController.self;

		MainSystem.sceneNotes.OnDeleteStorey(this);

		Storey newCurrent = null;

		if (undoable) UndoAction.Add(UndoType.DeleteStorey, this.gameObject, 0x400, true, null);

		// externalise the bottom storey's exterior walls before we drop any storey above
		if (this == highest && nextBelow != null)
		{
			nextBelow.RegenerateExteriorWalls();
		}

		// choose which storey will be current when this one is deleted
		if (nextBelow != null)
		{
			newCurrent = nextBelow;
			DropStoreysAbove();
		}
		else if (nextAbove != null)
		{
			newCurrent = nextAbove;
			DropStoreysAbove();
		}
		else
		{
			cc.DeleteBuilding(false);
			Toolbar.self.CollapseToolbarPersistent();
			currentStorey = newStorey;
			cc.SetSketchActive(true);
			cc.OnSketchMode();
			QueuedPopupViews.CloseAll();
			return;
		}

		// if a lower storey is current, must go to new above storey to update things correctly - bug 1832
		// also need this code if not current so the camera is updated correctly - bug 2351
		if (index < currentStorey.index)
		{
			cc.ChangeStorey(currentStorey);
		}
		else if (this == currentStorey) // if a higher storey is current we need to tidy up
		{
			currentStorey = newCurrent;
			cc.ChangeStorey(currentStorey);
		}
		
		RemoveFromList();
	}

	public void DropStoreysAbove()
	{
		Storey storey = nextAbove;
		if (storey == null) return;

		// find the gap between the storeys and drop all storeys above by
		// that amount
		float gap = storey.GetElevation() - GetElevation();

		for (; storey != null; storey = storey.nextAbove)
		{
			Vector3 pos = storey.transform.localPosition;
			pos.y -= gap;
			storey.transform.localPosition = pos;
		}
	}

	public void RegenerateExteriorWalls()
	{
		for (Wall w = firstWall; w != null; w = w.nextWall)
		{
			if (w.HasExteriorSide())
				w.NeedUpdate();
		}
	}

	public void RequestUpdateObjectHeights()
	{
		CameraController cc = CameraController.self;

		for (ObjectInfo objInfo = firstObject; objInfo != null; objInfo = objInfo.nextInStorey)
		{
			Column col = objInfo.GetColumn();
			if (col != null)
			{
				col.RequestUpdateHeight();
			}
			Stairs stairs = objInfo.GetStairs();
			if (stairs != null)
			{
				stairs.RequestUpdateHeights();
			}
		}
	}

	// unlock all the walls on the storey
	public void UnlockAllWallSides()
	{
		for (Wall wall = firstWall; wall != null; wall = wall.nextWall)
		{
			wall.wallVecs[0].UnlockLength(false);
			wall.wallVecs[1].UnlockLength(false);
		}
	}

	// show/hide skirting depending on depth in screen
	public static void UpdateSkirtingDisplay()
	{
		CameraController cc = CameraController.self;
		float aDist;
		float bDist;
		float distInCms;

		const SkirtFlags flags = SkirtFlags.Skirting | SkirtFlags.Cornice | SkirtFlags.Architrave | SkirtFlags.Enabled;

		for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
		{
			// bug 1179 ; generate skirting that wasn't visible
			if (storey.gameObject.activeSelf || cc.previewMode)
			{
				Skirting skirt;
				bool wantCurrentStorey = true;

				// if not in preview mode, this code is a bit faster!
				if (!cc.previewMode) wantCurrentStorey = (storey == cc.currentStorey);

				Vector3 camOrigin = storey.GetCameraPos();
				Vector3 camDir    = storey.GetCameraDir();
				float diameter    = storey.ScreenCMToWorld(cc.skirtingHideCms, 1);

				// go through all skirts on the storey
				SkirtIterationData data = new SkirtIterationData { objInfo = null, wall = null, type = ProfileType.UNKNOWN, openingIndex = -1, sideIndex = 0 };
				while ((skirt = storey.ForEachSkirting(flags, ref data)) != null)
				{
					// get the game object for this skirt
					GameObject skirtGO = skirt.GetGameObject(false);
					if (skirtGO == null)
					{
						continue;
					}

					ArchRoom skirtRoom = skirt.GetRoom();

					// turn off non-current storey items - only a good idea in very tall buildings?
					// the bug 810 alternative is to make the walls from lower storeys transparent, although this
					// could be slower to render!
					if (!wantCurrentStorey && skirtRoom != null && skirtRoom.isInterior)
					{
						skirtGO.SetActive(false); // but leave the rest of the objects to be dynamically updated as usual
					}
					else if (skirtRoom == null || (ArchRoom.accessibleRooms.Count > 0 && skirtRoom.accessibleDepth > maxAccessibleDepthForSkirting))
					{
						skirtGO.SetActive(false);  // hide skirting if accessibility displayed and too deep
					}
					else // turn large floor-level items off that are too close to the camera
					{
						Bounds bounds = Utils.GetObjectBounds(skirtGO);

						aDist = Vector3.Dot(bounds.min - camOrigin, camDir);
						bDist = Vector3.Dot(bounds.max - camOrigin, camDir);

						if (bDist < aDist && bDist > 0.0f) aDist = bDist;

						distInCms = diameter * aDist;

						skirtGO.SetActive(0.168f > distInCms);
					}
				}
			}
		}
	}

	public void CountSkirting(out int numSkirting, out int numDisplayed)
	{
		numSkirting = 0;
		numDisplayed = 0;
		const SkirtFlags flags = SkirtFlags.Skirting | SkirtFlags.Cornice | SkirtFlags.Architrave | SkirtFlags.Enabled;

		// go through all skirts on the storey
		SkirtIterationData data = new SkirtIterationData { objInfo = null, wall = null, type = ProfileType.UNKNOWN, openingIndex = -1, sideIndex = 0 };
		Skirting skirt;
		while ((skirt = ForEachSkirting(flags, ref data)) != null)
		{
			// get the game object for this skirt
			GameObject skirtGO = skirt.GetGameObject(false);
			if (skirtGO != null)
			{
				++numSkirting;
				if (skirtGO.activeSelf) ++numDisplayed;
			}
		}
	}

	static bool needUpdateStoreyHeights = false;

	public static void RequestUpdateStoreyHeights()
	{
		needUpdateStoreyHeights = true;
	}

	// Called when first/any wall's internal height changes. Doesn't always change the ceiling height
	public void OnCeilingHeightChanged()
	{
		RequestUpdateStoreyHeights();
	}

	// Needs to be called when walls are added/deleted or heights changed
	public static void UpdateStoreyHeights()
	{
		if (!needUpdateStoreyHeights || CameraController.self.previewMode)
		{
			return;
		}

		needUpdateStoreyHeights = false;

		float height = 0;

		for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
		{
			// Temporary hack to get att height right near doors, need a more generic solution
			ArchRoom ar = null;
			while ((ar = storey.ForEachInteriorRoom(ar)) != null)
			{
				foreach (DampnessObject dobj in ar.dampnessList)
				{
					dobj.PreUpdateWallMountedDampnessHeight();
				}
			}

			// need to move the storey 
			Vector3 pos = storey.transform.localPosition;
			
			for (Wall w = storey.firstWall; w != null; w = w.nextWall)
			{
				MainSystem.inBayObjects.OnWallUpdated(w);
			}

			pos.y = height;
			storey.transform.localPosition = pos;
			height += storey.CalcCeilingHeight() + ReadIFC.self.ceilingToFloor;

			ar = null;
			while ((ar = storey.ForEachInteriorRoom(ar)) != null)
			{
				foreach (DampnessObject dobj in ar.dampnessList)
				{
					dobj.UpdateHeight();
					dobj.PostUpdateWallMountedDampnessHeight();
				}
			}
		}

		CameraController.self.UpdateCeilingVisibility();
	}

	public static void RearrangeStoreys(List<Storey> storeys, bool topDown = false, bool undoable = true, Storey oldHighestStorey = null)
	{
		CameraController cc;

		if (undoable)
		{
			for (Storey storey = lowest; storey != null; storey = storey.nextAbove)
			{
				UndoAction.Add(UndoType.ReorderStoreys, storey.gameObject); // only contains game object - children will be recreated
			}
		}

		if (topDown)
			storeys.Reverse();

		if (oldHighestStorey == null)
			oldHighestStorey = highest;

		// move the storeys to their new place in the list
		for (int i = 0; i < storeys.Count; i++)
		{
			Storey storey = storeys[i];

			// we don't care about the position of the storeys in the hierarchy, only that it's managed correctly

			storey.transform.SetSiblingIndex(0);
			storey.RemoveFromList();
			storey.AddToList();
		}

		cc = CameraController.self;

		cc.UpdateStoreyVisibility();

		// update storey heights
		RequestUpdateStoreyHeights();

		// update walls if storey height changed due to different highest storey
		if (oldHighestStorey != highest)
		{
			if (oldHighestStorey != null)
				oldHighestStorey.RegenerateExteriorWalls();

			if (highest != null)
				highest.RegenerateExteriorWalls();
		}

		Toolbar.levelMenu.PopulateLevelsMenu();
		Toolbar.levelMenu.OnLevelUpdate();
		Toolbar.NeedRoomUpdate();
		if (cc.currentStorey != null) cc.minimap.DoOnSceneLoad(cc.currentStorey.transform);
	}

	public ArchRoom CreateRoomObject(string roomName)
	{
		ArchRoom ar = Multiplayer.Instantiate(ReadIFC.self.roomPrefab, roomName, this.transform, -1).GetComponent<ArchRoom>();
		ar.InitNewRoom(this);
		ar.roomName = roomName;
		return ar;
	}

	#region debug stuff

	public void LogStorey()
	{
		bool current = (this == currentStorey);
		Utils.Log(((!current) ? " " : ">") + "Storey " + index + ": " + name + ", elevation " + GetElevation() + ", height " + GetCeilingHeight() + ", " + GetNumInteriorRooms() + " rooms, GEA " + GetGEA() + ", GIA " + GetGIA() + ", NIA " + GetNIA());
	}

	public static void LogAllStoreys(string title = null)
	{
		Utils.Log(((title == null) ? "" : (title + ": ")) + "There are " + GetNumStoreys() + " storeys");

		for (Storey storey = highest; storey != null; storey = storey.nextBelow)
		{
			storey.LogStorey();
		}
	}

	public void LogSkirting(SkirtFlags flags)
	{
		SkirtIterationData data = new SkirtIterationData();

		Utils.Log("");
		Utils.Log("Skirting according to flags: " + flags);

		Skirting skirt;
		while ((skirt = ForEachSkirting(flags, ref data)) != null)
		{
			Utils.Log(" " + skirt.description);
		}
	}

	#endregion
	public void Write(ApexFormat io, short flags = 0x800, bool deep = true)
	{
		io.WriteObjectHeader(Token.Storey, flags, gameObject);
		io.WriteShort((short)index);
		WritePreviewPosition(io);
		io.WriteVector3(floorNamePosition);
		io.WriteFloat(floorNameScale);
		io.WriteFloat(floorNameAngle);

		if (!deep)
		{
			return;
		}

		io.WriteGroupStart(Token.CurrentStorey, gameObject);

		for (Wall wall = firstWall; wall != null; wall = wall.nextWall)
		{
			wall.Write(io, flags);
		}

		for (ArchRoom room = firstRoom; room != null; room = room.nextRoom)
		{
			room.Write(io, flags);
		}

		ObjectInfo.WriteChildObjects(io, transform, flags);

		io.WriteGroupEnd(Token.CurrentStorey);
	}

	public static GameObject Read(ApexFormat io, short flags = 0x800)
	{
		string name;
		int viewId;
		GameObject go = io.ReadObjectHeader(flags, out name, out viewId);

		if (Utils.HasBit(flags, 0x400))
		{
			// if deleting, make this track the order of the current storeys not the list we're building up
			io.skipNextGroup = true;
		}

		if (io.storeyOrder == null)
		{
			// make a list to track the order of the storeys that are present on the file.
			io.storeyOrder = new List<Storey>();

			// fill in the contents of the current scene
			for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove)
			{
				io.storeyOrder.Add(storey);
			}
		}

		Storey newStorey = null;

		if (Utils.HasBit(flags, 0x800))
		{
			newStorey = AddStorey(name, viewId);
			io.storeyOrder.Add(newStorey);
			go = newStorey.gameObject;
		}
		else if (go != null)
		{
			newStorey = go.GetComponent<Storey>();
		}

		if (newStorey == null || go == null)
		{
			// this shouldn't happen unless paste mode...
			return null;
		}

		int oldStoreyIndex = io.storeyOrder.IndexOf(newStorey);

		int newStoreyIndex = io.ReadShort("storeyIndex");

		// NOTE: No support for mixed file import and paste when the storey already exists.
		if (io.readType != ReadType.Paste || !Utils.HasBit(flags, 0x800))
		{
			// move the storey to its new position
			if (newStoreyIndex >= 0 && newStoreyIndex != oldStoreyIndex)
			{
				if (oldStoreyIndex >= 0)
				{
					io.storeyOrder.RemoveAt(oldStoreyIndex);
				}

				if (newStoreyIndex <= io.storeyOrder.Count)
				{
					io.storeyOrder.Insert(newStoreyIndex, newStorey);
				}
			}
		}

		newStorey.ReadPreviewPosition(io);

		if (io.version >= 47)
		{
			newStorey.floorNamePosition = (io.readType == ReadType.Paste) ? Vector3.zero : io.ReadVector3("floorNamePosition", true, true);
			newStorey.floorNameScale = (io.readType == ReadType.Paste) ? 0.0f : io.ReadFloat("floorNameScale");
			newStorey.floorNameAngle = (io.readType == ReadType.Paste) ? 0.0f : io.ReadFloat("floorNameAngle");
		}

		return go;
	}

	public void DrawHalfWalls(int whichSide)
	{
		for (Wall wall = firstWall; wall != null; wall = wall.nextWall)
		{
			wall.DrawHalfWall(whichSide);
		}
	}

	public void DebugDrawLowCeilings(float height, bool wantAboveNotBelow = false)
	{
		ArchRoom ar = null;
		while ((ar = ForEachInteriorRoom(ar)) != null)
		{
			ar.DebugDrawLowCeiling(height, wantAboveNotBelow);
		}
	}
}
