/*
 * Moves a door, window or empty opening along walls while it is dragged in the sketch.
 * OnInitialMove opens an undo change and records the starting reference point. Each Move offsets
 * that point by the pointer's horizontal travel, picks the nearest wall (or keeps the current wall
 * when several objects move), has the camera controller move the opening there, and refreshes the
 * wall references and rooms. When the opening lands on another wall, the old wall's measurement is
 * recreated and the new wall's is destroyed. OnStop runs a final Move, completes creation for a
 * newly created selected opening and closes the undo change.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class MoveOpeningObject : IMovable
	{
		private Opening _opening;
		List<WallReference> _wallReferences;
		Vector3 _initialMovePosition;
		Selectable _selectable;
		Wall _prevOpeningWall;
		/// <summary>
		/// Private, so callers must supply the selectable, opening and wall list.
		/// </summary>
		private MoveOpeningObject()
		{
		}

		public MoveOpeningObject(Selectable selectable, Opening opening, List<WallReference> wallReferences)
		{
			_selectable = selectable;
			_opening = opening;
			_wallReferences = wallReferences;
		} 

		public bool multi
		{
			get;
			set;
		}

		/// <summary>
		/// Computed from the opening on each read, so it follows the opening as it moves.
		/// </summary>
		public Vector3 center
		{
			get { 
				return _opening.GetCenter ();
			}
		}

		public Vector3 initialWorldClickPosition
		{
			get;
			set;
		}

		public delegate void OnRecreateRepresentation();

		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure structure)
		{
			SketchStructure sketcher = structure as SketchStructure;
			sketcher.selectedObjects.Find(delegate(Selectable selectable) {
				return selectable.HasDoor () || selectable.HasWindow () || selectable.HasEmptyOpening ();
			});
            if (_opening != null)
            {
                _opening.StartChanging(UndoType.MoveOpening);
				// offsetFromCenter keeps the grab point relative to the opening centre, so the
				// centre does not snap to the pointer.
				_initialMovePosition = (_opening.GetCenter() + offsetFromCenter);
                _initialMovePosition.y = _opening.wall.transform.position.y + _opening.GetCenter().y + _opening.Height() / 2 ; // ignore sill height because is already contains sillheight in center.y
                MainSystem.inBayObjects.OnStartMove(_opening.bay);

            }
			// Remembered so Move can tell when the opening has switched walls.
			_prevOpeningWall = _opening.wall;
		}

		public void Move(Vector3 worldClickPosition, W2DStructure structure)
		{
			// Only the horizontal pointer travel since the drag began is applied; y comes from the
			// starting point.
			Vector3 v = worldClickPosition - initialWorldClickPosition;
			v.y = 0;
			
			worldClickPosition = _initialMovePosition + v;
			Wall prevWall = _opening.wall;
			Wall includedWall = null;
			if (!multi) 
			{
				// With <=, the last of equally near walls wins; if every wall is farther than
				// 1000, includedWall stays null when passed to MoveOpening.
				float nearerDistance = 1000;
				for (int i = 0, n = _wallReferences.Count; i < n; i++)
				{
					Wall wall = _wallReferences[i].entity.GetGameObject().GetComponent<Wall>();
					float readDistance = wall.GetDistanceFromWall(worldClickPosition);
					if (readDistance <= nearerDistance)
					{
						nearerDistance = readDistance;
						includedWall = wall;
					}
				} 
			}
			else 
			{
				includedWall = _opening.wall;
			}

			Vector3 readWorldClickPosition = _opening.GetCenter ();
			readWorldClickPosition.y = worldClickPosition.y;
			CheckForToggleDoorHinge (worldClickPosition);
			CameraController cameraController = CameraController.self;
			cameraController.MoveOpening (_opening, includedWall, worldClickPosition, true, false);
			WallReference prevWallRef = null;
			// Finds the reference of the wall the opening sat on before this move so it can be
			// refreshed; the last match wins.
			for (int i = 0, n = structure.walls.Count; i < n; i ++) {
				if (structure.walls [i].wall == prevWall) {
					prevWallRef = structure.walls [i];
				}
			}
			if (prevWallRef != null)
				WallReference.UpdateWallReference (prevWallRef);
			_opening.RequestWallRoomUpdates ();
			cameraController.InformOpeningRefresh (_opening, false);

			// Only on a wall change: the wall left behind gets its measurement back and the new
			// host wall's is removed, matching how HandleWidgetShowing hides the host wall
			// measurement.
			if (_prevOpeningWall != _opening.wall) {
				WallReference wallRef = WallReferenceExtension.GetWallReferenceFromStructure (structure.walls, structure, _prevOpeningWall);
				if (wallRef != null) {
					MeasureView wallMesureView = wallRef.entity.GetComponent<MeasureView> ();
					if (wallMesureView != null) {
						Debug.Log ("measuarble created from move opening widget.");
						wallMesureView.measurable.Create ();
					}
				}
				wallRef = WallReferenceExtension.GetWallReferenceFromStructure (structure.walls, structure, _opening.wall);
				if (wallRef != null) {
					MeasureView wallMesureView = wallRef.entity.GetComponent<MeasureView> ();
					if (wallMesureView != null) {
						wallMesureView.measurable.Destroy ();
					}
				}
				_prevOpeningWall = _opening.wall;
			}
		}

		private void CheckForToggleDoorHinge(Vector3 worldClickPosition)
		{
			Door door = _opening.door;
            if (door == null)
                return;
			Wall includedWall = _opening.wall;
			Vector3 readWorldClickPosition = _opening.GetCenter ();
			readWorldClickPosition.y = worldClickPosition.y;
			// The door swings toward whichever side of its wall the pointer is on, measured
			// against the opening centre at the pointer's height, and it is updated only when that
			// side changes.
			int side = includedWall.WhichSideIsPointOn (worldClickPosition, readWorldClickPosition);
			if (door.GetSwingSide() != side)
            {
				door.SetSwingSide (side);
			}
		}

		public void OnStop(Vector3 position, W2DStructure structure)
		{
            MainSystem.inBayObjects.OnEndMove ();

			SketchStructure sketcher = structure as SketchStructure;
			// The final Move uses the release position, so the opening ends exactly where it was
			// dropped.
			this.Move(position, structure);
			Selectable newestWindow = sketcher.selectedObjects.Find (delegate(Selectable selectable) {
				return selectable.HasWindow () || selectable.HasDoor() || selectable.HasEmptyOpening();
			});
			// Creation is completed only when this opening is the first door, window or empty
			// opening in the selection and the controller has flagged a newly created item.
			if (_selectable == newestWindow) {
				RawOpening rawOpening = _selectable.entity.cached.rawOpening2D;
				if (rawOpening != null && CameraController.self.createdNewItem) {
					rawOpening.opening.OnCreationComplete ();
				}
			}
            if (_opening != null)
            {
                _opening.EndChanging();
            }
        
        }
	}
}
