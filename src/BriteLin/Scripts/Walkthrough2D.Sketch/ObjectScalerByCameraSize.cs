using UnityEngine;

/// <summary>
/// Keeps an indicator at a constant size on screen: its scale follows the orthographic size of the camera viewing it.
/// </summary>
public class ObjectScalerByCameraSize : MonoBehaviour
{
   Camera _viewingCamera;
   Vector3 _initialScale;
   float _initialOrthographicSize;
   bool _isScaling;

   /// <summary>
   /// Starts scaling: the indicator keeps the screen size it has now.
   /// </summary>
   public void OnCreatePointIndicator()
   {
      _viewingCamera = FindViewingCamera();
      if (_viewingCamera == null)
         return;

      _initialScale = transform.localScale;
      _initialOrthographicSize = Mathf.Max(_viewingCamera.orthographicSize, Mathf.Epsilon);
      _isScaling = true;
   }

   /// <summary>
   /// Stops scaling and puts back the indicator's own scale.
   /// </summary>
   public void OnDestroyPointIndicator()
   {
      if (_isScaling)
         transform.localScale = _initialScale;

      _isScaling = false;
      _viewingCamera = null;
   }

   void LateUpdate()
   {
      if (!_isScaling || _viewingCamera == null)
         return;

      transform.localScale = _initialScale * (_viewingCamera.orthographicSize / _initialOrthographicSize);
   }

   /// <summary>
   /// The active orthographic camera that renders this object's layer.
   /// </summary>
   Camera FindViewingCamera()
   {
      int layerBit = 1 << gameObject.layer;
      foreach (var cam in FindObjectsOfType<Camera>())
      {
         if (cam.enabled && cam.orthographic && cam.gameObject.activeInHierarchy && (cam.cullingMask & layerBit) != 0)
            return cam;
      }
      return Camera.main;
   }
}
