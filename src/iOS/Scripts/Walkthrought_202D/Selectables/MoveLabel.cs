/*
 * Drags a placeable room label. OnInitialMove records the label's start position. Move offsets
 * that position by the drag since the first click and keeps the height fixed. OnStop records the
 * final placement.
 */
using UnityEngine;

namespace Walkthrough2D
{
    internal class MoveLabel : IMovable
    {
        public bool multi { get; set; }
        public Vector3 center
        {
            get
            {
                return Vector3.zero;
            }
        }
        public Vector3 initialWorldClickPosition { get; set; }
        private PlaceableRoomLabel label;
        private Vector3 initialLabelPosition;

        public MoveLabel(PlaceableRoomLabel label)
        {
            this.label = label;
        }

        public void Move(Vector3 pos, W2DStructure structure)
        {
            // Example: the initial click is at (1,0,1) and pos is (3,5,2), so diff is (2,5,1). A
            // label starting at (0,2,0) gives (2,7,1), and the next lines reset y to 2, giving
            // (2,2,1).
            Vector3 diff = pos - initialWorldClickPosition;
            var height = initialLabelPosition.y;
            Vector3 result = initialLabelPosition + diff;
            result.y = height; // do not adjust height.
            label.parent.position = result;
        }

        public void OnInitialMove(Vector3 pos, W2DStructure structure)
        {
            // Must run before Move. Otherwise the offset is applied from the zero vector.
            initialLabelPosition = label.parent.position;
        }

        public void OnStop(Vector3 position, W2DStructure structure)
        {
            label.RecordPlacement();
        }
    }
}
