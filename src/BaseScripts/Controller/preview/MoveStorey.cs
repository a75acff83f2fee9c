/*
 * Drags a storey across the horizontal plane in the preview. OnInitialMove stores the offset
 * between the grab point and the target transform. Each Move subtracts that offset, drops the
 * height, moves the storey reference there and then refreshes the dependent views of every storey
 * structure. OnStop does nothing, so OnInitialMove must run before the first Move or the offset
 * stays zero.
 */
using UnityEngine;

namespace Walkthrough2D.Preview
{
	public class MoveStorey : IMovable
	{
		private ArchRoom _room;
		private StoreyReference _storeyReference;
		private Transform _target;
		private Vector3 offsetPosition;

		private MoveStorey(){}

		public MoveStorey (StoreyReference storeyReference, Transform target)
		{
			this._storeyReference = storeyReference;
			this._target = target;
		}
			
		public bool multi { get; set;}

		public Vector3 center
		{
			get{return Vector3.zero;}
		}

		public Vector3 initialWorldClickPosition { get; set;}

		public void Move(Vector3 pos, W2DStructure structure)
		{
			// Subtracting the offset keeps the grabbed point under the pointer: with a target at
			// (4,0,1) clicked at (5,0,3), the offset is (1,0,2), so a pointer at (9,0,3) moves the
			// storey to (8,0,1).
			Vector3 nonYOffsetPosition = pos - offsetPosition;
			nonYOffsetPosition.y = 0;

			_storeyReference.MoveTo(nonYOffsetPosition);
			UpdateStairsPosition (structure);
		}

		public void OnInitialMove (Vector3 pos, W2DStructure structure)
		{
			offsetPosition = pos - _target.transform.position;
		}

		public void OnStop(Vector3 position, W2DStructure structure)
		{
		}

		private void UpdateStairsPosition(W2DStructure structure)
		{
			// Expects a PreviewStructure, because the loops below read its storeyStructures.
			PreviewStructure previewStructure = structure as PreviewStructure;
			for (int i = 0; i < previewStructure.storeyStructures.Count; i++) 
			{
				W2DStructure localStructure = previewStructure.storeyStructures [i];

				for (int j = 0; j < localStructure.stairs.Count; j++) 
				{
					localStructure.stairs [j].view.refresher.Refresh ();
				}

				foreach (Object2D obj in localStructure.object2D) 
				{
					obj.view.refresher.Refresh ();
				}

				foreach (RoomLabel label in localStructure.roomLabels) 
				{
					label.Refresh();
				}

				// Openings are rebuilt only for entries still listed in the tracker's alive
				// collection.
				foreach (RawOpening rawOpening in localStructure.openingTracker.alive) {
					WindowMould2D.Update (rawOpening.opening);
				}
			}
		}
	}
}
