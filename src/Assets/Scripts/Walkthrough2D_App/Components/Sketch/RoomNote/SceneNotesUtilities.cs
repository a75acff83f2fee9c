/*
 * CopiedNote holds a reference to a note, and info and meta read through it, so they follow that
 * note's current values.
 */
using UnityEngine;

public sealed class CopiedNote {
    Note note;
    Note2DView noteView;
    public NoteInfo info { get { return note.info; } }
    public TransformMeta meta { get { return note.xformMeta; } }

    public static CopiedNote Create(Note note) {
        CopiedNote newNote = new CopiedNote();
        newNote.note = note;
        return newNote;
    }

    public void ShowNoteAt(Vector3 position) {

    }
}
