/*
 * Refreshes the procedural 2D views once per update call. Stairs, 2D objects and alive openings
 * each have a helper that refreshes a view only when its needsModifyUpdate flag reports true.
 * After that come the structure's other procedural views, then the window moulds of the openings
 * in the global SceneTrackers list. While a zoom is in progress, every stair view and every alive
 * opening's window mould is refreshed first, whatever its flag says. A refreshed stair also gets
 * its highlight state reapplied and its resize widgets moved.
 */
using Walkthrough2D.Sketch;
using UnityEngine;

namespace Walkthrough2D
{
    /// <summary>
    /// Update proceducral views on update... not the best but optimized.
    /// </summary>
    public class UpdateProceduralViews : IUpdateWalkthrough2D
    {
        /// <summary>
        /// The zoom pass runs before the flagged passes. During a zoom, a flagged stair can be
        /// refreshed twice in one call.
        /// </summary>
        public void Update(W2DStructure structure)
        {
            //update stairs
            int i = structure.stairs.Count - 1;

            EvaluateZoomSizing(structure);

            // Walks from the last index down to zero. An empty list starts at -1, so the loop does
            // nothing.
            for (; i >= 0; i--)
            {
                HandleModifiedStairs(structure.stairs[i]);
            }

            i = structure.object2D.Count - 1;
            for (; i >= 0; i--)
            {
                HandleModifiedObject(structure.object2D[i]);
            }

            foreach (RawOpening item in structure.openingTracker.alive)
            {
                HandleModifiedOpenings(item);
            }

            foreach (ProceduralView view in structure.proceduralViews)
            {
                if (view.needsModifyUpdate.IsTrue())
                {
                    view.refresher.Refresh();
                }
            }

            // These window moulds are updated from the global tracker on every call, with no flag
            // check.
            foreach (Opening opening in SceneTrackers.updatedOpenings)
            {
                WindowMould2D.Update(opening);
            }
        }

        private void HandleModifiedOpenings(RawOpening rawOpening)
        {
            var view = rawOpening.view;
            if (view.needsModifyUpdate.IsTrue())
            {
                view.refresher.Refresh();

                if (rawOpening.startHandle != null)
                {
                    rawOpening.startHandle.refresher.Refresh();
                }

                if (rawOpening.endHandle != null)
                {
                    rawOpening.endHandle.refresher.Refresh();
                }
            }
        }

        private void HandleModifiedObject(Object2D object2D)
        {
            var view = object2D.view;
            if (!view.needsModifyUpdate.IsTrue()) return;
            view.refresher.Refresh();
        }

        private void HandleModifiedStairs(Stairs2D stairs)
        {
            var view = stairs.view;
            // The later lines use stairs3D.GetObjectInfo() directly. This guard skips stairs whose
            // 3D counterpart, its GameObject or its object info is missing, as well as unflagged
            // ones.
            if (!view.needsModifyUpdate.IsTrue() || stairs.stairs3D == null || stairs.stairs3D.gameObject == null || stairs.stairs3D.GetObjectInfo() == null) //can be null or missing... Not sure why
                return;
            view.refresher.Refresh();

            // Calls Show or Hide to match the stored isHighlighted state, so the refreshed view
            // carries the current highlight.
            RetainHighlight(stairs);

            var resize = stairs.entity.GetComponent<ResizableEdges>();
            if (resize == null) return;

            // The scale widget is retargeted to the GameObject of the stair's 3D object info.
            GameObject go = ((Component)stairs.stairs3D.GetObjectInfo()).gameObject;
            CameraController.self.scaleWidget.UpdateWidgetTarget(go);
            foreach (var item in resize.widgetEdges)
            {
                Resize2DObjectsAndStairs.SetFaceWidgetTransform(item, false);
            }
        }

        private void RetainHighlight(Stairs2D stairs)
        {
            // A stair with no selectable has no highlight to reapply.
            var selectable = stairs.entity.cached.selectable;
            if (selectable == null) return;
            var highlight = selectable.highlight;
            if (highlight.isHighlighted)
            {
                highlight.Show();
            }
            else
            {
                highlight.Hide();
            }
        }

        private void EvaluateZoomSizing(W2DStructure structure)
        {
            // When isZooming is false, nothing is refreshed here.
            var data = structure.zoomPanState;
            if (!data.isZooming) return;

            foreach (Stairs2D stairs in structure.stairs)
            {
                stairs.view.refresher.Refresh();
            }

            foreach (RawOpening openings in structure.openingTracker.alive)
            {
                WindowMould2D.Update(openings.opening);
            }
        }
    }
}
