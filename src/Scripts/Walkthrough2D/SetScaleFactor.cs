/*
 * Sets structure.scaleFactor, the number of screen pixels per world unit, from screen height and
 * the initial camera's orthographic size. It recomputes only when either value changes, and Update
 * simply calls Generate.
 */
using UnityEngine;
using Walkthrough2D.AreaModule;
using Walkthrough2D.Minimap;

namespace Walkthrough2D
{
    public class SetScaleFactor : IGenerateWalkthrough2D, IUpdateWalkthrough2D
    {
        /// <summary>
        /// Fraction of screen height taken by the minimap viewport.
        /// </summary>
        private float _camViewportSize = 0.28f;

        private Camera _cam;

        private float _lastHeight;
        private float _lastOrthographicSize;

        public void Generate(W2DStructure structure)
        {
            _cam = structure.initialCam.unityCamera;
            float height = Screen.height;
            var orthographicSize = _cam.orthographicSize;

            if (_lastHeight == height && orthographicSize == _lastOrthographicSize) return;

            // Orthographic size is half the view height in world units. For example, with height
            // 1000 and size 5, the factor is 1000*0.28/2/5 = 28 with the minimap on and 100
            // otherwise.
            if (CameraController.self.minimap.enabled)
                structure.scaleFactor = height * _camViewportSize / 2f / orthographicSize;
            else
                structure.scaleFactor = height / 2f / orthographicSize;

            _lastHeight = height;
            _lastOrthographicSize = orthographicSize;
        }

        public void Update(W2DStructure structure)
        {
            Generate(structure);
        }
    }
}
