/*
 * Attaches a horizontal and a vertical measuring line to a room through a component on a new
 * entity. Create builds both lines from two-point lists and registers them with the sketcher as
 * selectable, movable widgets. Clean destroys the lines and their game objects. When both lines
 * were present at that point, it also starts the room's removal. The extension attaches a
 * MeasureView whose measurable builds labels for these lines.
 */
using System.Collections.Generic;
using Vectrosity;
using UnityEngine;
using Walkthrough2D.Sketch;


namespace Walkthrough2D {
    public class RoomDimensions : BaseComponent {
        public LineWidget verticalLineWidget { get; private set; }
        public LineWidget horizontalLineWidget { get; private set; }
        public HandleWidget linesHandleWidget { get; private set; }
        /// <summary>
        /// Reset to false for each item by Refresh.
        /// </summary>
        public bool retain = false;
        public RoomReference roomReference;

        public static RoomDimensions Create(RoomReference roomReference, SketchStructure sketcher, List<Vector3> hPts, List<Vector3> vPts) {
            RoomDimensions roomDimensions = BaseEntity.AddComponent<RoomDimensions>(BaseEntity.Create());
            roomDimensions.roomReference = roomReference;
            // Horizontal lines run along Vector3.right and vertical lines along Vector3.forward.
            roomDimensions.horizontalLineWidget = roomDimensions.CreateLineWidget(sketcher, hPts, Vector3.right);
            roomDimensions.verticalLineWidget = roomDimensions.CreateLineWidget(sketcher, vPts, Vector3.forward);
            return roomDimensions;
        }

        public LineWidget CreateLineWidget(SketchStructure sketcher, List<Vector3> pts, Vector3 dir) {
            // Only the first two points are used; a list with fewer than two points throws.
            float length = (pts[1] - pts[0]).magnitude;
            var holder = sketcher.widgetHolder.transform;
            var line = LineWidget.Create(pts[0], pts[1], dir, roomReference);
            line.go.transform.SetParent(holder);
            // The local position is reset to zero after parenting, so the holder's origin becomes
            // the line's origin.
            line.go.transform.localPosition = Vector3.zero;

            if (dir == Vector3.forward) {
                // Box is 0.3 wide, 0.05 high and as long as the line; a horizontal line of length
                // 4 gets (4, 0.05, 0.3).
                line.collider.size = new Vector3(0.3f, 0.05f, length);
            } else {
                line.collider.size = new Vector3(length, 0.05f, 0.3f);
            }

            line.AddSelectableHandleOnStructure(sketcher, false);
            line.GetSelectable().accordionInfo = Selectable.defaultAccordionInfo;
            line.entity.AddSelectable(new SelectLineWidget(this, line));
            // Both selectables go on the line's entity: one to select the line and one to move it
            // with this room.
            line.entity.AddSelectable(new MoveLineWidget(line, roomReference, this));
            sketcher.widgets.Add(line);

            return line;
        }

        public void Clean() {
            if (verticalLineWidget != null) {
                verticalLineWidget.Destroy();
                GameObject.Destroy(verticalLineWidget.go);
            }

            if (horizontalLineWidget != null) {
                horizontalLineWidget.Destroy();
                GameObject.Destroy(horizontalLineWidget.go);
            }

            if (linesHandleWidget != null) {
                GameObject.Destroy(linesHandleWidget.go);
            }

            // Properties are not cleared above, so this test sees the lines as they were before
            // destruction; a line dropped earlier by DestroyHorizontalLineWidget or
            // DestroyVerticalLineWidget stops the room removal.
            if (horizontalLineWidget != null && verticalLineWidget != null) { // no free lines allowed in new lanrara
                // The room's Remove coroutine runs with the argument 0.1f on the camera
                // controller's w2d controller.
                CameraController.self.w2dController.StartCoroutineFromMono(roomReference.archRoom.Remove(0.1f));
            }
        }

        public static void Refresh(List<RoomDimensions> roomDimensions) {
            foreach (RoomDimensions room in roomDimensions) {
                room.retain = false;
            }
        }

        public void DestroyHorizontalLineWidget() {
            // Needs a non-null line; afterwards Clean skips this line and does not remove the
            // room.
            horizontalLineWidget.Destroy();
            horizontalLineWidget = null;
        }

        public void DestroyVerticalLineWidget() {
            verticalLineWidget.Destroy();
            verticalLineWidget = null;
        }
    }

    public static class RoomDimensionsExtension {
        public static void AddMeasureView(this RoomDimensions roomDimensions, SketchStructure sketcher) {
            // An existing MeasureView is reused if present; otherwise one is added. Either way its
            // measurable is replaced.
            var view = roomDimensions.entity.GetComponent<MeasureView>() ?? roomDimensions.entity.AddComponent<MeasureView>();
            view.measurable = new RoomDimensionsMeasurable(sketcher, roomDimensions);
        }
    }
}
