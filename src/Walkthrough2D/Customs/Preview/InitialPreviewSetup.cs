/*
 * Switches the app into preview mode and back. Generate resets the preview's input and flags,
 * takes its 2D state from the camera controller and locks the room and object menus. Clean, only
 * while preview mode is on, restores the 3D selection menu and unlocks those menus.
 */
namespace Walkthrough2D.Preview
{
    /// <summary>
    /// First preview generator: resets the preview state and locks the menus that can't be used while previewing.
    /// </summary>
    public class InitialPreviewSetup : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            // A new InputState drops any click cycle left over from before the preview.
            structure.input = new InputState();

            preview.isOnPreviewMode = true;
            CameraController.self.OnPreviewMode();
            preview.isOn2DViewMode = CameraController.self.is2DPreview;
            preview.startModeSwitch = false;
            preview.hasLowCeiling = preview.hasUnusableSpace = false;
            preview.selectedLayer = MainSystem.areaGroups.previewLayerName;

            Toolbar.roomMenu.SetInteractable(false);
            Toolbar.placeObjectsMenu.SetInteractable(false);
            CameraController.self.bottomUIController.SetMinimapToggleValueNoListener(false);
            SelectionMenuManager.Instance.RemoveAllDelegates();
        }

        public void Clean(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            // Returns unless preview mode is on, so a second Clean, or one before any Generate,
            // leaves the menus alone.
            if (preview == null || !preview.isOnPreviewMode)
            {
                return;
            }

            preview.isOnPreviewMode = false;
            preview.startModeSwitch = false;

            SelectionMenuDelegate3D.Instance.Setup();
            Toolbar.roomMenu.SetInteractable(true);
            Toolbar.placeObjectsMenu.SetInteractable(true);
        }
    }
}
