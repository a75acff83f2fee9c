using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Scene auto-save: while enabled, every few minutes a scene changed since its last backup is written as a backup
/// ("name auto-save date") into the scenes' Backup folder, tagged as an auto-save of the scene; the newest backups of
/// each scene are kept.
/// </summary>
public class AutoSaveController : MonoBehaviour
{
    const float AUTO_SAVE_INTERVAL = 300f;
    const int MAX_BACKUPS_PER_SCENE = 10;
    const string AUTO_SAVE_TAG = " auto-save ";

    bool isAutoSaveEnabled;
    float nextAutoSaveTime;

    public void EnableAutoSave(bool enable)
    {
        isAutoSaveEnabled = enable;
        nextAutoSaveTime = Time.time + AUTO_SAVE_INTERVAL;
    }

    void Update()
    {
        if (!isAutoSaveEnabled || Time.time < nextAutoSaveTime)
            return;

        nextAutoSaveTime = Time.time + AUTO_SAVE_INTERVAL;
        if (SceneModified.isModifiedAutoSave)
            SaveSceneBackup();
    }

    public void SaveSceneBackup()
    {
        CameraController cc = CameraController.self;
        if (cc == null || Storey.highest == null)
            return;

        bool wasAutoSave = cc.isAutoSave;
        string originalName = cc.originalSceneFileName;
        string sceneName = wasAutoSave && !string.IsNullOrEmpty(originalName) ? originalName : cc.sceneName;
        if (string.IsNullOrEmpty(sceneName))
            sceneName = NewSceneController.NEW_SCENE_NAME;

        string backupName = (sceneName + AUTO_SAVE_TAG + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")).EscapeFileName();
        string backupPath = cc.GetBackUpFolder() + "/" + backupName + CameraController.sceneExt;

        // the backup file says it is an auto-save of the scene; the open scene keeps what it was
        cc.isAutoSave = true;
        cc.originalSceneFileName = sceneName;
        bool saved = cc.SaveScene(backupPath);
        cc.isAutoSave = wasAutoSave;
        cc.originalSceneFileName = originalName;

        if (!saved)
        {
            Utils.LogError("Auto-save failed: " + backupPath);
            return;
        }

        SceneModified.ClearAutoSave();
        Utils.Log("Auto-saved " + backupPath);

        if (Application.platform == RuntimePlatform.WebGLPlayer && cc.portalHandler != null && cc.portalHandler.IsPortal)
            cc.portalHandler.SendAutoSaveToServer(backupPath, sceneName);

        DeleteOldBackups(cc.GetBackUpFolder(), sceneName);
    }

    static void DeleteOldBackups(string folder, string sceneName)
    {
        string prefix = (sceneName + AUTO_SAVE_TAG).EscapeFileName();
        string[] backups = Directory.GetFiles(folder, "*" + CameraController.sceneExt);
        Array.Sort(backups, StringComparer.Ordinal);        // the date in the name sorts them oldest first

        int count = 0;
        foreach (string backup in backups)
        {
            if (Path.GetFileName(backup).StartsWith(prefix, StringComparison.Ordinal))
                count++;
        }

        foreach (string backup in backups)
        {
            if (count <= MAX_BACKUPS_PER_SCENE)
                break;
            if (!Path.GetFileName(backup).StartsWith(prefix, StringComparison.Ordinal))
                continue;
            try
            {
                File.Delete(backup);
                count--;
            }
            catch (IOException e)
            {
                Utils.LogError("Unable to delete old auto-save " + backup + ": " + e.Message);
                return;
            }
        }
    }
}
