/*
 * Builds, in code, a notes panel under the main canvas that lists notes in titled sections, each
 * listed note carrying a DragNote with its data. The panel is created lazily and hidden.
 * Initialize adds its background and layout once, then shows it. Show rebuilds every entry from
 * MainSystem.sceneNotes before activating. The static hooks act only once the panel exists: a
 * scene change clears and hides it, and a portal-notes update rebuilds it only while it is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Scribe.Notes;

namespace Walkthrough2D
{
    /// <summary>
    /// The room-notes panel of the toolbar: lists the recent, custom and portal notes; each entry is dragged onto the plan to place it.
    /// </summary>
    public class RoomNoteSettings : MonoBehaviour
    {
        const float ENTRY_HEIGHT = 40f;
        const int FONT_SIZE = 16;

        static RoomNoteSettings _instance;

        public static RoomNoteSettings instance
        {
            get
            {
                // On first access the panel is parented under CameraController.self.newCanvas, so
                // that controller must already be set; it starts inactive until Initialize or
                // Show.
                if (_instance == null)
                {
                    var go = new GameObject("RoomNoteSettings", typeof(RectTransform));
                    go.transform.SetParent(CameraController.self.newCanvas.transform, false);
                    go.SetActive(false);
                    _instance = go.AddComponent<RoomNoteSettings>();
                }
                return _instance;
            }
        }

        readonly List<GameObject> entries = new List<GameObject>();
        bool isInitialized;

        SceneNotes sceneNotes { get { return MainSystem.sceneNotes; } }

        public void Initialize()
        {
            // The Image and layout group are added only once, so repeated calls do not stack
            // components; every call still refreshes and shows.
            if (!isInitialized)
            {
                var background = gameObject.AddComponent<Image>();
                background.color = Color.white;

                var layout = gameObject.AddComponent<VerticalLayoutGroup>();
                // Turning off forced height expansion keeps each entry at its own ENTRY_HEIGHT
                // instead of stretching entries to share the panel's height.
                layout.childForceExpandHeight = false;
                layout.spacing = 4f;

                isInitialized = true;
            }
            Show();
        }

        public void Show()
        {
            Refresh();
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public static void OnChangeScene()
        {
            if (_instance == null) return;
            _instance.ClearEntries();
            _instance.Hide();
        }

        public static void UpdateRecentPortalNotesView()
        {
            // A hidden panel is skipped because Show rebuilds it anyway when it next appears.
            if (_instance == null || !_instance.gameObject.activeSelf) return;
            _instance.Refresh();
        }

        void Refresh()
        {
            // Each refresh rebuilds from scratch; with no scene notes the panel stays empty.
            ClearEntries();
            if (sceneNotes == null) return;

            AddSection("Recent Notes", sceneNotes.recentNotes);
            AddSection("Custom Notes", sceneNotes.customOptions);
            AddNewCustomCard();
            // Each portal group becomes its own section, titled by its key's type and listed after
            // the new-custom card.
            foreach (var group in sceneNotes.portalOptions)
            {
                AddSection(group.Key.type, group.Value);
            }
        }

        void AddSection(string title, IEnumerable<NoteInfo> notes)
        {
            // The header is added just before the first non-null note, so an empty or all-null
            // list adds nothing, not even its title.
            bool hasHeader = false;
            foreach (var note in notes)
            {
                if (note == null) continue;
                if (!hasHeader)
                {
                    AddEntry(title, null);
                    hasHeader = true;
                }
                AddEntry(string.IsNullOrEmpty(note.title) ? note.content : note.title, note);
            }
        }

        void AddEntry(string label, NoteInfo note)
        {
            // A null note marks a non-draggable row: headers and the new-custom card are bold and
            // get no DragNote.
            var entry = new GameObject(note == null ? "Header" : "Note", typeof(RectTransform));
            entry.transform.SetParent(transform, false);
            (entry.transform as RectTransform).sizeDelta = new Vector2(0f, ENTRY_HEIGHT);

            var text = entry.AddComponent<Text>();
            text.text = label;
            text.fontSize = FONT_SIZE;
            text.fontStyle = note == null ? FontStyle.Bold : FontStyle.Normal;
            text.color = Color.black;

            if (note != null)
            {
                var drag = entry.AddComponent<DragNote>();
                drag.noteData = note;
            }

            entries.Add(entry);
        }

        // The card that makes a custom note: its text typed in the edit popup, it joins the custom notes' cards.
        void AddNewCustomCard()
        {
            AddEntry("New Custom Note", null);
            // AddEntry has just appended the card, so it is the last entry.
            GameObject card = entries[entries.Count - 1];
            card.name = "NewCustomNote";
            // When the popup saves, the note is appended to customOptions and the panel is
            // rebuilt, so the note shows under Custom Notes.
            card.AddComponent<Button>().onClick.AddListener(() => EditCustomNote.ShowAsPanelEdit(info =>
            {
                sceneNotes.customOptions.Add(info);
                Refresh();
            }, new NoteInfo(false, "Custom", "", "", "#000000", "#FFFF00")));
        }

        void ClearEntries()
        {
            foreach (var entry in entries)
            {
                // The null check skips entries that were already destroyed elsewhere.
                if (entry != null) Destroy(entry);
            }
            entries.Clear();
        }
    }
}
