/*
 * Drags one end of a wall opening along its wall by projecting the pointer onto the wall's
 * direction. OnInitialMove records the opening's start and end distances and the handle position,
 * and opens a resize step through ResizeHandler. Each Move rebuilds the dragged end from those
 * recorded values plus the projected offset, so the result depends on the total drag rather than
 * on summed steps. OnStop hides the selection and closes the resize step.
 */
using System;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MoveOpeningWidget : IMovable
    {
		/// <summary>
		/// Distances captured at drag start; Move always offsets from these, never from the
		/// opening's current values.
		/// </summary>
		private float initialStartDist = 0f;
		private float initialEndDist = 0f;

		public bool multi { get; set; }

		public V3 center { get; set; }
		public V3 initialWorldClickPosition { get; set; }

		private Opening _opening { get { return _rawOpening.opening; } }


		private bool _isMovingStartPt;
		private RawOpening _rawOpening;
		private HandleWidget _widget;
		private MeasureView _view;
		public MoveOpeningWidget(RawOpening rawOpening, HandleWidget widget, bool isMovingStartPt, MeasureView view)
        {
			_rawOpening = rawOpening;
			_widget = widget;
			_isMovingStartPt = isMovingStartPt;
			_view = view;
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure sketcher)
		{
			initialStartDist = _opening.startDist;
			initialEndDist = _opening.endDist;

			initialWorldClickPosition = _widget.go.transform.position;
			ResizeHandler.StartResizeOpening(_opening, UndoType.ResizeOpening);
		}

		public void Move(V3 position, W2DStructure sketcher)
		{
			// Flattening to the click height keeps vertical pointer differences out of the
			// projection. Example: wall along +X, pointer moved (0.3, 0, 0.1) from the click gives
			// distanceToMove 0.3, so a start end at 1.0 becomes 1.3.
			position.y = initialWorldClickPosition.y;
			V3 direction = _opening.GetWorldEndPt() - _opening.GetWorldStartPt();
			direction.Normalize();
			float distanceToMove = V3.Dot(position - initialWorldClickPosition, direction);

			float startDist = initialStartDist;
			float endDist = initialEndDist;
			if (_isMovingStartPt) {
				startDist += distanceToMove;
			}
			else {
				endDist += distanceToMove;
			}

			// The handle follows the projected point even when the opening itself is not updated
			// below.
			V3 worldPos = initialWorldClickPosition +  distanceToMove * direction;
			_widget.SetPos(worldPos);

			// The opening only moves while start stays before end; a drag that would meet or cross
			// the other end leaves the opening at its last valid span.
			if (startDist < endDist) {
				CameraController.self.MoveOpening(_opening, _opening.wall, startDist, endDist, _opening.bottom, _opening.top, false, true);
			}

			_opening.RequestWallRoomUpdates();
			MainSystem.shared.InformOpeningRefresh(_rawOpening.opening);
			if (_view != null)
				_view.measurable.Refresh();
		}

		public void OnStop(V3 position, W2DStructure sketcher)
		{
			_widget.GetSelectable().select.Hide();

			ResizeHandler.EndResizeOpening(_opening);
		}
	}
}
