using System.Collections.Generic;
using UnityEngine;

public partial class CameraController : MonoBehaviour, IMoveArrowPressed
{
	/// <summary>
	/// Copies storey or currentStorey with walls, doors, windows, etc. 
	/// </summary>
	/// <remarks> the hidden rooms are shown and their floor and ceilings are updated if they are not part of roomsToNotCopy. </remarks>
	public Storey CopyStorey(string storeyName, Storey storey, bool copyInteriorWalls = true, bool copyDoors = true, bool copyWindows = true, List<ArchRoom> roomsToNotCopy = null)
	{
		if (storey == null)
		{
			storey = currentStorey;
		}

		//reset their 2D positions to avoid problems while copying objects:
		ResetStorey2DPosition();

		if (roomsToNotCopy != null && roomsToNotCopy.Count == 0)
		{
			roomsToNotCopy = null;
		}

		//show hidden ceilings/floors before copying them:
		ArchRoom room = null;
		while ((room = storey.ForEachInteriorRoom(room)) != null)
		{
			if (roomsToNotCopy != null && roomsToNotCopy.Contains(room))
			{
				continue;
			}

			if (room.IsFloorHidden())
			{
				room.ShowFloor(true);
			}
			if (room.IsCeilingHidden())
			{
				room.ShowCeiling(true);
			}
		}

		//copy the whole storey:
		ApexFormat saver = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
		saver.exclusionFlags = (int)ApexBuilderItem.ThumbnailGenerator;
		if (!copyDoors)
		{
			Utils.SetBits(ref saver.exclusionFlags, (int)ApexBuilderItem.Door);
		}
		if (!copyWindows)
		{
			Utils.SetBits(ref saver.exclusionFlags, (int)ApexBuilderItem.Window);
		}
		Utils.SetBits(ref saver.exclusionFlags, (int)ApexBuilderItem.ArchWayInformation);

		if (!saver.StartSave())
		{
			return null;
		}
		if (!saver.WriteObject(storey.gameObject, (short)ApexBuilderItem.Storey))
		{
			saver.Close();
			return null;
		}
		var archData = saver.Close();

		//get the data of Storey and built it with Apply.Read:
		if (!saver.StartLoad(ref archData, "Copying storey"))
		{
			return null;
		}
		saver.Read(ReadType.Paste);
		Storey newStorey = Storey.highest;
		newStorey.ChangeName(storeyName, false);
		newStorey.UnlockAllWallSides();

		//find doors and windows and delete it as well:
		for (Wall wall = newStorey.firstWall; wall != null; wall = wall.nextWall)
		{
			for (int i = wall.openings.Count - 1; i >= 0; i--)
			{
				Opening opening = wall.openings[i];
				if (!copyDoors && opening.isDoor)
				{
					opening.Delete(false);
					continue;
				}
				if (!copyWindows && opening.isWindow)
				{
					opening.Delete(false);
					continue;
				}
			}
		}

		//find interior walls and delete it:
		List<Wall> wallsToDelete = new List<Wall>();
		if (roomsToNotCopy != null || !copyInteriorWalls)
		{
			Wall.UpdateAllFromWallVecs(false); //because we need to be sure about whether it has outdoor side or not
		}

		if (roomsToNotCopy != null)
		{
			//first point to the objects in new storey:
			for (int i = roomsToNotCopy.Count - 1; i >= 0; i--)
			{
				room = roomsToNotCopy[i];
				ArchRoom newRoom = null;
				if (saver.idMap.TryGetValue(Multiplayer.GetNetId(room.gameObject), out int netId1))
				{
					var newRoomObj = Multiplayer.Find(netId1);
					if (newRoomObj != null)
					{
						newRoom = newRoomObj.GetComponent<ArchRoom>();
					}
				}

				if (newRoom != null)
				{
					roomsToNotCopy[i] = newRoom;
				}
				else
				{
					roomsToNotCopy.RemoveAt(i);
				}
			}

			//find all rooms and compare with new storey, if found, delete...
			for (int i = 0; i < roomsToNotCopy.Count; i++)
			{
				room = roomsToNotCopy[i];
				WallVec wallvec = null;
				while ((wallvec = room.ForEachWallVec(wallvec)) != null)
				{
					ArchRoom apparentRoom = wallvec.otherWay.apparentRoom;
					if (apparentRoom.isInterior && !roomsToNotCopy.Contains(apparentRoom))
					{
						continue;
					}
					if (!wallsToDelete.Contains(wallvec.wall))
					{
						wallsToDelete.Add(wallvec.wall);
					}
				}
			}
		}

		//find interior walls and delete it:
		if (!copyInteriorWalls)
		{
			for (Wall wall = newStorey.firstWall; wall != null; wall = wall.nextWall)
			{
				if (wall.HasOutdoorSide())
				{
					continue;
				}
				if (wallsToDelete.Contains(wall))
				{
					continue;
				}
				wallsToDelete.Add(wall);
			}
		}

		for (int i = 0; i < wallsToDelete.Count; i++)
		{
			Wall.DeleteWall(wallsToDelete[i], true, false);
		}

		saver.Close();

		return newStorey;
	}

	//find storey by name:
	public Storey GetStorey(string storeyName)
	{
		for (Storey storey = Storey.highest; storey != null; storey = storey.nextBelow)
		{
			if (storey.name.Equals(storeyName))
			{
				return storey;
			}
		}
		return null;
	}

	/// <summary>
	/// Determines whether the specified Storey is only one existing.
	/// </summary>
	/// <param name="storey">The Storey.</param>
	/// <returns>
	/// <c>true</c> if the specified Storey is only one existing; otherwise, <c>false</c>.
	/// </returns>
	public bool IsOnlyStorey(Storey storey)
	{
		return (storey.nextAbove == null && storey.nextBelow == null);
	}

	/// <summary>
	/// Added storey above currentStorey.
	/// </summary>
	/// <remarks> It will not change the currentStorey. </remarks>
	/// <param name="storeyName">the new storey name.</param>
	public Storey AddStorey(string storeyName)
	{
		var newStorey = Storey.AddStorey(storeyName, -1);
		ResetStorey2DPosition();
		return newStorey;
	}

	/// <summary>
	/// Deletes storey along with all its contents.
	/// </summary>
	/// <param name="storey">the storey.</param>
	public void DeleteStorey(Storey storey, bool undoable = true)
	{
		if (storey != null)
		{
			storey.OnDelete(undoable);
			UnityEngine.Object.DestroyImmediate(storey.transform.gameObject);
			Utils.UnloadUnusedAssets();

			ResetStorey2DPosition(); //reset their 2D positions to avoid problems in minimap
		}
	}

	//force to update the 2D position of all storeys:
	//needed for minimap in both when storey added and deleted because they are used to load or undo
	private void ResetStorey2DPosition()
	{
		Storey storey = Storey.lowest;
		while (storey != null)
		{
			storey.ResetStorey2DPosition();
			storey = storey.nextAbove;
		}
	}

	public void EnableSkirting(ApplyData data, Skirting skirting, bool enable)
	{
		var applyTo = mApplyTo;
		switch (applyTo)
		{
			case ApplyTo.SINGLE:
				skirting.EnableSkirting(enable);
				break;

			case ApplyTo.ROOM:
				var room = skirting.GetRoom();
				if (room != null)
				{
					WallSide firstWallSide = null;
					Skirting nextSkirting = null;
					while ((nextSkirting = room.ForEachSkirting(nextSkirting, skirting.type, ref firstWallSide)) != null)
					{
						nextSkirting.EnableSkirting(enable);
					}
				}
				break;

			case ApplyTo.STOREY:
				{
					if (data.IsArchitrave())
					{
						EmptyOpening[] holes = skirting.GetWallSide().GetStorey().GetComponentsInChildren<EmptyOpening>(true);
						switch (data.type)
						{
							case ApplyType.DOOR_ARCH:
								for (int i = 0, iend = holes.Length; i < iend; i++)
								{
									EmptyOpening eo = holes[i];
									if (eo.isDoorOpening)
									{
										eo.opening.EnableAllArchs(enable);
									}
								}
								break;

							default:
								for (int i = 0, iend = holes.Length; i < iend; i++)
								{
									EmptyOpening eo = holes[i];
									if (eo.isWindowOpening)
									{
										Opening opening = eo.opening;
										switch (data.type)
										{
											case ApplyType.WINDOW_ARCH:
												opening.EnableAllArchs(enable);
												break;

											case ApplyType.SILL:
												opening.EnableAllSills(enable);
												break;

											case ApplyType.APRON:
												opening.EnableAllAprons(enable);
												break;
										}
									}
								}
								break;
						}
					}
					else if (data.IsSkirtOrCornice())
					{
						bool isCornice = data.type == ApplyType.CORNICE;

						var wallSides = skirting.GetWallSide().GetStorey().GetComponentsInChildren<WallSide>(true);
						for (int i = 0; i < wallSides.Length; i++)
						{
							WallSide ws = wallSides[i];
							(isCornice ? ws.cornice : ws.skirting).EnableSkirting(enable);
						}
					}
				}
				break;

			case ApplyTo.BUILDING:
				{
					if (data.IsArchitrave())
					{
						EmptyOpening[] holes = building.GetComponentsInChildren<EmptyOpening>(true);
						switch (data.type)
						{
							case ApplyType.DOOR_ARCH:
								for (int i = 0, iend = holes.Length; i < iend; i++)
								{
									EmptyOpening eo = holes[i];
									if (eo.isDoorOpening)
									{
										eo.opening.EnableAllArchs(enable);
									}
								}
								break;

							default:
								for (int i = 0, iend = holes.Length; i < iend; i++)
								{
									EmptyOpening eo = holes[i];
									if (eo.isWindowOpening)
									{
										Opening opening = eo.opening;
										switch (data.type)
										{
											case ApplyType.WINDOW_ARCH:
												opening.EnableAllArchs(enable);
												break;

											case ApplyType.SILL:
												opening.EnableAllSills(enable);
												break;

											case ApplyType.APRON:
												opening.EnableAllAprons(enable);
												break;
										}
									}
								}
								break;
						}
					}
					else if (data.IsSkirtOrCornice())
					{
						var wallSides = building.GetComponentsInChildren<WallSide>(true);
						bool isCornice = data.type == ApplyType.CORNICE;
						for (int i = 0; i < wallSides.Length; i++)
						{
							WallSide ws = wallSides[i];
							(isCornice ? ws.cornice : ws.skirting).EnableSkirting(enable);
						}
					}
				}
				break;
		}
	}

	/// <summary>
	/// Applys to wall height.
	/// </summary>
	/// <param name="applyTo">Apply to.</param>
	/// <param name="selectedWall">Selected wall.</param>
	/// <param name="height">Height.</param>
	public void ApplyToWallHeight(ApplyTo applyTo, Wall selectedWall, float height)
	{
		FindSimilarGameobject similarObject = new FindSimilarGameobject();
		if (applyTo == ApplyTo.SINGLE)
		{
			SetApplyTo(ApplyTo.SINGLE);
			prevApplyTo = ApplyTo.UNDEFINED;
		}
		foreach (GameObject obj in similarObject.Find(applyTo, selectedWall.gameObject))
		{
			WallSide wallSide = obj.GetComponent<WallSide>();
			if (wallSide != null)
			{
				wallSide.wall.SetInternalHeight(height, true);
			}
			else
			{
				obj.GetComponent<Wall>().SetInternalHeight(height, true);
			}
		}
	}

	/// <summary>
	/// Applys to start height for every selected wall.
	/// </summary>
	/// <param name="applyTo">Apply to.</param>
	/// <param name="selectedWall">Selected wall.</param>
	/// <param name="height">Height.</param>
	public void ApplyToStartHeight(ApplyTo applyTo, Wall selectedWall, float height)
	{
		FindSimilarGameobject similarObject = new FindSimilarGameobject();
		foreach (GameObject obj in similarObject.Find(applyTo, selectedWall != null ? selectedWall.gameObject : null))
		{
			obj.GetComponent<Wall>().SetStartHeight(height, true);
		}
	}

	/// <summary>
	/// Applys to end height for every selected wall.
	/// </summary>
	/// <param name="applyTo">Apply to.</param>
	/// <param name="selectedWall">Selected wall.</param>
	/// <param name="height">Height.</param>
	public void ApplyToEndHeight(ApplyTo applyTo, Wall selectedWall, float height)
	{
		FindSimilarGameobject similarObject = new FindSimilarGameobject();
		foreach (GameObject obj in similarObject.Find(applyTo, selectedWall != null ? selectedWall.gameObject : null))
		{
			obj.GetComponent<Wall>().SetEndHeight(height, true);
		}
	}

	public object GetSelectedObjectSpecific(ApplyData data, GameObject obj = null)
	{
		return GetSelectedObjectSpecific(data.type, obj);
	}

	/// <summary>
	/// Gets the specific selected object selected for applying advanced options (apply to etc) 
	/// and querying material, id, etc.
	/// </summary>
	/// <returns>The material object selected.</returns>
	/// <param name="obj"> if null, select this.obj to apply on. </param>
	public object GetSelectedObjectSpecific(ApplyType applyType, GameObject obj = null)
	{
		//if no object passed, get currently selected object:
		if (obj == null)
		{
			obj = selectedObj;
		}
		if (obj == null)
		{
			return null;
		}

		//no need to change to selectedObj to the parent stuffs:
		if (ApplyData.ApplyTypeHas(applyType, ApplyType.DOOR))
		{
			Door door = obj.GetComponent<Door>();
			if (door != null)
			{
				return door;
			}
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.VARIANT))
		{
			ObjectInfo objInfo = obj.GetComponent<ObjectInfo>();
			if (objInfo != null)
			{
				return objInfo;
			}
		}

		//from skirting to rim:
		if (ApplyData.IsSkirtingObjRelated(applyType))
		{
			SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>();
			if (skirtingObj != null)
			{
				return skirtingObj.skirting;
			}
			if (ApplyData.ApplyTypeHas(applyType, ApplyType.CORNICE))
			{
				//cornice handler:
				WallSide wallSide = obj.GetComponent<WallSide>();
				if (wallSide != null)
				{
					return wallSide.cornice;
				}
			}
			if (ApplyData.ApplyTypeHas(applyType, ApplyType.SKIRTING))
			{
				WallSide wallSide = obj.GetComponent<WallSide>();
				if (wallSide != null)
				{
					return wallSide.skirting;
				}
			}

			//siil, apron, arch handler:
			Opening opening = null;
			Door door = obj.GetComponent<Door>();
			if (door != null)
			{
				opening = door.opening;
			}
			else
			{
				var window = obj.GetComponent<Window>();
				opening = window.opening;
			}
			if (opening != null)
			{
				return opening.GetSkirtingOfRoom((ApplyType)Utils.ClearBits((int)applyType, (int)ApplyType.ARCH), currentRoom);
			}
		}

		if (ApplyData.IsKitchenBenchRelated(applyType))
		{
			KitchenBench bench = GetKitchenBench(obj);
			if (bench != null)
			{
				return bench;
			}
		}

		if (ApplyData.IsStairRelated(applyType))
		{
			var stairs = GetStairs(obj);
			if (stairs != null)
			{
				return stairs;
			}
		}

		return obj;
	}

	public Material GetSelectedObjectMaterialSpecific(ApplyData data, object specificObj = null)
	{
		return GetSelectedObjectMaterialSpecific(data.type, specificObj);
	}

	/// <summary>
	/// Gets the material of the specific selected object 
	/// with their given type for getting the color, name, thumbnail and option list in selection menu etc. from.
	/// </summary>
	/// <returns>The material of the specific object selected.</returns>
	/// <param name="specificObj"> the skirting material for skirting object or object material for other type of selection, if null, select from current selected object. </param>
	public Material GetSelectedObjectMaterialSpecific(ApplyType applyType, object specificObj = null)
	{
		if (specificObj == null)
		{
			specificObj = GetSelectedObjectSpecific(applyType);
		}
		if (specificObj == null)
		{
			return null;
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.DOOR)) //don't compare with ==
		{
			return (specificObj as Door).GetMaterial();
		}
		if (ApplyData.IsSkirtingObjRelated(applyType))
		{
			return (specificObj as Skirting).GetMaterial();
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.BENCH_TOP))
		{
			KitchenBench bench = specificObj as KitchenBench;
			if (bench == null)
			{
				return null;
			}
			return bench.GetMaterialRef(KitchenBench.MaterialIndex.Top).GetMaterial();
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.BENCH_FRONT))
		{
			KitchenBench bench = specificObj as KitchenBench;
			if (bench == null)
			{
				return null;
			}
			return bench.GetMaterialRef(KitchenBench.MaterialIndex.Side).GetMaterial();
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_STEP))
		{
			Stairs stairs = specificObj as Stairs;
			if (stairs == null)
			{
				return null;
			}
			return stairs.GetMaterialRef(Stairs.MaterialIndex.Step).GetMaterial();
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_RISER))
		{
			Stairs stairs = specificObj as Stairs;
			if (stairs == null)
			{
				return null;
			}
			return stairs.GetMaterialRef(Stairs.MaterialIndex.Riser).GetMaterial();
		}

		if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_SUPPORT))
		{
			Stairs stairs = specificObj as Stairs;
			if (stairs == null)
			{
				return null;
			}
			return stairs.GetMaterialRef(Stairs.MaterialIndex.Support).GetMaterial();
		}
		GameObject obj = specificObj as GameObject;
		if (obj == null)
		{
			return null;
		}

		if (obj.CompareTag("Floor"))
		{
			//in the case of floor, select its ArchRoom's floor instead of whole object:
			ArchRoom room = obj.GetComponent<ArchRoom>();
			if (room != null)
			{
				obj = room.floorObj; //apply to real floor mesh
			}
		}

		return Utils.GetObjectMaterial(obj);
	}

	public string GetSelectedObjectID(ApplyData data, object specificObj = null)
	{
		if (specificObj == null)
		{
			specificObj = GetSelectedObjectSpecific(data);
		}

		if (specificObj == null)
		{
			return null;
		}

		if (data.IsMaterialRelated())
		{
			return GetSelectedObjectMaterialSpecific(data, specificObj).name.Replace(" (Instance)", "");
		}
		else if (data.HasAny(ApplyType.VARIANT))
		{
			return (specificObj as ObjectInfo).currentVariant.ToString();
		}
		else if (data.HasAny(ApplyType.DOOR))
		{
			return (specificObj as Door).geomPrefabPath;
		}
		else if (data.IsSkirtingObjRelated())
		{
			return (specificObj as Skirting).profileAssetPath;
		}
		else if (data.HasAny(ApplyType.BENCH_TOP))
		{
			KitchenBench bench = specificObj as KitchenBench;
			if (bench == null)
			{
				return null;
			}
			return bench.edgeShape.profileAssetPath;
		}
		else if (data.HasAny(ApplyType.BENCH_FRONT))
		{
			return null;
		}
		else if (data.HasAny(ApplyType.STAIR_SUPPORT_TYPE))
		{
			return (specificObj as Stairs).supportType.ToString();
		}
		else if (data.HasAny(ApplyType.STAIR_BENEATH_TYPE))
		{
			return (specificObj as Stairs).underType.ToString();
		}
		else if (data.HasAny(ApplyType.STAIR_RISER_PRESENCE))
		{
			return (specificObj as Stairs).hasRisers.ToString();
		}
		else if (data.HasAny(ApplyType.STAIR_REVERSE))
		{
			return "Reverse";
		}
		else if (data.HasAny(ApplyType.STAIR_WINDER_STYLE))
		{
			return (specificObj as Stairs).curve.modifier.ToString();
		}
		return null;
	}

	public static GameObject GetMaterialObject(GameObject obj, ApplyType applyType)
	{
		Stairs stairs = GetStairs(obj);
		if (stairs != null)
		{
			Stairs.MaterialIndex index = Stairs.MaterialIndex.Step;
			if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_STEP))
			{
				index = Stairs.MaterialIndex.Step;
			}
			else if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_RISER))
			{
				index = Stairs.MaterialIndex.Riser;
			}
			else if (ApplyData.ApplyTypeHas(applyType, ApplyType.STAIR_SUPPORT))
			{
				index = Stairs.MaterialIndex.Support;
			}
			return stairs.GetObject(index);
		}

		KitchenBench bench = GetKitchenBench(obj);
		if (bench != null)
		{
			KitchenBench.MaterialIndex index = KitchenBench.MaterialIndex.Top;
			if (ApplyData.ApplyTypeHas(applyType, ApplyType.BENCH_TOP))
			{
				index = KitchenBench.MaterialIndex.Top;
			}
			else if (ApplyData.ApplyTypeHas(applyType, ApplyType.BENCH_FRONT))
			{
				index = KitchenBench.MaterialIndex.Side;
			}
			return bench.GetObject(index);
		}

		//non advanced objects:
		Column column = GetColumn(obj);
		if (column != null)
		{
			Column.MaterialIndex index = Column.MaterialIndex.Main;
			return column.GetObject(index);
		}
		Beam beam = GetBeam(obj);
		if (beam != null)
		{
			Beam.MaterialIndex index = Beam.MaterialIndex.Main;
			return beam.GetObject(index);
		}

		return obj;
	}

	/// <summary>
	/// Gets the material reference of the object.
	/// </summary>
	public static MaterialReference GetMaterialReference(GameObject obj, ApplyType applyType = ApplyType.NONE)
	{
		if (obj == null)
		{
			return null;
		}

		string tag = obj.tag;
		//objects with parent which has ArchRoom components (floor, ceilings):
		if (tag == "WallSide")
		{
			WallSide ws = obj.GetComponent<WallSide>();
			if (ws == null)
			{
				return null;
			}

			WallVec wv = ws.GetWallVec();
			if (wv == null)
			{
				return null;
			}
			if (!ws.isCap)
			{
				return wv.GetMaterialRef(WallVec.MaterialIndex.WallSide);
			}

			if (wv.wallSide != null) //wallside should not be null here if cap is present
			{
				if (ws == wv.wallSide.prevInRoom)
				{
					return wv.GetMaterialRef(WallVec.MaterialIndex.StartCap);
				}
				return wv.GetMaterialRef(WallVec.MaterialIndex.EndCap);
			}
		}

		else if (tag == "Wall")
		{
			Wall wall = obj.GetComponent<Wall>();
			if (wall == null)
			{
				return null;
			}
			return wall.GetMaterialRef(Wall.MaterialIndex.WallTop);
		}

		else if (tag == "FloorMesh" || tag == "Ceiling" || tag == "Floor")
		{
			ArchRoom room = obj.transform.parent.GetComponent<ArchRoom>();
			if (room == null)
			{
				room = obj.transform.GetComponent<ArchRoom>(); //maybe attached to root object (hole)
			}
			if (room == null)
			{
				return null;
			}

			ArchRoom.MaterialIndex index = ArchRoom.MaterialIndex.Ceiling;
			if (tag == "FloorMesh" || tag == "Floor")
			{
				index = ArchRoom.MaterialIndex.Floor;
			}

			return room.GetMaterialRef(index);
		}
		else if (tag == "Door")
		{
			obj = GetMainObject(obj);
			Door door = obj.GetComponent<Door>();
			if (door == null || door.opening == null)
			{
				return null;
			}
			return door.opening.GetMaterialRef(Opening.MaterialIndex.Panel);
		}
		else if (tag == "WallRim")
		{
			EmptyOpening hole = obj.transform.parent.GetComponent<EmptyOpening>();
			if (hole == null || hole.opening == null)
			{
				return null;
			}
			return hole.opening.GetMaterialRef(Opening.MaterialIndex.WallRim);
		}
		else if (tag == "Hole")
		{
			HoleObject hole = obj.GetComponent<HoleObject>();
			if (hole == null)
			{
				return null;
			}
			return hole.GetMaterialRef(HoleObject.MaterialIndex.Rim);
		}

		Stairs stairs = GetStairs(obj);
		if (stairs != null)
		{
			obj = GetMaterialObject(obj, applyType);
			return stairs.GetMaterialRef(stairs.GetMaterialIndex(obj));
		}

		KitchenBench bench = GetKitchenBench(obj);
		if (bench != null)
		{
			obj = GetMaterialObject(obj, applyType);
			return bench.GetMaterialRef(bench.GetMaterialIndex(obj));
		}

		//non advanced objects:
		Column column = GetColumn(obj);
		if (column != null)
		{
			obj = GetMaterialObject(obj, applyType);
			return column.GetMaterialRef(column.GetMaterialIndex(obj));
		}
		Beam beam = GetBeam(obj);
		if (beam != null)
		{
			obj = GetMaterialObject(obj, applyType);
			return beam.GetMaterialRef(beam.GetMaterialIndex(obj));
		}

		//objects without parent which has ArchRoom component (skirtings, borders):
		SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>(); //skirting
		if (skirtingObj != null && skirtingObj.skirting != null)
		{
			return skirtingObj.skirting.GetMaterialRef();
		}
		return null;
	}

	/// <summary>
	/// Returns copied material of object.
	/// </summary>
	/// <remarks>Its useful when we need to preserve matRef while applying material globally.</remarks>
	public static MaterialReference CopyMaterialReference(GameObject obj, ApplyType applyType = ApplyType.NONE)
	{
		MaterialReference currentMatRef = GetMaterialReference(obj, applyType);
		if (currentMatRef == null)
		{
			return null;
		}

		var copiedRef = new MaterialReference();
		copiedRef.Set(currentMatRef);

		return copiedRef;
	}

	public void ChangeColorOfSelectedObject(Color color)
	{
		Debug.Log("ChangeSelectedObjMaterialRefColor called");

		GameObject objectToColor = selectedObj;
		if (objectToColor == null)
		{
			return;
		}

		//get the material ref:
		SelectElementApplyToViewHandler viewHandler = SelectionMenuManager.Instance.currentViewHandler as SelectElementApplyToViewHandler;
		ApplyType applyType = ApplyType.NONE;
		if (viewHandler != null)
		{
			applyType = viewHandler.mcApplyType;
			if (applyType == ApplyType.NONE)
			{
				applyType = viewHandler.sc1ApplyType;
			}
		}

		if (!UndoAction.delayClosingUndo)
		{
			UndoAction.StartLongAction();
		}

		var matRef = CopyMaterialReference(objectToColor, applyType);
		if (matRef == null)
		{
			return;
		}

		matRef.color = color;
		matRef.UpdateReference();

		ApplyData data = new ApplyData(matRef.GetMaterial(), applyType);
		latestColorSelected = color;
		data.useLatestColor = true;
		ApplyMaterial(data, objectToColor);

		//remove highlight from Skirting Obj:
		if (objectToColor.GetComponent<SkirtingObj>() != null)
		{
			highlighter.RemoveHighlight(objectToColor);
		}
	}

	/// <summary>
	/// Changes the color of selected object's component.
	/// </summary>
	/// <remarks> If matRef == null then find color ref and paste with that color </remarks>
	public static void ApplyMaterialReference(GameObject obj, MaterialReference matRef = null, ApplyType applyType = ApplyType.NONE)
	{
		if (matRef == null)
		{
			matRef = GetMaterialReference(obj);
		}
		if (matRef != null)
		{
			SkirtingObj skirtingObj = obj.GetComponent<SkirtingObj>(); //skirting material
			if (skirtingObj != null && skirtingObj.skirting != null)
			{
				skirtingObj.skirting.SetMaterial(matRef);
				return;
			}

			//change door color:
			if (obj.CompareTag("Door"))
			{
				obj = GetMainObject(obj); //because the selected obj can be door leaf which is inside Main Object of type door
				Door door = obj.GetComponent<Door>();
				if (door != null)
				{
					door.ApplyMaterial(matRef);
					return;
				}
			}
			else
			{
				obj = GetMaterialObject(obj, applyType);
				matRef.ApplyMaterial(obj);
			}
		}
	}

	public static void CopyMaterial(GameObject fromObj, GameObject toObj)
	{
		var fromMatRef = GetMaterialReference(fromObj);
		var toMatRef = GetMaterialReference(toObj);

		if (fromMatRef != null && toMatRef != null)
		{
			SkirtingObj skirtingObj = toObj.GetComponent<SkirtingObj>(); //skirting material
			if (skirtingObj != null && skirtingObj.skirting != null)
			{
				skirtingObj.skirting.SetMaterial(fromMatRef);
				return;
			}

			toMatRef.Set(fromMatRef, toObj);
			return;
		}

		//else we have to manually copy the material props:
		var fromMat = Utils.GetObjectMaterial(fromObj);
		var toMat = Utils.GetObjectMaterial(toObj);
		if (fromMat != null && toMat != null && toMat != fromMat)
		{
			toMat.CopyPropertiesFromMaterial(fromMat);
		}
	}

	public static void CopyMaterials(GameObject fromObj, List<GameObject> toObjects)
	{
		for (int i = 0; i < toObjects.Count; i++)
		{
			CopyMaterial(fromObj, toObjects[i]);
		}
	}
}
