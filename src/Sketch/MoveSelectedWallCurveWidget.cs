/*
 * Bends a wall into an arc by dragging its curve handle. Start subscribes to hide the handle when
 * a joint handle is selected and opens a change-wall undo step. Move measures the pointer along
 * the normal of the wall's stable side, corrects for half the thickness, snaps the arc height and
 * places the handle at the new arc midpoint. OnStop applies one last Move and then fixes the
 * neighbouring side lengths.
 */
using System.Collections.Generic;
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
	public class MoveSelectedWallCurveWidget : IMovable
	{
		public V3 center { get; set; }

		public V3 initialWorldClickPosition { get; set; }
		public bool multi { get; set; }
		private HandleWidget _curvingHandle { get; set; }
        private WallReference _wallReference { get; set; }
		private Wall _wall { get { return _wallReference.wall; } }
		private WallMeasurable wallMeasurable { get; set; }
		
		private List<Selectable> _selectables;

		public MoveSelectedWallCurveWidget(HandleWidget curvingHandle, WallReference wallRef, List<Selectable> selectables)
		{
			_wallReference = wallRef;
			_selectables = selectables;
			_curvingHandle = curvingHandle;

			MeasureView measureView = _wallReference.entity.GetComponent<MeasureView>();
			if (measureView != null) {
				wallMeasurable = measureView.measurable as WallMeasurable;
			}
		}

		public void OnInitialMove(V3 offsetFromCenter, W2DStructure structure)
		{
			MoveWallJointWidget.onJointHandleSelect += HideHandle;
			UndoAction.StartLongAction();

			if (_wall != null)
				UndoAction.Add(UndoType.ChangeWall, _wall.gameObject);

			initialWorldClickPosition = _wall.midpoint;
		}

		public void OnStop(V3 position, W2DStructure structure)
		{
			Move(position, structure);
			_wall.FixNeighbouringSideLengths();
		}

		public void Move(V3 position, W2DStructure structure)
		{
			// Perpendicular Line method
			WallVec wallVec = _wall.wallVecs[0];
			// The distance is the signed projection from the stable side's midpoint onto that
			// side's direction turned 90 degrees counter-clockwise.
			V3 normal =  Utils.CounterClock90(wallVec.stableSideEndPt - wallVec.stableSidePt).normalized;
			initialWorldClickPosition = (wallVec.stableSidePt + wallVec.stableSideEndPt) / 2;
			position.y = initialWorldClickPosition.y;


			float distanceToMove = V3.Dot(position - initialWorldClickPosition, normal);
			// Half the thickness is removed or added by stable side. Example: pointer 1.0 along
			// the normal with thickness 0.2 gives 0.9 for side 0 and 1.1 for side 1.
			if (_wall.stableSideIndex == 0) {
				distanceToMove -= _wall.thickness / 2;
			} else {
				distanceToMove += _wall.thickness / 2;
			}

			// The side predicted for this distance supplies the length for snapping; with no side
			// the length stays -1, and it is passed on as is with a 0.2 snap step.
			int sideIndex = _wall.PredictStableSideIndex(distanceToMove);
			WallSide side = _wall.GetSide( sideIndex );
			float len = -1;
			if ( side != null ) {
				len = side.Length();
			}

			distanceToMove = Utils.SnapArcHeight( distanceToMove, len, 0.2f );
			_wall.sideArcHeight = distanceToMove;
			_curvingHandle.SetPos(_wall.wallVecs[0].arcMidPt);

			// Curve measurements are rebuilt each move only when the wall has a measurable view.
			if(wallMeasurable != null) {
				wallMeasurable.DestroyCurveRiseRun();
				wallMeasurable.ShowCurveMeasurments();
			}
		}

		/// <summary>
		/// Unsubscribes itself, so the handle is hidden only on the first joint selection after a
		/// drag starts.
		/// </summary>
		public void HideHandle()
		{
			_curvingHandle.Show(false);
			MoveWallJointWidget.onJointHandleSelect -= HideHandle;
		}

		bool IsParallelToOrigin(V3 normal1, V3 normal2)
		{
			var isParallelToAxis = false;

			var normalDot = V3.Dot(normal1, normal2);
			normalDot = Mathf.Abs(normalDot);
			if (normalDot == 1 || normalDot == 0) {
				isParallelToAxis = true;
			}
			return isParallelToAxis;
		}
	}
}
