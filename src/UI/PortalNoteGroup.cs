/*
 * Reads a JSON group of portal notes and builds one NoteInfo per entry, all sharing the group's
 * note type, text colour and background colour.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

public sealed class PortalNoteGroup
{
    public string type {
        get {
            return (string)_jNode["NoteType"];
        }
    }

    public NoteInfo[] GetNotes() {
        string[] titleBodyPair = ExtractNotes();
        var length = titleBodyPair.Length;
        List<NoteInfo> infos = new List<NoteInfo>();
        string bgColor = (string)_jNode["BackgroundColour"];
        string txtColor = (string)_jNode["TextColour"];
        string type = this.type;
        
        for (int i = 0; i < length; ++i) {
            // Splits at the first comma only, so "Exit,Use the left door, then stairs" gives title
            // "Exit" and a body that keeps its comma; entries without any comma are logged and
            // skipped.
            string[] pair = titleBodyPair[i].Split(new char[] { ',' }, 2);
            if (pair.Length != 2) {
                Utils.LogError(titleBodyPair[i] + " has invalid title-body pair");
                continue;
            }
            NoteInfo info = new NoteInfo(true, type, pair[0], pair[1], txtColor, bgColor);
            infos.Add(info);
        }
        
        return infos.ToArray();
    }

    private string[] ExtractNotes() {
        List<string> notes = new List<string>();
        JSONArray nItems = _jNode["Notes"].AsArray;
        for (int i = 0;i < nItems.Count; ++i)
        {
            // Collects the raw string value of each item in the Notes array, in order.
            notes.Add(nItems[i].Value);
        }
        return notes.ToArray();
    }

    public PortalNoteGroup(JSONNode node) {
        _jNode = node;
    }

    private JSONNode _jNode;
}
