/*
 * A font family asset: a serialised list of named children, each holding normal, bold, italic and
 * bold-italic fonts. Children are looked up by exact name through a dictionary built lazily from
 * that list on first access. Default builds an unsaved family with a single "regular" child whose
 * normal font is Unity's built-in Arial. Its other variants stay null, so styled text falls back
 * to the normal font.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "FontFamily", menuName = "Font/Font Family")]
public class FontFamily : ScriptableObject {
    [Serializable]
    public class FontChild {
        [SerializeField] internal string   name;
        [SerializeField] internal Font      normal;
        [SerializeField] internal Font      bold;
        [SerializeField] internal Font      italic;
        [SerializeField] internal Font      boldItalic;

        public string   Name { get { return name; } }
        public Font     Normal { get { return normal; } }
        public Font     Bold { get { return bold; } }
        public Font     Italic { get { return italic; } }
        public Font     BoldItalic { get { return boldItalic; } }
    }

    
    [SerializeField] private FontChild[]                    childs;

    /// <summary>
    /// Built once per instance and kept in sync with the asset only at that moment. Later edits to
    /// childs are not picked up.
    /// </summary>
    private Dictionary<string, FontChild>                   m_childTracker;
    private Dictionary<string, FontChild>                   childTracker {
        get {
            if (m_childTracker == null) {
                m_childTracker = new Dictionary<string, FontChild>();

                if (childs != null) {
                    foreach (FontChild c in childs) {
                        // Dictionary.Add throws on a duplicate or null Name, so child names must
                        // be unique and set. FontHelper lowercases its keys, so names must be
                        // lowercase to match.
                        childTracker.Add(c.Name, c);
                    }
                }
            }

            return m_childTracker;
        }
    }

    /// <summary>
    /// Each read creates a new ScriptableObject instance; FontHelper caches one under "arial".
    /// </summary>
    public static FontFamily                                Default { get {
        FontFamily  family = ScriptableObject.CreateInstance<FontFamily>();
        FontChild   defaultChild = new FontChild();

        defaultChild.name = "regular";
        defaultChild.normal = Resources.GetBuiltinResource<Font>("Arial.ttf");
        family.childTracker.Add(defaultChild.name, defaultChild);

        return family;
    }}

    public FontChild GetChild(string key) {
        // Returns null for an unknown key. A null key throws in ContainsKey, which is why callers
        // check HasChild first.
        if (childTracker.ContainsKey(key)) { return childTracker[key]; }
        return null;
    }

    public bool HasChild(string key) {
        if (key == null) { return false; }
        return childTracker.ContainsKey(key);
    }
}
