using System.IO;
using UnityEngine;

/// <summary>
/// Whether the open scene is a new (never saved) one, and the "New" command that starts one,
/// offering to save the changes of the open scene first.
/// </summary>
public class NewSceneController : MonoBehaviour
{
    public const string NEW_SCENE_NAME = "New Sketch";

    public bool isNewScene { get; private set; } = true;

    public void SetIsNewScene(bool isNew)
    {
        isNewScene = isNew;
    }

    /// True when the path names a saved scene, which a save can overwrite; false for a scene
    /// that has no name yet (or the default scene), which must go through the save screen.
    public bool IsPathNeedsSaveScreen(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        string name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(name) || name == NEW_SCENE_NAME)
            return false;
        return Path.GetFullPath(path) != Path.GetFullPath(CameraController.GetDefaultSceneFile());
    }

    public void OnNewSceneClicked()
    {
        if (SceneModified.isModified)
            PopupUtilityExtensions.ShowSceneHaveChanges(StartNewScene, SaveAndStartNewScene);
        else
            StartNewScene();
    }

    void StartNewScene()
    {
        SceneModified.Clear();
        QueuedPopupViews.CloseAll();
        CameraController.self.StartNewScene();
    }

    void SaveAndStartNewScene()
    {
        CameraController controller = CameraController.self;
        SaveSceneController saver = controller.saveSceneController;
        saver.CheckAlerts(() => {
            if (IsPathNeedsSaveScreen(controller.GetSceneFile(null)))
            {
                saver.TrySave(StartNewScene);
            }
            else
            {
                QueuedPopupViews.CloseAll();
                saver.TrySaveAs(StartNewScene);
            }
        });
    }
}
