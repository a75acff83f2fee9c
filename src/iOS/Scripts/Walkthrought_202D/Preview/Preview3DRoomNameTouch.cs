/*
 * Hit-tests a room's labels at a world click point. The touch counts when any label that has a
 * live labelGO reports being touched. Reading the distance property throws.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Walkthrough2D
{
    internal class TouchRoomLabels : ITouchable
    {
        private RoomLabel roomLabel;

        public TouchRoomLabels(RoomLabel roomLabel)
        {
            this.roomLabel = roomLabel;
        }

        public float distance
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// This static list is shared by every instance. It is cleared and refilled on each call,
        /// which reuses its storage.
        /// </summary>
        private static List<TouchLabel> labels = new List<TouchLabel>();
        public bool IsTouched(Vector3 worldClick)
        {
            labels.Clear();

            foreach (var item in roomLabel.room.labels)
            {
                // Labels that are null, or whose labelGO is gone, are left out of the test.
                if (item != null && item.labelGO != null)
                {
                    labels.Add(new TouchLabel(item));
                }
            }

            foreach (var item in labels)
            {
                if (item.IsTouched(worldClick))
                {
                    return true; 
                }
            }

            return false;
        }
    }

}
