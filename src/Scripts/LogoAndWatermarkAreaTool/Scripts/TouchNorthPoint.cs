/*
 * Hit test for a preview image with a fixed distance of 0; the result comes from TouchBounds built
 * on the target object.
 */
using UnityEngine;
using Walkthrough2D;

public class TouchNorthPoint : ITouchable
{
    private Camera camera;
    private TouchBounds touchBounds;

    public float distance => 0f;

    public TouchNorthPoint(GameObject target, Camera camera)
    {
        touchBounds = new TouchBounds(target);
        this.camera = camera;
    }

    public bool IsTouched(Vector3 worldPosition)
    {
        Vector3 screenPosition = camera.WorldToScreenPoint(worldPosition);
        Ray ray = camera.ScreenPointToRay(screenPosition);

        if (touchBounds.IsTouched(worldPosition)) return true;
        return false;
    }
}
