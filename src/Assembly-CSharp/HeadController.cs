/*
 * Drives a head bone from heading and pitch. It finds a descendant named "Head", or "Head_M" as a
 * fallback, and does nothing when neither exists.
 */
using UnityEngine;

public class HeadController : MonoBehaviour {
    [HideInInspector]
    public float heading;
    [HideInInspector]
    public float pitch;

    [HideInInspector]
    Transform headTransform;

    void Start() {
        headTransform = Utils.FindDescendant(transform, "Head");
        if (headTransform == null) {
            headTransform = Utils.FindDescendant(transform, "Head_M");
        }
    }

    /// <summary>
    /// LateUpdate runs after animation, so these world angles override the animated pose each
    /// frame; x and y are replaced and z is kept.
    /// </summary>
    void LateUpdate() {

        if (headTransform == null)
            return;

        Vector3   angles = headTransform.eulerAngles;
        angles.x = pitch;
        angles.y = heading;
        headTransform.eulerAngles = angles;
    }
}
