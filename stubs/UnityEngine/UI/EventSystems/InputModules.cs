// Stand-in for UnityEngine.EventSystems' PhysicsRaycaster, BaseInputModule and StandaloneInputModule (Unity is not
// here): the raycaster hits the 3D colliders under the pointer through its camera (camera's culling mask & event mask),
// and the input module turns the mouse (Input) into pointer down, up, click, drag and drop events on what the event
// system's raycasters hit front-most, as Unity's does. No touch, hover or keyboard navigation.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class PhysicsRaycaster : BaseRaycaster
    {
        [SerializeField] private int m_EventMask = -1;

        private Camera m_EventCamera;

        public override Camera eventCamera => m_EventCamera != null ? m_EventCamera : (m_EventCamera = GetComponent<Camera>());

        public LayerMask eventMask
        {
            get { return m_EventMask; }
            set { m_EventMask = value; }
        }

        public int finalEventMask => eventCamera != null ? eventCamera.cullingMask & m_EventMask : -1;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Camera cam = eventCamera;
            if (cam == null || !cam.isActiveAndEnabled || !cam.pixelRect.Contains(eventData.position)) return;
            Ray ray = cam.ScreenPointToRay(eventData.position);
            // Unity divides the far-minus-near clip distance by the ray direction's z component,
            // which lengthens off-centre rays. Here the length is the plain difference, so hits
            // near the far plane at screen edges can be missed.
            RaycastHit[] hits = Physics.RaycastAll(ray, cam.farClipPlane - cam.nearClipPlane, finalEventMask);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = hit.collider.gameObject, module = this, distance = hit.distance,
                    worldPosition = hit.point, worldNormal = hit.normal, screenPosition = eventData.position,
                    index = resultAppendList.Count
                });
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();

        /// <summary>
        /// In Unity the EventSystem's Update drives its current input module. Here each module
        /// ticks itself and runs only while the EventSystem on its own GameObject is current.
        /// </summary>
        protected virtual void Update()
        {
            if (eventSystem != null && eventSystem.isActiveAndEnabled && EventSystem.current == eventSystem) Process();
        }
    }

    public class StandaloneInputModule : BaseInputModule
    {
        private PointerEventData m_Pointer;

        public override void Process()
        {
            bool pressed = Input.GetMouseButtonDown(0), released = Input.GetMouseButtonUp(0);
            if (m_Pointer == null && !pressed) return;
            PointerEventData data = m_Pointer ?? new PointerEventData(eventSystem);
            Vector2 position = Input.mousePosition;
            data.delta = position - data.position;
            data.position = position;
            List<RaycastResult> results = new List<RaycastResult>();
            eventSystem.RaycastAll(data, results);
            data.pointerCurrentRaycast = results.Count > 0 ? results[0] : new RaycastResult();
            GameObject current = data.pointerCurrentRaycast.gameObject;

            // Unlike Unity, a press here neither changes the selection nor updates clickCount or
            // rawPointerPress.
            if (pressed)
            {
                m_Pointer = data;
                data.eligibleForClick = true;
                data.delta = Vector2.zero;
                data.dragging = false;
                data.pressPosition = position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                GameObject press = ExecuteEvents.ExecuteHierarchy(current, data, ExecuteEvents.pointerDownHandler);
                data.pointerPress = press != null ? press : ExecuteEvents.GetEventHandler<IPointerClickHandler>(current);
                data.clickTime = Time.unscaledTime;
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(current);
                if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            }
            else if (data.pointerDrag != null && !data.dragging && (!data.useDragThreshold
                || (data.pressPosition - position).sqrMagnitude >= eventSystem.pixelDragThreshold * eventSystem.pixelDragThreshold))
            {
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                data.dragging = true;
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
            }
            if (data.dragging && data.IsPointerMoving()) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);

            if (released)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                if (data.pointerPress != null && data.eligibleForClick && data.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(current))
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
                else if (data.pointerDrag != null && data.dragging)
                    ExecuteEvents.ExecuteHierarchy(current, data, ExecuteEvents.dropHandler);
                if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
                m_Pointer = null;
            }
        }
    }
}
