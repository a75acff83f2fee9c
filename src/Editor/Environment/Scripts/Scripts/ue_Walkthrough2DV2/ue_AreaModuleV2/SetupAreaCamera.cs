/*
 * Sets up the area module's camera from the current storey's bounds. The steps run in order:
 * orthographic size and orientation, aerial position, its z offset, render settings, the initial
 * view camera, and then the pinch state from the finished camera.
 */
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D.AreaModule
{
    public class SetupAreaCamera : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            AreaModuleStructure area = structure as AreaModuleStructure;
            Transform walls = structure.wallHolder.transform;

            InitialSketchSetup.CheckBayWindowBoundsOnCurrentStorey(structure);
            var wallsBounds = MmCamera.GetStructureBounds(walls);
            // SetMinMax replaces the extents measured from the walls, so the camera is fitted to
            // the storey's 3D bounds.
            wallsBounds.SetMinMax(structure.storey3DBounds.min, structure.storey3DBounds.max);

            SetupCamera.SetOrthographicSizeAndOrientation(area, wallsBounds);
            // aerialViewPos is passed by reference twice: it is first placed over the bounds and
            // then shifted in z.
            SetupCamera.SetAerialViewPos(area, wallsBounds, ref area.aerialViewPos);
            SetupCamera.SetAerialViewPosOffsetZ(area.camera, ref area.aerialViewPos);
            SetupCamera.SetRenderProperty(area.camera.unityCamera, 10f);
            SetupCamera.SetInitialViewCamera(area.initialCam, area.camera, walls);
            structure.zoomPanState.InitializePinch(structure.camera);
        }
    }
}
