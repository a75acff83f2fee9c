/*
 * Two state checkers for the view system. One reports a room view invalid when the room is missing
 * or not interior; the other reports a source object as modified when it appears in a shared set
 * of changed objects.
 */
using System;
using UnityEngine;

namespace Walkthrough2D
{
    public class IsRoomViewInvalid : StateChecker
    {
        ArchRoom room;
        public IsRoomViewInvalid(ArchRoom archRoom)
        {
            room = archRoom;
        }
        public bool IsTrue()
        {
            return room == null || room.isInterior == false;
        }
    }
    public class IsSourceModified : StateChecker
    {
        public GameObject sourceGo;
        public System.Collections.Generic.HashSet<GameObject> modifiedSet;
        public IsSourceModified() { }
        public IsSourceModified(GameObject sourceGo, System.Collections.Generic.HashSet<GameObject> modifiedSet)
        {
            this.sourceGo = sourceGo;
            this.modifiedSet = modifiedSet;
        }
        /// <summary>
        /// A missing set counts as unmodified; the set is held by reference, so entries added to it
        /// later are seen on the next call.
        /// </summary>
        public bool IsTrue()
        {
            if (modifiedSet == null) return false;
            return modifiedSet.Contains(sourceGo);
        }
    }
}
