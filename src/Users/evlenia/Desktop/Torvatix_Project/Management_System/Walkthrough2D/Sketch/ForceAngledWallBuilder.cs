/*
 * Builds the set of candidate directions an angled wall may snap to, then picks the one closest to
 * a target. PopulateDirectables adds world directions spaced every interval of degrees. It also
 * adds the same steps around the one or two reference walls that enclose the raw direction. It
 * then removes duplicates, along with directions that lie too close to those walls or outside
 * them. GetClosestDirection returns the entry with the smallest angle to the target.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Walkthrough2D.Sketch
{
	sealed class WallDirectionOptions
	{
		IList<WallVec> _relativeWalls;
		List<Directable> _directables = new List<Directable>();
		FromWalls _fromWalls;
		int _intervals;

		public bool allowRelative = true;
		public bool allowWorld = true;

		public WallDirectionOptions(FromWalls fromWall)
		{
			_fromWalls = fromWall;
		}

		/// <summary>
		/// Returns null when the list is empty; when two angles are equal, the earlier entry wins.
		/// </summary>
		public Directable GetClosestDirection(Directable target)
		{
			float minAngle = float.PositiveInfinity;
			Directable closestVec = null;
			foreach (Directable d in _directables)
			{
				float angle = Mathf.Abs(Vector3.Angle(target.direction, d.direction));
				if (angle < minAngle)
				{
					closestVec = d;
					minAngle = angle;
				}
			}
			return closestVec;
		}

		public void PopulateDirectables(int intervals, IList<WallVec> relativeWalls, Vector3 guidePos, Vector3 rawDirection, bool isAtJoint)
		{
			_directables.Clear();
			// Example: an interval of 45 gives eight steps; an interval of 7 throws because 360 is
			// not a multiple of it.
			if ((360 % intervals) != 0)
				throw new System.Exception("Invalid Angled Interval, not divisible for 360deg");

			// Copied so that later changes to the caller's list do not affect the checks below.
			_relativeWalls = new List<WallVec>(relativeWalls);
			_intervals = intervals;
			if (allowWorld)
				PopulateFromWorld();

			if (allowRelative)
			{
				WallVec[] containingVecs = FindWallVecsContaining(rawDirection);
				if (containingVecs != null)
				{
					PopulateFromRelative(containingVecs[0].dir);
					PopulateFromRelative(containingVecs[1].dir);
				}
				else if (_relativeWalls.Count == 1)
					PopulateFromRelative(_relativeWalls[0].dir);
			}

			RemoveOverlappingWall();
			RemoveIrrelevantWalls(guidePos, rawDirection, isAtJoint);
		}

		void PopulateFromRelative(Vector3 direction)
		{
			// This is the angle of the direction in the XZ plane, and each step of k degrees is
			// added to it. For an interval of 45, Vector3.right gives 0, 45, 90 and so on up to
			// 315 degrees.
			float offset = Mathf.Atan2(direction.z, direction.x);
			for (int k = 0; k < 360; k += _intervals)
			{
				float n = k * Mathf.Deg2Rad + offset;
				VectorDirectable vecDir = new VectorDirectable(new Vector3(Mathf.Cos(n), 0, Mathf.Sin(n)));
				_directables.Add(vecDir);
			}
		}

		void PopulateFromWorld()
		{
			PopulateFromRelative(Vector3.right);
		}

		void RemoveOverlappingWall()
		{
			// Walks backwards and removes an entry when an earlier one matches within 0.001, so
			// the first copy is kept. This happens, for example, when a relative wall runs along a
			// world axis.
			for (int target = _directables.Count - 1; target >= 0; target--)
			{
				Directable targetDir = _directables[target];
				for (int candidate = target - 1; candidate >= 0; candidate--)
				{
					if (Utils.AlmostEqual(_directables[candidate].direction, targetDir.direction, 0.001f))
					{
						_directables.RemoveAt(target);
						break;
					}
				}
			}
		}

		void RemoveIrrelevantWalls(Vector3 guidePos, Vector3 rawDirection, bool isAtJoint)
		{
			if (_relativeWalls.Count == 0)
				return;

			// Between two walls, a direction must lie between them and be at least 10 degrees from
			// each. With one wall, directions within 10 degrees of it are removed; away from a
			// joint, directions within 10 degrees of its reverse are removed too.
			const float minAngle = 10f;
			WallVec[] containingVecs = FindWallVecsContaining(rawDirection);
			for (int k = _directables.Count - 1; k >= 0; k--)
			{
				Vector3 dir = _directables[k].direction;
				if (containingVecs != null)
				{
					Vector3 vecDir_0 = containingVecs[0].GetDirection(guidePos, SubdivisionType.Smooth);
					Vector3 vecDir_1 = containingVecs[1].GetDirection(guidePos, SubdivisionType.Smooth);
					if (!Utils.IsDirectionBetween(dir, vecDir_0, vecDir_1) ||
					    Vector3.Angle(vecDir_0, dir) < minAngle ||
					    Vector3.Angle(vecDir_1, dir) < minAngle)
					{
						_directables.RemoveAt(k);
					}
				}
				else
				{
					float angle = Vector3.Angle(_relativeWalls[0].GetDirection( guidePos, SubdivisionType.Smooth), dir);
					if (angle < minAngle || (!isAtJoint && angle > (180f - minAngle)))
						_directables.RemoveAt(k);
				}
			}
		}

		WallVec[] FindWallVecsContaining(Vector3 direction)
		{
			int count = _relativeWalls.Count;
			if (count < 2)
				return null;

			int other;
			// Checks adjacent pairs from the end of the list. If no pair encloses the direction,
			// the loop leaves other at 0 and the pair is built with index 0.
			for (other = count - 1; other >= 1; other--)
			{
				WallVec candidateVec = _relativeWalls[other - 1];
				WallVec targetVec = _relativeWalls[other];
				if (Utils.IsDirectionBetween(direction, candidateVec.dir, targetVec.dir))
					break;
			}
			return new WallVec[] { _relativeWalls[Utils.DecMod(other, count)], _relativeWalls[other] };
		}

		public IEnumerable<Directable> enumerableDirectables { get { return _directables; } }
	}

}
