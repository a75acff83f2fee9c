/*
 * Each update, when the structure is a SketchStructure, writes its element counts, selection,
 * scale, camera zoom and state flags into a "Sketch" group of RuntimeValues; any other structure
 * publishes nothing.
 */
namespace Walkthrough2D.Sketch
{
    /// <summary>
    /// Publishes the live values of the sketch (counts, selection, zoom, state flags) to the RuntimeValues tree.
    /// </summary>
    public class WatchSketchValues : IUpdateWalkthrough2D
    {
        public void Update(W2DStructure structure)
        {
            SketchStructure sketcher = structure as SketchStructure;
            // The type check comes before StartGroup, so no empty group is opened for other
            // structures.
            if (sketcher == null) return;

            RuntimeValues.StartGroup("Sketch");
            RuntimeValues.Watch("Walls", (float)sketcher.walls.Count);
            RuntimeValues.Watch("Rooms", (float)sketcher.rooms.Count);
            RuntimeValues.Watch("Doors", (float)sketcher.doors.Count);
            RuntimeValues.Watch("Openings", (float)sketcher.openings.Count);
            RuntimeValues.Watch("Stairs", (float)sketcher.stairs.Count);
            RuntimeValues.Watch("Objects", (float)sketcher.object2D.Count);
            RuntimeValues.Watch("Selectables", (float)sketcher.selectables.Count);
            RuntimeValues.Watch("Selected", (float)sketcher.selectedObjects.Count);
            RuntimeValues.Watch("ScaleFactor", sketcher.scaleFactor);
            // Without a camera the orthographic size is simply left out of the group.
            if (sketcher.camera != null)
            {
                RuntimeValues.Watch("OrthographicSize", sketcher.camera.orthographicSize);
            }
            RuntimeValues.Watch("Transitioning", sketcher.isTransitioning);
            RuntimeValues.Watch("MovingWall", sketcher.isMovingWall);
            RuntimeValues.Watch("Selection", sketcher.GetSelectionDescription());
            // Every path past the type check reaches this, so each StartGroup is closed.
            RuntimeValues.EndGroup();
        }
    }
}
