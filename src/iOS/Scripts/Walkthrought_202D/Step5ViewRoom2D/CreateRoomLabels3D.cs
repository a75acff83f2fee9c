/*
 * Rebuilds the 3D room labels. It destroys the GameObject of every label in structure.roomLabels3D
 * and empties the list. It then makes one label for each room whose main object carries an
 * ArchRoom. Each new label is created under roomLabel3DHolder, refreshed, and added back to the
 * list. The whole holder hierarchy is set to the Architectural layer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
    internal class CreateRoomLabels3D : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            CleanAndCreateAll(structure, structure.rooms);
        }

        public static void CleanAndCreateAll(W2DStructure structure, List<RoomReference> rooms)
        {
            //clean up labels
            var list = structure.roomLabels3D;
            // A null or empty list skips cleanup. CreateRoomName still adds to
            // structure.roomLabels3D, so that list must exist whenever some room has an ArchRoom.
            if (list != null && list.Count > 0)
            {
                for (int i = 0, count = list.Count; i < count; i++)
                {
                    GameObject.Destroy(list[i].entity.GetGameObject());
                    list[i] = null;
                }
                list.Clear();
            }

            int max = rooms.Count;
            for (int i = 0; i < max; i++)
            {
                // A room with no ArchRoom on its main object gives null here, and CreateRoomName
                // returns without creating anything.
                CreateRoomName(CameraController.GetMainObject(rooms[i].entity.GetGameObject()).GetComponent<ArchRoom>(), structure);
            }
        }

        public static void CreateRoomName(ArchRoom room, W2DStructure structure)
        {
            if (room == null) return;

            RoomLabel roomName = RoomLabel.CreateRoomLabels(room,
                structure.camera,
                structure.roomLabel3DHolder.transform,
                structure,
                true,
                true,
                true,
                true);
            roomName.Refresh();

            // Runs over the holder's whole hierarchy after each label is added. With N rooms it
            // runs N times.
            Utils.SetRecursiveLayer(structure.roomLabel3DHolder.transform, UnityLayer.Architectural, -1);
            structure.roomLabels3D.Add(roomName);
        }
    }
}
