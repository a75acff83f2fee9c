using DG.Tweening;

using UnityEngine;
using UnityEngine.EventSystems;

using Walkthrough2D.AreaModule;
using Walkthrough2D.Minimap;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public class SetZoomPanState : IUpdateWalkthrough2D
    {
        private const float ZOOM_WHEEL_MULTIPLIER = 0.45f;

        private W2DStructure data;

        private ZoomPanState zoomPan { get { return data.zoomPanState; } }
        private Camera camera { get { return data.camera.unityCamera; } }

        private MinimapStructure minimap;
        private SketchStructure sketcher;
        private AreaModuleStructure area;

        private MinimapUIHandler.PanZoomArea panZoomArea
        {
            get { return CameraController.self.minimap.uiHandler.panZoomArea; }
        }

        public void Update(W2DStructure structure)
        {
            SetDataStructure(structure);
            SetActiveSketcherZoomButton();

            zoomPan.currentZoom = structure.camera.orthographicSize;
            AddZoomOnly();
            AddPanOnlyOffset();
        }

        private void SetDataStructure(W2DStructure structure)
        {
            data = structure;
            area = data as AreaModuleStructure;
            sketcher = data as SketchStructure;
            minimap = data as MinimapStructure;
        }

        private void SetActiveSketcherZoomButton()
        {
            if (sketcher.IsMissing()) return;

            var hasWalls = data.walls.Count > 0;
            CameraController.self.sketch.zoomButton.gameObject.SetActive(hasWalls);
        }

        private void AddZoomOnly()
        {
            zoomPan.zoomOffset += GetOffsetFromKeycode();
            zoomPan.zoomOffset += GetOffsetFromMouseWheel();
            AccelarateZoomOffset();
        }

        private void AccelarateZoomOffset()
        {
            zoomPan.zoomOffset += zoomPan.zoomVelocity;
        }

        private float GetOffsetFromKeycode()
        {
            if (!InputExtension.AreKeycodesAllowed()) return 0;

            var zoomState = ZoomPanState.ZOOM.NONE;
            
            if (Input.GetKeyUp(KeyCode.Plus) ||
                Input.GetKeyUp(KeyCode.Equals) ||
                Input.GetKeyUp(KeyCode.KeypadPlus))
            {
                zoomState = ZoomPanState.ZOOM.IN;
            }
            else if (Input.GetKeyUp(KeyCode.Minus) ||
                     Input.GetKeyUp(KeyCode.KeypadMinus))
            {
                zoomState = ZoomPanState.ZOOM.OUT;
            }

            if (zoomState != ZoomPanState.ZOOM.NONE)
            {
                zoomPan.ResetZoomVelocity();
                return ZoomPanState.GetZoomViewOffset(camera, zoomState, ZoomPanState.ZOOM_ONCE_MULTIPLIER);
            }
            return 0;
        }

        private bool CanZoomWheelOnWalkthrough()
        {
            if (!ApexTouch.IsMouseOnScreen()) return false;

            if (minimap.IsValid())
            {
                return IsOnMinimapZoomable();
            }
            else if (sketcher.IsValid())
            {
                var hits = UIHelperExtensions.RaycastAll(EventSystem.current, sketcher.input.pointer);
                var isMouseOnDimensions = false;
                foreach (var hit in hits)
                {
                    if (DimensionObject.IsDimension(hit.gameObject))
                    {
                        isMouseOnDimensions = true;
                        break;
                    }
                }                

                return isMouseOnDimensions || !CameraController.self.IsOverUI();
            }
            else if (area.IsValid())
            {
                return !CameraController.self.IsOverUI();
            }
            else
            {
                throw new System.Exception("Invalid ZoomPanMode: Unknown Zoom wheel state");
            }
        }

        private float GetOffsetFromMouseWheel()
        {
            var wheelValue = -Input.GetAxis("Mouse ScrollWheel");

            if (Mathf.Abs(wheelValue) <= Mathf.Epsilon) return 0;

            if (CanZoomWheelOnWalkthrough())
            {
                return zoomPan.currentZoom * wheelValue * ZOOM_WHEEL_MULTIPLIER;
            }
            
            return 0;
        }

        private void AddPanOnlyOffset()
        {
            if (data.input.clickEnd)
            {
                zoomPan.panState = ZoomPanState.PAN.NONE;
                return;
            }

            if (!CanPanOnInput()) return;

            AddKeyboardPanOffset();
            AddMouseDragOffset();
        }

        private void AddKeyboardPanOffset()
        {
            var keycodesAllowed = InputExtension.AreKeycodesAllowed() || minimap != null;
            if (data.input.didDrag || !keycodesAllowed) return;

            var shiftPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            var isNonWalkingInputKeyCode = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                                           || shiftPressed;
            
            if (isNonWalkingInputKeyCode) 
                return;
            
            var horizontalInput = -Input.GetAxis("Horizontal");
            var verticalInput = -Input.GetAxis("Vertical");
            zoomPan.panOffset.x += horizontalInput * 5f * Time.deltaTime;
            zoomPan.panOffset.y += verticalInput * 5f * Time.deltaTime;

            var hasKeyMoved = Mathf.Abs(horizontalInput) > Mathf.Epsilon ||
                              Mathf.Abs(verticalInput) > Mathf.Epsilon;

            if (Input.anyKeyDown && hasKeyMoved)
            {
                zoomPan.panState = ZoomPanState.PAN.INPUT;
            }
        }

        private void AddMouseDragOffset()
        {
#if UNITY_IOS || UNITY_ANDROID
            var inputMode = data.input;
            bool trueDrag = (inputMode.didDrag || inputMode.isLongHold) && inputMode.clickDown;
            if (!trueDrag) return;

            var panOffset = zoomPan.panOffset;
            panOffset.x += -data.input.deltaWorldPosition.x;
            panOffset.y += -data.input.deltaWorldPosition.z;
            zoomPan.panOffset = panOffset;
            zoomPan.panState = ZoomPanState.PAN.INPUT;

#else
            if (!(data.input.clickDown && data.input.didDrag)) return;

            var panOffset = zoomPan.panOffset;
            panOffset.x += -data.input.deltaWorldPosition.x;
            panOffset.y += -data.input.deltaWorldPosition.z;
            zoomPan.panOffset = panOffset;
            zoomPan.panState = ZoomPanState.PAN.INPUT;

#endif
        }

        private bool CanPanOnInput()
        {
            if (Input.touchCount == 2)
            {
                return false;
            }

            var canPanOnWalkthrough = false;
            if (sketcher.IsValid())
            {
                canPanOnWalkthrough = CanPanOnSketcher();
            }
            else if (minimap.IsValid())
            {
                canPanOnWalkthrough = CanPanOnMinimap();
            }
            else if (area.IsValid())
            {
                canPanOnWalkthrough = CanPanOnArea();
            }

            return canPanOnWalkthrough;
        }

        private bool CanPanOnSketcher()
        {
            if (sketcher.input.wasClickStartOverUI) return false;

            return CanPanFromSelections() &&
                   sketcher.createWallState.IsEmpty() &&
                   !sketcher.createWallState.isReady;
        }

        private bool CanPanOnArea()
        {
            if (area.input.wasClickStartOverUI) return false;

            return true;
        }

        private bool CanPanFromSelections()
        {
            var touchedSelectable = sketcher.inputClickStartSelectable;

            return sketcher.selectedObjects.Count == 0 || HasNoTouchedSelection(touchedSelectable);
        }

        private bool HasNoTouchedSelection(Selectable target)
        {
            foreach (var selected in sketcher.selectedObjects)
            {
                if ((object)selected == (object)target) return false;
            }
            return true;
        }

        private bool CanPanOnMinimap()
        {
            return IsOnMinimapZoomable() && panZoomArea.CanMousePan;
        }

        private bool IsOnMinimapZoomable()
        {
            return panZoomArea.CanZoomWheel;
        }
    }
}
