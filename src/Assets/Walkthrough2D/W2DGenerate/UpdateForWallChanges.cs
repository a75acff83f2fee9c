/*
 * Each update wraps walls newly queued in structure.addedWalls in WallReference objects, with
 * their views, a measure view and, on sketch structures, selectables. Walls already referenced, or
 * not on the target's storey, are skipped. Update also queues walls that lost an opening for a
 * measure refresh, and creates raw openings for queued openings that are not yet tracked. Walls
 * built in Update wait in newWalls until LateUpdate, which creates their measurables, refreshes
 * the window moulds of openings on them and then clears the set, so Update must run first in a
 * frame.
 */
using System.Collections.Generic;

namespace Walkthrough2D
{
	public class UpdateForWallChanges : IUpdateWalkthrough2D, ILateUpdateWalkthrough2D
	{
		private W2DStructure structure;
		private Walkthrough2D.Sketch.SketchStructure sketch;
		/// <summary>
		/// Reused across calls; PopulateUnhandledWalls clears and refills it, so it holds only the
		/// latest batch.
		/// </summary>
		private List<Wall> unhandledWalls = new List<Wall>();

		/// <summary>
		/// Instance IDs of walls that already have a reference, rebuilt for each batch and cleared
		/// after it.
		/// </summary>
		private HashSet<int> handledWallIDs = new HashSet<int>();
		private HashSet<WallReference> updatableWalls = new HashSet<WallReference>();
		private HashSet<WallReference> newWalls = new HashSet<WallReference>();

		public void Update(W2DStructure structure)
		{
			this.structure = structure;
			this.sketch = structure as Walkthrough2D.Sketch.SketchStructure;
			if (structure != null && structure.target == null)
				return;
			if (structure.addedWalls.Count > 0)
			{
				// Snapshot of the set, because the set is cleared once the batch is done.
				Wall[] allWallArray = structure.addedWalls.ToArray();
				// Must run before filtering; e.g. if walls A and B are queued and A already has a
				// reference, only B is generated.
				PopulateHandledWalls();
				unhandledWalls = PopulateUnhandledWalls(allWallArray, unhandledWalls);
				GenerateUnhandledWalls(unhandledWalls);
				handledWallIDs.Clear();

				if (sketch != null)
				{
					var ghostStorey = sketch.ghostStorey;
					foreach (var wall in unhandledWalls)
					{
						if (ghostStorey.IsWallOnGhostedStorey(wall))
						{
							ghostStorey.AddWall(wall);
						}
					}
				}
			}

			// Cleared even when nothing was generated, so a queued wall is handled only in the
			// frame it was queued.
			structure.addedWalls.Clear();

			var openingTracker = structure.openingTracker;
			if (openingTracker.HasRemovedItem())
			{
				// The first reference owning each removed opening's wall is queued; the hash set
				// keeps one entry per reference even when several of its openings were removed.
				foreach (var removedItem in openingTracker.removeItem)
				{
					foreach (var wallRef in structure.walls)
					{
						if (removedItem.opening.wall == wallRef.wall)
						{
							updatableWalls.Add(wallRef);
							break;
						}
					}
				}

				// Update measureables too
				foreach (var wallRef in updatableWalls)
				{
					CameraController.self.sketch.AddUpdatedWalls(wallRef.wall);
				}
				updatableWalls.Clear();
			}
			if (structure.addedOpening.Count > 0)
			{
				foreach (var opening in structure.addedOpening.ToArray())
				{
					bool foundExisting = false;
					foreach (var aliveRawOpening in openingTracker.alive)
					{
						if (aliveRawOpening.opening == opening)
						{
							foundExisting = true;
							break;
						}
					}

					if (foundExisting)
						// An existing window
						// We must have updated them during their property change events
						continue;

					if (!BaseObject.IsValid(opening.GetBaseObject()))
						// Has been deleted in the time it was added to this collection
						continue;

					// A new window
					var rawOpening = RawOpening.Create(opening, structure, true);
					// Refreshed at once, so the new opening's view is drawn in the same update.
					rawOpening.view.refresher.Refresh();
				}
			}
		}

		private void PopulateHandledWalls()
		{
			int count = structure.walls.Count;
			for (int wallIter = 0; wallIter < count; wallIter++)
			{
				// References without a wall are skipped.
				if (structure.walls[wallIter].wall != null)
					handledWallIDs.Add(structure.walls[wallIter].wall.GetInstanceID());
			}
		}

		/// <summary>
		/// Returns the list it was given after clearing and refilling it, so no list is allocated
		/// per call.
		/// </summary>
		private List<Wall> PopulateUnhandledWalls(Wall[] walls, List<Wall> allocatedWallList)
		{
			allocatedWallList.Clear();

			int count = walls.Length;
			for (int wallIter = 0; wallIter < count; wallIter++)
			{
				if (IsWallOnReference(walls[wallIter]))
					continue;
				allocatedWallList.Add(walls[wallIter]);
			}
			return allocatedWallList;
		}

		private bool IsWallOnReference(Wall wall)
		{
			int wallId = wall.GetInstanceID();
			return handledWallIDs.Contains(wallId);
		}

		private void GenerateUnhandledWalls(List<Wall> walls)
		{
			foreach (var wall in walls)
			{
				if (!wall.IsOnSameStorey(structure.target))
					continue;

				// A wall filtered out here still stays in unhandledWalls for the ghost storey
				// check in Update.
				var newWall = GenerateWallReference(wall);
				if (newWall == null)
					// Safety check, ignore this wall when null, dont throw errors
					continue;

				newWalls.Add(newWall);
			}
		}

		/// <summary>
		/// Returns null when the wall is not valid or no reference could be created. Full views are
		/// created every call, but the reference is only added to structure.walls, with its measure
		/// view and selectables, when the list does not already contain it.
		/// </summary>
		private WallReference GenerateWallReference(Wall wall)
		{
			if (!BaseObject.IsValid(wall))
				return null;

			var wallReference = WallReference.Create(wall);
			if (wallReference == null)
				return null;
			WallReference.CreateFullWallViews(wallReference, structure.wallHolder.transform);

			if (!structure.walls.Contains(wallReference))
			{
				if (structure is Walkthrough2D.Sketch.SketchStructure)
					wallReference.AddSelectableWallOnStructure(structure as Walkthrough2D.Sketch.SketchStructure);
				structure.walls.Add(wallReference);
				wallReference.AddMeasureView(structure);

				// Adds selectables only on sketch
				var sketch = structure as Walkthrough2D.Sketch.SketchStructure;
				if (sketch != null)
				{
					wallReference.entity.AddSelectable(new Walkthrough2D.Sketch.SelectWall(sketch, wallReference));
					// Add a movable render
					var movableWall = new Walkthrough2D.Sketch.MoveWallObject(wall, sketch.walls, sketch.selectables);
					wallReference.entity.AddSelectable(movableWall);
				}
			}

			return wallReference;
		}

		public void LateUpdate(W2DStructure structure)
		{
			if (newWalls.Count == 0)
				return;
			foreach (var wr in newWalls)
			{
				var measureView = wr.entity.GetComponent<MeasureView>();
				if (measureView != null)
					measureView.measurable.Create();
				// Collected so that openings can be matched against the new walls below.
				walls.Add(wr.wall);
			}

			foreach (var rawOpening in structure.openingTracker.alive)
			{
				// If wall is added, need to refresh window mould
				if (walls.Contains(rawOpening.opening.wall))
					WindowMould2D.Update(rawOpening.opening);
			}

			walls.Clear();
			newWalls.Clear();
		}

		// These are the walls that need a window mould refresh
		HashSet<Wall> walls = new HashSet<Wall>();
	}
}
