using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule {
	public sealed class SelectionResolver {
		/// <summary>
		/// Looping around a Area Rooms, The result will actually relies on whether Groups are holding such Area
		/// By default, every Area within that Room is also being related to one of the Area group if there is
		/// </summary>
		public static HashSet<AreaGroup> ResolveMeshGroups(
			IEnumerable<AreaMesh> updatedMesh,
			ExplicitSideSelections explicitSelections = null
		) {
			HashSet<AreaGroup> impactedGroups = new HashSet<AreaGroup>();
			HashSet<AreaMesh> safeMeshes = new HashSet<AreaMesh>(updatedMesh);
			safeMeshes.RemoveNull();

			updatedMesh = safeMeshes;

			HashSet<AreaMesh> areaAssignedRooms = FindAreaAssignedRooms(updatedMesh);

			//we add all the affected groups in a room from other Area group first
			foreach (var room in areaAssignedRooms) {
				impactedGroups.AddRange(room.groups);
			}

			//We also foucs to reset their statate and gather all affected group. 
			foreach (var mesh in updatedMesh) {
				var affectedGroups = mesh.RemoveAllAssignedGroups();
				impactedGroups.AddRange(affectedGroups);
			}

			ResolveUpdatedMesh(areaAssignedRooms, updatedMesh);
			TryRetainExplicitSelection(updatedMesh, explicitSelections);

			return impactedGroups;
		}

		private static HashSet<AreaMesh> FindAreaAssignedRooms(IEnumerable<AreaMesh> updatedMesh) {
			HashSet<AreaMesh> result = new HashSet<AreaMesh>();

			foreach (var mesh in updatedMesh) {
				var room = mesh.areaDependency.GetRoom();

				if (room == null) {
					continue;
				}

				var floorArea = room.floorAreaMesh;

				if (floorArea == null) {
					Debug.LogError("Something has clearly went wrong that the Floor can't generate an AreaMesh");
					continue;
				}

				if (floorArea.hasGroup) {
					result.Add(floorArea);
				}
			}

			return result;
		}

		private static void ResolveUpdatedMesh(
			HashSet<AreaMesh> areaAssignedRooms,
			IEnumerable<AreaMesh> updatedMesh
		) {
			foreach (var floorMesh in areaAssignedRooms) {
				foreach (var group in floorMesh.groups) {
					var result = RoomGroupSelection.GetResult(group, floorMesh);

					foreach (var mesh in updatedMesh) {
						if (result.IsRelated(mesh)) {
							group.AddToGroup(mesh);
						}

						if (result.IsExcluded(mesh) || result.IsDenied(mesh)) {
							group.RemoveFromGroup(mesh);
						}
					}

					foreach (var overriding in result.overriden) {
						var targetedGroup = overriding.Key;

						foreach (var targetMesh in overriding.Value) {
							targetedGroup.RemoveFromGroup(targetMesh);
						}
					}
				}
			}
		}

		private static void TryRetainExplicitSelection(
			IEnumerable<AreaMesh> resolvedMeshes,
			ExplicitSideSelections explicitSelection
		) {
			if (explicitSelection == null) {
				return;
			}

			foreach (var mesh in resolvedMeshes) {
				var explictAreas = explicitSelection.GetExplicitArea(mesh);

				if (explictAreas == null) {
					continue;
				}

				foreach (var area in explictAreas) {
					var conflictGroup = mesh.GetConfictGroup(area);

					if (conflictGroup == null || area.IsPriorityThan(conflictGroup)) {
						area.AddToGroup(mesh);
						mesh.SetAsExplicitGroup(area);
					}
				}
			}
		}

		public static void ResolveAllUpdatedMesh() {
			var updatedMesh = MainSystem.recentUpdatedArea.PopulateForUpdatesAreaMeshes();

			if (updatedMesh.Count <= 0) return;
			ResolveMeshGroups(updatedMesh);
		}
	}
}
