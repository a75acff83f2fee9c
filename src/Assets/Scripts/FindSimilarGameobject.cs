/*
 * Gathers the GameObjects that an edit on the current selection should also reach. Find clears one
 * shared result list, then runs ExtractDataAndFind on the given object (or the camera's selected
 * object) and, in multi-select mode, on every selected object, so results pile up without
 * duplicates. ExtractDataAndFind sorts each object into an ApplyType by its BaseObject component
 * and picks a scope root (parent, storey or building). It then either adds room members directly
 * or walks the hierarchy with RecursiveFind. The fields target and tag carry the current object
 * into RecursiveFind, so they must be set by ExtractDataAndFind first.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class FindSimilarGameobject
{
	/// <summary>
	/// The same list instance is returned by every Find call, so a new call clears whatever an
	/// earlier caller still holds.
	/// </summary>
	private List<GameObject> similarObjects = new List<GameObject>();
	private GameObject target;
	private string tag;

	public List<GameObject> Find(ApplyTo applyTo, GameObject go = null)
	{
		similarObjects.Clear();

		CameraController cam = CameraController.self;

		GameObject selObj = (go != null) ? go : cam.selectedObj;
		ExtractDataAndFind(selObj, applyTo);

		// The primary object may also be in selectedObjs; the Contains checks below keep it from
		// being added twice.
		if (cam.multiSelectMode == true) {
			for (int i = 0; i < cam.selectedObjs.Count; i++) {
				ExtractDataAndFind(cam.selectedObjs[i], applyTo);
			}
		}

		return similarObjects;
	}

	private void ExtractDataAndFind(GameObject obj, ApplyTo applyTo)
	{
		target = obj;
		if (target == null) return;

		tag = target.tag;

		BaseObject objectTypeCheck = target.GetComponent<BaseObject>();
		SkirtingObj skirtingTypeCheck = objectTypeCheck as SkirtingObj;
		Wall wallTypeCheck = objectTypeCheck as Wall;
		WallSide wallsideTypeCheck = objectTypeCheck as WallSide;
		ArchRoom roomTypeCheck = objectTypeCheck as ArchRoom;
		Door doorTypeCheck = objectTypeCheck as Door;
		Ceiling ceilingTypeCheck = objectTypeCheck as Ceiling;

		// Other Object type handlers
		ObjectInfo objectInfoTypeCheck = objectTypeCheck as ObjectInfo;

		KitchenBench binfo = null;
		Stairs sinfo = null;
		if (objectInfoTypeCheck != null) {
			binfo = objectInfoTypeCheck.GetKitchenBench();
			sinfo = objectInfoTypeCheck.GetStairs();
		}

		// Default search root for ROOM scope; the target is expected to have a parent transform
		// here.
		GameObject parent = target.transform.parent.gameObject;
		CameraController cam = CameraController.self;

		// Checks run in order, so an ObjectInfo holding a kitchen bench becomes BENCH_TOP before
		// the generic MATERIAL branch; an object matching no type is added on its own and nothing
		// else is searched.
		ApplyType type = ApplyType.NONE;
		if (skirtingTypeCheck != null) {
			type = cam.ConvertToApplyType(skirtingTypeCheck.skirting.type);
		} else if (roomTypeCheck != null) {
			type = ApplyType.MATERIAL;
		} else if (wallsideTypeCheck != null) {
			type = ApplyType.MATERIAL;
		} else if (wallTypeCheck != null) {
			type = ApplyType.WALL_HEIGHT;
		} else if (doorTypeCheck != null) {
			// Doors search their whole storey rather than their parent.
			parent = cam.GetStoreyOfObj(target).gameObject;
			type = ApplyType.DOOR;
		} else if (ceilingTypeCheck != null) {
			type = ApplyType.MATERIAL;
		} else if (binfo != null) {
			type = ApplyType.BENCH_TOP;
		} else if (sinfo != null) {
			type = ApplyType.STAIR_STEP;
		}else if (objectInfoTypeCheck != null) {
			type = ApplyType.MATERIAL;
		} else {
			if (!similarObjects.Contains(target)) {
				similarObjects.Add(target);
			}
			return;
		}
		// Rooms and ceilings apply to the single object instead of the whole room
		if (roomTypeCheck != null || ceilingTypeCheck != null) {
			if(applyTo == ApplyTo.ROOM)
			{
				applyTo = ApplyTo.SINGLE;
			}
		}

		if (applyTo == ApplyTo.SINGLE) {
			if (!similarObjects.Contains(target)) {
				similarObjects.Add(target);
			}
		} else if (applyTo == ApplyTo.ROOM) {
			if (objectInfoTypeCheck != null) {
				ArchRoom roomCheckOI = objectInfoTypeCheck.GetRoom();
				ObjectInfo objInfo = null;
				// ForEachObject takes the previous result as its cursor and returns null when the
				// room has no more objects.
				while ((objInfo = roomCheckOI.ForEachObject(objInfo, true)) != null) {
					if (objInfo.IsSameType(target, true) && !similarObjects.Contains(objInfo.gameObject)) {
						similarObjects.Add(objInfo.gameObject);
					}
				}
				return;
			} else if (skirtingTypeCheck != null && skirtingTypeCheck.skirting != null) {
				ArchRoom r = skirtingTypeCheck.skirting.GetRoom();
				if (r != null) {
					WallSide ws = null;
					Skirting sk = null;
					// ws is the cursor state ForEachSkirting keeps between calls; only skirtings
					// of the selected skirting's type are returned.
					while ((sk = r.ForEachSkirting(sk, skirtingTypeCheck.skirting.type, ref ws)) != null) {
						if (!similarObjects.Contains(sk.skirtingObject)) {
							similarObjects.Add(sk.skirtingObject);
						}
					}
				}
				return;
			} else {
				// A Wall in WALL_HEIGHT mode is swapped for the camera's selected WallSide if
				// there is one, so tag becomes "WallSide" and the root below becomes the storey's
				// wallSides container.
				if (target.CompareTag("Wall")) {
					GameObject lastClickedWallSide = CameraController.self.selectedObj;
					if (lastClickedWallSide != null && type == ApplyType.WALL_HEIGHT && lastClickedWallSide.CompareTag("WallSide")) {
						target = lastClickedWallSide;
						tag = lastClickedWallSide.tag;
					}
				}

				if (target.CompareTag("WallSide")) {
					// Restrict range for wallsides to the current storey.
					Storey s = cam.GetStorey(target);
					parent = s.wallSides.gameObject;
				}
				// obj, not the possibly swapped target, is passed on for the IsSameType check on
				// "Swapped" objects.
				RecursiveFind(parent, type, obj);
			}
		} else if (applyTo == ApplyTo.STOREY) {
			Storey s = cam.GetStorey(target);
			RecursiveFind(s.gameObject, type, obj);
		} else if (applyTo == ApplyTo.BUILDING) {
			RecursiveFind(cam.building, type, obj);
		}

		// highlight the skirting objects
		if (skirtingTypeCheck != null) {
			skirtingTypeCheck.skirting.HighlightObjects(true);
		}
	}

	/// <summary>
	/// Depth-first walk: a node that matches the tag and the type rule is added and its children
	/// are skipped; any other node passes the search on to its children.
	/// </summary>
	private void RecursiveFind(GameObject obj, ApplyType type, GameObject selObj)
	{
		CameraController cam = CameraController.self;

		if (obj.CompareTag(tag)) {
			if (type == ApplyType.APRON ||
				type == ApplyType.CORNICE ||
				type == ApplyType.DOOR_ARCH || 
				type == ApplyType.SILL || 
				type == ApplyType.SKIRTING || 
				type == ApplyType.WINDOW_ARCH) {
				SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>();
				if (skirtingObj != null &&
				    cam.ConvertToApplyType(skirtingObj.skirting.type) == type) {
					if (!similarObjects.Contains(obj)) {
						similarObjects.Add(obj);
					}
					return;
				}
			} else if (type == ApplyType.BENCH_TOP || type == ApplyType.BENCH_FRONT) {
				if (CameraController.GetKitchenBench(obj) != null) {
					if (!similarObjects.Contains(obj)) {
						similarObjects.Add(obj);
					}
					return;
				}
			}  else if (ApplyData.IsStairRelated(type)) {
				if (CameraController.GetStairs(obj) != null) {
					if (!similarObjects.Contains(obj)) {
						similarObjects.Add(obj);
					}
					return;
				}
			} else if (type == ApplyType.MATERIAL
				||type == ApplyType.WALL_HEIGHT|| type == ApplyType.DOOR) {
				// The camera's mApplyTo decides here, not the local applyTo; a door outside
				// cam._selectedRoom falls through to its children.
				if (tag.Equals("Door") && cam.mApplyTo == ApplyTo.ROOM) {
					Door tmpDoor = obj.GetComponent<Door>();
					ArchRoom tmpRoom = cam._selectedRoom;
					if (tmpDoor != null && tmpRoom != null && tmpRoom.IsDoorInRoom(tmpDoor)) {
						if (!similarObjects.Contains(obj)) {
							similarObjects.Add(obj);
						}
						return;
					}
				} else if (tag.Equals("WallSide")) {
					WallSide ws1 = target.GetComponent<WallSide>();
					WallSide ws2 = obj.GetComponent<WallSide>();
					// WallSides match when their interior flags agree and, in ROOM mode, when both
					// belong to the same room.
					if (ws1 != null && ws2 != null && ws1.IsInterior() == ws2.IsInterior()
						&& (cam.mApplyTo != ApplyTo.ROOM || ws1.room == ws2.room)) {
						if (!similarObjects.Contains(obj)) {
							similarObjects.Add(obj);
						}
						return;
					}
				} else {
					if (tag.Equals("Floor")) {
						ArchRoom r = obj.GetComponent<ArchRoom>();
						// Floors with no ArchRoom or a non-interior room are rejected, and their
						// children are not searched.
						if (r == null || !r.isInterior) {
							return;
						}
					}

					if (tag.Equals("Swapped")) {
						ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
						// Swapped objects count only if they are the same type as the object the
						// search started from.
						if (objInfo != null && !objInfo.IsSameType(selObj, true)) {
							return;
						}
					}
					
					if (!similarObjects.Contains(obj)) {
						similarObjects.Add(obj);
					}
					return;
				}
			} else {
				if (target.CompareTag("Wall") && type == ApplyType.WALL_HEIGHT) {
					if (!similarObjects.Contains(obj)) {
						similarObjects.Add(obj);
					}
					return;
				}
			}
		}

		// Reached when the tag differs or the type rule rejected this node.
		foreach (Transform child in obj.transform) {
			RecursiveFind(child.gameObject, type, selObj);
		}
	}
}
