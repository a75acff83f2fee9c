/*
 * Keeps the per-scene note state for the preview: the set of all notes, the subset whose views are
 * shown, portal note groups with snapshots of their contents, and a bounded list of recently used
 * portal notes. Notes enter through CreateNote and AddVisibleNote. They leave through DeleteNote,
 * storey deletion or a scene change, which empties the note sets and custom options. Recent notes
 * move to and from recentNoteDictionary through LoadLocalRecentNote and SaveLocalRecentNote, keyed
 * by the current file name, and can be trimmed against the portal groups. Selection, dragging and
 * the note-to-room line are single slots, and clearing selection or dragging also clears the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Preview;
using static CameraController;

namespace Scribe.Notes
{
    public sealed class SceneNotes
    {
        private HashSet<Note> _allNotes = new HashSet<Note>();
        public HashSet<NoteInfo> customOptions = new HashSet<NoteInfo>();
        /// <summary>
        /// Each portal group maps to a copy of its notes taken in SetupPortalOptions, so later
        /// changes inside the group are not reflected in the value.
        /// </summary>
        public Dictionary<PortalNoteGroup, HashSet<NoteInfo>> portalOptions = new Dictionary<PortalNoteGroup, HashSet<NoteInfo>>();

        private HashSet<Note> _visibleNotes = new HashSet<Note>();

        // Local Recent Notes
        private List<NoteInfo> _recentNotes = new List<NoteInfo>(); // this serves as the active notes list in the current scene
        public bool notePreviewVisibility = true;
        /// <summary>
        /// Read once when the instance is built, so CameraController.self and its w2dStructure must
        /// already exist by then; ShowHideNotes relies on it being a PreviewStructure.
        /// </summary>
        Walkthrough2D.Preview.PreviewStructure previewStructure = (CameraController.self.w2dStructure as Walkthrough2D.Preview.PreviewStructure);
        private PreviewController pController;

        /// <summary>
        /// Upper bound kept by AddRecentNotes; adding an eleventh distinct note drops the oldest
        /// one.
        /// </summary>
        private const int MAX_RECENTNOTE_COUNT = 10;
        /// <summary>
        /// Recent note lists keyed by file name without extension; each stored value is a copy, not
        /// the live _recentNotes list.
        /// </summary>
        public Dictionary<string, List<NoteInfo>> recentNoteDictionary = new Dictionary<string, List<NoteInfo>>();

        #region Retrieve Notes
        // Notes
        public int count { get { return _allNotes.Count; } }
        public IEnumerable<Note> Notes { get { return _allNotes; } }

        public ICollection<Note> visibleNotes { get { return _visibleNotes; } }
        /// <summary>
        /// Returns the current local active notes in the true main scene.
        /// </summary>
        public List<NoteInfo> recentNotes { get { return _recentNotes; } }
        #endregion
        public SceneNotes()
        {
            // Resets the shared static transform values, so every new instance starts from angle 0
            // and scale 1.
            lastAngle = 0f;
            lastScale = 1f;
        }

        #region Resizing/Rotating Resources
        /// <summary>
        /// Static, so the values are shared by all instances and reset by each constructor.
        /// </summary>
        public static float lastScale { get; private set; }
        public static float lastAngle { get; private set; }
        /// <summary>
        /// A null argument keeps that value; for example, SetLastTransform(2f, null) sets the scale
        /// to 2 and leaves the angle unchanged.
        /// </summary>
        public static void SetLastTransform(float? scale, float? angle)
        {
            if (scale.HasValue)
                lastScale = scale.Value;

            if (angle.HasValue)
                lastAngle = angle.Value;
        }
        #endregion

        public void SetupPortalOptions(PortalNoteGroup[] portalNoteOptions)
        {
            // A null array leaves the existing groups in place instead of clearing them.
            if (portalNoteOptions == null)
                return;

            portalOptions.Clear();
            foreach (var option in portalNoteOptions)
            {
                var content = new HashSet<NoteInfo>(option.GetNotes());
                // Dictionary.Add throws ArgumentException if the same group appears twice in the
                // array.
                portalOptions.Add(option, content);
            }
        }

        #region Create/Delete/Purge
        public void CreateNote(Note note)
        {
            _allNotes.Add(note);
        }

        public void DeleteNote(Note note)
        {
            if (note == null)
                return;

            // Only notes held in the set get their view deleted; unknown or already deleted notes
            // are ignored.
            if (!_allNotes.Remove(note))
                return;

            note.DeleteView();
        }

        /// <summary>
        /// Called when switching scenes.
        /// </summary>
        public void OnChangeScene()
        {
            // Iterates a copy because DeleteNote removes each note from _allNotes during the loop.
            foreach (var note in _allNotes.ToArray())
                DeleteNote(note);

            _visibleNotes.Clear();
            _allNotes.Clear();

            customOptions.Clear();

            // delete room label resources.
            RoomNoteSettings.OnChangeScene();
        }

        public void OnDeleteStorey(Storey storey)
        {
            // GetNotesOnStorey returns a separate array, so removals from _allNotes here do not
            // disturb the loop.
            foreach (var note in GetNotesOnStorey(storey))
                DeleteNote(note);
        }
        #endregion

        #region Safe Enumerate

        public void AddVisibleNote(Note note)
        {
            _visibleNotes.Add(note);
        }

        public void AddToRecentNotes(Note note)
        {
            // Only notes that came from a portal group are recorded as recent.
            if (note.info.isFromPortal)
                AddRecentNotes(note.info);
        }

        public void RemoveAllVisibleNotes()
        {
            foreach (var note in _visibleNotes.ToArray())
                note.DeleteView();
        }

        public void ShowHideNotes(bool show)
        {
            notePreviewVisibility = show;

            foreach (var note in _visibleNotes.ToArray())
            {
                // Only views of notes registered as visible are toggled; the preview layout is
                // then rebuilt so that storeys, camera, room names and image references reflect
                // the change.
                note.notes2DView.gameObject.SetActive(show);
            }
            previewStructure.setupPreviewLayout.InitializeStoreys();
            previewStructure.setupPreviewLayout.StoreyPositionComputation();

            pController = previewStructure.controller as PreviewController;
            // The capture callback is reassigned on every call, replacing any earlier handler.
            pController.OnCapturePreview = previewStructure.setupPreviewLayout.OnCapturePreview;

            previewStructure.setupPreviewLayout.ObjectRefresh();
            previewStructure.setupPreviewLayout.UpdateCamera();
            previewStructure.setupPreviewLayout.UpdateRoomName();
            CameraController.self.UpdateImageReferences();
        }

        public void RemoveVisibleNote(Note note)
        {
            _visibleNotes.Remove(note);
        }

        /// <summary>
        /// Collects matches in a shared static buffer, copies them out and clears the buffer before
        /// returning so the next call starts empty; the result has zero length when no note is on
        /// the storey.
        /// </summary>
        public Note[] GetNotesOnStorey(Storey storey)
        {
            foreach (var note in Notes)
            {
                if (note.storey == storey)
                    storeyDrawableNotes.Add(note);
            }

            var result = storeyDrawableNotes.ToArray();
            storeyDrawableNotes.Clear();
            return result;
        }




        /// <summary>
        /// Static scratch list shared by all instances; it holds items only while GetNotesOnStorey
        /// runs.
        /// </summary>
        private static readonly List<Note> storeyDrawableNotes = new List<Note>();
        public void UpdateVisibleNotes()
        {
            foreach (var note in visibleNotes)
                note.UpdateTextSize();
        }
        #endregion

        #region Dragged Note
        public DragNote draggedNote { get; private set; }

        public void RemoveDraggedNotes()
        {
            SetDraggedNotes(null);
            RemoveNoteLine();
        }

        /// <summary>
        /// Sets a new DraggedNote. Call with null, to Remove created Notes to intialize the Added room note line.
        /// </summary>
        public void SetDraggedNotes(DragNote note)
        {
            draggedNote = note;
        }
        #endregion

        #region Note Line
        /// <summary>
        /// Checks the field rather than the property, so asking does not create a line.
        /// </summary>
        public bool HasNoteLine { get { return _noteLine != null; } }
        private NoteRoomRelate _noteLine;
        public NoteRoomRelate noteLine
        {
            get
            {
                // Created lazily on first access, so the property itself never returns null.
                if (_noteLine == null)
                    _noteLine = new NoteRoomRelate();

                return _noteLine;
            }
        }

        private void RemoveNoteLine()
        {
            if (noteLine == null)
                return;

            // Destroys the line and drops the reference, so the next access builds a new one.
            noteLine.Destroy();
            _noteLine = null;
        }
        #endregion

        #region Selected Note

        /// <summary>
        /// The note that is selected, used for modifying selected note.
        /// </summary>
        public Note selectedNote { get; private set; }

        /// <summary>
        /// wrapper function for removing selected notes.
        /// </summary>
        public void RemoveSelectedNote()
        {
            // Clearing the selection also removes the note-to-room line, as RemoveDraggedNotes
            // does.
            SetSelectedNote(null);
            RemoveNoteLine();
        }

        /// <summary>
        /// Sets the selected note
        /// </summary>
        /// <param name="note"></param>
        public void SetSelectedNote(Note note)
        {
            selectedNote = note;
        }
        #endregion

        #region Room Note

        public void LoadLocalRecentNote()
        {
            // The key is the file name without folder or extension, so files with the same name in
            // different folders share one entry.
            string currentFileName = Path.GetFileNameWithoutExtension(MainSystem.userPrefs.fileName);
            if (!string.IsNullOrEmpty(currentFileName))
            {
                if (HasProfileOnDictionary(currentFileName))
                {
                    // Takes a copy, so edits to _recentNotes do not change the stored entry until
                    // SaveLocalRecentNote runs.
                    _recentNotes = new List<NoteInfo>(GetRecentNoteFromDictionary(currentFileName));
                }
                else
                {
                    // A file with no entry starts with an empty list and registers it at once; an
                    // empty file name leaves _recentNotes unchanged.
                    _recentNotes.Clear();
                    AddToRecentNoteDictionary(currentFileName, _recentNotes);
                }
            }
        }


        public void SaveLocalRecentNote()
        {
            string currentFileName = Path.GetFileNameWithoutExtension(MainSystem.userPrefs.fileName);
            if (!string.IsNullOrEmpty(currentFileName))
            {
                AddToRecentNoteDictionary(currentFileName, _recentNotes);
            }
        }

        public void AddToRecentNoteDictionary(string key, List<NoteInfo> notes)
        {
            // Stores a copy, so later changes to the caller's list do not reach the dictionary.
            var copy = new List<NoteInfo>(notes);

            if (!HasProfileOnDictionary(key))
            {
                recentNoteDictionary.Add(key, copy);
            }
            else
            {
                // An existing entry is replaced whole rather than merged.
                recentNoteDictionary.Remove(key);
                recentNoteDictionary.Add(key, copy);
            }
        }

        public List<NoteInfo> GetRecentNoteFromDictionary(string key)
        {
            // Throws KeyNotFoundException when the key is missing; LoadLocalRecentNote checks
            // HasProfileOnDictionary first.
            return recentNoteDictionary[key];
        }

        private bool HasProfileOnDictionary(string key)
        {
            return recentNoteDictionary.ContainsKey(key);
        }

        /// <summary>
        /// Sets all Note Infos for recent notes. (Used during Loading.)
        /// </summary>
        public void SetRecentNotes(NoteInfo[] notes)
        {
            // Replaces the list with a copy of the array; a null array makes the List constructor
            // throw ArgumentNullException.
            _recentNotes = new List<NoteInfo>(notes);
        }

        private void AddRecentNotes(NoteInfo note)
        {
            int index = -1;

            // Case one: the list is full and the note is new, so the oldest entry at index 0 is
            // dropped and the new note is appended. For example, with A to J held, adding K gives
            // B to K.
            if (_recentNotes.Count >= MAX_RECENTNOTE_COUNT && !HasNoteExistOnRecentNote(note, out index))
            {
                _recentNotes.RemoveAt(0);
                _recentNotes.Add(note);
            }
            else if (HasNoteExistOnRecentNote(note, out index))
            {
                // Case two: a note already present is moved to the end, so the end always holds
                // the most recent. For example, C at index 2 becomes the last item. Only this case
                // refreshes the recent notes view.
                _recentNotes.RemoveAt(index);
                _recentNotes.Add(note);
                RoomNoteSettings.UpdateRecentPortalNotesView();
            }
            else
            {
                // Case three: there is room and the note is new, so it is simply appended.
                _recentNotes.Add(note);
            }
        }

        public void ClearRecentRoomNotes()
        {
            _recentNotes.Clear();
            // Also forgets the stored lists for every file, not just the current one.
            recentNoteDictionary.Clear();
        }

        public void TrimRecentNoteListBaseOnProfileJSON()
        {
            // Walks backwards so that RemoveAt does not shift entries not yet checked.
            for (int i = _recentNotes.Count - 1; i >= 0 ; i--)
            {
                bool hasFound = false;
                NoteInfo info = _recentNotes[i];

                foreach (var option in portalOptions)
                {
                    var group = option.Key;
                    // Reads the group's current notes rather than the snapshot stored as the
                    // dictionary value.
                    var notes = group.GetNotes();
                    foreach (var item in notes)
                    {
                        if (IsNoteEqual(item, info))
                        {
                            hasFound = true;
                        }
                    }
                }

                // A recent note matching no note in any portal group is dropped; with no groups
                // set up, the whole list is emptied.
                if (!hasFound)
                    _recentNotes.RemoveAt(i);
            }
        }

        private bool HasNoteExistOnRecentNote(NoteInfo info, out int index)
        {
            for (int i = 0; i < _recentNotes.Count; i++)
            {
                // Returns the first match; equality is by type, title and content, not by
                // reference.
                if (IsNoteEqual(_recentNotes[i], info))
                {
                    index = i;
                    return true;
                }
            }
            index = -1;
            return false;
        }

        private bool IsNoteEqual(NoteInfo info1, NoteInfo info2)
        {
            // Separate instances with equal type, title and content count as the same note, so
            // they are merged in the recent list.
            if (info1.type.Equals(info2.type) && info1.title.Equals(info2.title) && info1.content.Equals(info2.content))
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
