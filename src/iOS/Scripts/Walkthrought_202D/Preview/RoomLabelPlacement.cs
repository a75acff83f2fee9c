/*
 * A room label becomes a placeable, selectable object in the 2D structure. Create links the label
 * to its ArchRoom and to that room's 2D view, and registers the component in the structure. Create
 * adds touch selection and moving only when no minimap exists. Otherwise AddSelection can be
 * called later. The label's position and angle go through the ArchRoom: RecordPlacement stores
 * them, and ApplyRecordedPlacement puts them back on the label's transform.
 */
using Walkthrough2D.Preview;
using UnityEngine;

namespace Walkthrough2D
{
    public class PlaceableRoomLabel : BaseComponent
    {
        /// <summary>
        /// This is the label's own transform, not the transform of this component's entity. The
        /// collider and the placement both act on it.
        /// </summary>
        public Transform parent
        {
            get
            {
                return roomLabel.GetTransform();
            }
        }
        public ArchRoom room3D { get { return roomLabel.room; } }
        public RoomLabel roomLabel { get; private set; }
        public Transform room2DTransform { get; private set; }
        internal Preview3DTouch touchCollider { get; private set; }
        public Transform virtualStorey { get; private set; }
        private BoxCollider collider;
        private W2DStructure structure;

        public static PlaceableRoomLabel Create(W2DStructure structure, RoomLabel label2D, Transform virtualStorey)
        {
            var label = BaseEntity.Create().AddComponent<PlaceableRoomLabel>();
            label.roomLabel = label2D;
            // The loop does not stop at a match, so the last matching room with a 2D view wins. If
            // none matches, room2DTransform stays null.
            foreach (var item in structure.rooms)
            {
                if (item.archRoom == label.room3D && item.view2D != null)
                {
                    label.room2DTransform = item.view2D.GetTransform();
                }
            }

            structure.placeableRoomLabels.AddComponent(label);
            label.structure = structure;
            label.virtualStorey = virtualStorey;

            if (MainSystem.shared.minimap == null)
            {
                label.AddSelection();
            }

            return label;
        }

        public void RemoveTouchableCollider()
        {
            if (collider != null)
            {
                GameObject.Destroy(collider);
                collider = null;
            }
        }

        public void AddSelection()
        {
            Selectable selectable = null;

            var touchable = GenerateTouchableCollider();
            HighlightRoomLabel highlight = new HighlightRoomLabel(this.roomLabel);
            // The variable is overwritten on the next line, so only the MoveLabel selectable is
            // added to structure.selectables.
            selectable = entity.AddSelectable(touchable, highlight);
            selectable = entity.AddSelectable(new MoveLabel(this));

            structure.selectables.Add(selectable);
        }

        private ITouchable GenerateTouchableCollider()
        {
            // Reuses an existing collider so that repeated calls do not stack colliders. After
            // RemoveTouchableCollider, the next call adds a fresh one.
            collider = collider ?? parent.gameObject.AddComponent<BoxCollider>();
            ITouchable touchable = null;

            if (roomLabel.is3D)
            {
                // Only 3D labels set touchCollider. A 2D label gets its touch handling from the
                // label itself.
                touchable = touchCollider = new Preview3DTouch(collider);
            }
            else
            {
                touchable = new TouchRoomLabels(roomLabel);
            }

            return touchable;
        }

        public void ApplyRecordedPlacement()
        {
            if (room3D.hasUserPositionedLabel)
            {
                var position = room3D.GetLabelPosition(this);
                // Keeps the label's current height and takes only the recorded horizontal
                // coordinates.
                var yPosition = parent.transform.position.y;
                position.y = yPosition;
                parent.position = position;
            }
            // The angle is applied even when the user has never moved the label.
            parent.transform.localEulerAngles = new Vector3(0, 0, room3D.roomLabelAngle);
        }

        public void RecordPlacement()
        {
            room3D.RecordLabelPlacement(this);
        }
    }
}
