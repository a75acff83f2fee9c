/*
 * Draws a red screen-space line from a note to the first label of a related room. SetFrom computes
 * the two points and decides whether a redraw is needed. Refresh then builds the line on first
 * use, or redraws it, so SetFrom has to run before Refresh. No line is drawn while no room is set.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public sealed class NoteRoomRelate
    {
        private Note note;
        private VectorLine line;
        private List<Vector2> points = new List<Vector2>();

        private Vector2 prevStart, prevEnd;

        private ArchRoom room;

        private Vector2 end;

        private bool needsUpdate;
        private Camera camera;


        public void SetRoom(ArchRoom room, Camera camera)
        {
            this.room = room;
            this.camera = camera;
        }

        public void SetFrom(Vector2 start)
        {
            if (line == null)
            {
                needsUpdate = true;
            }
            else
            {
                // Only segment length is compared: the new start is measured against the previous
                // end, and a redraw is flagged when the squared length differs from the last one
                // by more than 0.001.
                float currentSqMag = (start - end).sqrMagnitude;
                float prevSqMag = (prevStart - prevEnd).sqrMagnitude;

                needsUpdate = !Utils.AlmostEqual(currentSqMag, prevSqMag, 0.001f);
            }

            // With no room, nothing is recomputed or drawn.
            needsUpdate &= room != null;

            if (!needsUpdate) return;
            
            if (room != null && camera != null)
            {
                // The end point is the world position of the parent of the room's first label,
                // projected into screen pixels.
                var pos = room.labels[0].labelGO.transform.parent.position;
                end = camera.WorldToScreenPoint(pos);
            }

            points.Clear();

            points.Add(start);
            points.Add(end);

            prevStart = start;
            prevEnd = end;
        }

        public void Refresh()
        {
            // Visibility follows whether a room is set, and this runs even when no redraw is
            // needed.
            if(line != null) line.rectTransform.gameObject.SetActive(room != null);
            if (!needsUpdate) return;

            if (line == null)
            {
                line = new VectorLine("NoteRelate", points, 1f);
                line.color = Color.red;
            }

            line.points2 = points;
            line.Draw();
        }

        public void Destroy()
        {
            VectorLine.Destroy(ref line);
        }
    }
}
