/*
 * For each room of the structure whose type allows it, or which has no type, builds the room's
 * dimension arrows under a per-room container inside the structure's dimensionArrows holder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
    internal class CreateDimensionArrows : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            CleanAndCreate(structure, structure.rooms);
        }

        private void CleanAndCreate(W2DStructure structure, List<RoomReference> rooms)
        {
            int max = rooms.Count;
            for (int i = 0; i < max; i++)
            {
                // The room's entity object is resolved through CameraController.GetMainObject
                // before looking for ArchRoom. A room without ArchRoom gives null and is skipped.
                var room = CameraController.GetMainObject(rooms[i].entity.GetGameObject()).GetComponent<ArchRoom>();

                // A room with no roomType gets arrows by default.
                if (room != null && (room.roomType == null || room.roomType.showDimensionArrows))
                {
                    CreateArrowHolders(room, structure);
                }
            }
        }

        private void CreateArrowHolders(ArchRoom room, W2DStructure structure)
        {
            if (room == null) return;

            var arrowHolder = structure.dimensionArrows.transform;

            //create an object that has the most common ancestor to the arrows
            GameObject go = new GameObject("Arrows-" + room.name);
            // Each room gets one container named after it, so all its arrows share a parent. A
            // zero local position lines the container up with the holder.
            go.transform.SetParent(arrowHolder);
            go.transform.localPosition = Vector3.zero;

            room.CreateDimensionArrows(structure, go.transform);
        }
    }
}
