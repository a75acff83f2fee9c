/*
 * Tears down everything a walkthrough build produced and resets the shared W2DStructure so it can
 * be built again. GeneralClean first destroys the views owned by openings, doors, windows, stairs,
 * 2D objects and procedural views, then empties every element list and destroys the whole holder
 * hierarchy, then drops the holder, camera and tracker state. Generate runs the same reset, so it
 * can head a generation pipeline; Clean also drops the target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	public class CleanStructure : IGenerateWalkthrough2D, ICleanWalkthrough2D
	{
		public void Generate(W2DStructure structure)
		{
			GeneralClean(structure);
		}

		public void Clean(W2DStructure structure)
		{
			GeneralClean(structure);

			structure.target = null;
		}

		private void GeneralClean(W2DStructure structure)
		{
			// With no global holder nothing was built (or it was already cleaned), so there is
			// nothing to destroy or reset.
			if (structure.globalHolder == null)
			{
				return;
			}

			var openings = structure.openings;
			// The views must be destroyed while the lists still hold their references; the lists
			// are only cleared further down.
			DeleteOpeningLines(structure.openings);
			DeleteDoorLines(structure.doors);
			DeleteWindows(structure.windows);
			DeleteStairs(structure.stairs);
			DeleteObject2D(structure.object2D);
			DestroyProceduralViews(ref structure.proceduralViews);

			openings.Clear();
			structure.areaMeshViews.Clear();
			structure.walls.Clear();
			structure.rooms.Clear();
			structure.doors.Clear();
			structure.windows.Clear();
			structure.roomLabels.Clear();
			structure.metricLabels.Clear();
			structure.imperialLabels.Clear();
			structure.widgets.Clear();
			structure.stairs.Clear();
			structure.object2D.Clear();
			structure.roomLabels3D.Clear();
			structure.sceneElements.Clear();
			structure.storeys.Clear();

			// DestroyImmediate removes the holder hierarchy at once rather than at the end of the
			// frame, so a rebuild in the same frame does not find stale children.
			Object.DestroyImmediate(structure.globalHolder);

			// The holder objects are already destroyed above; these fields are nulled so nothing
			// keeps using dead references.
			structure.holders = null;
			structure.globalHolder = null;
			structure.roomHolder = null;
			structure.wallHolder = null;
			structure.doorHolder = null;
			structure.windowHolder = null;
			structure.openingHolder = null;
			structure.roomLabelHolder = null;
			structure.floorNameHolder = null;
			structure.widgetHolder = null;
			structure.measurementHolder = null;
			structure.dimensionHolder = null;
			structure.alignmentHolder = null;
			structure.roomLabel3DHolder = null;
			structure.dimensionArrows = null;
			structure.sketchNotesHolder = null;

			structure.camera = null;
			structure.initialCam = null;
			structure.isActive = false;

			structure.addedRooms.Clear();
			structure.addedWalls.Clear();
			structure.addedStairs.Clear();
			structure.addedObject2D.Clear();
			structure.addedOpening.Clear();
			structure.resizedTracker.Clean();
			structure.selectedTracker.Clean();
			structure.openingTracker.Clean();
			structure.placeableRoomLabels.Clean();
		}

		/// <summary>
		/// Each window needs both its moulds and its 2D builder destroyed.
		/// </summary>
		private void DeleteWindows(List<WindowReference> windows)
		{
			foreach (var windowRef in windows)
			{
				WindowMould2D.DestroyMoulds(windowRef);
				windowRef.builder2D.Destroy();
			}
		}

		private void DeleteStairs(List<Stairs2D> stairs)
		{
			foreach (var stair in stairs)
			{
				stair.view.destroyer.Destroy();
			}
		}

		private void DeleteObject2D(List<Object2D> object2D)
		{
			foreach (var obj in object2D)
			{
				obj.view.destroyer.Destroy();
			}
		}

		/// <summary>
		/// Empty openings keep their moulds on the inner opening object, plus separate outline
		/// lines.
		/// </summary>
		private static void DeleteOpeningLines(List<EmptyOpeningReference> openings)
		{
			foreach (var openingRef in openings)
			{
				WindowMould2D.DestroyMoulds(openingRef.opening);
				openingRef.DestroyLines();
			}
		}

		private static void DeleteDoorLines(List<DoorReference> doors)
		{
			foreach (var doorRef in doors)
			{
				doorRef.DestroyLines();
			}
		}

		/// <summary>
		/// Takes the list by reference and empties it itself after destroying every view, unlike
		/// the other Delete helpers, which leave clearing to GeneralClean.
		/// </summary>
		private static void DestroyProceduralViews(ref List<ProceduralView> views)
		{
			foreach (var view in views)
			{
				view.destroyer.Destroy();
			}
			views.Clear();
		}
	}
}
