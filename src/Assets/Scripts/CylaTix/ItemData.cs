/*
 * Describes an item with a message, a category giving its icon and color, an expiry time, a
 * persistence flag and a progress value. Items are built through Create and then marked persistent
 * or not, which also sets progress to 0 or 1.
 */
using UnityEngine;

namespace ObleNix
{
    /// <summary>
    /// This class defines what type of item it is.
    /// </summary>
    public class ItemCategory
    {
        #region Variables

        public string icon;
        public Color color;

        private string key;

        #endregion
    }

    public sealed class ItemData
    {
        private float m_progress;

        public string message { get; private set; }
        public ItemCategory type { get; private set; }
        public bool isPersistent { get; private set; }

        public float progress
        {
            get
            {
                return m_progress;
            }
            set
            {
                // Values below the current progress are logged and ignored, so progress never
                // decreases; from 0.5, setting 0.3 leaves 0.5.
                if (value < m_progress)
                {
                    Debug.LogWarning("Something went wrong with the Progress. New Progress must be less than current progress");
                    return;
                }

                m_progress = value;
            }
        }
        public float expireTime { get; private set; }

        /// <summary>
        /// expireTime defaults to 5 when no time is given; progress starts at 0 and isPersistent at
        /// false.
        /// </summary>
        public static ItemData Create(string message, ItemCategory type, float time = 5f)
        {
            return new ItemData { message = message, type = type, expireTime = time };
        }
        public static void SetAsPersistentData(ItemData data)
        {
            data.isPersistent = true;
            data.progress = 0;
        }
        public static void SetAsNonPersistentData(ItemData data)
        {
            data.isPersistent = false;
            data.progress = 1;
        }
    }
}
