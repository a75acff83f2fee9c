/*
 * Rotates a game object about the vertical axis while a rotation handle is dragged, writing the
 * yaw straight to its transform. OnInitialMove records an undo entry and the start point and yaw.
 * Move turns the angle swept around the widget's bounding-box center into a new yaw. OnStop
 * releases the widget and hides the selection. The object is never picked up, snapped or
 * reparented.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;

public class MoveRotationWidgetObject : IMovable
{
    #region Fields

    public Vector3 center { get; set; }

    public Vector3 initialWorldClickPosition { get; set; }

    public bool multi { get; set; }

    private Vector3 startHitPt;

    private float startAngle
        ;
    private GameObject _objectToRotate;
    private RotationWidget _rotation3DWidget;
    private Rotation2DWidget _rotation2DWidget;
    private GameObject previousParent;
    #endregion Fields

    #region Constructors

    public MoveRotationWidgetObject(Rotation2DWidget rotationWidget, GameObject objectToRotate)
    {
        _objectToRotate = objectToRotate;
        _rotation3DWidget = rotationWidget.go.GetComponent<RotationWidget>();
        _rotation2DWidget = rotationWidget;
    }

    #endregion Constructors

    #region Methods

    public void Move(Vector3 position, W2DStructure sketcher)
    {
        Camera photonCamera = sketcher.camera.unityCamera;
        Ray ray = photonCamera.ScreenPointToRay(photonCamera.WorldToScreenPoint(position));
        Vector3 intersect = Vector3.zero;
        float angle = 0f;
        // If the pointer ray misses the plane, the yaw stays unchanged but Grab still runs.
        if (Utils.PlaneIsectLine(out intersect, Vector3.up, -startHitPt.y, ray.origin, ray.direction))
        {
            Vector3 min, max;
            //assuming rotation widget does not change object's pivot
            Utils.GetBBox(_rotation3DWidget.gameObject, out min, out max);
            Vector3 center = (min + max) / 2f;

            var startVec = new Vector2(startHitPt.x - center.x, startHitPt.z - center.z);
            var currentVec = new Vector2(intersect.x - center.x, intersect.z - center.z);

            // The angle is unsigned until the clockwise check. For example, a start yaw of 10 and
            // a 45 degree sweep give 55 clockwise or -35 counter-clockwise.
            angle = Vector2.Angle(startVec, currentVec);

            if (!Utils.IsClockwise(startVec, currentVec))
            {
                angle = -angle;
            }
            angle += startAngle;

            // Only the y component is replaced, so any x and z tilt of the object is kept.
            Vector3 eulerAngles = _objectToRotate.transform.eulerAngles;
            eulerAngles.y = angle;
            _objectToRotate.transform.eulerAngles = eulerAngles;
        }
        _rotation3DWidget.Grab();
    }

    public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
    {
        UndoAction.Add(UndoType.RotateObject, _objectToRotate);
        // startHitPt comes from initialWorldClickPosition, which this class never assigns, so the
        // caller has to set it before this call.
        startHitPt = initialWorldClickPosition;
        startAngle = _objectToRotate.transform.eulerAngles.y;
        _rotation3DWidget.Grab();
    }

    public void OnStop(Vector3 position, W2DStructure sketcher)
    {
        _rotation3DWidget.Release();
        Rotation2DWidget rotation2D = _rotation2DWidget;
        rotation2D.GetSelectable().select.Hide();
    }
    #endregion Methods
}
