/*
 * Tracks a single ghosted storey and the walls shown on it. Walls are mapped to their views and
 * kept in a component tracker. Walls on the current storey that change are collected in
 * updatedWalls.
 */
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch {
	public class GhostStorey : BaseComponent
	{
		/// <summary>
		/// Kept in step with the walls tracker by AddWall and RemoveWall.
		/// </summary>
		private Dictionary<Wall, WallReference>  wallPairs;

		public GhostStorey()
		{
			wallPairs = new Dictionary<Wall, WallReference>();
			walls = new ComponentTracker<WallReference>();
			storeys = new ComponentTracker<StoreyReference>();
			updatedWalls = new HashSet<WallReference>();
		}

		public ComponentTracker<WallReference> walls {get; private set;}
		public ComponentTracker<StoreyReference> storeys {get; private set;}
		public Transform ghostHolder;

		private StoreyReference currentStorey;

		/// <summary>
		/// Filled by UpdateWall and emptied by ClearState and Clean.
		/// </summary>
		public HashSet<WallReference> updatedWalls {get; private set;}

		public bool IsWallOnGhostedStorey(Wall wall)
		{
            if (currentStorey == null)
            {
                return false;
            }
			return wall.IsOnSameStorey(currentStorey.storey.transform);
		}

		/// <summary>
		/// Replaces any current storey. A null storey only removes the current one.
		/// </summary>
		public void SetTargetStorey(Storey storey)
		{
			if (this.currentStorey != null) 
			{
				RemoveCurrentStorey ();
			}

			if (storey != null) 
			{
				AddStorey (storey);
			}
		}

		/// <summary>
		/// A change is recorded only for a wall on the ghosted storey that is already tracked;
		/// other walls are ignored.
		/// </summary>
		public void UpdateWall(Wall wall)
		{
			if (wall == null) 
			{
				return;
			}
				
			if (!IsWallOnGhostedStorey (wall)) 
			{
				return;
			}

			WallReference reference;
			if (wallPairs.TryGetValue (wall, out reference)) 
			{
				this.updatedWalls.Add (reference);
			}
		}

		public void AddWall(Wall wall)
		{
			// Adding a wall that is already tracked does nothing, so no second view is made.
			if (wallPairs.ContainsKey(wall))
				return;
			
			WallReference wallView = WallReference.Create(wall);

			walls.AddComponent (wallView);
			wallPairs.Add (wall, wallView);
		}

		public bool IsWallGhosted(Wall wall)
		{
			if (wall == null) 
			{
				Utils.LogError ("Unable to handle null walls as Ghosted");
				return false;
			} 
			return wallPairs.ContainsKey (wall);
		}

		public void RemoveWall(Wall wall)
		{
			if (wall == null) 
			{
				Utils.LogError ("Using Ghost Wall removing with missing reference, possible leaking resources");
				return;
			}

			WallReference wallView;
			if(!wallPairs.TryGetValue(wall, out wallView))
			{
				Utils.LogError ("Removing an inexistent tracked wall");
				return;
			}
			wallPairs.Remove (wall);
			walls.RemovedComponent (wallView);
		}

		private void AddStorey(Storey storey)
		{
			currentStorey = StoreyReference.Create (storey);
			storeys.AddComponent (currentStorey);
		}

		/// <summary>
		/// Requires a current storey. Its entity is destroyed after it leaves the tracker.
		/// </summary>
		public void RemoveCurrentStorey()
		{
			storeys.RemovedComponent (currentStorey);
			BaseEntity.DestroyEntity (currentStorey.entity);
			currentStorey = null;
		}

		/// <summary>
		/// Resets only the trackers' state and the updated set; the wall map is kept, unlike in
		/// Clean.
		/// </summary>
		public void ClearState()
		{
			storeys.ClearState ();
			walls.ClearState ();
			updatedWalls.Clear ();
		}

		public void Clean()
		{
			walls.Clean ();
			storeys.Clean ();
			wallPairs.Clear ();
			updatedWalls.Clear ();
		}
	}
}
