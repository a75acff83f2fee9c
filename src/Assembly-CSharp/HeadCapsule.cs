/*
 * Replaces a character's head collider with an upright capsule of the same radius and height on
 * this object. Update then keeps the capsule's world rotation at identity whenever its transform
 * reports a change.
 */
using UnityEngine;

public class HeadCapsule : MonoBehaviour
{
    private CapsuleCollider capsule;

    private void Awake()
    {
        capsule = gameObject.AddComponent<CapsuleCollider>();
        name = "HeadCapsule";
    }

    public void UpdatePosition(CapsuleCollider previousCollider)
    {
        previousCollider.enabled = false;
        capsule.radius = previousCollider.radius;
        capsule.height = previousCollider.height;

        var t = transform.parent;
        var rotation = t.rotation;
        // The parent's rotation is zeroed while the capsule is placed and restored afterwards.
        t.rotation = Quaternion.identity;

        transform.localPosition = Vector3.zero;

        var center = Vector3.zero;
        // Lowers the centre so the capsule reaches down from this object. For example, height 1.8
        // gives 0.1 - 0.9 = -0.8.
        center.y += 0.1f - (previousCollider.height / 2f);

        capsule.center = center;

        t.rotation = rotation;
    }

    void Update()
    {
        if (transform.hasChanged)
            transform.rotation = Quaternion.identity;
    }
}
