using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Conversions between screen and world positions through the camera of a 2D view.
    /// </summary>
    public static class InputStateExtension
    {
        public static Vector3 GetWorldClickPosition(this W2DStructure structure, Vector3 screenPosition)
        {
            return structure.camera.unityCamera.ScreenToWorldPoint(screenPosition);
        }

        public static Vector3 GetScreenClickPosition(this W2DStructure structure, Vector3 worldPosition)
        {
            return structure.camera.unityCamera.WorldToScreenPoint(worldPosition);
        }
    }
}
