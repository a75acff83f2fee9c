/*
 * Builds, filters and sorts lists of scene entries from a local folder listing, an array of server
 * paths or an array of sketch records. Each name goes through CreateSceneOptionsData, which keeps
 * it only if its extension is in the comma-separated loadable list and the name matches the search
 * text. GenerateOptionData collects the entries that pass and sorts them with SortOptions when the
 * list is local or ordered by name. The filter methods take an existing list and return a new list
 * built from the entries that pass.
 */
using System;
using System.IO;

using System.Collections.Generic;

using SceneOptionData = SceneFilesBrowseView.SceneOptionData;

public static class SceneFileHelper
{
    /// <summary>
    /// When path is null the folder comes from CameraController.GetScenesFolder. Directory.GetFiles
    /// returns only the files directly inside that folder, not those in subfolders. Passing
    /// isLocalFile as true makes each entry read its file write time and makes the result always
    /// sorted.
    /// </summary>
    public static List<SceneOptionData> GetLocalSavedSceneFiles(SceneSortOrder order, string searchPattern = null, string path = null)
    {
        string dirname = (path == null) ? CameraController.GetScenesFolder() : path;
        string[] filenames = null;

        if (filenames == null)
        {
            filenames = Directory.GetFiles(dirname);
        }
        string[] exts = CameraController.loadableExts.Split(new char[] { ',' });

        return SceneFileHelper.GenerateOptionData(filenames, exts, order, searchPattern, false, "", true);
    }

    /// <summary>
    /// Entries here are not local, so they keep a default date and no search filter is applied.
    /// Unless the order is Name, they stay in the order of serverPaths.
    /// </summary>
    public static List<SceneOptionData> GetScenesFromServerPath(string[] serverPaths, SceneSortOrder sortOrder, bool isAutoSave = false, string originalSceneFileName = "")
    {
        string[] exts = CameraController.loadableExts.Split(new char[] { ',' });
        return SceneFileHelper.GenerateOptionData(serverPaths, exts, sortOrder, null, isAutoSave, originalSceneFileName);
    }

    /// <summary>
    /// Works like the string overload, except that each sketch also passes its IsDownloaded flag
    /// into the entry it produces.
    /// </summary>
    public static List<SceneOptionData> GetScenesFromServerPath(ScribeSketch[] scribeSketches, SceneSortOrder sortOrder, bool isAutoSave = false, string originalSceneFileName = "")
    {
        string[] exts = CameraController.loadableExts.Split(new char[] { ',' });
        return SceneFileHelper.GenerateOptionData(scribeSketches, exts, sortOrder, null, isAutoSave, originalSceneFileName);
    }

    /// <summary>
    /// Sorts the caller's list in place. List.Sort is not stable, so entries that compare equal may
    /// swap places.
    /// </summary>
    public static void SortSceneList(SceneSortOrder sortOrder, ref List<SceneOptionData> allScenes)
    {
        SortOptions(ref allScenes, sortOrder);
    }

    /// <summary>
    /// Keeps the entries whose Matches returns true for the pattern and makes a new entry for each
    /// through SceneOptionData.Create. A null list gives null and an empty list gives an empty
    /// list.
    /// </summary>
    public static List<SceneOptionData> FilterSceneList(List<SceneOptionData> scenes, string searchPattern)
    {
        if (scenes == null) return null;
        List<SceneFilesBrowseView.SceneOptionData> filteredScenes = new List<SceneOptionData>();
        for (int i = 0; i < scenes.Count; i++)
        {
            if (scenes[i].Matches(searchPattern))
            {
                SceneOptionData filteredScene = SceneOptionData.Create(scenes[i]);
                filteredScenes.Add(filteredScene);
            }

        }
        return filteredScenes;
    }

    /// <summary>
    /// Splits saves by whether mainName contains the text auto-save, matched case-sensitively. With
    /// isAutoSaveScene true, "auto-save 3" is kept and "Kitchen" is dropped; with false, the
    /// reverse happens.
    /// </summary>
    public static List<SceneOptionData> FilterSceneSaveList(List<SceneOptionData> scenes, bool isAutoSaveScene)
    {
        if (scenes == null) return null;
        List<SceneOptionData> filteredScenes = new List<SceneOptionData>();

        for (int i = 0; i < scenes.Count; i++)
        {
            if (isAutoSaveScene && scenes[i].mainName.Contains("auto-save"))
            {
                SceneOptionData filteredScene = SceneOptionData.Create(scenes[i]);
                filteredScenes.Add(filteredScene);
            }
            else if (!isAutoSaveScene && !scenes[i].mainName.Contains("auto-save"))
            {
                SceneOptionData filteredScene = SceneOptionData.Create(scenes[i]);
                filteredScenes.Add(filteredScene);
            }
        }

        return filteredScenes;
    }

    public static List<SceneOptionData> GenerateOptionData(string[] files, string[] exts, SceneSortOrder order,
                                                                    string searchPattern = null, bool isAutoSave = false, string originalSceneFileName = "",
                                                                    bool isLocalFile = false)
    {
        // A null array gives null rather than an empty list. Names rejected by
        // CreateSceneOptionsData are skipped without error.
        if (files == null) return null;
        List<SceneOptionData> options = new List<SceneOptionData>();

        for (int f = 0; f < files.Length; ++f)
        {
            var option = CreateSceneOptionsData(files[f], exts, order, searchPattern, isAutoSave, originalSceneFileName, isLocalFile);
            if (option != null)
                options.Add(option);
        }
        // We only need to sort non-server paths
        // The server returns a pre-sorted list by date
        // Or the order is name
        if (isLocalFile || order == SceneSortOrder.Name)
        {
            SortOptions(ref options, order);
        }

        return options;

    }

    public static List<SceneOptionData> GenerateOptionData(ScribeSketch[] sketches, string[] exts, SceneSortOrder order,
                                                                string searchPattern = null, bool isAutoSave = false, string originalSceneFileName = "",
                                                                bool isLocalFile = false)
    {
        List<SceneOptionData> options = new List<SceneOptionData>();

        for (int f = 0; f < sketches.Length; ++f)
        {
            var option = CreateSceneOptionsData(sketches[f].FileName, exts, order, searchPattern, isAutoSave, originalSceneFileName, isLocalFile, sketches[f].IsDownloaded);
            if (option != null)
                options.Add(option);
        }
        // We only need to sort non-server paths
        // The server returns a pre-sorted list by date
        // Or the order is name
        if (isLocalFile || order == SceneSortOrder.Name)
        {
            SortOptions(ref options, order);
        }
        return options;

    }

    /// <summary>
    /// Returns null when the extension is not in exts, the name is empty, or the unescaped name
    /// fails the search. Array.IndexOf compares exactly and Path.GetExtension keeps the dot. So
    /// with exts {".a", ".b"}, "x.a" becomes "x", "x.b" stays "x.b", and "x.A" is rejected.
    /// </summary>
    public static SceneOptionData CreateSceneOptionsData(string fileName, string[] exts, SceneSortOrder order,
                                                         string searchPattern = null, bool isAutoSave = false, string originalSceneFileName = "",
                                                         bool isLocalFile = false, bool isDownloaded = true)
    {
        string fileExt = Path.GetExtension(fileName);
        int extIndex = Array.IndexOf(exts, fileExt);
        string sceneName = (""); // get the file name

        if (extIndex >= 0)
        {
            if (extIndex == 0)
            { // kif file, trim the kif
                sceneName = Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                sceneName = Path.GetFileName(fileName);
            }

            if (sceneName.Length > 0)
            { // filename
                sceneName = sceneName.UnescapeFilename();
                if (MatchesSearchPattern(sceneName, searchPattern))
                {
                    // Entries that are not local keep this default, the earliest DateTime, so a
                    // date sort puts them last.
                    var lastWriteTime = new DateTime();
                    try
                    {
                        if (isLocalFile)
                            lastWriteTime = File.GetLastWriteTime(fileName);
                    }
                    catch (Exception e)
                    {
                        Utils.LogError("GenerateOptionData(): GetLastWriteTime(" + fileName +
                                    ") local " + isLocalFile + " threw exception: " + e);
                        // still add the option
                    }
                    return SceneOptionData.Create(sceneName, null, lastWriteTime, fileName, isAutoSave, originalSceneFileName, isDownloaded);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Every order other than Name sorts by date.
    /// </summary>
    public static void SortOptions(ref List<SceneOptionData> options, SceneSortOrder order)
    {
        if (options == null) return;
        if (order == SceneSortOrder.Name)
        {
            options.Sort(CompareByName);
        }
        else
        {
            options.Sort(CompareByDate);
        }
    }

    /// <summary>
    /// Compares mainName ignoring case. On a tie where subName differs, a null subName comes first;
    /// otherwise subName is compared ignoring case.
    /// </summary>
    private static int CompareByName(SceneOptionData data1, SceneOptionData data2)
    {
        int cmp = string.Compare(data1.mainName, data2.mainName, StringComparison.OrdinalIgnoreCase);
        if (cmp == 0 && data1.subName != data2.subName)
        {
            if (data1.subName == null)
            {
                cmp = -1;
            }
            else if (data2.subName == null)
            {
                cmp = 1;
            }
            else
            {
                cmp = string.Compare(data1.subName, data2.subName, StringComparison.OrdinalIgnoreCase);
            }
        }
        return cmp;
    }

    /// <summary>
    /// Negating CompareTo puts the newest date first.
    /// </summary>
    private static int CompareByDate(SceneOptionData data1, SceneOptionData data2)
    {
        return -data1.date.CompareTo(data2.date);
    }

    /// <summary>
    /// Tests for a case-insensitive substring, and a null or empty pattern matches everything. For
    /// example, "Kitchen" searched with "TCH" gives true.
    /// </summary>
    public static bool MatchesSearchPattern(string text, string searchPattern)
    {
        if (String.IsNullOrEmpty(searchPattern)) return true;
        string str = text.ToLower();
        string par = searchPattern.ToLower();
        return str.IndexOf(par, StringComparison.OrdinalIgnoreCase) >= 0 ? true : false;
    }

}
