/*
 * Draws a measurement line with arrow caps between two points and uses it to resize a room by
 * moving the walls nearest its ends. Create builds the game object, entity and Vectrosity line,
 * then hands off to UpdateLine. UpdateLine stores the points, clears the cached wall lookups,
 * redraws the line and fits a box collider to it. The wall getters find the nearest wall side to
 * each endpoint through roomRef and cache it until the next UpdateLine. ExpandRoom reads those
 * walls and moves them so the distance between the ends becomes the requested length.
 */
using UnityEngine;
using Vectrosity;
using System.Collections.Generic;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public class LineWidget : Widget
    {
        public Vector3 startPt { get; private set; }
        public Vector3 endPt { get; private set; }
        public Vector3 direction { get; private set; }
        private VectorLine _vectorLine;
        public RoomReference roomRef { get; private set; }

        public static float LINE_WIDTH = 0.3f;

        private WallVec _startWallVec;
        private WallVec _endWallVec;

        /// <summary>
        /// Both wall properties read through the lazily resolved WallVec getters below.
        /// </summary>
        public Wall startWall { get { return startWallVec.wall; } }
        public Wall endWall { get { return endWallVec.wall; } }
        public WallVec startWallVec
        {
            get
            {
                // The lookup runs only while the cache is empty and a room is attached. If
                // FindNearestWallSide returns null, the cache stays empty and the search repeats
                // on the next access.
                if (_startWallVec == null && roomRef != null && roomRef.archRoom != null)
                {
                    ArchRoom archRoom = roomRef.archRoom;
                    WallSide wallSide = archRoom.FindNearestWallSide(startPt);
                    if (wallSide != null)
                    {
                        _startWallVec = wallSide.GetWallVec();
                    }
                }

                return _startWallVec;
            }
        }

        public WallVec endWallVec
        {
            get
            {
                if (_endWallVec == null && roomRef != null && roomRef.archRoom != null)
                {
                    ArchRoom archRoom = roomRef.archRoom;
                    WallSide wallSide = archRoom.FindNearestWallSide(endPt);
                    if (wallSide != null)
                    {
                        _endWallVec = wallSide.GetWallVec();
                    }
                }

                return _endWallVec;
            }
        }

        public static LineWidget Create(Vector3 startPt, Vector3 endPt, Vector3 dir, RoomReference roomRef)
        {
            // Line thickness follows the camera's scale factor. For example, 0.3 × 2 gives 0.6.
            float width = LINE_WIDTH * CameraController.self.w2dScaleFactor;

            GameObject go = new GameObject("LineWidget");
            BaseEntity e = BaseEntity.Create();
            LineWidget line = e.AddComponent<LineWidget>();
            
            VectorLine vectorLine = new VectorLine(
                "RoomMeasurement",
                new List<Vector3>() { startPt, endPt },
                width
            );
            vectorLine.endCap = "Arrows";
            vectorLine.Draw3D();
            vectorLine.layer = UnityLayer.Sketch;
            vectorLine.color = UIThemeBindExtension.Get_SELECTION_BackgroundNormal();
            vectorLine.rectTransform.SetParent(go.transform);
            vectorLine.rectTransform.localPosition = Vector3.zero;
            line.go = go;
            line._vectorLine = vectorLine;

            line.roomRef = roomRef;

            go.tag = "Widget";
            // The entity's core is the Vectrosity line's own object, not the "LineWidget" object
            // that contains it.
            e.core.SetCore(vectorLine.rectTransform.gameObject);

            // UpdateLine overwrites the two points just given to the VectorLine and creates the
            // collider, so the widget is only clickable after this call.
            line.UpdateLine(startPt, endPt, dir);
            return line;
        }

        public void Destroy()
        {
            VectorLine.Destroy(ref _vectorLine);
        }

        /// <summary>
        /// Update the vector to the new parameters!
        /// 
        /// Note: This method assumes that the line is flat (no depth) and that the points
        /// are: leftmost--rightmost OR topmost--bottommost.
        /// </summary>
        public void UpdateLine(Vector3 startPt, Vector3 endPt, Vector3 dir)
        {
            // First, clear the start and end wallvecs to recalculate when needed
            _startWallVec = null;
            _endWallVec = null;

            this.startPt = startPt;
            this.endPt = endPt;
            this.direction = dir;

            float width = LINE_WIDTH * CameraController.self.w2dScaleFactor;

            float vectorLength = (endPt - startPt).magnitude;

            // Indices 0 and 1 rely on the two-point list built in Create.
            _vectorLine.points3[0] = startPt;
            _vectorLine.points3[1] = endPt;
            _vectorLine.SetWidth(width);
            _vectorLine.Draw3D();

            collider = _vectorLine.rectTransform.gameObject.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = _vectorLine.rectTransform.gameObject.AddComponent<BoxCollider>();
            }
            // The collider lives on the line's object, so the world midpoint of the line is
            // converted into that object's local space.
            collider.center = _vectorLine.rectTransform.InverseTransformPoint((startPt + endPt) / 2.0f);
            // Only the exact axis directions resize the collider; any other dir leaves the
            // previous size. For example, a line of length 4 along right gets size (4, 0.05, 0.1).
            if (dir == Vector3.right)
            {
                collider.size = new Vector3(vectorLength, 0.05f, 0.1f);
            }
            else if (dir == Vector3.forward)
            {
                collider.size = new Vector3(0.1f, 0.05f, vectorLength);
            }
        }

        /// <summary>
        /// Gives the distance between the projected endpoints in screen pixels.
        /// </summary>
        public float GetLengthInScreenSpace(Camera cam)
        {
            Vector3 startScreen = cam.WorldToScreenPoint(startPt);
            Vector3 endScreen = cam.WorldToScreenPoint(endPt);

            return (endScreen - startScreen).magnitude;

        }

        public void ExpandRoom(float length, ExpandDirection direction)
        {
            Vector3 dir = (endPt - startPt);
            // length becomes the change needed. For example, a line of 5 with a target of 7 gives
            // +2, and a target of 3 gives −2.
            length -= dir.magnitude;
            dir.Normalize();
            if(length < 0)
            {
                // For shrinking, the start→end direction is flipped so the same additions below
                // move the walls inward.
                dir = -dir;
                length = System.Math.Abs(length);
            }

            if (direction == ExpandDirection.MIDDLE)
            {
                // MIDDLE splits the change between both walls, so +2 moves each wall by 1.
                length /= 2;
            }
            // All wall moves are bracketed by StartMoveWall and EndMoveWall.
            Wall.StartMoveWall();
            if (direction == ExpandDirection.LEFT || direction == ExpandDirection.MIDDLE)
            {
                Vector3 leftWallCenter = startWall.midpoint;
                // Moving by −dir pushes the start wall away from the end wall when growing.
                Vector3 leftMove = leftWallCenter - (dir * length);
                startWall.MoveWall(leftMove, leftWallCenter, 0.001f);
            }
            if (direction == ExpandDirection.RIGHT || direction == ExpandDirection.MIDDLE)
            {
                Vector3 rightWallCenter = endWall.midpoint;
                Vector3 rightMove = rightWallCenter + (dir * length);
                endWall.MoveWall(rightMove, rightWallCenter, 0.001f);
            }
            Wall.EndMoveWall();
            Debug.Log("Room expanded!");
        }

    }
}
