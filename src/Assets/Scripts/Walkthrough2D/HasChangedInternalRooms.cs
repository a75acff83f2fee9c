using System.Collections.Generic;

namespace Walkthrough2D.AreaModule
{
    /// <summary>
    /// True once the rooms an object relates to differ from the rooms it related to when the checker was made.
    /// </summary>
    public class HasChangedInternalRooms : StateChecker
    {
        private FindRelatedRooms relatedRooms;
        private HashSet<ArchRoom> recordedRooms;

        public HasChangedInternalRooms(FindRelatedRooms relatedRooms)
        {
            this.relatedRooms = relatedRooms;
            recordedRooms = new HashSet<ArchRoom>(FindRooms());
        }

        public bool IsTrue()
        {
            var currentRooms = new HashSet<ArchRoom>(FindRooms());
            return !currentRooms.SetEquals(recordedRooms);
        }

        private IEnumerable<ArchRoom> FindRooms()
        {
            if (relatedRooms == null) return new ArchRoom[0];
            return relatedRooms.FindRooms() ?? new List<ArchRoom>();
        }
    }
}
