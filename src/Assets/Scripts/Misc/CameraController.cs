/*
 * Runs the camera controller's per-frame work. It first refreshes touch input and screen size,
 * then handles many keyboard shortcuts gated by Shift and Control that edit the selected wall,
 * room, stairs, door or object, or toggle settings and logging. Next it draws any enabled debug
 * overlays. If the sketch, preview or 2D area view is transitioning or active, it stops early.
 * Otherwise it handles copy and paste, VR, keeping the camera above the floor, wheel and pinch
 * zoom, touch dragging and opening placement. Last it steps the camera animations and records
 * whether the view moved this frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
	void Update()
	{
		// Every exit from this method must reach Profile.End to match this Start, so each early
		// return below records and ends first.
		Profile.Start("CameraController.Update");
		ApexTouch.UpdateTouches();

		// Stores the new size before calling OnScreenSizeChanged, so the callback fires once per
		// resize and not on every later frame.
		if (Screen.width != prevScreenWidth || Screen.height != prevScreenHeight) {
			prevScreenWidth = Screen.width;
			prevScreenHeight = Screen.height;
			OnScreenSizeChanged();
		}

		// End snap opening drawing, to workaround a Unity bug where if the mouse button is released outside the window, EndTouchDraw will not get called
		if (ApexTouch.touchEnded) {
			snapOpening.EndTouchDraw();
		}

		ArchWindowController.CreateOpeningOn(selectedObj);

		UIHelper.UpdateUIScale();
		AspectRatioHandler.UpdateScreenRatio();

		// The download queue is only processed when the app was not started with a command-line
		// parameter.
		if (!commandLineHandler.hasCommanLineParameter) {
			UpdateDownloadQueue();
		}

		OnPressEscapeFunction();

		// Special debug code
		bool shiftKeyDown = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
		bool controlKeyDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

		// F12 alone toggles the FPS display. Control reloads the current scene file. Shift toggles
		// profiling. Both keys switch the far clip plane, which becomes 500 only when it is
		// exactly 150 and is otherwise set to 150.
		if (Input.GetKeyDown(KeyCode.F12)) {
			if (!controlKeyDown && !shiftKeyDown) {
				ToggleFPS();
			}
			else if (controlKeyDown && !shiftKeyDown) {
				LoadSceneCB(sceneFileName, false, "", true);
			}
			else if (shiftKeyDown && !controlKeyDown) {
				Profile.enabled = !Profile.enabled;
				Utils.Notify("Profiling " + (Profile.enabled ? "enabled" : "disabled"), -1f);
			}
			else if (cam.farClipPlane == 150f) {
				cam.farClipPlane = 500f;
			}
			else {
				cam.farClipPlane = 150f;
			}
		}

		bool canDoKeyboardShortcuts = InputExtension.AreKeycodesAllowed();
		if (canDoKeyboardShortcuts) {
			// Either modifier works for undo and redo, so Shift+Z and Control+Z behave the same.
			if (Input.GetKeyDown(KeyCode.Z) && (controlKeyDown || shiftKeyDown)) {
				if (UndoAction.CanUndo()) {
					UndoAction.DoUndo(true);
				} else {
					Utils.Notify("Nothing to undo", -1f);
				}
			}

			if (Input.GetKeyDown(KeyCode.Y) && (controlKeyDown || shiftKeyDown)) {
				if (UndoAction.CanRedo()) {
					UndoAction.DoRedo(true);
				} else {
					Utils.Notify("Nothing to redo", -1f);
				}
			}
		}

		// Looked up once here and reused by the F10 and F8 handlers below. It is null when the
		// selection is not stairs.
		Stairs stairs = GetStairs(selectedObj);

		if (canDoKeyboardShortcuts) {
			if (controlKeyDown) {
				if (Input.GetKeyDown(KeyCode.LeftArrow)) {
					RecordedJointNodes.ShowNextState(-1);
				}
				else if (Input.GetKeyDown(KeyCode.RightArrow)) {
					RecordedJointNodes.ShowNextState(1);
				}
			}

			if (Input.GetKeyDown(KeyCode.F3)) {
				if (!controlKeyDown && !shiftKeyDown) {
					if (WallJoint.isMoving) {
						Wall.LogAllWalls("", false);
						WallJoint.LogJoints();
					}
					else {
						LogSelectedObjects();
					}
				}
				else if (shiftKeyDown && !controlKeyDown) {
					ObjectInfo.LogObjects();
				}
			}

			// The highlight is removed before any edit so it does not hold on to geometry that is
			// about to change.
			if (Input.GetKeyDown(KeyCode.F10)) {
				if (selectedObj != null) {
					highlighter.RemoveHighlight(selectedObj);
				}
				if (!controlKeyDown && !shiftKeyDown) {
					ArchRoom room = GetSelectedRoom();
					Wall wall = GetSelectedWall();
					// The wall's ceiling mode cycles: auto-follow goes to fixed follow, fixed
					// follow goes to no follow, and no follow goes back to auto-follow.
					if (wall != null) {
						UndoAction.Add(UndoType.ChangeWall, wall.gameObject);
						if (wall.autoReachCeiling) {
							wall.autoReachCeiling = false;
							wall.reachesCeiling = true;
							Utils.Notify("Ceiling follows wall", -1f);
						}
						else if (wall.reachesCeiling) {
							wall.reachesCeiling = false;
							Utils.Notify("Ceiling doesn't follow wall", -1f);
						}
						else {
							wall.reachesCeiling = true;
							wall.autoReachCeiling = true;
							Utils.Notify("Ceiling auto-follows wall", -1f);
						}
					}
					else if (room != null) {
						UndoAction.Add(UndoType.FloorHeight, room.gameObject);
						// Floor offset steps by 0.2 through 0, 0.2, 0.4 and 0.6. The next step
						// gives 0.8, which is above 0.61, so it wraps to 0. The 0.61 limit absorbs
						// float error in 0.6.
						float newHeight = room.floorHeightOffset + 0.2f;
						if (newHeight > 0.61f)
							newHeight = 0f;
						room.floorHeightOffset = newHeight;
					}
					// Toggle stair number of steps here
					else if (stairs != null && stairs.type != StairType.Landing) {
						ObjectInfo objInfo = stairs.GetObjectInfo();
						// An unlocked step count becomes locked at 2. A locked count then goes 2
						// to 5, 5 to 20, and any other count unlocks.
						if (!objInfo.HasLockBit(ObjectInfo.LockMask.NumSteps)) {
							objInfo.SetLockBitTo(ObjectInfo.LockMask.NumSteps, true);
							stairs.numSteps = 2;
						}
						else {
							if (stairs.numSteps == 2)
								stairs.numSteps = 5;
							else if (stairs.numSteps == 5)
								stairs.numSteps = 20;
							else
								objInfo.SetLockBitTo(ObjectInfo.LockMask.NumSteps, false);
						}
						if (objInfo.HasLockBit(ObjectInfo.LockMask.NumSteps))
							Utils.Notify("Locked stairs to " + stairs.numSteps + " steps", -1f);
						else
							Utils.Notify("Unlocked number of steps", -1f);
						// Heights and geometry are rebuilt after any branch, because both the
						// count and the lock state change the stair layout.
						stairs.RequestUpdateHeights();
						stairs.RequestGeometryUpdate();
					}
				}
				else if (shiftKeyDown && !controlKeyDown && selectedObj != null) {
					ArchRoom room = GetSelectedRoom();
					Wall wall = GetSelectedWall();
					// Only the first misaligned end found is aligned, checked in this fixed order.
					// Repeated presses fix one end each.
					UpdateCurrentPolygon(touchingObj);
					if (wall != null) {
						UndoAction.Add(UndoType.ChangeWall, wall.gameObject);
						if (wall.wallVecs[0].Misaligned(WhichEnd.Start)) {
							wall.wallVecs[0].Align(WhichEnd.Start);
						}
						else if (wall.wallVecs[1].Misaligned(WhichEnd.End)) {
							wall.wallVecs[1].Align(WhichEnd.End);
						}
						else if (wall.wallVecs[0].Misaligned(WhichEnd.End)) {
							wall.wallVecs[0].Align(WhichEnd.End);
						}
						else if (wall.wallVecs[1].Misaligned(WhichEnd.Start)) {
							wall.wallVecs[1].Align(WhichEnd.Start);
						}
					}
					else if (room != null) {
						// Passing the hidden state shows a hidden floor and hides a visible one,
						// so each press flips it. The ceiling below works the same way.
						room.ShowFloor(room.IsFloorHidden());
					}
				}
				else if (controlKeyDown && !shiftKeyDown && selectedObj != null) {
					ArchRoom room = GetSelectedRoom();
					Wall wall = GetSelectedWall();
					if (room != null) {
						room.ShowCeiling(room.IsCeilingHidden());
					}
					else if (wall != null) {
						UndoAction.Add(UndoType.ChangeWall, wall.gameObject);
						float wallLength = wall.Length();
						float value = wall.sideArcHeight;
						// The arc height moves to the next stop above its current value. The stops
						// are -0.75, -0.5, -0.25, -0.05, 0, 0.05, 0.25, 0.5, 0.75 and 1 times the
						// wall length, and past the last stop it wraps to minus the length. The
						// 0.001 margin makes a value already on a stop advance. Example: length 4
						// and arc 1 fail the 0.999 test but pass the 1.999 test, so the arc
						// becomes 2.
						if (value < wallLength * -0.75f - 0.001f) {
							value = wallLength * -0.75f;
						}
						else if (value < wallLength * -0.5f - 0.001f) {
							value = wallLength * -0.5f;
						}
						else if (value < wallLength * -0.25f - 0.001f) {
							value = wallLength * -0.25f;
						}
						else if (value < wallLength * -0.05f - 0.001f) {
							value = wallLength * -0.05f;
						}
						else if (value < -0.001f) {
							value = 0f;
						}
						else if (value < wallLength * 0.05f - 0.001f) {
							value = wallLength * 0.05f;
						}
						else if (value < wallLength * 0.25f - 0.001f) {
							value = wallLength * 0.25f;
						}
						else if (value < wallLength * 0.5f - 0.001f) {
							value = wallLength * 0.5f;
						}
						else if (value < wallLength * 0.75f - 0.001f) {
							value = wallLength * 0.75f;
						}
						else if (value < wallLength - 0.001f) {
							value = wallLength;
						}
						else {
							value = -wallLength;
						}
						debugText.text = "arcHeight ratio " + value / (wall.endPt - wall.startPt).magnitude;
						wall.sideArcHeight = value;
					}
					// Toggle stairs curvature.
					else if (stairs != null) {
						UndoAction.Add(UndoType.ChangeObject, selectedObj);
						// Radius cycles 5, 2, 1 with the boolean true, then 1.1, 2.1, 5.1 with
						// false. Any other radius goes to -1.
						if (stairs.radius <= 0f) stairs.SetCurvature(5f, true);
						else if (stairs.radius == 5f) stairs.SetCurvature(2f, true);
						else if (stairs.radius == 2f) stairs.SetCurvature(1f, true);
						else if (stairs.radius == 1f) stairs.SetCurvature(1.1f, false);
						else if (stairs.radius == 1.1f) stairs.SetCurvature(2.1f, false);
						else if (stairs.radius == 2.1f) stairs.SetCurvature(5.1f, false);
						else stairs.SetCurvature(-1f, true);
					}
				}
				else if (controlKeyDown && shiftKeyDown && selectedObj != null) {
					Wall wall = GetSelectedWall();
					if (wall != null) {
						UndoAction.Add(UndoType.WallHeight, wall.gameObject);
						// Reflecting around 3.4 flips between two heights, for example 2.4 and
						// 1.0.
						wall.SetInternalHeight(3.4f - wall.internalHeight);
					}
				}
			}

			if (Input.GetKeyDown(KeyCode.H) && GetSelectedRoom() != null) {
				Transform t = selectedObj.transform;
				Vector3 normal = Vector3.up;
				// A ceiling gets a downward normal so the hole faces into the room. The hole is
				// placed at the last touch hit point.
				if (selectedObj.CompareTag("Ceiling")) {
					normal = -normal;
				}
				HoleObject hole = HoleObject.Create(t, startHitPt, normal, true);
				Select(hole.gameObject, null, true, true);
			}

			if (Input.GetKeyDown(KeyCode.J)) {
				if (controlKeyDown) {
					ExportAreaCalculationPreview(true, true, false);
					Utils.Notify("Exported JSON file", -1f);
				}
				else {
					MainSystem.userPrefs.LoadJSON();
					Utils.Notify("Reloaded JSON file", -1f);
				}
			}

			if (Input.GetKeyDown(KeyCode.L)) {
				SnapItems.enabled = !SnapItems.enabled;
				Utils.Notify("Snapping to alignment lines " + (SnapItems.enabled ? "enabled" : "disabled"), -1f);
			}

			if (Input.GetKeyDown(KeyCode.M)) {
				// The returned async operation is discarded, so this call does not wait for
				// unloading to finish.
				_ = Resources.UnloadUnusedAssets();
			}

			if (Input.GetKeyDown(KeyCode.R) && (controlKeyDown && shiftKeyDown)) {
				Utils.Notify("Re-applying all room names", -1f);
				ArchRoom room = null;
				// ForEachRoom takes the previous room and returns the next one, and null ends the
				// loop. Interior rooms reapply their type preferences, while other rooms refresh
				// materials on each wall side.
				while ((room = ForEachRoom(room)) != null) {
					if (room.isInterior) {
						room.ApplyRoomTypePreferences();
					}
					else {
						WallVec vec = null;
						while ((vec = room.ForEachWallVec(vec, false)) != null) {
							vec.UpdateMaterialsFromRoomType(false);
						}
					}
				}
			}

			if (Input.GetKey(KeyCode.R)) {
				if (Input.GetKeyDown(KeyCode.Equals) ||
					Input.GetKeyDown(KeyCode.KeypadPlus) ||
					Input.GetKeyDown(KeyCode.Plus)) {
					// The name is based on the current count, so with 2 regions this asks for
					// "Building 3". FindOrCreate may return an existing region with that name.
					BuildingRegion region = BuildingRegion.FindOrCreate("Building " + (1 + BuildingRegion.regions.Count));
					Utils.Notify("Added building region: " + region.name, -1f);
				}
				else if (Input.GetKeyDown(KeyCode.Minus) ||
						 Input.GetKeyDown(KeyCode.KeypadMinus)) {
					List<BuildingRegion> regions = BuildingRegion.regions;
					if (regions.Count > 0) {
						BuildingRegion region = regions[regions.Count-1];
						Utils.Notify("Deleting building region: " + region.name, -1f);
						BuildingRegion.Delete(region);
					}
				}

				// If a number 1,2,3,4 was pressed, change region to add into
				int regionIndex = -1;
				// If several number keys are pressed in the same frame, the highest one wins
				// because later checks overwrite regionIndex.
				if (Input.GetKeyDown(KeyCode.Alpha1) ||
					Input.GetKeyDown(KeyCode.Keypad1)) {
					regionIndex = 0;
				}
				if (Input.GetKeyDown(KeyCode.Alpha2) ||
					Input.GetKeyDown(KeyCode.Keypad2)) {
					regionIndex = 1;
				}
				if (Input.GetKeyDown(KeyCode.Alpha3) ||
					Input.GetKeyDown(KeyCode.Keypad3)) {
					regionIndex = 2;
				}
				if (Input.GetKeyDown(KeyCode.Alpha4) ||
					Input.GetKeyDown(KeyCode.Keypad4)) {
					regionIndex = 3;
				}
				if (regionIndex >= 0 && regionIndex < BuildingRegion.regions.Count) {
					BuildingRegion region = BuildingRegion.regions[regionIndex];
					// If no selection, select objects in the region
					if (selectedObj == null) {
						region.SelectObjects();
					}
					else // Else add/remove selection to region
					if (!controlKeyDown &&
						!shiftKeyDown) {
						for (int i = 0; i < selectedObjs.Count; i++) {
							region.Add(selectedObjs[i].GetComponent<BaseObject>());
						}
						Utils.Notify("Added rooms/walls to region: " + region.name, -1f);
					}
					else if (shiftKeyDown &&
						 !controlKeyDown) {
						for (int i = 0; i < selectedObjs.Count; i++) {
							region.Remove(selectedObjs[i].GetComponent<BaseObject>());
						}
						Utils.Notify("Removed rooms/walls from region: " + region.name, -1f);
					}
				}
			}

			if (Input.GetKeyDown(KeyCode.T)) {
				enableAutoWallThickness = !enableAutoWallThickness;
				Utils.Notify("Auto wall thickness " + (enableAutoWallThickness ? "enabled" : "disabled"), -1f);
			}

			if (Input.GetKeyDown (KeyCode.U)) {
				if (controlKeyDown && shiftKeyDown) {
					Utils.Notify("Unlocking all materials", -1f);
					ArchRoom room = null;
					while ((room = ForEachRoom(room, false)) != null) {
						room.lockMask = ArchRoom.LockMask.None;
					}
					Wall wall = null;
					while ((wall = ForEachWall(wall)) != null) {
						// Both sides of each wall are cleared, because each side keeps its own
						// material lock.
						wall.wallVecs[0].lockMask = WallVec.LockMask.None;
						wall.wallVecs[1].lockMask = WallVec.LockMask.None;
					}
				}
				else {
					Wall.ShowAllWalls();
					Utils.Notify("All walls unhidden", -1f);
				}
			}

			if (Input.GetKeyDown(KeyCode.Backslash)) {
				autoSaveController.SaveSceneBackup();
			}
		}

		if (showWallJoints || showJointPts || showJointHeights) {
			WallJoint.DrawJoints();
			MovingRoom.DebugDraw();
		}

		// Debug, show accessibility of points from outdoors
		if (showRoomAccessibility) {
			ArchRoom.ShowAccessibleDepths();
		}

		// Debug, show max interior and exterior extents of room near the mouse
		if (showRoomExtents) {
			ArchRoom.ShowMouseExtents();
		}

		if (showWallIds || showWallLengths ||
			showThicknessLocks || showHeightLocks ||
			showAlreadyBrokenFlags || showEndOfLockedSpans) {
			Wall.DrawWallIds();
		}

		// Print out polygons of walls so we can copy and paste for materials
		if (showHalfWallPolygons >= 0 && currentStorey != null) {
			Wall wall = GetSelectedWall();
			if (wall != null) {
				// Value 0 or 1 draws that half. Value 2 draws both halves. Value 3 passes -1.
				// Negative values turn the overlay off. The selected wall is drawn if there is
				// one, otherwise the whole storey.
				if (showHalfWallPolygons <= 1) {
					wall.DrawHalfWall(showHalfWallPolygons);
				}
				else if (showHalfWallPolygons == 2) {
					wall.DrawHalfWall(0);
					wall.DrawHalfWall(1);
				}
				else if (showHalfWallPolygons == 3) {
					wall.DrawHalfWall(-1);
				}
			}
			else {
				if (showHalfWallPolygons <= 1) {
					currentStorey.DrawHalfWalls(showHalfWallPolygons);
				}
				else if (showHalfWallPolygons == 2) {
					currentStorey.DrawHalfWalls(0);
					currentStorey.DrawHalfWalls(1);
				}
				else if (showHalfWallPolygons == 3) {
					currentStorey.DrawHalfWalls(-1);
				}
			}
		}

		// Debug, show ceilings that are lower than the given height
		if (showLowCeilingHeight != 0f && currentStorey != null) {
			float height = showLowCeilingHeight;
			bool ignoreSkewedRooms = false;
			// The sign encodes a flag: -2.2 means height 2.2 with skewed rooms ignored.
			if (showLowCeilingHeight < 0f) {
				height = -showLowCeilingHeight;
				ignoreSkewedRooms = true;
			}
			ArchRoom room = GetSelectedRoom();
			if (room != null) {
				room.DebugDrawLowCeiling(height, ignoreSkewedRooms);
			}
			else {
				currentStorey.DebugDrawLowCeilings(height, ignoreSkewedRooms);
			}
		}

		if (showUnusableAreas > 0 && currentStorey != null) {
			ObjectInfo obj = GetObjectInfo();
			if (obj != null) {
				obj.DebugDrawUnusableAreas(showUnusableAreas);
			}
			else {
				// With nothing selected, walks the storey's object list through nextInStorey until
				// it reaches null.
				obj = currentStorey.firstObject;
				for (; obj != null; obj = obj.nextInStorey) {
					obj.DebugDrawUnusableAreas(showUnusableAreas);
				}
			}
		}

		// During a view transition only the camera animations run. Input, movement and touches are
		// skipped until it finishes.
		if (sketch.isTransitioning || preview.isTransitioning || MainSystem.area2D.isTransitioning) {
			camPosAnim.Update();
			camRotAnim.Update();
			Profile.Record("End 1 Cam.Update");
			Profile.End();
			return;
		}

		if (sketch.isActive || preview.isActive || MainSystem.area2D.isActive) {
			Profile.Record("End 2 Cam.Update");
			Profile.End();
			return;
		}

		if (canDoKeyboardShortcuts) {
			if (Input.GetKeyDown(KeyCode.F2)) {
				string[] notes = new string[] {
					"Player N joined the session",
					"Player N disconnected from the session"
				};
				// Values 71 to 99 pick the join message, about 29% of presses, to show a sample
				// multiplayer notification.
				bool isJoin = UnityEngine.Random.Range(0, 100) > 70;
				NotificationController.ShowMultiplayerConnect(isJoin ? notes[0] : notes[1], isJoin);
			}

			ObjectInfo objInfo = null;
			if (selectedObj != null)
				objInfo = selectedObj.GetComponent<ObjectInfo>();

			if (Input.GetKeyDown(KeyCode.F4)) {
				// The target defaults to the selection, then to the current storey, and a selected
				// wall overrides both. For copying this is the source; for pasting it is the
				// context.
				GameObject objToCopy = selectedObj;
				if (objToCopy == null) {
					objToCopy = currentStorey.gameObject;
				}
				Wall wall = GetSelectedWall();
				if (wall != null) {
					objToCopy = wall.gameObject;
				}
				if (controlKeyDown && !shiftKeyDown) {
					if (objToCopy != null) {
						ApexFormat formatSave = new ApexFormat(new Vector3(), ApexDebugLevel.None);
						if (formatSave.StartSave()) {
							// On a failed write the format is closed but its result is dropped, so
							// the earlier copiedObject stays.
							if (!formatSave.WriteObject(objToCopy, WriteHints.CopiedObject)) {
								formatSave.Close();
							}
							else {
								copiedObject = formatSave.Close();
								Utils.Notify("Copied " + objToCopy.name, -1f);
							}
						}
					}
				}
				else if (copiedObject != null) {
					Token groupToken = Token.Undefined;
					int ptIndex = -1;
					// Only a plain paste gets a group context from the target. Shift pastes read
					// without any pushed group.
					if (!shiftKeyDown) {
						groupToken = ApexFormat.GetGroupToken(objToCopy, out ptIndex);
					}
					ApexFormat formatLoad = new ApexFormat(new Vector3(), ApexDebugLevel.None);
					if (formatLoad.StartLoad(ref copiedObject, "Pasting object")) {
						// Groups are pushed so the read resolves against the target object and,
						// when given, the wall side index. They are popped in reverse order below.
						if (groupToken != Token.Undefined) {
							formatLoad.PushGroup(groupToken, objToCopy);
						}
						if (ptIndex >= 0) {
							formatLoad.PushGroup(Token.CurrentWallSideIndex, null, ptIndex);
						}
						ReadType type;
						// Control alone goes to the copy branch above, so here no Shift means a
						// plain paste. Shift alone pastes only properties, and Shift with Control
						// reads the copy as an undo, which deletes it.
						if (!shiftKeyDown) {
							Utils.Notify("Pasting", -1f);
							type = ReadType.Paste;
						}
						else if (!controlKeyDown) {
							Utils.Notify("Pasting properties", -1f);
							type = ReadType.PasteProperties;
						}
						else {
							Utils.Notify("Deleting copied object", -1f);
							type = ReadType.Undo;
						}
						_ = formatLoad.Read(type);
						if (ptIndex >= 0) {
							formatLoad.PopGroup();
						}
						if (groupToken != Token.Undefined) {
							formatLoad.PopGroup();
						}
						formatLoad.Close();
					}
				}
			}

			if (Input.GetKeyDown(KeyCode.F5)) {
				if (!controlKeyDown && !shiftKeyDown) {
					Pozyx.self.SetState(Pozyx.State.Disabled);
				}
				else if (controlKeyDown && !shiftKeyDown) {
					Pozyx.self.SetState(Pozyx.State.Live);
				}
				else if (shiftKeyDown && !controlKeyDown) {
					Pozyx.self.SetState(Pozyx.State.Playing);
				}
				else if (shiftKeyDown && controlKeyDown) {
					Pozyx.self.SetState(Pozyx.State.Paused);
				}
			}

			if (Input.GetKeyDown(KeyCode.F6) && objInfo != null) {
				// F6 changes depth by 0.3 and F7 changes width by 1. Control shrinks instead of
				// grows. Shift moves the third SetSize argument's coordinate on that axis from 0
				// to 1, while the pivot stays at the centre.
				float deltaValue = 0.3f;
				Vector3 pivot = new Vector3(0.5f, 0f, 0.5f);
				highlighter.RemoveHighlight(selectedObj);
				Vector3 newDims = objInfo.dimensions;
				if (!controlKeyDown && !shiftKeyDown) {
					newDims.z += deltaValue;
					objInfo.SetSize(newDims, new Vector3(0.5f, 0f, 0f), pivot);
				}
				else if (controlKeyDown && !shiftKeyDown) {
					newDims.z -= deltaValue;
					objInfo.SetSize(newDims, new Vector3(0.5f, 0f, 0f), pivot);
				}
				else if (!controlKeyDown && shiftKeyDown) {
					newDims.z += deltaValue;
					objInfo.SetSize(newDims, new Vector3(0.5f, 0f, 1f), pivot);
				}
				else if (controlKeyDown && shiftKeyDown) {
					newDims.z -= deltaValue;
					objInfo.SetSize(newDims, new Vector3(0.5f, 0f, 1f), pivot);
				}
			}

			if (Input.GetKeyDown(KeyCode.F7) && objInfo != null) {
				float deltaValue = 1f;
				Vector3 pivot = new Vector3(0.5f, 0f, 0.5f);
				highlighter.RemoveHighlight(selectedObj);
				Vector3 newDims = objInfo.dimensions;
				if (!controlKeyDown && !shiftKeyDown) {
					newDims.x += deltaValue;
					objInfo.SetSize(newDims, new Vector3(0f, 0f, 0.5f), pivot);
				}
				else if (controlKeyDown && !shiftKeyDown) {
					newDims.x -= deltaValue;
					objInfo.SetSize(newDims, new Vector3(0f, 0f, 0.5f), pivot);
				}
				else if (!controlKeyDown && shiftKeyDown) {
					newDims.x += deltaValue;
					objInfo.SetSize(newDims, new Vector3(1f, 0f, 0.5f), pivot);
				}
				else if (controlKeyDown && shiftKeyDown) {
					newDims.x -= deltaValue;
					objInfo.SetSize(newDims, new Vector3(1f, 0f, 0.5f), pivot);
				}
			}

			if (Input.GetKeyDown(KeyCode.F8) && stairs != null) {
				highlighter.RemoveHighlight(selectedObj);
				if (!controlKeyDown && !shiftKeyDown) {
					UndoAction.Add(UndoType.ChangeStairs, selectedObj);
					// Support type cycles through four values, 0 to 3, and under-stair style
					// through three, 0 to 2, wrapping to 0.
					int newSupport = (int)stairs.supportType + 1;
					if (newSupport >= 4)
						newSupport = 0;
					stairs.supportType = (StairSupport)newSupport;
					Utils.Notify("Changed stair support to " + stairs.supportType, -1f);
				}
				else if (controlKeyDown && !shiftKeyDown) {
					UndoAction.Add(UndoType.ChangeStairs, selectedObj);
					int newType = (int)stairs.underType + 1;
					if (newType >= 3)
						newType = 0;
					stairs.underType = (UnderStairs)newType;
					Utils.Notify("Changed style under stairs to " + stairs.underType, -1f);
				}
				else if (!controlKeyDown && shiftKeyDown) {
					UndoAction.Add(UndoType.ChangeStairs, selectedObj);
					stairs.hasRisers = !stairs.hasRisers;
					Utils.Notify("Toggled risers to " + (stairs.hasRisers ? "on" : "off"), -1f);
				}
				else {
					UndoAction.Add(UndoType.ChangeStairs, selectedObj);
					// The winder flips between cornered and unmodified, and the message reports
					// the resulting modifier.
					if (stairs.curve.modifier == CurveModifier.None) {
						stairs.SetCornered();
					}
					else {
						stairs.SetCurveUnmodified();
					}
					Utils.Notify("Changed winder to " + (stairs.curve.modifier == CurveModifier.Cornered ? "cornered" : "curved"), -1f);
				}
			}

			Opening opening = GetOpening(selectedObj, false);
			Door door = (opening == null) ? null : opening.door;

			// Uses the same key as the stairs handler above. Door.Create rebuilds the door after
			// each type or panel change.
			if (Input.GetKeyDown(KeyCode.F8) && door != null) {
				highlighter.RemoveHighlight(selectedObj);
				if (!controlKeyDown && !shiftKeyDown) {
					UndoAction.Add(UndoType.ChangeOpening, selectedObj);
					door.SetType(door.type, door.numPanels1 + 1, door.numPanels2 + 1);
					door.Create();
					Utils.Notify("Increasing number of door panels", -1f);
				}
				else if (controlKeyDown && !shiftKeyDown) {
					UndoAction.Add(UndoType.ChangeOpening, selectedObj);
					// Both panel counts drop together and only when both are at least 1. At zero
					// the door is still rebuilt and the message still shows.
					if (door.numPanels1 >= 1 && door.numPanels2 >= 1) {
						door.SetType(door.type, door.numPanels1 - 1, door.numPanels2 - 1);
					}
					door.Create();
					Utils.Notify("Decreasing number of door panels", -1f);
				}
				else if (shiftKeyDown && !controlKeyDown) {
					UndoAction.Add(UndoType.ChangeOpening, selectedObj);
					int newType = (int)door.type + 1;
					if (newType >= 7) {
						newType = 0;
					}
					door.SetType((Door.Type)newType, door.numPanels1, door.numPanels2);
					door.Create();
					Utils.Notify("Changed door type to " + door.type, -1f);
				}
			}

			// Shift logs undo actions, with Control adding the extra flag. Control alone logs
			// multiplayer ids.
			if (Input.GetKeyDown(KeyCode.F9) && (shiftKeyDown || controlKeyDown)) {
				if (shiftKeyDown) {
					if (controlKeyDown) {
						UndoAction.LogAll("", true);
					}
					else {
						UndoAction.LogAll();
					}
				}
				else {
					if (controlKeyDown) {
						Multiplayer.LogAllIds();
					}
				}
			}
		}

		// Plain F9 sits outside the shortcut gate, so it works even when shortcuts are blocked. It
		// leaves a session, or opens the first connect view found under the canvas's children.
		if ( Input.GetKeyDown(KeyCode.F9) && (!shiftKeyDown && !controlKeyDown) ) {
			if (Multiplayer.isConnected) {
				Multiplayer.LeaveMultiplayer(null);
			}
			else {
				foreach (Transform child in newCanvas.transform) {
					MultiplayerConnectView connectView = child.GetComponentInChildren<MultiplayerConnectView>();
					if (connectView != null) {
						connectView.Open();
						break;
					}
				}
			}
		}
		if (Input.GetKeyDown(KeyCode.F11) && selectedObj != null) {
			if (!shiftKeyDown) {
				Wall wall = GetSelectedWall();
				if (wall != null) {
					// Control reverses both the perpendicular and the sideways offset. The wall's
					// midpoint is moved along the first side's normal and direction.
					float moveDist = F11MoveWallDist;
					float SidewaysMove = F11MoveWallSideways;
					if (controlKeyDown) {
						moveDist = -moveDist;
						SidewaysMove = -SidewaysMove;
					}
					Vector3 midOnCurrStorey = wall.midpoint;
					Vector3 ForceMoveTargetOnCurrStorey = midOnCurrStorey + wall.wallVecs[0].GetNormal(midOnCurrStorey) * moveDist;
					ForceMoveTargetOnCurrStorey += wall.wallVecs[0].dir * SidewaysMove;

					wall.MoveWall(ForceMoveTargetOnCurrStorey, midOnCurrStorey);
				}
			}
			else {
				Wall wall = GetSelectedWall();
				if (wall != null) {
					// Reflecting around 0.8 flips thickness between two values, for example 0.2
					// and 0.6.
					wall.SetThickness(0.8f - wall.thickness);
				}
			}
		}

		if (Cardboard.SDK != null) {
			if (vrRef.useCardboardSDK && Cardboard.SDK.BackButtonPressed) {
				SetVR(false);
			}
		}

		if (canDoKeyboardShortcuts) {
			bool deleteObj = Input.GetKeyDown(KeyCode.Delete);
			deleteObj = deleteObj || Input.GetKeyDown(KeyCode.Backspace);
			if (deleteObj) {
				UpdateCurrentPolygon(touchingObj);
				// UpdateCurrentPolygon runs first so currentPolygon and its index match the
				// touched widget before a corner is removed.
				if (IsPolygonCornerWidget(touchingObj) && currentPolygon != null && currentPolygonIndex >= 0) {
					currentPolygon.RemoveCorner(currentPolygonIndex);
				}
				else if (CanDelete(selectedObj)) {
					DeleteSelectedObj();
				}
			}

			if (Input.GetKeyDown(KeyCode.V)) {
				SetVR(!vrRef.IsVR());
			}
		}

		if (!camPosAnim.IsActive() && !aerialMode) {
			Ray ray = new Ray();
			ray.origin = transform.position;
			ray.direction = Vector3.down;
			RaycastHit hit;
			// If the ray hits something that cannot be stood on, the height stays the same. If it
			// hits nothing, the target is HeadHeight above zero.
			float newHeight = transform.position.y;
			if (Physics.Raycast(ray, out hit)) {
				if (CanStandOn(hit)) {
					newHeight = hit.point.y + HeadHeight;
				}
			}
			else {
				newHeight = HeadHeight;
			}

			// The camera eases toward the target height by cameraDampen and only moves when the
			// gap is more than 0.01. It is skipped in aerial mode and while a position animation
			// runs.
			if (!Utils.AlmostEqual(newHeight, transform.position.y, 0.01f)) {
				newHeight = Utils.Interp(newHeight, transform.position.y, cameraDampen);
				transform.position = new Vector3(transform.position.x, newHeight, transform.position.z);
			}
		}

		bool shouldDampen = true;

		// Mouse scroll wheel
		if (Input.mouseScrollDelta.y != 0 && !isOverUI && !EventSystem.current.IsPointerOverGameObject() && ApexTouch.IsMouseOnScreen()) {
			// Wheel zoom clears velocity and moves toward the mouse point. In aerial mode it
			// records the resulting distance from the storey.
			float amount = Input.mouseScrollDelta.y * settings.mouseWheelDist.FloatValue;
			SetTargetVelocity(Vector3.zero);
			CamForward(amount, false, Input.mousePosition);
			shouldDampen = false;

			if (aerialMode) {
				mouseWheelCameraDistance = cameraStoreyPosition.y - transform.position.y + mouseWheelCameraDistanceOffset;
			}
		}

		if (vrRef.IsVR()) {
			// In VR a held single touch that has not dragged walks the camera forward at
			// ForwardSpd per second.
			if (ApexTouch.numTouches == 1) {
				DoSingleTouch(ApexTouch.touchPos, ApexTouch.deltaPos, ApexTouch.touchBegan);

				if (ApexTouch.IsTouching() && !hasMoved)
				{
					CamForward(Time.deltaTime * ForwardSpd);
				}

				if (ApexTouch.touchEnded) {
					DoSingleTouchEnd(ApexTouch.touchPos, Vector3.zero);
				}
				shouldDampen = false;
			}

			// The gaze trigger time depends on state: the stop time applies while auto-walking,
			// the go time otherwise.
			if (isAutoForward) {
				WidgetLookedAt(settings.vrWalkStopTriggerTime.FloatValue);
			}
			else {
				WidgetLookedAt(settings.vrWalkGoTriggerTime.FloatValue);
			}

			if (shouldDampen) {
				SetTargetVelocity(Vector3.zero);
			}

			Profile.Record("End 3 Cam.Update");
			Profile.End();
			// The VR path returns here, so opening placement, pinch and desktop touch handling
			// never run in VR.
			return;
		}

#region RENDER WHILE SNAPPING REGION
		if (openingHandler.HasCreatedOpening) {
			Transform createdOpeningTransform = openingHandler.createdOpening.GetTransform();
			// isPlacingObject is set only while a placement is being searched for.
			if (!openingHandler.IsOpeningOnGoodPlacement) {
				isPlacingObject = true;
				openingHandler.FindGoodPlacement();
				isPlacingObject = false;
			}
			else {
				if (createdOpeningTransform != null) {
					// Once placed, the new opening is turned into a drag of an existing object.
					// All touch positions are set to the last mouse position so the drag starts
					// without a jump.
					hasMoved = isMovingExistingObject = true;
					isOverUI = abortTouch = false;
					isPlacingObject = isDragAndDroppingObject = false;
					Vector2 mousePos = ApexTouch.prevMousePos;
					ApexTouch.touchPos = mousePos;
					ApexTouch.startTouchPos = mousePos;
					ApexTouch.prevTouchPos = mousePos;
					touchingObj = GetMainObject(createdOpeningTransform.gameObject);
					touchingParent = touchingObj.transform.parent.gameObject;
					SetLastGoodPos();
					Opening opening = openingHandler.createdOpening;
					// The wall mesh is regenerated only for windows that are not empty.
					if (opening.isWindow && !opening.isEmpty) {
						openingHandler.createdOpening.wall.RegenerateMesh();
					}
					Select(createdOpeningTransform.gameObject, null, false, false);

					SelectionMenuDelegate3D.Instance.ForceAssignSelected(selectedObj);
					opening.UnhighlightWallRim();
				}
				openingHandler.DropOpening();
			}
		}
#endregion

		if (isDragAndDroppingPlaceObject && touchingObj != null) {
			AttachObjectToMouse();
		}

		// Pinch to zoom
		if (ApexTouch.numTouches == 2 && !IsOverUI()) {
			// The change in finger spacing is divided by the larger screen side, scaled by
			// pinchSpeed and clamped to plus or minus pinchMaxDist. Example: spacing grows from
			// 200 to 300 pixels on a 1920-pixel screen with pinchSpeed 10, giving 100/1920*10,
			// about 0.52, toward the midpoint of the fingers.
			float prevDist = (ApexTouch.prevTouchPos2 - ApexTouch.prevTouchPos).magnitude;
			float newDist = (ApexTouch.touchPos2 - ApexTouch.touchPos).magnitude - prevDist;
			newDist /= Mathf.Max(Screen.width, Screen.height);
			newDist *= pinchSpeed;
			if (newDist > pinchMaxDist) {
				newDist = pinchMaxDist;
			}
			else if (newDist < -pinchMaxDist) {
				newDist = -pinchMaxDist;
			}
			Vector3 currTouchPos = (ApexTouch.touchPos + ApexTouch.touchPos2) / 2;
			CamForward(newDist, false, currTouchPos);
			if (aerialMode) {
				mouseWheelCameraDistance = cameraStoreyPosition.y - transform.position.y + mouseWheelCameraDistanceOffset;
			}
			shouldDampen = false;
		}

		if (ApexTouch.IsTouching()) {
			DoSingleTouch(ApexTouch.touchPos, ApexTouch.deltaPos, ApexTouch.touchBegan);
			shouldDampen = false;
		}

		if (ApexTouch.touchEnded) {
			DoSingleTouchEnd(ApexTouch.touchPos, Vector3.zero);
			shouldDampen = false;
		}

		// Velocity is cleared only when no wheel, pinch or touch input used it this frame, so the
		// camera coasts to a stop.
		if (shouldDampen) {
			SetTargetVelocity(Vector3.zero);
		}
		camPosAnim.Update();
		camRotAnim.Update();

		// Selected dimensions are refreshed while the camera rotates so their on-screen layout
		// follows the view.
		if ( camRotAnim.IsActive() ) {
			UpdateSelectedDimensions();
		}

		hasViewChanged = false;
		// The comparison uses the previous frame's values, so hasViewChanged stays true for
		// exactly the frames in which the camera moved or turned.
		if (prevPosition != transform.position || prevRotation != transform.rotation.eulerAngles) {
			hasViewChanged = true;
		}
		prevPosition = transform.position;
		prevRotation = transform.rotation.eulerAngles;

		Profile.Record("End 4 Cam.Update");
		Profile.End();
	}
}
