/*
 * Resizes wall openings and placed objects from numeric or slider values, and keeps all progress
 * in static fields shared by every call. For openings, InitializeOpeningResize records the
 * opening's start, end, top and bottom once. SetSizeProperty builds and caches the value and range
 * of each dimension. UpdateOpeningResize turns a new value into a change against the cached value,
 * applies it to the recorded edges and passes them to CameraController.MoveOpening. For objects,
 * InitializeObjectResize picks the object up and chooses a per-axis scale anchor,
 * UpdateObjectResize derives new dimensions from the object's scale type, and EndObjectResize puts
 * the object down or returns it to its last good position.
 */
using UnityEngine;
using System;

public class ResizeHandler : MonoBehaviour
{
	/// <summary>
	/// Opening edges recorded by InitializeOpeningResize. Each UpdateOpeningResize applies its
	/// change to these rather than to the live opening, so sending 1.0 and then 1.2 from a slider
	/// lands at the result for 1.2, not at the sum of both changes.
	/// </summary>
	static float startOpening;
	static float endOpening;
	static float topOpening;
	static float bottomOpening;
	/// <summary>
	/// Built by SetSizeProperty. UpdateOpeningResize measures each change against its value fields,
	/// so SetSizeProperty must run before any opening update.
	/// </summary>
	static SizeEvaluator.Properties sizeProperty;
	/// <summary>
	/// Selection that was active before InitializeObjectResize temporarily selected the resized
	/// object; EndObjectResize reselects it.
	/// </summary>
	static GameObject origSelectedObject;
	static Vector3 scaleOffset;
	static SizeEvaluator.SIZE _currentResizeKey;

	SimpleTransform origTransform = new SimpleTransform();

	/// <summary>
	/// Read once when the class is initialised; the object-resize methods use this copy, while the
	/// other methods fetch CameraController.self each time.
	/// </summary>
	static CameraController cameraController = CameraController.self;
	/// <summary>
	/// Passed to MoveOpening, and decides whether an object update opens and closes its own resize
	/// or relies on the caller.
	/// </summary>
	static bool isSlider = false;
	/// <summary>
	/// Per-axis flags for x, y and z, set by InitializeObjectResize. An axis is false when neither
	/// of its faces may move, and UpdateObjectResize then ignores any value for that axis.
	/// </summary>
	static bool[] isResizeAllowed = new bool[3];
	/// <summary>
	/// Guard so that InitializeOpeningResize records the opening only on the first call after a
	/// reset.
	/// </summary>
	static bool initializeResizeOpening = false;
	/// <summary>
	/// Parent the object had when its resize began; EndObjectResize can use it as the last good
	/// parent when the object ends out of bounds.
	/// </summary>
	static GameObject backupParent = null;

	/// <summary>
	/// Clears the guard and records again, so the snapshot reflects the opening's current geometry.
	/// </summary>
	static public void ResetOpeningResizeInitialization(Opening opening)
	{
		initializeResizeOpening = false;
		InitializeOpeningResize(opening);
	}

	static public void InitializeOpeningResize(Opening opening)
	{
		if (!initializeResizeOpening)
		{
			startOpening = opening.startDist;
			endOpening = opening.endDist;
			topOpening = opening.top;
			bottomOpening= opening.bottom;
			_currentResizeKey = SizeEvaluator.SIZE.NONE;
			initializeResizeOpening = true;
		}
	}
	
	static public bool IsResizingWithSlider
	{
		get
		{
			return isSlider;
		}
	}
	
	static public void StartSliderInput()
	{
		isSlider = true;
	}
	
	static public void EndSliderInput()
	{
		isSlider = false;
	}
	
	/// <summary>
	/// Collapses the key to an axis: height, top distance and bottom distance become HEIGHT; width,
	/// left distance and right distance become WIDTH; anything else, including DEPTH and
	/// PLASTERDIMENSION, becomes NONE. The collapsed value is written back into _currentResizeKey,
	/// so reading this property changes later state.
	/// </summary>
	static public SizeEvaluator.SIZE currentResizeKey
	{
		get
		{
			if (_currentResizeKey == SizeEvaluator.SIZE.HEIGHT || _currentResizeKey == SizeEvaluator.SIZE.BOTTOMDISTANCE || _currentResizeKey == SizeEvaluator.SIZE.TOPDISTANCE)
			{
				_currentResizeKey = SizeEvaluator.SIZE.HEIGHT;
			}
			else if (_currentResizeKey == SizeEvaluator.SIZE.WIDTH || _currentResizeKey == SizeEvaluator.SIZE.LEFTSIDEDISTANCE || _currentResizeKey == SizeEvaluator.SIZE.RIGHTSIDEDISTANCE)
			{
				_currentResizeKey = SizeEvaluator.SIZE.WIDTH;
			}
			else
			{
				_currentResizeKey = SizeEvaluator.SIZE.NONE;
			}
			
			return _currentResizeKey;
		}
	}

	/// <summary>
	/// Computes each editable dimension and its min/max as seen from the camera's side of the wall,
	/// caches the result in sizeProperty for UpdateOpeningResize, and returns it.
	/// </summary>
	static public SizeEvaluator.Properties SetSizeProperty(Opening opening)
	{
		sizeProperty = new SizeEvaluator.Properties();
		CameraController cc = CameraController.self;
		Wall wall = opening.wall;
		// Which wall face the camera is on. It selects the wall side, rect and floor offset, and
		// when nonzero it mirrors left and right below.
		int side = wall.WhichSideIsPointOn(cc.GetCameraTransform().position, opening.GetTransform().position);
		WallSide wallSide = opening.GetWallSide(side);
		bool isWindow = opening.isWindow;
		bool isDoor = opening.isDoor;
		Rect rect = opening.GetParametricRect(side);
		float HeightOffset = opening.GetHeightOffset();
		float wallStart = wall.GetDistanceFromWorldPt(wallSide.start);
		float wallEnd = wall.GetDistanceFromWorldPt(wallSide.end);
		float internalHeight = wall.internalHeight;
		float floorOffset = wall.GetFloorOffset(side);

		// Passed by ref so the camera controller may reorder the ends before the length and side
		// distances are taken from them.
		cc.WallStartEndSwap(ref wallStart, ref wallEnd);

		float openingHeight = opening.Height();
		float minHeight = 0.1f;
		float maxHeight = wall.internalHeight;
		float openingWidth = opening.ArcWidth();
		float minWidth = 0.1f;
		float wallLength = (wallEnd - wallStart);
		// Example: wall ends at 0 and 5 with the opening from 1 to 2.2 gives left 1, right 2.8 and
		// a width limit of 5.
		float leftDistanceInMetres = opening.startDist - wallStart;
		float rightDistanceInMetres = wallEnd - opening.endDist;

		// When opening attached to left side of wall minDistance will be in the range 
		// min:0(leftDist + rightDist) to max:(leftdist+rightDist)
		// When opening attached to right side of wall minDistance will be in the range 
		// min:(leftDist + rightDist) to max:0(leftdist+rightDist)
		if (side != 0)
		{
			Utils.Swap(ref leftDistanceInMetres, ref rightDistanceInMetres);
		}

		float minLeftdistance = 0f;
		// Either side distance may range from 0 to the total free wall length; with left 1 and
		// right 2.8, both ranges are 0 to 3.8.
		float maxLeftdistance = leftDistanceInMetres+rightDistanceInMetres;
		float minRightdistance = 0f;
		float maxRightdistance = rightDistanceInMetres+leftDistanceInMetres;

		// Gaps from the offset top to the ceiling and from the offset bottom to the floor.
		// Example: internal height 2.5, top 2.1 and offset 0 give a top gap of 0.4. A bay floor
		// forces the bottom gap to 0.
		float minTopdistance = internalHeight - (opening.top + HeightOffset);
		float minBottomdistance = opening.bottom + HeightOffset - floorOffset;
		minBottomdistance = opening.HasBayFloor ? 0.0f : minBottomdistance;
		float maxBottomdistance = opening.bottom - rect.yMin;
		float maxTopdistance = minBottomdistance+minTopdistance;

		// With a bay ceiling, the bottom range starts at 0 and ends 0.1 below the full wall
		// height.
		if (opening.HasBayCeiling)
		{
			maxBottomdistance = 0.0f;
			maxTopdistance = maxHeight-0.1f;
		}

		float minTopHeight = 0f;
		// A door or a bay-floor opening may let the top gap reach the full height; otherwise the
		// opening's own height is left free.
		float maxTopHeight = (isDoor || opening.HasBayFloor)?maxHeight:maxHeight - openingHeight;

		// Mathf.Abs makes each shown value a magnitude even when a computed distance comes out
		// negative.
		sizeProperty.CreateLeft(SizeEvaluator.SIZE.LEFTSIDEDISTANCE, Mathf.Abs(leftDistanceInMetres), minLeftdistance, maxLeftdistance);
		sizeProperty.CreateRight(SizeEvaluator.SIZE.RIGHTSIDEDISTANCE, Mathf.Abs(rightDistanceInMetres), minRightdistance, maxRightdistance);
		sizeProperty.CreateTop(SizeEvaluator.SIZE.TOPDISTANCE, Mathf.Abs(minTopdistance), minTopHeight, maxTopHeight);
		sizeProperty.CreateBottom(SizeEvaluator.SIZE.BOTTOMDISTANCE, Mathf.Abs(minBottomdistance), maxBottomdistance, maxTopdistance);
		sizeProperty.CreateHeight(SizeEvaluator.SIZE.HEIGHT, Mathf.Abs(openingHeight), minHeight, maxHeight);
		sizeProperty.CreateWidth(SizeEvaluator.SIZE.WIDTH, Mathf.Abs(openingWidth), minWidth, wallLength);

		float plasterMinRange;
		float plasterMaxRange;
		// The plaster range comes from the opening itself and is passed through unchanged.
		opening.GetPlasterRange(out plasterMinRange, out plasterMaxRange);
		sizeProperty.CreatePlasterDimension(SizeEvaluator.SIZE.PLASTERDIMENSION, opening.plasterSizeInMetre, plasterMinRange, plasterMaxRange);

		return sizeProperty;
	}

	/// <summary>
	/// Key must name a SIZE member; Enum.Parse throws on any other string. Edges are always
	/// computed from the snapshot, and then passed to MoveOpening as absolute values.
	/// </summary>
	static public void UpdateOpeningResize(Opening opening, string key, float value)
	{
		_currentResizeKey = (SizeEvaluator.SIZE) Enum.Parse(typeof(SizeEvaluator.SIZE), key);
		// Plaster size is stored directly and does not move the opening.
		if(_currentResizeKey == SizeEvaluator.SIZE.PLASTERDIMENSION)
		{
			opening.plasterSizeInMetre = value;
			return;
		}
		float startDis = startOpening;
		float endDis = endOpening;
		float bottom = bottomOpening;
		float top = topOpening;
		// Each bay flag counts only when the other is absent, so an opening with both flags set
		// behaves here as if it had neither.
		bool hasbayFloor = opening.HasBayFloor && !opening.HasBayCeiling;
		bool hasbayCeiling = opening.HasBayCeiling && !opening.HasBayFloor;
		bool isWindow = opening.isWindow;
		bool isDoor = opening.isDoor;
		
		CameraController cc = CameraController.self;

		// Stays set until EndResizeOpening clears it.
		cc.scaleWidget.isScaling = true;
		Wall wall = opening.wall;
		int side = wall.WhichSideIsPointOn(cc.GetCameraTransform().position, opening.GetTransform().position);    
		Vector3 differentialVector = Vector3.zero;

		if (_currentResizeKey == SizeEvaluator.SIZE.WIDTH)
		{
		   float currentWidth = sizeProperty.width.value;
		   // Width grows about the centre. Example: current 1.2 and new 1.6 give dx 0.2, so start
		   // moves 0.2 one way and end moves 0.2 the other.
		   float dx = (value-currentWidth)/2;
		   startDis = startDis - dx;
		   endDis = endDis + dx;
		}
		else if (_currentResizeKey == SizeEvaluator.SIZE.HEIGHT)
		{
		   // A window without a bay splits the change between top and bottom: 1.0 to 1.4 raises
		   // the top 0.2 and lowers the bottom 0.2. Other openings move the top by the full
		   // change, except a bay ceiling, which keeps its top and lowers the bottom.
		   bool equalAdjust = (isWindow && !hasbayCeiling && !hasbayFloor);
		   float currentHeight = sizeProperty.height.value;
		   float dy = equalAdjust ? (value-currentHeight)/2 : value-currentHeight;
		   if (!hasbayCeiling)
		   { 
			   top = top + dy;
		   } 
		   if (hasbayCeiling || equalAdjust)
		   { 
			   bottom = bottom - dy;
		   }
		}
		else if (_currentResizeKey == SizeEvaluator.SIZE.LEFTSIDEDISTANCE)
		{
		   float currentLeftDistance = sizeProperty.left.value;
		   float delta = value - currentLeftDistance;

		   // The sign flips on the nonzero side, matching the left/right swap in SetSizeProperty.
		   if (side != 0)
		   {
			   delta = -delta;
		   }

		   startDis = startDis + delta;
		   endDis = endDis + delta;
		   differentialVector.x = delta;
		}
		else if (_currentResizeKey == SizeEvaluator.SIZE.RIGHTSIDEDISTANCE)
		{
		   float currentRightDistance = sizeProperty.right.value;
		   float delta = value - currentRightDistance;
		   
		   if (side != 0)
		   {
			   delta = -delta;
		   }

		   // A larger right distance moves both edges toward the wall start, the opposite of a
		   // left-distance change.
		   startDis = startDis - delta;
		   endDis = endDis - delta;
		   differentialVector.x = -delta;
		}
		else if (_currentResizeKey == SizeEvaluator.SIZE.BOTTOMDISTANCE)
		{
		   float currentBottomDistance = sizeProperty.bottom.value;
		   float dy = value - currentBottomDistance;
		   // The whole opening shifts, except with a bay ceiling, where the top stays and only the
		   // bottom moves, changing the height.
		   bottom = bottom + dy;
		   if (!hasbayCeiling)
		   {
			   top = top + dy;
		   }
		   differentialVector.y = dy;
		}
		else if (_currentResizeKey == SizeEvaluator.SIZE.TOPDISTANCE)
		{
		   float currentTopDistance = sizeProperty.top.value;
		   float dy = value - currentTopDistance;
		   // A larger top gap lowers the top. The bottom follows unless the opening is a door or
		   // has a bay floor, in which case the height shrinks instead.
		   top = top-dy;
		   if (!isDoor && !hasbayFloor)
		   {
			   bottom = bottom - dy;
		   }
		   differentialVector.y = -dy;
		}

		cc.MoveOpening(opening, wall, startDis, endDis, bottom, top, isSlider, false);
		cc.scaleWidget.UpdateWidget();

		// Reads the collapsing getter, so distance keys show the measurement lines of their axis.
		if (currentResizeKey ==  SizeEvaluator.SIZE.WIDTH)
		{
			opening.ShowHorizontalMeasurmentLines(true, side);
		}
		else if (currentResizeKey == SizeEvaluator.SIZE.HEIGHT)
		{
			opening.ShowVerticalMeasurmentLines(true, side);
		}
		CameraController.self.InformOpeningRefresh(opening, false);
	}

	/// <summary>
	/// Initializes a Opening for resize if initResizeOpening is null.
	/// </summary>
	/// <param name="opening">Opening.</param>
	/// <param name="undoType">Undo type.</param>
	static public void StartResizeOpening(Opening opening, UndoType undoType, bool _isSlider = false)
	{
		// Opens the change with the given undo type; EndResizeOpening closes it with EndChanging.
		opening.StartChanging(undoType);
		isSlider = _isSlider;
	}

	static public void EndResizeOpening(Opening opening)
	{
		// Records the resized geometry so that later updates start from it.
		ResetOpeningResizeInitialization(opening);

		CameraController cc = CameraController.self;
		SelectionMenuDelegate3D selectionMenu = SelectionMenuDelegate3D.Instance;
		selectionMenu.UpdateResizeData();
		cc.scaleWidget.UpdateWidget();
		selectionMenu.UpdateObjectBBox();

		_currentResizeKey = SizeEvaluator.SIZE.NONE;
		opening.ShowHorizontalMeasurmentLines(false);
		opening.ShowVerticalMeasurmentLines(false);
		
		int side = opening.wall.WhichSideIsPointOn(cc.GetCameraTransform().position, opening.GetTransform().position);
		opening.ShowSizeOfOpening(true, side);

		isSlider = false;

		cc.ClearObjectOutOfBounds();
		cc.scaleWidget.isScaling = false;
		opening.EndChanging();
		CameraController.self.InformOpeningRefresh(opening, false);

		// Cleared last so that the next resize records the opening again on its first
		// initialisation.
		if (initializeResizeOpening)
		{
			initializeResizeOpening = false;
		}
	}

	/// <summary>
	/// Uses the current selection when objectInfo is null. ObjectInfo.isResizingByResizeHandler
	/// blocks nesting: a second call before EndObjectResize logs and returns without changing
	/// anything.
	/// </summary>
	public static void InitializeObjectResize(string key, bool _isSlider = true, ObjectInfo objectInfo = null)
	{
		if (ObjectInfo.isResizingByResizeHandler)
		{
			Utils.LogError("InitializeObjectResize: missing call to EndObjectResize()?");
			return;
		}
		ObjectInfo.isResizingByResizeHandler=true;
		CameraController cc = CameraController.self;
		if (objectInfo == null)
		{
			objectInfo = cc.selected2Dor3DObj.GetComponent<ObjectInfo>();
		}
		if (objectInfo == null)
		{
			Utils.LogError("InitializeObjectResize: objectInfo null");
			ObjectInfo.isResizingByResizeHandler = false;
			return;
		}
		if (backupParent != null)
		{
			backupParent = null;
		}
		UndoAction.Add(UndoType.ResizeObject, objectInfo.gameObject, ApexFormat.saveChildren, true);

		CameraController.EnableCollisionDetection(objectInfo.gameObject);

		isSlider = _isSlider;

		cc.scaleWidget.PreScale(objectInfo.gameObject);

		// The contact normal defaults to up. It is replaced by the wall side's normal when the
		// parent is a wall side, or in 2D by the object's referenced wall.
		cc.touchingParent = objectInfo.transform.parent.gameObject;
		cc.touchingNormal = Vector3.up;
		backupParent = cc.touchingParent;

		WallSide wallSide = cc.touchingParent.GetComponent<WallSide>();
		if ((wallSide == null) && CameraController.self.is2DMode)
		{
			wallSide = objectInfo.parentWallRef.Get();
		}

		if(wallSide != null)
		{
			cc.touchingNormal = wallSide.GetNormal(objectInfo.transform.position);
		}

		cc.touchingCanSitOnParent = true;
		
		origSelectedObject = cc.SelectObjectTemporary(objectInfo.gameObject);
		objectInfo.PickUp(true, true, false, true);

		Transform t = objectInfo.transform;
		
		ScaleWidget scaleWidget = cc.scaleWidget;
		bool isAllow = true;
		Vector3 pos, outNormal;
		int faceIndex;
		var XPlusDirAllowed = isAllow;
		var XMinusDirAllowed = isAllow;
		var YPlusDirAllowed = isAllow;
		var YMinusDirAllowed = isAllow;
		var ZPlusDirAllowed = isAllow;
		var ZMinusDirAllowed = isAllow;

		var widgets = scaleWidget.faces;
		
		var sharedObjectInfo = ObjectIdMap.Find(objectInfo.gameObject);
		
		// Each face widget whose normal is not allowed clears the flag of the face at its unit
		// position; a face at any other position changes no flag.
		for (int id = 0; id < widgets.Length; id++)
		{
			cc.scaleWidget.GetFaceWidgetInfo(id, out pos, out outNormal, out faceIndex, objectInfo.gameObject);
			if (!scaleWidget.IsDirectionAllowed(objectInfo, sharedObjectInfo, outNormal))
			{
				if (pos == Vector3.up)
				{
					YPlusDirAllowed = false;
				}
				else if (pos == Vector3.down)
				{
					YMinusDirAllowed = false;
				}
				else if(pos == Vector3.forward)
				{
					ZPlusDirAllowed = false;
				}
				else if(pos == Vector3.back)
				{
					ZMinusDirAllowed = false;
				}
				else if(pos == Vector3.right)
				{
					XPlusDirAllowed = false;
				}
				else if (pos == Vector3.left)
				{
					XMinusDirAllowed = false;
				}
			}
		}
		// Default to central scaling
		Vector3 offset = new Vector3(0.5f, 0.5f, 0.5f);
		
		_currentResizeKey = (SizeEvaluator.SIZE) Enum.Parse(typeof(SizeEvaluator.SIZE), key);
		
		isResizeAllowed[0] = isResizeAllowed[1] = isResizeAllowed[2] = true;
		if (XMinusDirAllowed && !XPlusDirAllowed)
		{
			offset.x = 1.0f;
		}
		else if (XPlusDirAllowed && !XMinusDirAllowed)
		{
			offset.x = 0.0f;
		}
		else if (!XPlusDirAllowed && !XMinusDirAllowed)
		{
			isResizeAllowed[0]= false;
		}
		if (YPlusDirAllowed && !YMinusDirAllowed)
		{
			offset.y = 0.0f;
		}
		else if (!YPlusDirAllowed && YMinusDirAllowed)
		{
			offset.y = 1.0f;
		}
		else if (!YPlusDirAllowed && !YMinusDirAllowed)
		{
			isResizeAllowed[1]= false;
		}
		if (ZPlusDirAllowed && !ZMinusDirAllowed)
		{
			offset.z = 0.0f;
		}
		else if (!ZPlusDirAllowed && ZMinusDirAllowed)
		{
			offset.z = 1.0f;
		}
		else if (!ZPlusDirAllowed && !ZMinusDirAllowed)
		{
			isResizeAllowed[2]= false;
		}

		scaleWidget.StoreChildPositions(t, offset);
	}

	/// <summary>
	/// Without a slider, this wraps the change in its own begin and end: it returns if a resize is
	/// already open, and otherwise ends the resize on the next frame. With a slider, the caller
	/// opens the resize with InitializeObjectResize and closes it with EndObjectResize.
	/// </summary>
	public static void UpdateObjectResize(ObjectInfo objectInfo, string key, float value)
	{
		if (objectInfo == null)
		{
			return;
		}
		CameraController.self.CollisionCheck(objectInfo.gameObject, !cameraController.sketchMode);
		
		if (!isSlider)
		{
			if (ObjectInfo.isResizingByResizeHandler)
			{
				return;
			}
			
			InitializeObjectResize(key, false, objectInfo);
		}

		_currentResizeKey = (SizeEvaluator.SIZE) Enum.Parse(typeof(SizeEvaluator.SIZE), key);

		Vector3 newDims = objectInfo.dimensions;
		if ((_currentResizeKey == SizeEvaluator.SIZE.WIDTH) && isResizeAllowed[0])
		{
			newDims.x = value;
		}
		else if ((_currentResizeKey == SizeEvaluator.SIZE.HEIGHT) && isResizeAllowed[1])
		{
			newDims.y = value;
		}
		else if ((_currentResizeKey == SizeEvaluator.SIZE.DEPTH) && isResizeAllowed[2])
		{
			newDims.z = value;
		}

		// An equal value or a locked axis leaves the dimensions unchanged; a non-slider resize is
		// then closed at once.
		if(newDims == objectInfo.dimensions)
		{
			if (!isSlider)
			{
				EndObjectResize();
			}
			return;
		}

		ScaleWidget scaleWidget = CameraController.self.scaleWidget;
		// Ratios are taken against the bounds the widget had when scaling began, not against the
		// latest dimensions.
		Vector3 size = scaleWidget.startMax - scaleWidget.startMin;
		ScaleType scaleType = ScaleType.Fixed;
		SharedObjectInfo soInfo = ObjectIdMap.Find(objectInfo.gameObject);
		if(soInfo != null)
		{
			scaleType = soInfo.scaleType;
		}
		// Fixed, which is also the default when no shared info is found, refuses every change.
		if (scaleType == ScaleType.Fixed)
		{
			if (!isSlider)
			{
				EndObjectResize();
			}
			return;
		}
		else if (scaleType == ScaleType.AspectOverall)
		{
			// Example: start size 1×2×0.5 and new width 1.5 give factor 1.5, so height becomes 3
			// and depth 0.75.
			if (_currentResizeKey == SizeEvaluator.SIZE.WIDTH)
			{
				newDims.y = (newDims.x / size.x) * size.y;
				newDims.z = (newDims.x / size.x) * size.z;
			}
			else if (_currentResizeKey == SizeEvaluator.SIZE.HEIGHT)
			{
				newDims.x = (newDims.y / size.y) * size.x;
				newDims.z = (newDims.y / size.y) * size.z;
			}
			else if (_currentResizeKey == SizeEvaluator.SIZE.DEPTH)
			{
				newDims.x = (newDims.z / size.z) * size.x;
				newDims.y = (newDims.z / size.z) * size.y;
			}
		}
		else if (scaleType == ScaleType.AspectFlat)
		{
			// Keeps the width-to-depth ratio and leaves height free; a height change alters only
			// height.
			if (_currentResizeKey == SizeEvaluator.SIZE.WIDTH)
			{
				newDims.z = (newDims.x / size.x) * size.z;
			}
			else if (_currentResizeKey == SizeEvaluator.SIZE.DEPTH)
			{
				newDims.x = (newDims.z / size.z) * size.x;
			}			
		}

		CameraController.self.UpdateObjectOutOfBoundsValue();

		CameraController.self.EvaluateSnapToWall(objectInfo);
		
		scaleWidget.UpdateScale(newDims, objectInfo.gameObject);

		if (!isSlider)
		{
			// Deferred a frame so the collision check and close see the scale just applied.
			Utils.CallMethodNextFrame(()=>
			{
				CameraController.self.CollisionCheck(objectInfo.gameObject, true);
				EndObjectResize();
			});
		}
	}

	/// <summary>
	/// Works on the current selection, which InitializeObjectResize made the resized object.
	/// Collisions and scale are re-evaluated before the guard check, so they run even when no
	/// resize was open.
	/// </summary>
	public static void EndObjectResize()
	{
		ObjectInfo objectInfo = cameraController.selected2Dor3DObj.GetComponent<ObjectInfo>();
		if (objectInfo == null)
		{
			ObjectInfo.isResizingByResizeHandler = false;
			return;
		}
		CameraController.self.CollisionCheck(objectInfo.gameObject, !cameraController.sketchMode);

		ScaleWidget scaleWidget = cameraController.scaleWidget;

		CameraController.self.UpdateObjectOutOfBoundsValue();

		CameraController.self.EvaluateSnapToWall(objectInfo);

		scaleWidget.UpdateScale(objectInfo.dimensions, objectInfo.gameObject, false);

		if (!ObjectInfo.isResizingByResizeHandler)
		{
			Utils.LogError("EndObjectResize: missing call to InitializeObjectResize()?");
			return;
		}

		bool doPutDown = true;
		// Out of bounds, the object is returned rather than put down. backupParent serves as the
		// last good parent only when neither parent is known and it is not a Storey.
		if (cameraController.isObjectOutOfBounds)
		{
			if (cameraController.touchingLastGoodParent == null && cameraController.touchingParent == null && backupParent != null &&
				backupParent.GetComponent<Storey>() == null)
			{
				cameraController.touchingLastGoodParent = backupParent;
			}
			doPutDown = false;
			cameraController.ReturnToLastGoodPos(objectInfo.gameObject);
		}

		SelectionMenuDelegate3D.Instance.UpdateResizeData();

		// Cleared before PutDown and before the selection is restored, so a later
		// InitializeObjectResize is not rejected.
		ObjectInfo.isResizingByResizeHandler = false;
		isSlider = false;
		
		if(doPutDown)
		{
			objectInfo.PutDown(cameraController.touchingParent, true, true, false);
		}
		cameraController.SelectObjectTemporary(origSelectedObject);
		cameraController.ClearObjectOutOfBounds();

		CameraController.EnableCollisionDetection(objectInfo.gameObject, false);
		
		scaleWidget.UpdateWidget();
		_currentResizeKey = SizeEvaluator.SIZE.NONE;

		scaleWidget.PostScale(objectInfo.gameObject);

		MainSystem.shared.InformFor2DRefresh(objectInfo.gameObject);

		// Dropped so the next resize records its own parent.
		backupParent = null;
}	}
