/*
 * Rotates an image about the vertical axis by dragging a handle around its center. OnInitialMove
 * records the handle position, the center and the current yaw; Move adds the XZ-plane angle
 * between the start and current pointer vectors to that yaw, snaps it and writes it to both the
 * transform and the image; OnStop applies the release position once more, clears the moving flag
 * and runs the optional callback.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    class RotateWidget : IMovable
    {
        public UnityEngine.Events.UnityAction onStopAction = null;

        public Vector3 center { get; set; }
        public Vector3 initialWorldClickPosition { get; set; }
        public bool multi { get; set; }

        ImageReference imgReference { get; set; }
        Transform transform { get; set; }
        HandleWidget handle;

        float startAngle;

        public RotateWidget(ImageReference imgReference, HandleWidget handle)
        {
            this.imgReference = imgReference;
            transform = imgReference.gameObject.transform;
            this.handle = handle;
        }

        public void Move(Vector3 position, W2DStructure sketcher)
        {
            Vector3 sub1 = initialWorldClickPosition - center;
            sub1.y = 0;

            Vector3 sub2 = position - center;
            sub2.y = 0;

            float angle = startAngle + Utils.Angle(sub2, sub1, false);
            // The snapped angle, not the raw one, is what the transform and the image receive
            // below.
            Utils.SnapToMultiple(ref angle, 45f, 5f);

            transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, angle, 0);

            imgReference.SetAngle(angle);
            imgReference.isMoving = true;
        }

        public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
        {
            initialWorldClickPosition = handle.go.transform.position;
            center = transform.position;
            startAngle = transform.localEulerAngles.y;
        }

        public void OnStop(Vector3 position, W2DStructure sketcher)
        {
            // Applying the release position here makes the final angle match where the drag ended
            // even if no Move ran for that position.
            Move(position, sketcher);
            imgReference.isMoving = false;

            if (onStopAction != null)
            {
                onStopAction.Invoke();
            }
        }
    }
}
