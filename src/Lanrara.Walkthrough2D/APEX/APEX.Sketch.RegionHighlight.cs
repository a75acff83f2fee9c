/*
 * Shows or builds floor highlights for the rooms of a building region when it gains focus, and
 * hides them when it loses focus. Update reads the structure's region focus events each call and
 * always runs the removal before the addition. Rooms with their own 2D region view are refreshed
 * and shown. For other rooms, a procedural area-mesh view is created and registered in the
 * structure's procedural view list.
 */
using UnityEngine;

using Walkthrough2D;
using Walkthrough2D.Sketch;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D {
    public class DrawRegionHighlight : IUpdateWalkthrough2D {
        /// <summary>
        /// Stored by Update so AddHighlight can reach modified3Ds, layers and proceduralViews.
        /// </summary>
        private W2DStructure structure;

        public void Update(W2DStructure structure) {
            this.structure = structure;

            if (structure.regions == null) {
                return;
            }

            var events = structure.regions.events;
            // Removal runs first, so when the same region appears in both events it ends up shown.
            RemoveHighlight(events.removedFocus);
            AddHighlight(events.hasFocused);
        }

        void AddHighlight(BuildingRegion region) {
            if (region == null) {
                return;
            }

            // Only ArchRoom entries are highlighted; null and other object types are skipped.
            foreach (BaseObject obj in region.objects) {
                if (obj == null) {
                    continue;
                }

                ArchRoom arch = obj as ArchRoom;
                if (arch == null) {
                    continue;
                }

                //check if 3D model has a region view
                if (arch.Has2DRegionView()) {
                    arch.RefreshRegionView2D();
                    arch.ShowRegionView2D(true);
                } else {
                    AreaMesh mesh = arch.floorAreaMesh;
                    // The view is built from the room's floor area mesh with the shared region
                    // material; the two checks receive the floor object with the structure's
                    // modified set, and the room.
                    var view = AreaMeshView.Create(new IsSourceModified(arch.floorObj, structure.modified3Ds),
                                                new IsRoomViewInvalid(arch), HighlightFinalize.regionMaterial, mesh);

                    view.regionHighlight = arch;

                    GameObject viewObj = view.proceduralView.creator.createdView;
                    // Parenting under the low head-height layer decides where the new view sits in
                    // the layer hierarchy.
                    structure.layers.ParentToLowHeadHeight(viewObj.transform);
                    structure.proceduralViews.Add(view.proceduralView);
                }
            }
        }

        void RemoveHighlight(BuildingRegion region) {
            if (region == null) {
                return;
            }

            foreach (BaseObject obj in region.objects) {
                if (obj == null) {
                    continue;
                }

                ArchRoom arch = obj as ArchRoom;
                if (arch == null) {
                    continue;
                }

                // Only rooms with their own 2D region view are hidden here; procedural views added
                // to proceduralViews are not touched.
                if (arch.Has2DRegionView()) {
                    arch.ShowRegionView2D(false);
                }
            }
        }
    }
}
