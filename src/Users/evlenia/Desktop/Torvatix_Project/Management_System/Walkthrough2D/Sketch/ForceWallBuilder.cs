/*
 * Finds which existing walls a new wall is being drawn from and where the pointer should start.
 * Search tries three sources in order: the wall currently being drawn, then a wall joint within
 * the snap distance on the current storey, then the nearest wall within that distance.
 * relativeWalls, pointerPosition and nearestJoint are rebuilt on every Search call.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Walkthrough2D.Sketch
{
    sealed class FromWalls
    {
        List<WallVec> _relativeWalls;
        List<Directable> _invalidDirections;
        NearWallEvaluator _nearWall;
        DrawThresholds _threshold;
        W2DStructure _structure;

        public IList<WallVec> relativeWalls { get { return _relativeWalls; } }
        public Vector3 pointerPosition { get; private set; }
        public WallJoint nearestJoint { get; private set; }

        float snapDistance { get { return _threshold.snap.inWorld; } }
        Storey storey { get { return camController.currentStorey; } }
        CameraController camController { get { return CameraController.self; } }

        public FromWalls(DrawThresholds threshold)
        {
            _threshold = threshold;
            _invalidDirections = new List<Directable>();
            _relativeWalls = new List<WallVec>();
            _nearWall = new NearWallEvaluator();
        }

        // Locates walls the user is drawing from, updates the pointer position relative to those walls.
        public void Search(Vector3 point, W2DStructure target, Wall currentDrawnWall)
        {
            _relativeWalls.Clear();
            pointerPosition = point;
            nearestJoint = null;
            _structure = target;

            if (currentDrawnWall != null)
            {
                // While drawing, only the drawn wall's first vector counts, and the pointer moves
                // to that wall's end point.
                _relativeWalls.Add(currentDrawnWall.wallVecs[0]);
                pointerPosition = currentDrawnWall.endPt;
                nearestJoint = currentDrawnWall.endJoint;
            }
            else if ((nearestJoint = WallJoint.Find(storey, point, snapDistance)) != null)
            {
                WallVec wallVec = null;
                // ForEachWallVec takes the previous vector and returns the next one, or null when
                // done, so every vector at the joint is collected. The pointer then snaps to the
                // joint.
                while ((wallVec = nearestJoint.ForEachWallVec(wallVec)) != null)
                    _relativeWalls.Add(wallVec);
                pointerPosition = nearestJoint.pt;
            }
            else
            {
                // With no joint nearby, the pointer stays at the raw point and nearestJoint stays
                // null.
                Wall wall = FindNearestWallOnStorey(pointerPosition);
                if (wall != null)
                {
                    _relativeWalls.Add(wall.wallVecs[0]);
                }
            }
        }

        Wall FindNearestWallOnStorey(Vector3 pt)
        {
            if (storey == null)
                return null;
            //Find Nearest Wall
            _nearWall.Reset(pt, snapDistance);
            // Walks the storey's linked list of walls; the evaluator keeps the nearest wall within
            // the snap distance.
            for (Wall wall = storey.firstWall; wall != null; wall = wall.nextWall)
                _nearWall.Check(wall);
            return _nearWall.nearestWall;
        }
    }
}
