/*
 * Applies the preview's 2D or 3D view mode. Generate takes the mode from the camera controller and
 * applies it at once; Update applies it again only after startModeSwitch has been set, and clears
 * the flag so each request runs once. Applying swaps which room-label holders are shown, sets the
 * preview camera's culling mask and the lights, and refreshes the layout camera.
 */
namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Switches the preview between the 2D plan and the top-down 3D view: on generate, and whenever
    /// the room-label settings ask for it (PreviewStructure.startModeSwitch).
    /// </summary>
    public class ChangeViewMode : IGenerateWalkthrough2D, IUpdateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            preview.isOn2DViewMode = CameraController.self.is2DPreview;
            // Cleared here so the first Update does not apply the same mode a second time.
            preview.startModeSwitch = false;
            Apply(preview);
        }

        public void Update(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            if (preview == null || !preview.startModeSwitch)
            {
                return;
            }

            preview.startModeSwitch = false;
            Apply(preview);
        }

        private void Apply(PreviewStructure preview)
        {
            bool is2D = preview.isOn2DViewMode;

            foreach (W2DStructure storeyStructure in preview.storeyStructures)
            {
                if (storeyStructure.roomLabelHolder != null)
                {
                    // 2D label holders show only in the 2D plan and 3D label holders only in the
                    // 3D view.
                    storeyStructure.roomLabelHolder.SetActive(is2D);
                }
                if (storeyStructure.roomLabel3DHolder != null)
                {
                    storeyStructure.roomLabel3DHolder.SetActive(!is2D);
                }
            }

            preview.SetPreviewToggle(is2D);

            if (preview.camera != null)
            {
                // Preview and dimension layers are always drawn; the 2D plan adds the 2D-only
                // layer and the 3D view the architectural one instead.
                int mask = UnityLayer.PreviewMask | UnityLayer.DimensionMask;
                mask |= is2D ? UnityLayer.Preview2DOnlyMask : UnityLayer.ArchitecturalMask;
                preview.camera.unityCamera.cullingMask = mask;
            }

            // Lights are on only in the 3D view.
            W2DController.EnableLights(!is2D);

            if (preview.setupPreviewLayout != null)
            {
                preview.setupPreviewLayout.UpdateCamera();
            }
        }
    }
}
