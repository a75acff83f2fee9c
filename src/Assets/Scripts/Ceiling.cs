/*
 * Hands dampness attach and remove requests from a ceiling to its room.
 */
using UnityEngine;

public class Ceiling : BaseObject, IDampnessHandler {

    /// <summary>
    /// Must be set before either dampness method is called.
    /// </summary>
    public ArchRoom room;

    public void AttachDampness(DampnessObject dampObj) {
        room.AttachDampness(dampObj);
    }

    public void RemoveDampness(int id) {
        room.RemoveDampness(id);
    }
}
