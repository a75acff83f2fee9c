/*
 * Asset of rotate and fill timings that LoadingCircleHandler reads for its spinner animations.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LoadingAnimationFields", menuName = "Loading Utility/Animation Fields",
    order = 100)]
public class LoadingAnimationFields : ScriptableObject
{
    public float rotateSpeed = 360f;
    public float rotateDuration = 1f;
    public float fillDuration = 1f;
    public float fillSpeed = 1f;
}
