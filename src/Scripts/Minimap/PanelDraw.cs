/*
 * Draws a door panel on the minimap as a Vectrosity 3D line, with an optional swing arc. Create
 * spawns the prefab, stores the panel's endpoints and hinge flattened to y 0, and draws the panel
 * line. AddSwingLine works out the arc's start angle from the panel, holder and door directions,
 * then draws a fixed-width arc around the hinge. RedrawLines redraws the panel line and any arc,
 * switching the Vectrosity camera first when needed. Both lines are parented to `holder` and
 * destroyed with this component.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public class PanelDraw : MonoBehaviour
    {
        private Panel panel;
        [SerializeField] private Vector3 _startPt;
        [SerializeField] private Vector3 _endPt;
        [SerializeField] private Vector3 _hingePt;
        [SerializeField] private Vector3 _dir;
        [SerializeField] private bool _isNormalAngle;
        [SerializeField] private float _startAngle;
        [SerializeField] private float _endAngle;

        private VectorLine _panelLine;
        private VectorLine _curveLine;

        public GameObject holder { get; private set; }
        public VectorLine panelLine => _panelLine;
        public VectorLine curveLine => _curveLine;

        /// <summary>
        /// The swing arc always spans this many degrees past its start angle.
        /// </summary>
        private const float DOOR_ANGLE = 40;

        public static PanelDraw Create(Panel panel)
        {
            // The prefab must exist under Resources, or Instantiate gets null.
            var go = Instantiate(Resources.Load<GameObject>("Minimap/DoorPanelPrefab"));
            var pd = go.AddComponent<PanelDraw>();
            pd.panel = panel;
            pd.holder = go;

            pd.GetPanelEndpoints();
            pd.DrawPanelLines();

            return pd;
        }

        private void GetPanelEndpoints()
        {
            panel.GetWorldEndPoints(out var endA, out var endB, out var hinge);

            // The points are flattened to the ground plane, so every line and arc lies at y 0.
            endA.y = endB.y = hinge.y = 0;
            _startPt = endA;
            _endPt = endB;
            _hingePt = hinge;
        }

        public void RedrawLines(Camera cam = null)
        {
            //This is not true when undo / redo changes the door to double door. In this case, the panelLine will be null
            if (cam != null && VectorLine.Camera3D != cam)
            {
                VectorLine.SetCamera3D(cam);
            }

            DrawPanelLines();

            if (_curveLine != null)
                DrawAndParentLine(_curveLine);
        }

        private void DrawPanelLines()
        {
            List<Vector3> points = new List<Vector3>(2)
            {
                _startPt,
                _endPt
            };

            // Single and double doors draw only `panelWidth` along the start-to-end direction; for
            // example, start (0,0,0), end (2,0,0) and width 0.9 give an end of (0.9,0,0). Other
            // door types draw the full segment.
            if (panel.parentDoor.type == Door.Type.Single || panel.parentDoor.type == Door.Type.Double)
            {
                var heightInMeters = 1f;
                //[0] -> [1]
                var dir = (points[1] - points[0]);
                var magnitude = dir.magnitude;
                dir.Normalize();
                points[1] = ((dir * panel.parentDoor.panelWidth) + points[0]);
            }

            // The first call creates the line with the panel's thickness and styling; later calls
            // only swap in the new points.
            if (_panelLine == null)
            {
                _panelLine = new VectorLine("Panel", points, panel.GetPanelThickness());
                _panelLine.color = MainSystem.userPrefs.defaultWallLineColour;
                _panelLine.texture = Resources.Load("Minimap/ThickLine_black") as Texture2D;
            }
            else
                _panelLine.points3 = points;

            DrawAndParentLine(_panelLine);
        }
        public void AddSwingLine(bool flipDoorDir=false)
        {
            // Any earlier arc is removed first, so calling this again replaces the arc rather than
            // stacking one on top.
            VectorLine.Destroy(ref _curveLine);
            SetAngles(flipDoorDir);
            DrawCurveLine(_startAngle, _endAngle);
        }

        private const float arcThickness = 0.02f;

        public static float GetArcThickness()
        {
            // Arc width scales with the camera factor; 0.02 with a factor of 2 gives 0.04.
            return arcThickness * CameraController.self.w2dScaleFactor;
        }

        private const float DIAMETER_OFFSET = 0.02f;

        private void DrawCurveLine(float startDegrees, float endDegrees)
        {
            Vector3 center = _hingePt;
            // The radius sits 0.01 inside the panel width; for example, a width of 0.9 gives 0.89.
            var radius = panel.parentDoor.panelWidth - DIAMETER_OFFSET / 2f;
            _curveLine = new VectorLine("CurveLine", new List<Vector3>(16), GetArcThickness());
            _curveLine.texture = Resources.Load("Minimap/ThickLine_black") as Texture2D;
            _curveLine.color = MainSystem.userPrefs.defaultWallLineColour;
            _curveLine.joins = Joins.Weld;

            // The arc lies in the horizontal plane (normal Vector3.up), centred on the hinge.
            _curveLine.MakeArc(center, Vector3.up, radius, radius, startDegrees, endDegrees);
            DrawAndParentLine(_curveLine);
        }

        private void DrawAndParentLine(VectorLine line)
        {
            // The line is drawn before its rectTransform is parented, so it then moves with
            // `holder`.
            line.Draw3D();
            line.rectTransform.SetParentAndFollow(holder.transform);
        }

        //swap start / end so normal angles are set correctly depending if the wall is flipped

        /// <summary>
        /// Current doesnt accomodate single door doors flip doors
        /// </summary>
        private void SetAngles(bool flipDoorDir=false)
        {
            // The start angle is the unsigned angle from holder forward to the panel direction.
            // The end angle, used only to choose swaps, is the angle to the reversed door
            // direction. Example: forward (0,0,1), panel (1,0,0), right (1,0,0) and door direction
            // (0,0,-1) give start 90, end 0 and a normal angle. Start is larger, so the angles
            // swap to 0/90. On a non-diagonal wall without flip, a left swing swaps them back to
            // 90, and the arc ends at 130.
            var door = panel.parentDoor;
            Vector3 panelDir = (_endPt - _startPt);
            Vector3 doorDirection = door.GetDoorDirection();
            panelDir.Normalize();

            bool hingeAtStart = door.hingeAtStart;
            bool swingLeft = door.swingLeft;
            var doorSwingDir = door.GetDoorSwingDirection();
            var wallDir = door.opening.wall.GetDirection();

            _dir = holder.transform.forward;
            _isNormalAngle = Vector3.Dot(holder.transform.right, panelDir) > 0;

            // The door direction is reversed by default, and `flipDoorDir` reverses it again, back
            // to the raw direction.
            doorDirection = -doorDirection;
            if (flipDoorDir)
            {
                doorDirection = -doorDirection;
            }

            _startAngle = Vector3.Angle(holder.transform.forward, panelDir);
            _endAngle = Vector3.Angle(holder.transform.forward, doorDirection);

            // Angles within 20 degrees of each other skip both branches below and are handled by
            // the small-angle block instead.
            var angleIsVerySmall = Mathf.Abs(_endAngle - _startAngle) < 20;

            #region Variables for second set

            // The swing counts as diagonal only when its x and z have the same strict sign; a zero
            // component is never diagonal.
            bool diagonalWall = (doorSwingDir.x > 0 && doorSwingDir.z > 0) || (doorSwingDir.x < 0 && doorSwingDir.z < 0);

            #endregion

            // Negating both angles when the panel points against holder right turns the unsigned
            // angles into signed ones for that side.
            if (!_isNormalAngle)
            {
                _startAngle = -_startAngle;
                _endAngle = -_endAngle;
            }

            if (_startAngle > _endAngle && (!angleIsVerySmall))
            {
                SwapStartEndAngles();
                if (!diagonalWall)
                {
                    if (flipDoorDir)
                    {
                        // Both halves test `!swingLeft`, so hinge position does not matter here: a
                        // right swing undoes the swap.
                        if ((hingeAtStart && !swingLeft) || ((!hingeAtStart) && !swingLeft))
                        {
                            SwapStartEndAngles();
                        }
                    }
                    else if ((!hingeAtStart && swingLeft) || ((hingeAtStart && swingLeft)))
                    {
                        SwapStartEndAngles();
                    }
                }
                else if (diagonalWall)
                {
                    if (flipDoorDir)
                    {
                        if (_isNormalAngle)
                        {
                            // The strict bounds leave out walls with x exactly 0, 1 or -1; those
                            // keep their angles unchanged.
                            if (wallDir.x > 0 && wallDir.x < 1)
                            {
                                if (hingeAtStart && swingLeft)
                                {
                                    _startAngle = -_startAngle;
                                }
                            }
                            else if (wallDir.x > -1 && wallDir.x < 0)
                            {
                                if (!hingeAtStart && swingLeft)
                                {
                                    _startAngle = -_startAngle;
                                }
                            }
                        }
                        else
                        {
                            if (wallDir.x > -1 && wallDir.x < 0)
                            {
                                if (hingeAtStart && swingLeft)
                                {
                                    _startAngle = -_startAngle;
                                }
                            }
                            else if (wallDir.x > 0 && wallDir.x < 1)
                            {
                                if (!hingeAtStart && swingLeft)
                                {
                                    _startAngle = -_startAngle;
                                }
                            }
                        }
                    }
                    else if (_isNormalAngle)
                    {
                        if (wallDir.x > 0 && wallDir.x < 1)
                        {
                            if (!hingeAtStart && !swingLeft)
                            {
                                _startAngle = -_startAngle;
                            }
                        }
                        else if (wallDir.x > -1 && wallDir.x < 0)
                        {
                            if (hingeAtStart && !swingLeft)
                            {
                                _startAngle = -_startAngle;
                            }
                        }
                    }
                    else
                    {
                        if (wallDir.x > 0 && wallDir.x < 1)
                        {
                            if (hingeAtStart && !swingLeft)
                            {
                                _startAngle = -_startAngle;
                            }
                        }
                        else if (wallDir.x > -1 && wallDir.x < 0)
                        {
                            if (!hingeAtStart && !swingLeft)
                            {
                                _startAngle = -_startAngle;
                            }
                        }
                    }
                }
            }
            else if (_endAngle > _startAngle && (!angleIsVerySmall))
            {
                if (diagonalWall)
                {
                    if (flipDoorDir)
                    {
                        // Both halves test `swingLeft`: with a flip, a left swing swaps and then
                        // negates the new start.
                        if ((hingeAtStart && swingLeft) || ((!hingeAtStart) && swingLeft))
                        {
                            SwapStartEndAngles();
                            _startAngle = -_startAngle;
                        }
                    }
                    else if ((hingeAtStart && !swingLeft) || (!hingeAtStart && !swingLeft))
                    {
                        SwapStartEndAngles();
                        _startAngle = -_startAngle;
                    }
                }
            }

            // Only the diagonal swap has a lasting effect, because `_endAngle` is recomputed from
            // the start angle right after; after the swap the start becomes the negated old end.
            if (angleIsVerySmall)
            {
                _endAngle = -_endAngle;
                if (diagonalWall)
                {
                    SwapStartEndAngles();
                }
            }

            // Whatever branch ran, only `_startAngle` survives, and the arc is fixed at 40 degrees
            // wide.
            _endAngle = _startAngle + DOOR_ANGLE;
        }

        private void SwapStartEndAngles()
        {
            var temp = _startAngle;
            _startAngle = _endAngle;
            _endAngle = temp;
        }


        /// <summary>
        /// Both lines are destroyed here, so they do not outlive the holder object.
        /// </summary>
        private void OnDestroy()
        {
            VectorLine.Destroy(ref _panelLine);
            VectorLine.Destroy(ref _curveLine);
        }
    }
}
