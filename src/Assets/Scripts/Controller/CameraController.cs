/*
 * Handles single-pointer input for the camera controller: tap selection, dragging scene objects
 * and editing widgets, and camera look or drive when nothing editable is grabbed. On the first
 * frame of a touch, DoSingleTouch resets the per-touch state and picks touchingObj by raycasting
 * the active widgets in a fixed order before the scene colliders. Once the pointer passes a
 * distance threshold, StartTouchMove picks one drag operation, TouchMove updates it every frame,
 * and EndTouchMove finishes it from DoSingleTouchEnd. These steps share fields such as
 * touchingObj, touchingParent, startHitPt, movingJoint, wantNewWall, hasMoved and isNewTouch, so
 * the three must run in that order for each touch. The rest of the file sets the apply-to scope,
 * reads architrave indices and shows or refreshes dimensions for the selected opening or object.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
    /// <summary>
    /// Runs once when a drag passes the movement threshold, and again from TouchMove on each move
    /// while wantNewWall stays true. It turns the touched object and modifier keys into one
    /// operation and stores what TouchMove needs: movingJoint, startHitPt, prevTouchPos,
    /// polygonOperation, touch offsets and undo records.
    /// </summary>
    void StartTouchMove(Vector3 pixel)
    {
    	touchingNormal = Vector3.up;

        Wall hitWall = null;
        // Despite its name this flag is true while either Shift key is held. Shift over anything
        // except a polygon widget starts sketching a wall, and on a polygon edge it selects
        // curving instead of moving.
        bool ctrlDown = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        // wantNewWall stays true after an earlier call found the drag too short, so later moves
        // retry until the wall is long enough.
        if (wantNewWall || (ctrlDown && !IsPolygonWidget(touchingObj)))
        {
        	Vector3 pt3d;
            // pt3d becomes the current end of the sketched wall, hit on the architectural layers
            // with the widgets and the touched object ignored.
            if (Raycast(pixel, out pt3d, out GameObject hitObj, UnityLayer.ArchitecturalMask, RaycastOptions.IgnoreMoveWidget | RaycastOptions.IgnoreEditorOnly | RaycastOptions.IgnoreRotationWidget | RaycastOptions.DropTouchingObj))
            {
            	float storeyElev = GetStoreyElevation();
            	var screenRay = cam.ScreenPointToRay(ApexTouch.startTouchPos);
            	// With nothing touched, or with a start point below the storey floor, the start is
            	// moved to where the original touch ray meets the horizontal plane at the storey
            	// elevation.
            	if (touchingObj == null || startHitPt.y < storeyElev)
            	{
             		Utils.PlaneIsectLine(out startHitPt, Vector3.up, -storeyElev, screenRay.origin, screenRay.direction);
				}
				// Cleared here and set again by either length check below, so only a long enough
				// drag gets past them.
				wantNewWall = false;
				Wall startWall = null;
				if (touchingObj != null)
				{
					// Dragging the start or end widget of the selected wall begins the new wall at
					// that wall's matching end point, so the two walls share a corner.
					if (touchingObj == startWallWidget && selectedObj != null)
					{
						startWall = GetSelectedWall();
						if (startWall != null)
						{
							startHitPt = startWall.startPt;
						}
					}
					else if (touchingObj == endWallWidget && selectedObj != null)
					{
						startWall = GetSelectedWall();
						if (startWall != null)
						{
							startHitPt = startWall.endPt;
						}
					}
					else
					{
						startWall = GetSelectedWall(touchingObj);
					}
				}

				// Horizontal offset from the start point to the current hit, with height dropped,
				// used by both length checks.
				var v = Utils.To2D(pt3d) - Utils.To2D(startHitPt);
				if (startWall != null)
				{
					// With a wall to branch from, only the part of the drag across that wall
					// counts. A drag of 1 along the wall and 0.1 across it gives a dot product of
					// 0.1, so dragging along an existing wall does not start a new one until the
					// sideways part reaches minNewWallLength3D.
					var n = Utils.To2D(startWall.wallVecs[0].GetNormal(startHitPt));
					if (Mathf.Abs(Vector2.Dot(v, n)) < minNewWallLength3D)
					{
						wantNewWall = true;
						// Returning with wantNewWall still true makes TouchMove call this method
						// again on the next move.
						return;
					}
				}
				else
				{
					if (v.magnitude < minNewWallLength3D)
					{
						wantNewWall = true;
						return;
					}
				}
				if (wallSketchLoggingEnabled)
				{
					Utils.DebugDrawCube(startHitPt, Color.green, 10f);
					Utils.DebugDrawCube(pt3d, Color.red, 10f);
				}

				// The new wall runs from startHitPt to pt3d. Its end joint becomes movingJoint, so
				// the joint branch below and the joint branch of TouchMove drag the free end while
				// the start stays fixed.
				hitWall = Wall.CreateWall(startHitPt, pt3d, -1f, 2.4f,
					(Storey)null, (WallSketch.WallType.IndividualStart | WallSketch.WallType.ScaleToEnd | WallSketch.WallType.Typical),
					-1f, -1);
				hitWall.startJoint.Move(hitWall.startPt);
				hitWall.InheritMaterialsAtStart();
				movingJoint = hitWall.endJoint;
				Select(hitWall.firstSide.gameObject, null, true, true);
				UpdateWallWidgets();
            }
        }
        // Handles both the wall just created above and a drag that started on one of the selected
        // wall's widgets.
        if (movingJoint != null || IsWallWidget(touchingObj))
        {
            // Sets a sentinel that tells TouchMove's move-wall branch to record its first hit
            // point before it moves anything.
            prevTouchPos.x = System.Single.MaxValue;
            SelectionMenuDelegate3D.Instance.OnPickupSelectedObject();
            Wall selObj = GetSelectedWall();
            if (movingJoint == null && selObj != null)
            {
	            if (touchingObj == startWallWidget)
	            {
	                movingJoint = selObj.startJoint;
	            }
	            else if (touchingObj == endWallWidget)
	            {
	                movingJoint = selObj.endJoint;
	            }
	        }
            if (movingJoint != null)
            {
                startHitPt = movingJoint.pt;
                // Passes false for a wall created by this same call and true when an existing
                // joint is grabbed.
                movingJoint.StartMove(hitWall == null);
            }
            else if (touchingObj == moveWallWidget)
            {
            	// The hit result is ignored. Only startHitPt is updated here, and
            	// Wall.StartMoveWall begins the move.
            	Raycast(pixel, out startHitPt, out GameObject hitObj, UnityLayer.ArchitecturalMask, RaycastOptions.IgnoreMoveWidget | RaycastOptions.IgnoreEditorOnly | RaycastOptions.IgnoreRotationWidget | RaycastOptions.DropTouchingObj);
            	Wall.StartMoveWall();
            }
        }
        else if (IsRotationWidget(touchingObj) && selectedObj != null)
        {
        	// Starts a rotation. An undo record is added first, then the object is picked up with
        	// its current parent saved in touchingParent so EndTouchMove can put it back down
        	// there.
        	rotationWidget.GetComponent<RotationWidget>().Grab();
            ObjectInfo objInfo = selectedObj.GetComponent<ObjectInfo>();
            if (objInfo != null)
            {
                UndoAction.Add(UndoType.RotateObject, selectedObj);
                touchingParent = selectedObj.transform.parent.gameObject;
                touchingCanSitOnParent = true;
                objInfo.PickUp(true, true);
                SelectionMenuDelegate3D.Instance.OnPickupSelectedObject();
            }
            else if (selectedObj.CompareTag("Hole"))
            {
                UndoAction.Add(UndoType.RotateHole, selectedObj);
            }
        }
        else if (IsScaleWidget(touchingObj))
        {
            if (selectedObj != null)
            {
                ObjectInfo objInfo = selectedObj.GetComponent<ObjectInfo>();
                if (objInfo != null)
                {
                	// Records undo before the object is picked up and its holes removed, so the
                	// undo entry holds the size from before scaling.
                	UndoAction.Add(UndoType.ResizeObject, selectedObj, 512);
                    touchingParent = selectedObj.transform.parent.gameObject;
                    WallSide wallSide = touchingParent.GetComponent<WallSide>();
                    touchingNormal = Vector3.up;
                    // touchingNormal stays straight up unless the object sits on a wall side, in
                    // which case it takes that side's normal at the object's position.
                    if (wallSide != null)
                    {
                        touchingNormal = wallSide.GetNormal(selectedObj.transform.position);
                    }
                    touchingCanSitOnParent = true;
                    objInfo.PickUp(true, true);
                    objInfo.RemoveHoles();
                    if (highlighter.IsObjectHighlighted(selectedObj))
                    {
                    	highlighter.UpdateHighlight(selectedObj);
                    }
                    scaleWidget.StartScaling();
                }
            }
            // Called whether or not an object is selected, so scaling an opening starts even when
            // no ObjectInfo is found.
            scaleWidget.StartOpeningScaling();
        }
        else if (bayWindowWidget.IsDepthWidget(touchingObj))
        {
        }
        else if (IsPolygonWidget(touchingObj))
        {
        	// A corner widget moves its point. An edge widget moves the edge, or curves it when
        	// Shift is held, with startHitPt at the edge midpoint.
        	UpdateCurrentPolygon(touchingObj);
        	if (currentPolygon != null)
        	{
        		if (IsPolygonCornerWidget(touchingObj))
        		{
        			UndoAction.StartLongAction();
			        startHitPt = currentPolygon.GetWorldPt(currentPolygonIndex);
					polygonOperation = PolygonOperation.MoveCorner;
				}
				else
				{
        			UndoAction.StartLongAction();
			        startHitPt = currentPolygon.GetWorldMidPt(currentPolygonIndex);
					if (ctrlDown)
					{
						polygonOperation = PolygonOperation.CurveEdge;
					}
					else
					{
						polygonOperation = PolygonOperation.MoveEdge;
					}
				}
			}
        }
        else if (touchingObj != null && touchingObj == selectedObj && CanMove(touchingObj))
        {
            // Moving the selected object itself. It is treated as an ObjectInfo, then as an
            // opening, then as a hole, and undo entries are skipped for items created during this
            // touch.
            Opening snapOpening = GetOpening(touchingObj);
            ObjectInfo objInfo = touchingObj.GetComponent<ObjectInfo>();
            if (objInfo != null)
            {
                if (!createdNewItem)
                {
                    UndoAction.Add(UndoType.MoveObject, touchingObj);
                }
            	objInfo.PickUp(true, true);
                // Saves the offset between the touch and the object's base in
                // touchingObjPixelOffset and touching3DOffset.
                touchingObjPixelOffset = objInfo.GetPixelOffsetToBase(pixel, out touching3DOffset);
            }
            else if (snapOpening != null)
            {
            	// A newly created opening passes UndoType.Unknown instead of MoveOpening, so its
            	// first move is not recorded as a separate undo step.
            	UndoType undoType = UndoType.Unknown;
                if (!createdNewItem)
                {
                	undoType = UndoType.MoveOpening;
                }
            	snapOpening.StartChanging(undoType);
            	MainSystem.inBayObjects.OnStartMove(snapOpening.bay);
                touchingObjPixelOffset = Vector3.zero;
                touching3DOffset = Vector3.zero;
            }
            else if (touchingObj.CompareTag("Hole"))
            {
                if (!createdNewItem)
                {
                    UndoAction.Add(UndoType.MoveHole, touchingObj);
                }
                HoleObject hole = touchingObj.GetComponent<HoleObject>();
                // Saves the hole's offset from the first hit point. TouchMove adds it back so the
                // hole keeps its place under the pointer rather than jumping to it.
                startHitOffset = hole.transform.position - startHitPt;
            }
            // The rotation and scale widgets are hidden while the object is being dragged.
            rotationWidget.SetActive(false);
            scaleWidget.gameObject.SetActive(false);
            SelectionMenuDelegate3D.Instance.OnPickupSelectedObject();
        }
    }

    /// <summary>
    /// Updates the operation chosen by StartTouchMove on every move of an active drag. The branches
    /// are tested in a fixed order, so a room move or a joint move takes priority over the touched
    /// object. When no object operation applies, the drag moves the camera instead.
    /// </summary>
    void TouchMove(Vector3 pixel, Vector3 delta)
    {
        // A wall sketch that is still too short retries here and returns, so nothing else reacts
        // to the pointer until the wall exists.
        if (wantNewWall)
        {
            StartTouchMove(pixel);
            if (wantNewWall)
            {
                return;
            }
        }
        if (MovingRoom.IsMoving())
        {
            Ray ray = cam.ScreenPointToRay(pixel);
            float storeyElev = GetStoreyElevation();
            if (Utils.PlaneIsectLine(out Vector3 hitPt, Vector3.up, -storeyElev, ray.origin, ray.direction))
            {
            	MovingRoom.MoveRooms(hitPt);
            }
        }
        else if (movingJoint != null)
        {
            Wall wall = GetSelectedWall();
            if (wall != null)
            {
                Ray ray = cam.ScreenPointToRay(pixel);
                float elev = GetWallWidgetElevation();
                if (Utils.PlaneIsectLine(out Vector3 hitPt, Vector3.up, -elev, ray.origin, ray.direction))
                {
                    // The snap distance is set in screen centimetres and turned into world units
                    // at the hit point, so snapping feels the same at any zoom.
                    float moveHandleSnapDist = ScreenCMToWorld(moveHandleSnapDistCM, hitPt);
                    movingJoint.Move(hitPt, true, null, true, moveHandleSnapDist);
                    UpdateWallWidgets();
                }
            }
        }
        else if (touchingObj == moveWallWidget)
        {
            Wall wall = GetSelectedWall();
            if (wall != null)
            {
                Ray ray = cam.ScreenPointToRay(pixel);
                float elev = GetWallWidgetElevation();
                if (Utils.PlaneIsectLine(out Vector3 hitPt, Vector3.up, -elev, ray.origin, ray.direction))
                {
                	// On the first frame after StartTouchMove set the sentinel, only the hit is
                	// recorded. After that, MoveWall returns the new reference point, and a null
                	// result skips the update and the dimension refresh.
                	if (prevTouchPos.x == float.MaxValue)
                	{
                		prevTouchPos = hitPt;
                	}
                	else
                	{
	                	Vector3? newPos = wall.MoveWall(hitPt, prevTouchPos);
	                	if (!newPos.HasValue)
	                	{
	                		return;
	                	}
	                	prevTouchPos = newPos.Value;
	                }
                }
            }
        }
        else if (bayWindowWidget.IsDepthWidget(touchingObj))
        {
        	bayWindowWidget.ApplyDepthOffset(pixel);
        }
        else if (IsPolygonWidget(touchingObj) && currentPolygon != null)
        {
        	// Polygons are only edited when they sit under a "Floor" ancestor. The pointer is
        	// projected onto the horizontal plane at the height where the touch started.
        	if (Utils.FindAncestor(currentPolygon.transform, "Floor") != null)
        	{
	            Ray ray = cam.ScreenPointToRay(pixel);
	            if (Utils.PlaneIsectLine(out Vector3 hitPt, Vector3.up, -startHitPt.y, ray.origin, ray.direction))
	            {
		        	if (polygonOperation == PolygonOperation.MoveCorner)
		        	{
		        		currentPolygon.SetWorldPt(currentPolygonIndex, hitPt);
		        	}
		        	else if (polygonOperation == PolygonOperation.CurveEdge)
		        	{
		        		Vector3 midPt = currentPolygon.GetWorldMidPt(currentPolygonIndex);
		        		// CurveEdge and MoveEdge get the pointer's offset from the edge's current
		        		// midpoint, not from the start of the drag.
		        		currentPolygon.CurveEdge(currentPolygonIndex, hitPt - midPt);
		        	}
		        	else if (polygonOperation == PolygonOperation.MoveEdge)
		        	{
		        		Vector3 midPt = currentPolygon.GetWorldMidPt(currentPolygonIndex);
		        		currentPolygon.MoveEdge(currentPolygonIndex, hitPt - midPt);
		        	}
		        }
		    }
        }
        else if (IsObjectWidget(touchingObj))
        {
            // Object widgets are either the rotation widget or the scale widget. In both cases
            // collision is checked and collision detection is turned on for the selected object.
            CollisionCheck();
            EnableCollisionDetection(selectedObj, true);
            if (IsRotationWidget(touchingObj))
            {
                Ray ray = cam.ScreenPointToRay(pixel);
                if (Utils.PlaneIsectLine(out Vector3 newHitPt, Vector3.up, -startHitPt.y, ray.origin, ray.direction))
                {
                    // Create vector from pivot to startHitPt
                    Utils.GetBBox(rotationWidget, out Vector3 bMin, out Vector3 bMax);
                    // The pivot is the centre of the rotation widget's bounding box, and both
                    // vectors are measured on the horizontal x,z plane.
                    Vector3 pivot = (bMin + bMax) / 2f;
                    Vector2 v1 = new Vector2(startHitPt.x - pivot.x, startHitPt.z - pivot.z);

                    // Create vector from pivot to current touch position
                    Vector2 v2 = new Vector2(newHitPt.x - pivot.x, newHitPt.z - pivot.z);

                    // Get the signed angle of rotation
                    float rotationAngle = Vector2.Angle(v1, v2);
                    // Vector2.Angle is unsigned, from 0 to 180, so the sign comes from
                    // Utils.IsClockwise. For example, v1 (1,0) and v2 (0,1) give 90, which becomes
                    // -90 when IsClockwise returns false.
                    if (!Utils.IsClockwise(v1, v2))
                    {
                        rotationAngle = -rotationAngle;
                    }
                    // v1 always starts from the first hit, so the angle is the total turn since
                    // the touch began. Adding startAngle, the object's local y angle at that
                    // moment, gives an absolute angle rather than a per-frame step.
                    rotationAngle += startAngle;
                    BaseObject bo = selectedObj.GetComponent<BaseObject>();
                    ObjectInfo objInfo = bo as ObjectInfo;
                    HoleObject holeObj = bo as HoleObject;
                    if (objInfo != null)
                    {
                        objInfo.SetAndSnapAngle(rotationAngle, false);
                    }
                    else if (holeObj != null)
                    {
                        holeObj.SetAndSnapAngle(rotationAngle, false);
                    }
                }
                isMovingExistingObject = true;
            }
            else
            {
                // Both object scaling and opening scaling are sent the same ray, then the opening
                // dimensions and the resize menu data are refreshed.
                Ray ray = cam.ScreenPointToRay(pixel);
                scaleWidget.DoScaling(ray);
                scaleWidget.DoOpeningScaling(ray);
                ShowSelectedOpeningDimension(true);
                SelectionMenuDelegate3D.Instance.UpdateResizeData();
            }
        }
        else if (touchingObj == selectedObj && touchingObj != null && CanMove(touchingObj))
        {
            // Holes follow the pointer on the horizontal plane at the start height, keeping the
            // offset saved at the start of the drag. Other movable objects go through
            // AttachObjectToMouse.
            if (touchingObj.CompareTag("Hole"))
            {
                HoleObject hole = touchingObj.GetComponent<HoleObject>();
                Ray ray = cam.ScreenPointToRay(pixel);
                if (Utils.PlaneIsectLine(out Vector3 hitPt, Vector3.up, -startHitPt.y, ray.origin, ray.direction))
                {
                    hole.transform.position = hitPt + startHitOffset;
                    hole.RequestUpdate();
                }
            }
            else
            {
                AttachObjectToMouse();
            }
            isMovingExistingObject = true;
        }
        else if (aerialMode && currentStorey != null)
        {
        	// Aerial orbit. A vertical drag changes pitch by its fraction of the screen height
        	// times the vertical field of view, so dragging half the screen height with a 60
        	// degree view tilts by 30 degrees. The signs are the reverse of the free-look branch
        	// below.
        	Vector3 eulerAngles = transform.eulerAngles;
            eulerAngles.x -= ((delta.y / Screen.height) * cam.fieldOfView);
            eulerAngles.y += ((delta.x / Screen.width) * GetFovX());
            // Euler x is stored from 0 to 360, so 85 to 180 is steep downward pitch and is clamped
            // to 85, while 180 to 275 is steep upward pitch and is clamped to 275, which is -85.
            // For example, 90 becomes 85 and 270 becomes 275.
            if (eulerAngles.x > 85f && eulerAngles.x <= 180f)
            {
                eulerAngles.x = 85f;
            }
            else if (eulerAngles.x < 275f && eulerAngles.x >= 180f)
            {
                eulerAngles.x = 275f;
            }
            eulerAngles.z = 0;
            transform.eulerAngles = eulerAngles;
            
            Vector3 bmin, bmax, measurePt;
            // The orbit centre is the middle of the storey's bounding box, with its height limited
            // to the span between the storey elevation and its ceiling.
            Utils.GetBBox(currentStorey.gameObject, out bmin, out bmax);
            bmax.y = currentStorey.GetCeilingElevation();
            bmin.y = currentStorey.GetElevation();
            measurePt = (bmin + bmax) / 2;
            float dist = (transform.position - measurePt).magnitude;
            Vector3 camFwd = transform.forward;

            // Keeps the camera at the same distance from the centre but along the new forward
            // direction, so the rotation orbits the storey instead of turning the camera in place.
            measurePt -= camFwd * dist;
            SetCamPos(measurePt);
            
            // zoom/rotate will also update the desired wall thickness icons
            Wall selWall = GetSelectedWall();
            if (selWall != null)
            {
            	SelectElementFreeViewHandler freeViewHandler = SelectionMenuManager.Instance.currentViewHandler as SelectElementFreeViewHandler;
            	if (freeViewHandler != null)
            	{
            		freeViewHandler.UpdateWallThicknessIcons(selWall);
            	}
            }

            // Saves the pitch and camera position for aerial mode.
            aerialPitch = eulerAngles.x;
            cameraStoreyPosition = transform.position;
        }
        else if (moveMode)
        {
            // Drive mode, chosen by Control at the start of the touch. The horizontal offset from
            // the touch start turns the camera and the vertical offset sets the forward speed.
            // Both use the offset from the start rather than delta, so holding the pointer still
            // keeps the camera moving.
            Vector3 eulerAngles = transform.eulerAngles;
            Vector3 camFwd = cam.transform.forward;
            // When the pitch is within snapCamAngle of level, movement is flattened onto the
            // horizontal plane so the camera does not drift up or down.
            if (eulerAngles.x < snapCamAngle || eulerAngles.x > (360f - snapCamAngle))
            {
            	camFwd.y = 0f;
            	camFwd.Normalize();
            }
            eulerAngles.y += ((pixel.x - ApexTouch.startTouchPos.x) * pixelTurnSpeed / Screen.width);
            transform.eulerAngles = eulerAngles;

            // Guards the division by Time.deltaTime below, which would fail when time is paused.
            if (Time.deltaTime > 0)
            {
                float pixelsMoved = (pixel.y - ApexTouch.startTouchPos.y);
                Vector3 v = camFwd * pixelsMoved * mouseMoveSpeed / Screen.height / Time.deltaTime;
                SetTargetVelocity(v);
            }
        }
        else
        {
        	// Free look. A running camera rotation animation is cancelled first so it does not
        	// fight the drag.
        	if (camRotAnim.IsActive())
        	{
				camRotAnim.Cancel();
			}
            Vector3 eulerAngles = transform.eulerAngles;
            eulerAngles.x += ((delta.y / Screen.height) * cam.fieldOfView);
            eulerAngles.y -= ((delta.x / Screen.width) * GetFovX());
            if (eulerAngles.x > 85f && eulerAngles.x <= 180f)
            {
                eulerAngles.x = 85f;
            }
            else if (eulerAngles.x < 275f && eulerAngles.x >= 180f)
            {
                eulerAngles.x = 275f;
            }
            transform.eulerAngles = eulerAngles;

            // zoom/rotate will also update the desired wall thickness icons
            Wall selWall = GetSelectedWall();
            if (selWall != null)
            {
            	SelectElementFreeViewHandler freeViewHandler = SelectionMenuManager.Instance.currentViewHandler as SelectElementFreeViewHandler;
            	if (freeViewHandler != null)
            	{
            		freeViewHandler.UpdateWallThicknessIcons(selWall);
            	}
            }
        }
        // Runs after every branch. Only the early returns above skip this dimension refresh.
        UpdateSelectedDimensions();
    }

    /// <summary>
    /// Finishes the operation started by StartTouchMove, testing branches in nearly the same order
    /// as TouchMove. A wall sketch that never got long enough is dropped by clearing wantNewWall.
    /// </summary>
    void EndTouchMove(Vector3 pixel, Vector3 delta)
    {
        snapOpening.EndTouchDraw();
        wantNewWall = false;
        startHitOffset = Vector3.zero;

        if (MovingRoom.IsMoving())
        {
        	MovingRoom.EndMovingRooms();
        }
        else if (movingJoint != null)
        {
            WallJoint.EndMove();
            movingJoint = null;
            SelectionMenuDelegate3D.Instance.OnDropSelectedObject();
        }
        else if (touchingObj == moveWallWidget)
        {
            Wall.EndMoveWall();
            SelectionMenuDelegate3D.Instance.OnDropSelectedObject();
        }
        else if (IsRotationWidget(touchingObj))
        {
            ObjectInfo objInfo = null;
            if (selectedObj != null)
            {
                objInfo = selectedObj.GetComponent<ObjectInfo>();
            }
            if (objInfo != null)
            {
                objInfo.PutDown(touchingParent);
            }
            rotationWidget.GetComponent<RotationWidget>().Release();
            // Objects snapped to a wall rebuild their geometry after rotating so the wall cut
            // follows the new angle.
            if (objInfo != null && objInfo.snappedWall != null)
            {
                // update the geometry
                objInfo.RequestGeometryUpdate(false);
            }
            SelectionMenuDelegate3D.Instance.OnDropSelectedObject();
        }
        else if (touchingObj != null && touchingObj == selectedObj && CanMove(touchingObj))
        {
            Opening snapOpening = GetOpening(touchingObj);
            ObjectInfo objInfo = touchingObj.GetComponent<ObjectInfo>();
            if (objInfo != null)
            {
                objInfo.PutDown(touchingParent);
            }
            if (snapOpening != null)
            {
                ResizeHandler.ResetOpeningResizeInitialization(snapOpening);
                snapOpening.EndChanging();
            	MainSystem.inBayObjects.OnEndMove();
            }
            SelectionMenuDelegate3D.Instance.OnDropSelectedObject();
        }
        else
        {
        	SelectionMenuDelegate3D.Instance.UpdateResizeData();
        }

        // Outside VR, a drag that leaves the camera pitched away from level asks the settings to
        // apply auto-levelling.
        if (!vrRef.IsVR() && !(Utils.AlmostZero(transform.eulerAngles.x, 0.5f)))
        {
	        settings.ApplyAutoLeveling();
	    }

        // Scale widget drags stop here, so the opening cleanup below does not run for them.
        if (IsScaleWidget(touchingObj))
        {
            collisionPauseFrameCount = 0;
            return;
        }
    
        // An opening dragged earlier in this touch has its distance lines hidden.
        // OnCreationComplete runs only when the opening was created during this touch.
        if (prevDraggedOpening != null)
        {
        	if (createdNewItem)
        	{
            	prevDraggedOpening.OnCreationComplete();
			}
            prevDraggedOpening.ShowDistanceLinesFromWall(false);
            prevDraggedOpening = null;
        }
    }

    /// <summary>
    /// Compares squared lengths to avoid a square root. When ApexTouch reports touches, the
    /// threshold is multiplied by 4, which doubles the real distance: a minMoveDistanceSq of 25, or
    /// 5 pixels, becomes 100, or 10 pixels.
    /// </summary>
    public bool HasTouchMoved(Vector2 distMoved)
    {
        float minMoveDist = minMoveDistanceSq;
        if (ApexTouch.numTouches > 0)
        {
            minMoveDist *= 4f;
        }
        return distMoved.sqrMagnitude > minMoveDist;
    }

    /// <summary>
    /// Called for each frame of a touch, with newTouch set on the first one. It resets the
    /// per-touch state and picks touchingObj from the touch's start position. After the pointer
    /// passes the movement threshold, it calls StartTouchMove once and TouchMove on every call from
    /// then on, including the call that crossed it.
    /// </summary>
    void DoSingleTouch(Vector2 pixel, Vector2 delta, bool newTouch)
    {
        // Set before the isPlacingObject return, so DoSingleTouchEnd still handles the release
        // while an object is being placed.
        if (newTouch)
        {
        	// store the state of a new touch here
        	isNewTouch = true;
        }

    	if (isPlacingObject)
    	{
    		return;
    	}
    	if (newTouch)
    	{
			abortTouch = false;
			hasMoved = false;
			touchingObj = null;
			touchingParent = null;
			touchingCanSitOnParent = true;
			touchingCanSnapToParent = false;
			touchingLastGoodParent = null;
			touchingLastGoodSnap = null;
			touchingLastGoodSnap2 = null;
			touchingLastGoodSnap3 = null;
			movingJoint = null;
			wantNewWall = false;
        	debugText.text = "";
            // isOverUI is only read at the start of a touch. hasMoved is only set further down, so
            // a touch that starts over UI, or while listBrowser exists, is ignored for its whole
            // length.
            isOverUI = IsOverUI();
        }
        if (!hasMoved)
        {
	        if (isOverUI || listBrowser != null)
	        {
	        	return;
	        }
	    }
        if (abortTouch)
        {
        	return;
        }

        if (newTouch)
        {
            // The modifier state is read once per touch, so pressing or releasing Control during a
            // drag does not switch modes.
            moveMode = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Hit tests use the touch's start position, not the current pixel, because the pointer
            // may already have moved.
            Ray ray = cam.ScreenPointToRay(ApexTouch.startTouchPos);
            RaycastHit hit = new RaycastHit();
            bool isHit = false;
            GameObject hitObject = null;

            // Non-collider hit checks
            if (!isHit && selectedObj != null && selectedObj.CompareTag("Hole"))
            {
                // Each check below runs only while isHit is false, so the first match wins in this
                // order: hole widgets, scale widget, move-wall widget, start and end widgets,
                // rotation widget, then scene colliders.
                HoleObject hole = selectedObj.GetComponent<HoleObject>();
                if (hole != null)
                {
                    isHit = hole.RaycastWidgets(ray, out hit, Mathf.Infinity);
                }
            }

            if (!isHit && scaleWidget.gameObject.activeSelf)
            {
                isHit = Utils.RaycastOneObject(ray, scaleWidget.transform, out hit);
            }
            if (!isHit && moveWallWidget.gameObject.activeSelf)
            {
                isHit = Utils.RaycastOneObject(ray, moveWallWidget.transform, out hit);
            }
            if (!isHit && startWallWidget.gameObject.activeSelf)
            {
                isHit = Utils.RaycastOneObject(ray, startWallWidget.transform, out hit);
            }
            if (!isHit && endWallWidget.gameObject.activeSelf)
            {
                isHit = Utils.RaycastOneObject(ray, endWallWidget.transform, out hit);
            }
            if (!isHit && rotationWidget.activeSelf)
            {
                if (!isHit && selectedObj != null)
                {
                    // A rotation collider counts only if it is closer than the selected object's
                    // own surface. When only the object is hit, hit keeps the object's result.
                    float closestDist = Mathf.Infinity;
                    RotationWidget objRotWidget = rotationWidget.GetComponent<RotationWidget>();
                    // test if ray strikes main obj
                    isHit = Utils.RaycastOneObject(ray, selectedObj.transform, out hit, Mathf.Infinity);
                    if (isHit)
                    {
                        closestDist = hit.distance;
                    }

                    // test if ray strikes rotation colliders
                    if (objRotWidget.Raycast(ray, out RaycastHit hitCol, closestDist))
                    {
                        isHit = true;
                        hit = hitCol;
                        hitObject = objRotWidget.gameObject;
                    }
                }
            }

            // Collider hit checks
            if (!isHit && Physics.Raycast(ray, out hit))
            {
                isHit = true;
            }
            if (isHit)
            {
            	if (hitObject == null)
            	{
                	hitObject = GetHitObject(hit);
                }
                touchingObj = GetMainObject(hitObject);
                if (touchingObj != null)
                {
                	// For widgets, touchingParent becomes the selected object's parent, because
                	// the object rather than the widget is what gets picked up and put down.
                	touchingParent = touchingObj.transform.parent.gameObject;
                	if (IsObjectWidget(touchingObj) && selectedObj != null)
                	{
                		touchingParent = selectedObj.transform.parent.gameObject;
                	}
                	SetLastGoodPos();
                    startHitPt = hit.point;
                    if (selectedObj != null)
                    {
                        // startAngle is what TouchMove's rotation branch adds to the angle swept
                        // since the touch began.
                        startAngle = selectedObj.transform.localEulerAngles.y;
                    }
                    Utils.Log("Touching " + touchingObj.name + " at " + hit.point);

                    if (IsWallWidget(touchingObj) || IsPolygonWidget(touchingObj))
                    {
                        Utils.SetObjectMaterial(touchingObj, scaleWidget.highlightMaterial);
                        if (IsPolygonEdgeWidget(touchingObj))
                        {
			                // Control on a polygon edge splits the edge at once and switches
			                // touchingObj to the new corner widget. The drag then takes
			                // StartTouchMove's corner branch and moves the new point.
			                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
					        {
					        	UpdateCurrentPolygon(touchingObj);
					        	if (currentPolygon != null)
					        	{
                                    UndoAction.StartLongAction();
										currentPolygonIndex = currentPolygon.SplitEdge(currentPolygonIndex, true);
										// force immediate updates everywhere
										PolygonObject.UpdateAll();
			        					touchingObj = currentPolygon.GetCornerWidget(currentPolygonIndex);
								}
                                }
                        }
                    }
                }
            }
        }

        // The distance is measured from the touch start, not from the last frame, so slow drags
        // still pass the threshold.
        if (!hasMoved && HasTouchMoved(pixel - ApexTouch.startTouchPos))
        {
            hasMoved = true;
            StartTouchMove(pixel);
        }
        if (hasMoved)
        {
        	TouchMove(pixel, delta);
        }
    }
        
    /// <summary>
    /// Handles the release of a single touch. A drag ends through EndTouchMove, while a tap selects
    /// what is under the pointer, using multi-select when Control is held, or deselects when
    /// nothing is hit.
    /// </summary>
    void DoSingleTouchEnd(Vector2 pixel, Vector2 delta)
    {
    	if (IsDoubleClick())
    	{
    	}
    	// unity calls OnMouseUpAsButton which we turn into DoSingleTouchEnd even if touch is lost to other buttons
    	// so we need something equivalent to touch.phase == TouchPhase.Began
    	if (!isNewTouch)
    	{
    		return;
    	}
    	// Cleared so repeated release calls for the same touch do nothing.
    	isNewTouch = false;
        if (IsWallWidget(touchingObj) || IsPolygonWidget(touchingObj))
        {
            Utils.SetObjectMaterial(touchingObj, scaleWidget.normalMaterial);
        }
        if (isPlacingObject)
        {
        	// While placing, DoSingleTouch returned before checking the UI, so the check is made
        	// here at release instead.
        	isOverUI = IsOverUI();
        }
        if (isOverUI)
        {
        	isOverUI = false;
            return;
        }
        scaleWidget.isUsingScaleWidget = false;
        if (isTapDroppingPlaceObject)
        {
        	AttachObjectToMouse();
        }

        DropDraggable.DoDropAndResetMenu();
		// DoDropAndResetMenu decides whether the release was taken by a drag-and-drop. If so,
		// nothing else happens.
		if (!DropDraggable.isOtherActionAllowed)
		{
			return;
		}

		if (toolbar.IsSelected)
		{
			toolbar.CloseAllMenusExcept();

			dampnessHandler.ShowEditDampnessReadingInputField(false, null);
		}

        // dropping objects that have been moved?
        if (hasMoved)
        {
            EndTouchMove(pixel, delta);
        }
        else
        {
            // Only taps reach this point. The ray uses the release pixel and the scene layer mask.
            if (Physics.Raycast(cam.ScreenPointToRay(pixel), out RaycastHit hit, Mathf.Infinity, UnityLayer.SceneMask))
            {
            	// check for ctrl down for multiselect
            	if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
	        	{
		        	multiSelectMode = true;
		        }
		        else
		        {
		        	multiSelectMode = false;
		        }
                SelectHit(hit);

                // If the tap selected nothing, multi-select mode is turned off so the next tap
                // starts a new selection.
                if (selectedObjs.Count == 0)
                {
                	multiSelectMode = false;
                	return;
                }
            }
            else
            {
                debugText.text = "Tap " + pixel;
                Deselect();
            }
        }
    }

    /// <summary>
    /// These callbacks set the scope directly and do not refresh highlights the way SetApplyTo
    /// does.
    /// </summary>
    public void ApplySingleCB()
    {
       	mApplyTo = ApplyTo.SINGLE;
    }

    public void ApplyRoomCB()
    {
       	mApplyTo = ApplyTo.ROOM;
    }

    public void ApplyLevelCB()
    {
       	mApplyTo = ApplyTo.STOREY;
    }

    public void ApplyBuildingCB()
    { 	
       	mApplyTo = ApplyTo.BUILDING;
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it clears highlights and leaves
    /// multi-select before storing the new scope, then highlights similar objects again.
    /// </summary>
    public void SetApplyTo(ApplyTo value)
    { 	
    	if (value != mApplyTo)
    	{
			highlighter.ClearHighlightedObjects();
			multiSelectMode = false;
	    	mApplyTo = value;
	       	highlighter.HighlightSimilarObjects(false);
	    }
    }

    /// <summary>
    /// A tag check comes first. An index is compared only when one is given, so calling this with
    /// the default index from GetArchitraveIndex does not call back into it.
    /// </summary>
    public bool IsArchitrave(GameObject obj, int index = -1)
    {
		if (!obj.CompareTag("Architrave"))
		{
			return false;
		}
        if (index >= 0 && GetArchitraveIndex(obj) != index)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the first run of digits in the name, so "Architrave2" gives 2. A name with no digits
    /// leaves index unchanged and returns -1.
    /// </summary>
    public int GetArchitraveIndex(GameObject obj)
    {
        if (!IsArchitrave(obj))
        {
            return -1;
        }

        // architraves are all named "Architrave0", skip to the digit
        int i = Utils.SkipToDigit(obj.name, 0);
        int index = i;
        int num = Utils.ReadInt(obj.name, ref index);
        // did we find a number?
        if (index == i)
        {
            return -1;
        }
        else
        {
            return num;
        }
    }

    /// <summary>
    /// Does nothing in sketch mode. When hiding, it hides the remembered opening first and
    /// otherwise the remembered object. Every other call shows or hides sizes on the current
    /// opening and object, and remembers them so a later hide can reach them.
    /// </summary>
    public void ShowSelectedOpeningDimension(bool show)
    {
    	if (sketchMode)
    	{
    		return;
    	}
        if (!show && prevOpeningSelected != null)
        {
            prevOpeningSelected.ShowSizeOfOpening(show, 0);
            prevOpeningSelected = null;
        }
        else if (!show && prevObjectInfoSelected != null)
        {
            prevObjectInfoSelected.ShowSeparationDimensions(show);
            prevObjectInfoSelected = null;
        }
        else
        {
            Opening op = GetOpening();
            if (op != null)
            {
                Transform camTrans = GetCameraTransform();
                // Measures from the side of the wall the camera is on, so the opening's size
                // labels face the viewer.
                int sideIndex = op.wall.WhichSideIsPointOn(camTrans.position, selectedObj.transform.position);
                op.ShowSizeOfOpening(show, sideIndex);
                prevOpeningSelected = op;
            }
            ObjectInfo mainObjInfo = GetObjectInfo();
            if (mainObjInfo != null)
            {
                mainObjInfo.ShowSeparationDimensions(show);
                prevObjectInfoSelected = mainObjInfo;
            }
        }
    }

    /// <summary>
    /// Refreshes labels and measurements only for dimensions flagged updateOnly. TouchMove calls
    /// this after each drag frame.
    /// </summary>
    public void UpdateSelectedDimensions()
    {
        Opening op = GetOpening();
        if (op != null && op.dimensions != null && op.dimensions.updateOnly)
        {
            op.dimensions.UpdateDimensionLabels();
            op.dimensions.UpdateLineMeasurements();
        }

        ObjectInfo objInfo = GetObjectInfo();
        if (objInfo != null && objInfo.dimensionLines != null && objInfo.dimensionLines.updateOnly)
        {
            objInfo.dimensionLines.UpdateDimensionLabels();
            objInfo.dimensionLines.UpdateLineMeasurements();
        }
    }

}
