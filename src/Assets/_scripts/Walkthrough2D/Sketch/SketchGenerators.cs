/*
 * Fits the sketch camera to the storey. It builds bounds, sets orthographic size and orientation,
 * derives the aerial view position and its Z offset, sets a render property, prepares the initial
 * view camera and primes pinch zoom.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch
{
    public class SetupSketchCamera : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            SketchStructure sketcher = structure as SketchStructure;
            Transform walls = structure.wallHolder.transform;

            var wallsBounds = MmCamera.GetStructureBounds(walls);

            // SetMinMax replaces both corners, so the bounds end up equal to storey3DBounds rather
            // than the measured wall bounds.
            wallsBounds.SetMinMax(structure.storey3DBounds.min, structure.storey3DBounds.max);

            SetupCamera.SetOrthographicSizeAndOrientation(sketcher, wallsBounds);
            SetupCamera.SetAerialViewPos(sketcher, wallsBounds, ref sketcher.aerialViewPos);
            // Runs after SetAerialViewPos because it adjusts the position that call just wrote.
            SetupCamera.SetAerialViewPosOffsetZ(sketcher.camera, ref sketcher.aerialViewPos);
            SetupCamera.SetRenderProperty(sketcher.camera.unityCamera, 10f);
            SetupCamera.SetInitialViewCamera(sketcher.initialCam, sketcher.camera, walls);
            structure.zoomPanState.InitializePinch(structure.camera);
        }
    }
}
