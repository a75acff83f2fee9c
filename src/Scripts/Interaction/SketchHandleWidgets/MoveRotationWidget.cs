/*
 * Rotates a placed object about the vertical axis while a rotation handle is dragged.
 * OnInitialMove records an undo entry, the start point and yaw, and the current parent, then picks
 * the object up. Move casts the pointer onto a plane and turns the angle swept around the widget's
 * bounding-box center into a yaw, which it passes to the object's snapping setter. OnStop puts the
 * object down under the recorded parent and releases the widget. Move relies on startHitPt and
 * startAngle, so OnInitialMove must come first.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;

public class MoveRotationWidget : IMovable
{
    #region Fields

    public Vector3 center { get; set; }

    public Vector3 initialWorldClickPosition { get; set; }

    public bool multi { get; set; }

    private Vector3 startHitPt;

    private float startAngle;
    private ObjectInfo _objectInfo;
    private GameObject _objectToRotate;
    private RotationWidget _rotation3DWidget;
    private Rotation2DWidget _rotation2DWidget;
    private GameObject previousParent;
    #endregion Fields

    #region Constructors

    public MoveRotationWidget(Rotation2DWidget rotationWidget, GameObject objectToRotate)
    {
        _objectToRotate = objectToRotate;
        _rotation3DWidget = rotationWidget.go.GetComponent<RotationWidget>();
        _objectInfo = _objectToRotate.GetComponent<ObjectInfo>();
        _rotation2DWidget = rotationWidget;
    }

    #endregion Constructors

    #region Methods

    public void Move(Vector3 position, W2DStructure sketcher)
    {
        Camera photonCamera = sketcher.camera.unityCamera;
        // The world point is converted to screen space and back into a camera ray, so that it can
        // be intersected with the plane through the start point.
        Ray ray = photonCamera.ScreenPointToRay(photonCamera.WorldToScreenPoint(position));
        Vector3 intersect = Vector3.zero;
        float angle = 0f;
        // When the intersection fails, no angle is applied, but the refresh and Grab calls below
        // still run.
        if (Utils.PlaneIsectLine(out intersect, Vector3.up, -startHitPt.y, ray.origin, ray.direction))
        {
            Vector3 min, max;
            //assuming rotation widget does not change object's pivot
            Utils.GetBBox(_rotation3DWidget.gameObject, out min, out max);
            Vector3 center = (min + max) / 2f;

            var startVec = new Vector2(startHitPt.x - center.x, startHitPt.z - center.z);
            var currentVec = new Vector2(intersect.x - center.x, intersect.z - center.z);
            // Vector2.Angle is unsigned (0 to 180), so the clockwise test supplies the sign. For
            // example, a start yaw of 90 and a 30 degree sweep give 120 when clockwise and 60
            // otherwise.
            angle = Vector2.Angle(startVec, currentVec);

            if (!Utils.IsClockwise(startVec, currentVec))
            {
                angle = -angle;
            }
            angle += startAngle;

            ObjectInfo objInfo = null;
            if (_objectToRotate != null)
            {
                objInfo = _objectToRotate.GetComponent<ObjectInfo>();
            }

            if (objInfo != null)
            {
                objInfo.SetAndSnapAngle(angle);
            }
        }
        _objectInfo.OnMoved();
        CameraController.self.InformFor2DRefresh(_objectInfo.gameObject);
        _rotation3DWidget.Grab();
    }

    public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
    {
        UndoAction.Add(UndoType.RotateObject, _objectToRotate);
        startHitPt = initialWorldClickPosition;
        startAngle = _objectToRotate.transform.eulerAngles.y;
        // The parent is stored before PickUp so that OnStop can restore it.
        previousParent = _objectInfo.transform.parent.gameObject;
        _objectInfo.PickUp(true, true); // need this to unparent the homes if the child is a parent
        _rotation3DWidget.Grab();
    }

    public void OnStop(Vector3 position, W2DStructure sketcher)
    {
        GameObject parentToset = previousParent != CameraController.self.touchingLastGoodParent ? previousParent : CameraController.self.touchingLastGoodParent;
        // Puts the object back down under the parent recorded when the drag began.
        _objectInfo.PutDown(parentToset.gameObject, true, true);
        _objectInfo.OnMoved();
        _rotation3DWidget.Release();
        Rotation2DWidget rotation2D = _rotation2DWidget;
        // Hides the selection display of the 2D widget once the drag ends.
        rotation2D.GetSelectable().select.Hide();
    }
    #endregion Methods
}
