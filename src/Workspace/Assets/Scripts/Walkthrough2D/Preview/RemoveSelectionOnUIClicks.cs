/*
 * Clears the walkthrough selection when a click starts over UI, unless a UI object under the
 * pointer is exempt. Update returns early when nothing is selected. Otherwise
 * ArePointerUIGameObjectsExempted raycasts the pointer through the event system, falling back to
 * touch points, and tests each hit object against a selection-menu parent check and a layer mask.
 */
using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D.Sketch;
using UnityEngine.EventSystems;

namespace Walkthrough2D.Preview
{
    public class RemoveSelectionOnUIClicks : IUpdateWalkthrough2D
    {
        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            InputState input = structure.input;

            // With nothing selected there is nothing to clear, so the raycasts are skipped.
            if (structure.selectedObjects.Count < 1)
            {
                return;
            }

            // Because of the && short-circuit, the pointer raycast runs only when the click began
            // over UI.
            if (input.wasClickStartOverUI && !ArePointerUIGameObjectsExempted())
            {
                structure.ClearSelectedObjects();
            }
        }

        private bool ArePointerUIGameObjectsExempted()
        {
            GameObject[] go_s = GetCurrentUIEventSystemPointerGameObjects();
            // A null array means neither the mouse nor any touch hit UI, which counts as not
            // exempt, so the selection gets cleared.
            if (go_s == null)
            {
                return false;
            }

            for (int i = 0, count = go_s.Length;  i < count; i++)
            {
                if (IsPointerUIGameObjectExempted(go_s[i]))
                {
                    return true;
                }

            }
            return false;
        }

        private bool IsPointerUIGameObjectExempted(GameObject go)
        {
            int exemptionLayer = LayerMask.GetMask("Dimension", "OSK", "SketchDeselectExempted");
            // all panel w/ script reference to selection menu
            if (go.GetComponentInParent<SelectionMenuManager>() != null)
            {
                return true;
            }
            // The OR leaves the mask unchanged only when the object's layer bit is already in it;
            // e.g. layer 9 adds 1 << 9 = 512, so equality holds only if the mask already contains
            // 512.
            return exemptionLayer == ( exemptionLayer | (1 << go.layer));
        }

        private GameObject[] GetCurrentUIEventSystemPointerGameObjects()
        {
            PointerEventData ped = new PointerEventData(EventSystem.current);
            ped.position = Input.mousePosition;
            var raycastResults = new List<RaycastResult>();
            EventSystem.current.RaycastAll(ped, raycastResults);

            GameObject[] go_s = null;
            // Touch points are tried only when the mouse position hits nothing, each raycast
            // against newCanvasGr with the same results list.
            if (raycastResults.Count == 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch touch = Input.GetTouch(i);
                    ped = new PointerEventData(null);
                    ped.position = touch.position;
                    CameraController.self.newCanvasGr.Raycast(ped, raycastResults);
                }
            }

            if (raycastResults.Count > 0)
            {
                go_s = new GameObject[raycastResults.Count];
                for (int i = 0; i < raycastResults.Count; i++)
                {
                    go_s[i] = raycastResults[i].gameObject;
                }
            }
            // With no hits this returns null rather than an empty array.
            return go_s;
        }
    }
}
