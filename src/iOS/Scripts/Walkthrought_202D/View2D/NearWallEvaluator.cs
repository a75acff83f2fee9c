/*
 * Finds the wall nearest a position. Reset sets the position, sets the starting threshold and
 * clears the result. Each Check call then keeps the wall with the smallest absolute distance seen
 * so far.
 */
using Walkthrough2D.Preview;
using Walkthrough2D;
using UnityEngine;

namespace Walkthrough2D
{
    internal sealed class NearWallEvaluator
    {
        private float recordedNearest;
        public Wall nearestWall { get; private set; }
        private Vector3 comparePosition;

        public void Reset(Vector3 comparePosition, float startNear = float.PositiveInfinity)
        {
            this.comparePosition = comparePosition;
            // With a finite startNear, walls at or beyond that distance are never chosen. If every
            // wall is that far, nearestWall stays null.
            this.recordedNearest = startNear;
            nearestWall = null;
        }

        public void Check(Wall wall)
        {
            float distance = Mathf.Abs(wall.GetDistanceFromWall(comparePosition, true));
            // The comparison is strict, so ties go to the wall checked first. For distances 2 then
            // 2, the first wall is kept.
            if (distance < recordedNearest)
            {
                this.nearestWall = wall;
                recordedNearest = distance;
            }
        }
    }
}
