/*
 * Keeps the live list of area groups, the layers that group them, and two maps that turn a group's
 * position in that list into a numeric ID and back. While loading, callers queue target-to-ID
 * assignments with the Request methods. OnLateUpdate then applies the queues: each target mesh is
 * added to the groups with those IDs, regenerated, and every queue is cleared. Reset rebuilds the
 * groups from AreaPortalData.areaTypes and the layers from the user preference layer types, then
 * recomputes standardArea. The controller also owns lazily made meshes for floating bays, stair
 * holes and unusable room space, all parented under one shared holder object that
 * DontDestroyOnLoad keeps across scene loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Walkthrough2D.AreaModule
{
    public sealed class AreaGroupController
    {
        /// <summary>
        /// The ten pending dictionaries gathered in the constructor so HasAnyPendingItem and
        /// ClearAllPendingItems can walk them as one; a pending dictionary left out of this array
        /// is never cleared after being applied.
        /// </summary>
        IDictionary[] pendingItems;

        public object sideBarLastSelection;
        public string previewLayerName;

        /// <summary>
        /// Resolves to MainSystem.areaGroups rather than to the object it is read from, so code
        /// calling through instance acts on that registered controller.
        /// </summary>
        public static AreaGroupController instance
        {
            get { return MainSystem.areaGroups; }
        }

        /// <summary>
        /// Static, so every controller shares one holder. The Unity null check in contentTransform
        /// also treats a destroyed holder as missing and makes a new one.
        /// </summary>
        public static Transform _areaMeshHolder;
        public Transform contentTransform
        {
            get
            {
                if (_areaMeshHolder == null)
                {
                    // Created on first access at the world origin with no rotation, so meshes
                    // parented here keep their world coordinates.
                    GameObject obj = new GameObject("AreaMeshHolder");
                    obj.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                    GameObject.DontDestroyOnLoad(obj);

                    _areaMeshHolder = obj.transform;
                }
                return _areaMeshHolder;
            }
        }

        /// <summary>
        /// Built with a null preference. Reset puts every group made from an area type into it and
        /// adds it to layers only when no preference layer exists or it still holds groups.
        /// </summary>
        public LayerGroup defaultLayer = new LayerGroup(null);

        StandardArea standardArea_;
        public StandardArea standardArea
        {
            get { return standardArea_; }
            private set { standardArea_ = value; }
        }
        
        RecentUpdatedArea recentUpdatedArea;

        /// <summary>
        /// saveIDs and loadIDs mirror each other and are rebuilt by RefreshIDs from list positions.
        /// With groups [A, B, C] the IDs are 0, 1 and 2; deleting B renumbers C to 1, so an ID is
        /// only valid against the current list.
        /// </summary>
        Dictionary<AreaGroup, int> saveIDs = new Dictionary<AreaGroup, int>();
        Dictionary<int, AreaGroup> loadIDs = new Dictionary<int, AreaGroup>();


        /// <summary>
        /// Each queue maps a target to group IDs. A repeated request for the same key replaces the
        /// earlier IDs because the indexer is used, not Add.
        /// </summary>
        Dictionary<ArchRoom, int[]> pendingCeiling = new Dictionary<ArchRoom, int[]>();
        Dictionary<ArchRoom, int[]> pendingUnusable = new Dictionary<ArchRoom, int[]>();
        Dictionary<AreaMesh, int[]> pendingFloor = new Dictionary<AreaMesh, int[]>();
        Dictionary<WallVec, int[]> pendingWallVec = new Dictionary<WallVec, int[]>();
        Dictionary<Stairs, int[]> pendingStairs = new Dictionary<Stairs, int[]>();
        Dictionary<Stairs, int[]> pendingHoles = new Dictionary<Stairs, int[]>();
        Dictionary<Column, int[]> pendingColumn = new Dictionary<Column, int[]>();
        Dictionary<OpeningSide, int[]> pendingOpeningSide = new Dictionary<OpeningSide, int[]>();
        Dictionary<OpeningSide, int[]> pendingPlasterSide = new Dictionary<OpeningSide, int[]>();
        Dictionary<Opening, int[]> pendingFloatBaySide = new Dictionary<Opening, int[]>();

        /// <summary>
        /// One mesh per key, made by the GetOrAdd methods and destroyed by the matching Remove
        /// methods.
        /// </summary>
        Dictionary<Opening, AreaMesh> floatingBay = new Dictionary<Opening, AreaMesh>();
        Dictionary<Stairs, AreaMesh> downStairHole = new Dictionary<Stairs, AreaMesh>();
        Dictionary<ArchRoom, AreaMesh> unusableRoomsSpace = new Dictionary<ArchRoom, AreaMesh>();

        public AreaGroupController(RecentUpdatedArea highlightUpdated)
        {
            this.recentUpdatedArea = highlightUpdated;
            // The order here only affects clearing; ApplyPendingRecordRequest applies the queues
            // in its own fixed order.
            pendingItems = new IDictionary[]
            {
                pendingFloor,
                pendingCeiling,
                pendingWallVec,
                pendingColumn,
                pendingStairs,
                pendingOpeningSide,
                pendingHoles,
                pendingFloatBaySide,
                pendingUnusable,
                pendingPlasterSide,
            };
        }

        public LayerGroup[] GetLayerGroups()
        {
            return layers.ToArray();
        }

        public string[] GetAllGroupNames()
        {
            int c = 0;
            // Names come out in list order, the same order that assigns IDs.
            string[] allNames = new string[groups.Count];
            foreach (AreaGroup area in groups)
            {
                allNames[c] = area.areaName;
                c++;
            }
            return allNames;
        }

        public void DeleteOpeningElements()
        {
            foreach (Opening opening in SceneTrackers.GetAllOpenings())
            {
                MainSystem.sceneHandle.CleanupOpening(opening);
            }
        }

		public void DeleteAllGroups()
		{
			// Walks backwards because DeleteGroup removes each group from this list while the loop
			// runs.
			for (int i = groups.Count - 1; i >= 0; i--)
			{
				AreaGroupController.instance.DeleteGroup(groups[i]);
			}
		}

		/// <summary>
		/// Deletes the groups before clearing the lists so each group's meshes are removed first.
		/// If the user preference is missing, it returns after the default groups are made, leaving
		/// layers empty and standardArea unchanged.
		/// </summary>
		public void Reset()
        {
            DeleteAllGroups();
            recentUpdatedArea.OnResetScene();

            groups.Clear();
            saveIDs.Clear();
            loadIDs.Clear();
            layers.Clear(); 
            
            selected = null;

            defaultLayer.Clear();

            // A null areaTypes leaves no groups at all in the default layer.
            if (AreaPortalData.areaTypes !=  null)
            {
                foreach (AreaType areaType in AreaPortalData.areaTypes)
                {
                    AreaGroup group = CreateGroup(areaType);
                    defaultLayer.AddGroup(group);
                    group.AssignToLayer(defaultLayer);
                }
            }
            UserPreference userPref = MainSystem.userPrefs;
            if (userPref == null)
            {
                Utils.LogError("Reset with missing user preference");
                return;
            }

            foreach (LayerPref layerPref in userPref.layerTypes)
            {
                LayerGroup layer = new LayerGroup(layerPref);
                layers.Add(layer);

                // Preference names with no matching group are skipped without error.
                foreach (string areaName in layerPref.areaNames)
                {
                    AreaGroup areaGroup = FindGroup(areaName);
                    if (areaGroup != null)
                    {
                        layer.AddGroup(areaGroup);
                        areaGroup.AssignToLayer(layer);
                    }
                }
            }

            standardArea = StandardArea.GetStandardArea(groups);

            // Example: with two preference layers and every group claimed, the default layer stays
            // out of layers; with zero preference layers it is always added.
            if (layers.Count == 0 || defaultLayer.groups.Count > 0)
            {
                layers.Add(defaultLayer);
            }
        }

        public bool IsGroupActive(AreaGroup group)
        {
            return groups.Contains(group);
        }

        /// <summary>
        /// The first call for an opening creates and registers its mesh, and later calls return
        /// that same mesh.
        /// </summary>
        public AreaMesh GetOrAddFloatBay(Opening opening)
        {
            AreaMesh retMesh;
            if (!floatingBay.TryGetValue(opening, out retMesh))
            {
                GameObject go = new GameObject("FloatingBay-Area");
                retMesh = go.AddComponent<AreaMesh>().SetDependency(new FloatingbayMesh(){ opening = opening});
                go.transform.SetParent(contentTransform);
                floatingBay.Add(opening, retMesh);
            }
            return retMesh;
        }

        public bool RemoveFloatBay(Opening opening)
        {
            AreaMesh mesh;
            if (floatingBay.TryGetValue(opening, out mesh))
            {
                // Unity's Destroy takes effect later in the frame, but the dictionary entry is
                // removed right away.
                UnityEngine.Object.Destroy(mesh.gameObject);
                return floatingBay.Remove(opening);
            }
            return false;
        }

        public bool HasFloatBay(Opening opening)
        {
            return floatingBay.ContainsKey(opening);
        }

        public AreaMesh GetOrAddHole(Stairs hole)
        {
            AreaMesh retMesh;
            if(!downStairHole.TryGetValue(hole, out retMesh))
            {
                GameObject go = new GameObject("Stair-Hole");
                retMesh = go.AddComponent<AreaMesh>().SetDependency(new HoleAreaMesh() { stairs = hole });
                go.transform.SetParent(contentTransform);
                downStairHole.Add(hole, retMesh);
            }
            return retMesh;
        }

        public bool RemoveHole(Stairs stairs)
        {
            AreaMesh mesh;
            if(downStairHole.TryGetValue(stairs, out mesh))
            {
                if(mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh.gameObject);
                }
                return downStairHole.Remove(stairs);
            }
            return false;
        }

        public bool HasHole(Stairs stair)
        {
            return downStairHole.ContainsKey(stair);
        }
        
        /// <summary>
        /// A null room yields null and nothing is created. The game object is named after the room.
        /// </summary>
        public AreaMesh GetOrAddUnusableSpace(ArchRoom room)
        {
            if(room == null)
            {
                return null;
            }

            AreaMesh retMesh;
            if (!unusableRoomsSpace.TryGetValue(room, out retMesh))
            {
                GameObject go = new GameObject(room.name +"-UnusableSpace");
                retMesh = go.AddComponent<AreaMesh>().SetDependency(new UnusableRoomSpace() { archRoom = room });
                go.transform.SetParent(contentTransform);
                unusableRoomsSpace.Add(room, retMesh);
            }
            return retMesh;
        }

        public bool RemoveUnusableSpace(ArchRoom room)
        {
            AreaMesh mesh;
            if(unusableRoomsSpace.TryGetValue(room, out mesh))
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh.gameObject);
                }
                return unusableRoomsSpace.Remove(room);
            }
            return false;
        }

        public bool HasUnusableSpace(ArchRoom room)
        {
            return unusableRoomsSpace.ContainsKey(room);
        }

        List<AreaGroup> groups = new List<AreaGroup>();
        public List<AreaGroup> aliveGroups
        {
            get { return groups; }
        }

        List<LayerGroup> layers = new List<LayerGroup>();

        /// <summary>
        /// True as soon as one layer has a positive totalArea. With no layers, or all at zero, it
        /// is false.
        /// </summary>
        public bool hasActiveLayers
        {
            get
            {
                bool has = false;
                for (int i = 0; i < layers.Count; i++)
                {
                    has = (layers[i].totalArea > 0);
                    if(has)
                    {
                        break;
                    }
                }
                return has;
            }
        }

        /// <summary>
        /// A null name returns null. Otherwise it returns the first group in list order whose name
        /// passes StrSame.
        /// </summary>
        public AreaGroup FindGroup(string name)
        {
            if (name == null)
            {
                return null;
            }

            for (int i = 0; i < groups.Count; i++)
            {
                if (name.StrSame(groups[i].areaName))
                {
                    return groups[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Finds existing or creates a new group.
        /// </summary>
        public AreaGroup CreateGroup(string name)
        {
            // The key is the lowercased name, so a second request for "Kitchen" after "kitchen"
            // returns the existing group with its first name. Only a new group refreshes the IDs,
            // and it gets ID Count - 1.
            string newKey = GenerateKey(name);
            foreach (AreaGroup group in groups)
            {
                if (group.key == newKey)
                {
                    return group;
                }
            }

            AreaGroup g = new AreaGroup(name, newKey);
            groups.Add(g);
            RefreshIDs();
            return g;
        }

        /// <summary>
        /// areaType is assigned even when CreateGroup returned a group that already existed.
        /// </summary>
        public AreaGroup CreateGroup(AreaType areaType)
        {
            AreaGroup group = CreateGroup(areaType.areaName);
            group.areaType = areaType;
            return group;
        }

        /// <summary>
        /// The group keeps its list position, so its ID stays the same.
        /// </summary>
        public void RenameGroup(AreaGroup group, string newName)
        {
            string newKey = GenerateKey(newName);
            group.ChangeNameAndKey(newName, newKey);
        }

        /// <summary>
        /// A null name throws here, because ToLower is called on it.
        /// </summary>
        static string GenerateKey(string name)
        {
            return name.ToLower();
        }

        /// <summary>
        /// Steps run in this order: the meshes are removed, the group leaves the list, it is
        /// detached from its layer, and the IDs are rebuilt so later groups shift down by one. It
        /// always returns true.
        /// </summary>
        public bool DeleteGroup(AreaGroup group)
        {
            group.RemoveAllMesh();
            groups.Remove(group);
            group.AssignToLayer(null);
            RefreshIDs();

            return true;
        }

        void RefreshIDs()
        {
            loadIDs.Clear();
            saveIDs.Clear();

            int c = 0;
            foreach (AreaGroup group in groups)
            {
                saveIDs.Add(group, c);
                loadIDs.Add(c, group);
                c++;
            }
        }

        /// <summary>
        /// Returns -1 for a group not in the current list, for example after DeleteGroup.
        /// </summary>
        public int GetID(AreaGroup group)
        {
            int id;
            if (!saveIDs.TryGetValue(group, out id))
                return -1;
            return id;
        }

        public void SetRegionFilter(BuildingRegion region)
        {
            foreach (AreaGroup group in aliveGroups)
            {
                group.SetRegionFilter(region);
            }

            foreach (LayerGroup layer in layers)
            {
                layer.SetRegionFilter(region);
            }
        }

        public AreaGroup selected { get; private set; }

        // Show the highlights around areas in this area group
        public void SetSelectedGroup(AreaGroup group)
        {
            if (selected != null)
            {
                recentUpdatedArea.RequestHideHighlight(selected);
            }
            selected = group;
            recentUpdatedArea.RequestShowHighlight(selected);
        }

        /// <summary>
        /// A null group falls back to the current selection. If both are null, the mesh is left
        /// ungrouped.
        /// </summary>
        public void AddAreaMesh(AreaMesh areaMesh, AreaGroup group = null)
        {
            if (group == null)
            {
                group = selected;
            }

            if (group != null)
            {
                group.AddToGroup(areaMesh);
            }
        }

        /// <summary>
        /// A null mesh returns before any group lookup. The group falls back to the selection, as
        /// in AddAreaMesh.
        /// </summary>
        public void RemoveAreaMesh(AreaMesh areaMesh, AreaGroup group = null)
        {
            if (areaMesh == null)
            {
                return;
            }

            if (group == null)
            {
                group = selected;
            }

            if (group != null)
            {
                group.RemoveFromGroup(areaMesh);
            }
        }

        public void AddOrRemoveMesh(AreaMesh areaMesh, bool doAdd, AreaGroup group = null)
        {
            if (doAdd)
            {
                AddAreaMesh(areaMesh, group);
            }
            else
            {
                RemoveAreaMesh(areaMesh, group);
            }
        }

        /// <summary>
        /// Writes each group in list order, the same order that gives saveIDs its values.
        /// </summary>
        public void Write(ApexFormat io)
        {
            foreach (AreaGroup group in groups)
            {
                group.Write(io);
            }
        }

        public void RequestUnusableSpace(ArchRoom room, int[] ids)
        {
            pendingUnusable[room] = ids;
        }

        public void RequestCeilingAssign(ArchRoom room, int[] ids)
        {
            pendingCeiling[room] = ids;
        }

        public void RequestFloorAssign(AreaMesh areaMesh, int[] ids)
        {
            pendingFloor[areaMesh] = ids;
        }

        public void RequestWallVecAssign(WallVec wallVec, int[] ids)
        {
            pendingWallVec[wallVec] = ids;
        }

        public void RequestStairAssign(Stairs stairs, int[] ids)
        {
            pendingStairs[stairs] = ids;
        }

        public void RequestHoleAssign(Stairs stairs, int[] ids)
        {
            pendingHoles[stairs] = ids;
        }

        public void RequestColumnAssign(Column columns, int[] ids)
        {
            pendingColumn[columns] = ids;
        }

        /// <summary>
        /// UpdateSides runs before oSides is read, so both sides exist when they are used as keys.
        /// RequestPlasterAssign reads oSides without this call.
        /// </summary>
        public void RequestOpeningAssign(Opening opening, int[] side0IDs, int[] side1IDs)
        {
            OpeningSide.UpdateSides(opening);
            pendingOpeningSide[opening.oSides[0]] = side0IDs;
            pendingOpeningSide[opening.oSides[1]] = side1IDs;
        }

        public void RequestPlasterAssign(Opening opening, int[] side0IDs, int[] side1IDs)
        {
            pendingPlasterSide[opening.oSides[0]] = side0IDs;
            pendingPlasterSide[opening.oSides[1]] = side1IDs;
        }

        public void RequestFloatBayAssign(Opening opening, int[] ids)
        {
            pendingFloatBaySide[opening] = ids;
        }

		/// <summary>
		/// Applies queued assignments first, so SelectionResolver sees the meshes that were
		/// regenerated this frame.
		/// </summary>
		public void OnLateUpdate() 
        {
			ApplyPendingRecordRequest();

			SelectionResolver.ResolveAllUpdatedMesh();
        }

        /// <summary>
        /// Handles only floor meshes and clears only their queue, so it can run alone before the
        /// other queues are applied.
        /// </summary>
        public void ApplyPendingRoomRequests()
        {
            foreach (KeyValuePair<AreaMesh, int[]> pair in pendingFloor)
            {
                SetupAreaMesh(pair.Key, pair.Value);
            }
            pendingFloor.Clear();
        }

        /// <summary>
        /// Applies the floor, ceiling, wall side, stair hole, floating bay, stair, column, opening
        /// side, plaster and unusable queues in that order, skipping null keys. It then clears all
        /// queues, including those just applied.
        /// </summary>
        public void ApplyPendingRecordRequest()
        {
            ApplyPendingRoomRequests();

            foreach (KeyValuePair<ArchRoom, int[]> pair in pendingCeiling)
            {
                ArchRoom room = pair.Key;
                if (room != null)
                {
                    SetupAreaMesh(room.ceilingAreamesh, pair.Value);
                }
            }

            foreach (KeyValuePair<WallVec, int[]> pair in pendingWallVec)
            {
                WallVec vec = pair.Key;
                if (vec == null)
                {
                    continue;
                }

                WallSide side = vec.wallSide;
                if (side == null)
                {
                    continue;
                }

                int[] ids = pair.Value;
                SetupAreaMesh(side.areaMesh, ids);
            }

            foreach (KeyValuePair<Stairs, int[]> pair in pendingHoles)
            {
                Stairs stairs = pair.Key;
                if (stairs != null)
                {
                    SetupAreaMesh(stairs.holeMesh, pair.Value);
                }
            }

            foreach (KeyValuePair<Opening, int[]> pair in pendingFloatBaySide)
            {
                Opening opening = pair.Key;
                if (opening == null)
                {
                    continue;
                }

                // A queued floating bay with no mesh yet gets one created here before its IDs are
                // applied.
                AreaMesh mesh = GetOrAddFloatBay(opening);

                SetupAreaMesh(mesh, pair.Value);
            }


            foreach (KeyValuePair<Stairs, int[]> pair in pendingStairs)
            {
                Stairs stair = pair.Key;
                if (stair != null)
                {
                    SetupAreaMesh(stair.areaMesh, pair.Value);
                }
            }

            foreach (KeyValuePair<Column, int[]> pair in pendingColumn)
            {
                Column column = pair.Key;
                if (column != null)
                {
                    SetupAreaMesh(column.areaMesh, pair.Value);
                }
            }

            foreach (KeyValuePair<OpeningSide, int[]> pair in pendingOpeningSide)
            {
                OpeningSide side = pair.Key;
                if (side != null)
                {
                    SetupAreaMesh(side.areaMesh, pair.Value);
                }
            }

            foreach (KeyValuePair<OpeningSide, int[]> pair in pendingPlasterSide)
            {
                OpeningSide side = pair.Key;
                if(side != null)
                {
                    SetupAreaMesh(side.plasterMesh, pair.Value);
                }
            }

            foreach (KeyValuePair<ArchRoom, int[]> pair in pendingUnusable)
            {
                ArchRoom room = pair.Key;
                if(room)
                {
                    SetupAreaMesh(room.unusableAreaMesh, pair.Value);
                }
            }

            ClearAllPendingItems();
        }

        /// <summary>
        /// True when any of the ten queues has entries.
        /// </summary>
        bool HasAnyPendingItem()
        {
            foreach (IDictionary dict in pendingItems)
            {
                if(dict.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        void ClearAllPendingItems()
        {
            foreach (IDictionary dict in pendingItems)
            {
                dict.Clear();
            }
        }

        /// <summary>
        /// A null mesh is skipped entirely, while null ids still regenerate the mesh. Each ID is
        /// looked up in loadIDs, and an ID outside the current group count throws
        /// KeyNotFoundException. Example: ids {0, 2} adds the mesh to the first and third groups,
        /// then calls GenerateMesh once.
        /// </summary>
        void SetupAreaMesh(AreaMesh mesh, int[] ids)
        {
            if (mesh == null)
            {
                return;
            }

            if(ids != null)
            {
                foreach (int id in ids)
                {
                    loadIDs[id].AddToGroup(mesh);
                }
            }
            

            mesh.GenerateMesh();
        }
    }
}
