/*
 * Runs each update in both the sketch and the preview structure to drag the selected objects with
 * the pointer and, in preview only, to select and drag the property area. A drag applies only when
 * the click started on a selected object. The first drag frame calls OnInitialMove on the moving
 * selectables, later frames call Move with the current world point, and the click end calls OnStop
 * and restores highlights. _didStartMoving persists across updates to link these phases, while the
 * input and selection references are set at the start of each update and cleared at its end.
 * Selected rooms take precedence over other objects and are dragged through ghost copies.
 */
using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch
{
	public class MoveSelectedObjects : IUpdateWalkthrough2D
	{
		SketchStructure _sketchStructure;
		PreviewStructure _previewStructure;
		InputState _input;
		List<Selectable> _movingSelectables;
		W2DStructure _structure;
		/// <summary>
		/// Persists across updates: true from the first drag frame until the click ends, and also
		/// set by a property-area drag.
		/// </summary>
		bool _didStartMoving;
		/// <summary>
		/// Property-area state kept across updates in preview: whether the click was over the area,
		/// and whether the area is selected.
		/// </summary>
		bool _isOverArea;
		bool _isAreaSelected;

        bool isOnSketch;

		public void Update (W2DStructure structure)
		{
			_structure = structure;
			_sketchStructure = structure as SketchStructure;
			_previewStructure = structure as PreviewStructure;

            // Any structure that is not a SketchStructure is treated as a PreviewStructure from
            // here on.
            isOnSketch = _sketchStructure != null;

            SetReferences ();
			OnMovePropertyArea ();
			OnMoveObjects ();
			// Runs after OnMoveObjects: if a drag was in progress but this update has no moving
			// selection, a wall move is ended and the moving flag is reset.
			FinishUnhandledObjectsMovementEnd ();
			ResetReferences ();
			_sketchStructure = null;
			_previewStructure = null;
		}

		private void SetReferences()
		{
            _input = isOnSketch ? _sketchStructure.input : _previewStructure.input;
			_movingSelectables = GetSelectedObjects();
		}

		private void ResetReferences()
		{
			_input = null;
			_movingSelectables = null;
		}

		private void FinishUnhandledObjectsMovementEnd()
		{
			if (_didStartMoving && _movingSelectables == null)
			{
                if (isOnSketch)
                {
                    if (_sketchStructure.isMovingWall)
                    {
                        Wall.EndMoveWall();
                        _sketchStructure.isMovingWall = false;
                    }
                }
				_didStartMoving = false;
			}
		}

		private List<Selectable> GetSelectedObjects()
		{
            List<Selectable> selectables = isOnSketch ? _sketchStructure.selectedObjects : _previewStructure.selectedObjects;
            Selectable selectable = isOnSketch ? _sketchStructure.inputClickStartSelectable : _previewStructure.inputClickStartSelectable;
			// Null means nothing moves this update: no active click cycle, an empty selection, or
			// a click that started on an unselected object.
			if (!_input.clickCycleActive || selectables.Count == 0 || !selectables.Contains (selectable))
				return null;
			return selectables;
		}

		private void OnMoveObjects()
		{
			if (_previewStructure != null)
			{
				if (!_previewStructure.isOn2DViewMode) 
					return;
				SetupPreviewLayout.UpdateTransitions();
			}
			// Nothing moves while the sketch is ready to create a wall or while the pointer is
			// over the property area.
			if (_movingSelectables == null || (_sketchStructure != null && _sketchStructure.createWallState.isReady || _isOverArea)) 
				return;

			// The move starts once, on the first drag frame; later frames skip this because
			// _didStartMoving is set.
			if (_input.didDrag && !_didStartMoving)
			{
				SelectedObjectsOnInitialMove ();
				SelectedObjectsHighlight (false);
				_didStartMoving = true;
			}

			if (_input.isDeltaFromStartDrag)
			{
				SelectedObjectsMove ();
			}

			// The release frame of a drag: stop the move, show highlights again and let the
			// preview transition and aspect-ratio handler update.
			if (_input.didDrag && _input.clickEnd)
			{
                SetupPreviewLayout.wantTransition = true;
                if (AspectRatioHandler.OnChangeAspectRatioUpdate != null && !isOnSketch)
                {
                    AspectRatioHandler.OnChangeAspectRatioUpdate();
                }
                SelectedObjectsStop();
				SelectedObjectsHighlight (true);
				_didStartMoving = false;
			}
		}

		private void SelectedObjectsHighlight(bool highlight)
		{
			foreach (Selectable selectable in _movingSelectables) 
			{
				if (highlight) {
					selectable.highlight.Show ();
				} else {
					selectable.highlight.Hide ();
					// Wall selections have an extra visual that is hidden while dragging.
					SelectWall wallSelect = selectable.select as SelectWall;
					if (wallSelect != null)
						wallSelect.Hide ();
				}
			}
		}

		private void SelectedObjectsOnInitialMove()
		{
			List<ArchRoom> rooms = new List<ArchRoom> ();
			for (int j = 0; j < _movingSelectables.Count; j++) {
				if (_movingSelectables [j].entity.cached.roomReference != null) {
					rooms.Add (_movingSelectables [j].entity.cached.roomReference.archRoom);
				}
			}
			// If any room is selected, non-room selectables are hidden and dropped from the moving
			// list, walking backwards so RemoveAt skips nothing; selecting a room and a door moves
			// only the room.
			if (rooms.Count > 0) {
				for (int j = _movingSelectables.Count - 1; j >= 0; j--) {
					Selectable selectable = _movingSelectables [j];
					selectable.highlight.Hide ();
					if (selectable.entity.cached.roomReference == null) {
						if (selectable.select != null && selectable.select.isSelected)
							selectable.select.Hide ();
						_movingSelectables.RemoveAt (j);
					}
				}
			}

			Selectable inputSelectable = _sketchStructure != null? _sketchStructure.inputClickStartSelectable : _previewStructure.inputClickStartSelectable;
			Vector3 startWorldClick = this.GetStartWorldClick ();
			// Offset from the clicked object's move centre to the click, flattened to y 0 and
			// passed to each OnInitialMove.
			Vector3 offsetFromCenter = startWorldClick - inputSelectable.move.center;
			offsetFromCenter.y = 0f;
			// Called after the offset is taken, because it replaces inputClickStartSelectable with
			// a ghost.
			HandleGhostRooms ();

			// With rooms, only the first moving selectable gets OnInitialMove and the room list
			// goes to MoveRoom.rooms; otherwise each selectable starts its own move. multi is true
			// whenever more than one selectable moves.
			if (rooms.Count > 0) {
				MoveRoom.rooms = rooms;
				Selectable selectable = _movingSelectables [0];
				selectable.move.multi = _movingSelectables.Count > 1;
				selectable.move.initialWorldClickPosition = startWorldClick;
				selectable.move.OnInitialMove (offsetFromCenter, _structure);
				SceneTrackers.StartMove (selectable.sceneElement);
				_structure.movedTracker.AddComponent (selectable);
			} else {
				for (int i = 0; i < _movingSelectables.Count; i++) {
					Selectable selectable = _movingSelectables [i];
					selectable.move.multi = _movingSelectables.Count > 1;
					selectable.move.initialWorldClickPosition = startWorldClick;
					selectable.move.OnInitialMove (offsetFromCenter, _structure);
					SceneTrackers.StartMove (selectable.sceneElement);
					_structure.movedTracker.AddComponent (selectable);
				}
			}
		}

		private void HandleGhostRooms()
		{
			List<GhostRoom> newGhosts = new List<GhostRoom> ();
			foreach (Selectable selectable in _movingSelectables) {
				RoomReference roomRef = selectable.entity.cached.roomReference;
				if (roomRef != null) {
					GhostRoom ghost = GhostRoom.Create (roomRef);
					newGhosts.Add (ghost);
				}
			}

			foreach (GhostRoom ghost in newGhosts) {
				// Each ghost joins the selectables and the selection and becomes the click-start
				// selectable, so with several rooms the last ghost ends up as it.
				_sketchStructure.selectables.Add (ghost.selectable);
				_sketchStructure.selectedObjects.Add (ghost.selectable);
				ghost.room2D.RemoveSelectables (_sketchStructure);
				_sketchStructure.inputClickStartSelectable = ghost.GetSelectable ();
			}
		}

		private void SelectedObjectsMove()
		{
            List<Selectable> selectedObjects = isOnSketch ? _sketchStructure.selectedObjects : _previewStructure.selectedObjects;
            Selectable inputSelectable = isOnSketch ? _sketchStructure.inputClickStartSelectable : _previewStructure.inputClickStartSelectable;
			Vector3 position = GetCurrentWorldClick ();
			// Moves only while the click-start selectable is still selected, and every moving
			// selectable gets the same world point.
			if (selectedObjects.Contains (inputSelectable)) {
				foreach (Selectable selectable in _movingSelectables) {
					selectable.move.Move (position, _structure);
				}
			}
		}

		private void SelectedObjectsStop()
		{
			Vector3 position = GetCurrentWorldClick ();
			// Stops in reverse order and ends move tracking for each element.
			for (int i = _movingSelectables.Count - 1; i >= 0; i--) {
				Selectable selectable = _movingSelectables [i];
				selectable.move.OnStop (position, _structure);
				SceneTrackers.EndMove (selectable.sceneElement);
			}
		}

		private Vector3 GetWorldClick(Vector3 screenPos) 
		{
            // Converts with the active structure's camera and forces y to 0, so all move positions
            // lie on the ground plane.
            return Utils.SetY ((isOnSketch ? _sketchStructure.camera.unityCamera : _previewStructure.camera.unityCamera).ScreenToWorldPoint (screenPos), 0f);
		}

		private Vector3 GetStartWorldClick()
		{
			return GetWorldClick (_input.clickStartScreenPosition);
		}

		private Vector3 GetCurrentWorldClick()
		{
			return GetWorldClick (_input.clickCurrentScreenPosition);
		}

		private void OnMovePropertyArea()
		{
			// Property-area handling runs only in preview and is skipped while the disclaimer is
			// being edited or no click cycle is active.
			if (_sketchStructure != null || !_input.clickCycleActive || CameraController.self.disclaimerController.IsEditing) 
				return;
			if (_input.clickStart)
			{
				_isOverArea = CameraController.self.aspectRationHandler.IsOverAreaProperty (_input.clickStartScreenPosition);
			}
			// A drag moves the area only when it was already selected and the click started over
			// it.
			if (_input.didDrag && _isAreaSelected && _isOverArea)
			{
				_didStartMoving = true;	
			}
			if (_input.isDeltaFromStartDrag && _didStartMoving && _isOverArea)
			{
				Vector3 r = _input.clickCurrentScreenPosition;
				CameraController.self.aspectRationHandler.MovePropertyArea (r);
			}
			if (_input.clickEnd)
			{
				// A release over UI leaves all area state untouched, including the moving flag.
				if (_input.wasClickUpOverUI)
					return;
				_isOverArea = CameraController.self.aspectRationHandler.IsOverAreaProperty (_input.clickCurrentScreenPosition);
				// A click over the area without a drag sets _isAreaSelected from
				// SelectAreaProperty, and a release away from a selected area calls it again.
				if (!_didStartMoving && _isOverArea)
				{
					_isAreaSelected = CameraController.self.aspectRationHandler.SelectAreaProperty (); 
				}
				if (!_isOverArea && _isAreaSelected)
				{
					_isAreaSelected = CameraController.self.aspectRationHandler.SelectAreaProperty ();
				}
				CameraController.self.aspectRationHandler.MoveAreaPropertyEnd();
					
				if (_isOverArea) {
					_didStartMoving = false;
					_isOverArea = false;
				}
			}
		}
	}
}
