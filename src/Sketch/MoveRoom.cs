/*
 * Moves the rooms in the static rooms list by forwarding to MovingRoom. Start sets up the move
 * only when the list is non-empty, and holding either Control key turns on the same-room check.
 * Each Move passes the pointer on, and OnStop applies the final position before ending. Room
 * dimensions are refreshed at start and the line widget is marked dirty at start and stop.
 */
using System.Collections.Generic;
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
    public class MoveRoom : IMovable
    {
		public bool multi { get; set; }
		/// <summary>
		/// Fixed at the origin rather than tracking the rooms.
		/// </summary>
		public V3 center  { get { return V3.zero; } }

		public V3 initialWorldClickPosition { get; set; }

		public static List<ArchRoom> rooms;

        private MoveRoom()
		{
        }

		public MoveRoom(RoomReference roomReference)
		{
        }

		public void Move(V3 pos, W2DStructure structure)
		{
            MovingRoom.MoveRooms(pos);
        }

		public void OnInitialMove(V3 pos, W2DStructure structure)
		{
            SketchStructure sketcher = structure as SketchStructure;
            if (rooms.Count > 0) {
				bool sameRoomCheck = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
				MovingRoom.StartMovingRooms(rooms, pos, sameRoomCheck);
            }
			RoomDimensions.Refresh(sketcher.roomDimensions);
			sketcher.isLineWidgetDirty = true;
		}

		public void OnStop(V3 position, W2DStructure structure)
		{
			// A final Move applies the drop position before the move ends.
			Move(position, structure);
            MovingRoom.EndMovingRooms();

			(structure as SketchStructure).isLineWidgetDirty = true;
        }
    }
}
