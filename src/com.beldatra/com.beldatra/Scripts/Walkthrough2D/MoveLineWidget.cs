/*
 * Drags one of a room's dimension lines across the room. When the drag starts, the line in the
 * other direction and its measurement are destroyed, and _roomRef.archRoom.Remove(0.1f) runs as a
 * coroutine. Each move recomputes the line's end points through the pointer and applies them only
 * if they lie inside the room's flat mesh. Stopping selects the room again, marks line widgets
 * dirty and creates an apply button.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class MoveLineWidget : IMovable
	{
		RoomReference _roomRef;
		RoomDimensions _roomDimensions;
		LineWidget _line;
		MeasureView _lineMeasureView;

		public Vector3 center
		{
			set;
			get;
		}

		public Vector3 initialWorldClickPosition
		{
			get;
			set;
		}

		public bool multi
		{
			get;
			set;
		}

		public MoveLineWidget(LineWidget line, RoomReference roomRef, RoomDimensions roomDimensions)
		{
			_line = line;
			_roomRef = roomRef;
			_roomDimensions = roomDimensions;
		}

		public void Move (Vector3 position, W2DStructure structure)
		{
			SketchStructure sketcher = structure as SketchStructure;
			SetLineEndPoints (position, sketcher);
		}

		public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure structure)
		{
			
			SketchStructure sketcher = structure as SketchStructure;
			initialWorldClickPosition = sketcher.input.clickCurrentWorldPosition;
			_lineMeasureView = BaseEntity.GetComponent<MeasureView> (_roomDimensions.entity);
			RoomDimensionsMeasurable roomDimensionsMeasurable = _lineMeasureView.measurable as RoomDimensionsMeasurable;
			// A line running right drops the vertical line, a line running forward drops the
			// horizontal one, and any other direction destroys neither.
			if (_line.direction == Vector3.right) {
				_roomDimensions.DestroyVerticalLineWidget();
				roomDimensionsMeasurable.verticalLineMeasurable.Destroy ();
			} else if (_line.direction == Vector3.forward) {
				_roomDimensions.DestroyHorizontalLineWidget();
				roomDimensionsMeasurable.horizontalLineMeasurable.Destroy ();
			}
			structure.controller.StartCoroutineFromMono(_roomRef.archRoom.Remove (0.1f));
		}

		public void OnStop(Vector3 position, W2DStructure structure)
		{
			SketchStructure sketcher = structure as SketchStructure;
			SetLineEndPoints (position, sketcher);
			sketcher.selectedObjects.Clear ();
			sketcher.selectedObjects.Add (_roomRef.GetSelectable ());
			sketcher.isLineWidgetDirty = true;
			_roomRef.archRoom.CreateApplyButton ();
		}

		private void SetLineEndPoints(Vector3 position, SketchStructure sketcher)
		{
			// Rooms that are not interior ignore the drag entirely.
			if (!_roomRef.archRoom.isInterior) 
				return;
			Vector3 globalPosition = position;
			List<Vector3> newLinePositions = new List<Vector3> ();
			// Keeps the line's own height, so only x and z follow the pointer.
			globalPosition = new Vector3 (globalPosition.x, _line.startPt.y, globalPosition.z);
			// Each rejection returns before anything changes, so the line stays at its last
			// accepted position whenever the pointer or either computed end leaves the flat mesh.
			if (!_roomRef.archRoom.IsPointInFlatMesh(position)) return;
			_roomRef.archRoom.GetDimensionLineEndPoints (out newLinePositions, globalPosition, _line.direction);
			if (!_roomRef.archRoom.IsPointInFlatMesh(newLinePositions[0]) || !_roomRef.archRoom.IsPointInFlatMesh(newLinePositions[1]))
				return;
			_line.UpdateLine (newLinePositions [0], newLinePositions [1], _line.direction);
			// _lineMeasureView is set only in OnInitialMove.
			if (_lineMeasureView != null)
			{
				_lineMeasureView.measurable.Refresh ();
			}

			// Records the accepted pointer position on the room as the last known good position
			// for this direction.
			if (_line.direction == Vector3.right) {
				_roomRef.archRoom.hLineLastKnownGoodPos = globalPosition;
			} else if (_line.direction == Vector3.forward) {
				_roomRef.archRoom.vLineLastKnownGoodPos = globalPosition;
			}
		}
	}
}
