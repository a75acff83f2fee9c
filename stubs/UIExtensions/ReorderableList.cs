// Stand-in for UnityEngine.UI.Extensions.ReorderableList and ReorderableListElement (Unity UI Extensions): the
// children of ContentLayout can be dragged to a new place in the list. Each child gets a ReorderableListElement;
// dragging one (the EventSystem's begin/drag/end-drag events) fires OnElementGrabbed, and dropping it moves it to
// the place under the pointer (among its siblings' positions, along the layout's axis) and fires
// OnElementDropped. Only reordering within one list is done (no dragging between lists, no clones).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class ReorderableList : MonoBehaviour
    {
        [Serializable]
        public struct ReorderableListEventStruct
        {
            public GameObject DroppedObject;
            public int FromIndex;
            public ReorderableList FromList;
            public bool IsAClone;
            public GameObject SourceObject;
            public int ToIndex;
            public ReorderableList ToList;
        }

        [Serializable]
        public class ReorderableListHandler : UnityEvent<ReorderableListEventStruct> { }

        public LayoutGroup ContentLayout;
        public bool IsDraggable = true;

        public ReorderableListHandler OnElementDropped = new ReorderableListHandler();
        public ReorderableListHandler OnElementGrabbed = new ReorderableListHandler();

        public RectTransform Content => ContentLayout != null ? ContentLayout.transform as RectTransform : null;

        // Every child of the content is an element, also those added later.
        private void LateUpdate()
        {
            RectTransform content = Content;
            if (content == null) return;
            for (int i = 0; i < content.childCount; i++)
            {
                GameObject child = content.GetChild(i).gameObject;
                if (child.GetComponent<ReorderableListElement>() == null)
                    child.AddComponent<ReorderableListElement>();
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ReorderableListElement : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private bool _isDragging;
        private int _fromIndex;

        private ReorderableList List
        {
            get
            {
                Transform parent = transform.parent;
                ReorderableList list = parent != null ? parent.GetComponentInParent<ReorderableList>() : null;
                return list != null && list.Content == parent ? list : null;
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            ReorderableList list = List;
            if (list == null || !list.isActiveAndEnabled || !list.IsDraggable) return;
            _isDragging = true;
            _fromIndex = transform.GetSiblingIndex();
            list.OnElementGrabbed.Invoke(new ReorderableList.ReorderableListEventStruct
            {
                DroppedObject = gameObject, SourceObject = gameObject, FromList = list, FromIndex = _fromIndex,
            });
        }

        public void OnDrag(PointerEventData eventData) { }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!_isDragging) return;
            _isDragging = false;
            ReorderableList list = List;
            if (list == null) return;
            Transform content = transform.parent;
            bool vertical = list.ContentLayout is VerticalLayoutGroup;
            // The element goes before the first shown sibling that lies past the pointer (below it in a vertical
            // list, right of it otherwise), or last.
            int toIndex = 0, others = 0;
            bool found = false;
            for (int i = 0; i < content.childCount; i++)
            {
                Transform sibling = content.GetChild(i);
                if (sibling == transform) continue;
                if (!found && sibling.gameObject.activeSelf)
                {
                    Vector3 p = sibling.position;
                    if (vertical ? p.y < eventData.position.y : p.x > eventData.position.x) { toIndex = others; found = true; }
                }
                others++;
            }
            if (!found) toIndex = others;
            transform.SetSiblingIndex(toIndex);
            list.OnElementDropped.Invoke(new ReorderableList.ReorderableListEventStruct
            {
                DroppedObject = gameObject, SourceObject = gameObject, FromList = list, FromIndex = _fromIndex,
                ToList = list, ToIndex = toIndex,
            });
        }
    }
}
