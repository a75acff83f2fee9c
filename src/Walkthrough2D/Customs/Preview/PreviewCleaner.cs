/*
 * Undoes the previous preview, whether it runs as a generator or as a cleaner. It unhooks the
 * layout's aspect-ratio handlers, destroys the floor names and logo images, and cleans each storey
 * structure through one shared CleanStructure. It then reactivates the objects the preview hid.
 * Every collection it walks is cleared afterwards and the layout reference is nulled, so a second
 * run finds nothing to do.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// Removes what the last preview made: the per-storey structures, floor names,
    /// logos/watermark images, hidden objects and the layout's aspect-ratio listeners.
    /// </summary>
    public class PreviewCleaner : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        private readonly CleanStructure storeyCleaner = new CleanStructure();

        public void Generate(W2DStructure structure)
        {
            Clean(structure);
        }

        public void Clean(W2DStructure structure)
        {
            PreviewStructure preview = structure as PreviewStructure;
            if (preview == null)
            {
                return;
            }

            RemoveLayoutListeners(preview);
            CleanFloorNames(preview);
            CleanImages(preview);
            CleanStoreys(preview);
            ShowHiddenObjects(preview.hidedObjects);
        }

        private void RemoveLayoutListeners(PreviewStructure preview)
        {
            SetupPreviewLayout layout = preview.setupPreviewLayout;
            if (layout == null)
            {
                return;
            }

            // Removing a handler that isn't subscribed does nothing in C#. The null set below also
            // makes a repeat call return early anyway.
            AspectRatioHandler.OnChangeAspectRatioUpdate -= layout.UpdateCamera;
            AspectRatioHandler.OnChangeAspectRatio -= layout.UpdateRoomName;
            preview.setupPreviewLayout = null;
        }

        private void CleanFloorNames(PreviewStructure preview)
        {
            foreach (FloorName floorName in preview.floorNames)
            {
                // Skips entries that Unity has already destroyed and ones whose entity is gone.
                if (floorName != null && floorName.entity != null)
                {
                    FloorName.DestroyEntity(floorName);
                }
            }
            preview.floorNames.Clear();
        }

        private void CleanImages(PreviewStructure preview)
        {
            foreach (ImageReference image in preview.imgReference.Values)
            {
                if (image != null && image.gameObject != null)
                {
                    // Object.Destroy takes effect at the end of the frame, so the images linger
                    // until then even though the dictionary is already empty.
                    Object.Destroy(image.gameObject);
                }
            }
            preview.imgReference.Clear();
        }

        private void CleanStoreys(PreviewStructure preview)
        {
            foreach (W2DStructure storeyStructure in preview.storeyStructures)
            {
                // cameras are shared with the preview: never destroy them with the storey holder
                storeyStructure.camera = null;
                storeyStructure.initialCam = null;
                storeyCleaner.Clean(storeyStructure);
            }

            // The lists, the map and the count are reset together, leaving no storey behind for
            // the next preview.
            preview.storeyStructures.Clear();
            preview.storeyStructureMap.Clear();
            preview.storeys.Clear();
            preview.storeyCount = 0;
        }

        private void ShowHiddenObjects(List<GameObject> hidden)
        {
            foreach (GameObject go in hidden)
            {
                // Objects destroyed since they were hidden compare equal to null and are skipped.
                if (go != null)
                {
                    go.SetActive(true);
                }
            }
            hidden.Clear();
        }
    }
}
