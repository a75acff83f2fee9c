/*
 * Scales an image by dragging a handle, using the ratio of the handle's start distance from the
 * image center to the pointer's current distance, both measured flat in the XZ plane.
 * OnInitialMove records the start point, center and scale; Move applies the ratio and marks the
 * image as moving; OnStop clears that mark, runs the optional callback and commits the final
 * scale.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch
{
    class ResizeWidget : IMovable 
    {
        ImageReference imgReference;
        Transform transform { get { return imgReference.gameObject.transform; } }
        HandleWidget handle;
        float origScale; 

        public UnityEngine.Events.UnityAction onStopAction = null;
        
        public Vector3 center { get; set; }
        public Vector3 initialWorldClickPosition { get; set; }
        public bool multi { get; set; }

        public ResizeWidget(ImageReference imgReference, HandleWidget handle)
        {
            this.imgReference = imgReference;
            this.handle = handle;
            origScale = imgReference.scale;
        }

        public void Move(Vector3 position, W2DStructure sketcher)
        {
            Vector3 sub = initialWorldClickPosition - center;
            sub.y = 0;

            float initialMagnitude = sub.magnitude;

            sub = position - center;
            sub.y = 0;

            float currentMagnitude = sub.magnitude;

            // Scale is inverse to distance: with origScale 1, a start distance of 2 and a current
            // distance of 4 the result is 0.5, so dragging outward shrinks the image.
            float scale = origScale * initialMagnitude / currentMagnitude;

            imgReference.SetScale(scale);
            imgReference.isMoving = true;
        }

        public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher)
        {
            if (transform == null)
            {
                return;
            }

            initialWorldClickPosition = handle.go.transform.position;
            center = transform.position;
            origScale = imgReference.scale;
        }

        public void OnStop(Vector3 position, W2DStructure sketcher)
        {
            imgReference.isMoving = false;

            if(onStopAction != null)
            {
                onStopAction.Invoke();
            }

            // The final scale is recorded as the image's initial scale before UpdateScale runs.
            imgReference.SetInitialScale(imgReference.scale);
            
            imgReference.UpdateScale();
        }
    }
}
