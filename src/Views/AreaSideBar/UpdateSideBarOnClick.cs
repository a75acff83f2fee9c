/*
 * Syncs the area sidebar's selection with the highlights and room lists shown on the plan. On each
 * update it first clears everything when the selection is empty, then rebuilds the shown room list
 * if the clicked group or the filter changed. It then reacts to the activated group: a layer
 * highlights all its groups, an area shows its rooms, and a room highlights its meshes. The shown
 * room view lives on the shared AreaModuleStructure, and ShowRooms and RemoveShownRooms are the
 * only places here that change it.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule {
	internal class ActivatedGroup {
		public RoomGroup room { get; internal set; }
		public AreaGroup area { get; internal set; }
		public AreaEntryView areaView {get;internal set; }
		public LayerGroup layer { get; internal set; }
	}
	
	public class UpdateSideBarOnClick : IUpdateWalkthrough2D {
		AreaModuleStructure area;

		public UpdateSideBarOnClick(AreaModuleStructure area) {
			this.area = area;
		}

		public void Update(W2DStructure structure) {
			var sideBar = area.sideBar;
			// This is a snapshot taken before any removal below, so later branches can still see
			// true after the rooms are gone; RemoveShownRooms checks for null itself, so that is
			// harmless.
			var shownAreaRooms = area.shownAreaRooms != null;

			if (sideBar == null) {
				return;
			}

			var areaHighlights = area.elements;

			if (sideBar.IsEmptyGroupSelection) {
				//empty group for now, means just to exit 
				if (shownAreaRooms) {
					RemoveShownRooms();
				}

				if (areaHighlights.HasHighlight) {
					areaHighlights.RemoveAllHighlight();
				}
			}

			HandleRoomAreaUpdate(areaHighlights);
			UpdateRoomFromRegionChanges(areaHighlights);

			var group = sideBar.activatedGroup;

			if (group == null) {
				return;
			}

			// Highlights are cleared before each branch so only the new selection's highlights
			// stay.
			areaHighlights.RemoveAllHighlight();

			if (group.layer != null) {
				/*
				 * This presumes another page that is not area page
				 */
				if (shownAreaRooms) {
					RemoveShownRooms();
				}

				var updatedMeshes = MainSystem.recentUpdatedArea;

				// The loop variable shadows the area field, which is why the field is reached
				// through this.area in the other branch.
				foreach (var area in group.layer.groups) {
					updatedMeshes.RequestShowHighlight(area);
				}
			}
			else {
				// A stale view is destroyed first; if it is the same view it is not removed, and
				// ShowRooms shows it again.
				if (group.area != null) {
					//From click or whatsoever actions
					if (shownAreaRooms && group.areaView != this.area.shownAreaRooms) {
						//if the last view isn't correct, we remove last state and change the value later on
						RemoveShownRooms();
					}

					ShowRooms(group.areaView);

					return;
				}
				else if (group.room != null) {
					var room = group.room;
					var meshes = room.allMeshes;
					areaHighlights.RequestHighlights(meshes, room.area);

					return;
				}
			}
		}

		void HandleRoomAreaUpdate(Area2DElements areaHighlights) {
			var updatedArea = areaHighlights.updatedGroupFromClick;

			if (updatedArea == null) {
				return;
			}

			if (area.shownAreaRooms == null) {
				return;
			}

			if (updatedArea != area.shownAreaRooms.group) {
				return;
			}

			// Kept in a local because RemoveShownRooms sets the field to null before ShowRooms
			// needs it again.
			var lastView = area.shownAreaRooms;

			//Remove like implicit like don't use listener, because the source might have to be trigger somewhere
			RemoveShownRooms();
			ShowRooms(lastView);
		}

		/// <summary>
		/// Filter changes rebuild the shown rooms by removing and re-showing the same view, so the
		/// new region and storey get applied.
		/// </summary>
		void UpdateRoomFromRegionChanges(Area2DElements areaHighlights) {
			if (!areaHighlights.hasFilterChanges) {
				return;
			}

			if (area.shownAreaRooms == null) {
				return;
			}

			var lastView = area.shownAreaRooms;

			RemoveShownRooms();
			ShowRooms(lastView);
		}

		/// <summary>
		/// The field is set before the rooms are drawn, so RemoveShownRooms can later find and
		/// destroy them.
		/// </summary>
		void ShowRooms(AreaEntryView view) {
			area.shownAreaRooms = view;
			view.ShowRooms(view.group.areaRooms, area.sideBar, area.targetStorey, area.currentRegion);
		}

		void RemoveShownRooms() {
			if (area.shownAreaRooms == null) {
				return;
			}

			area.shownAreaRooms.DestroyRooms();
			area.shownAreaRooms = null;
		}
	}
}
