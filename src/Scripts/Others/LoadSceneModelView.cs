using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scene browser popup ("UI/LoadScenePopup"): the list of saved scenes with its sort and group dropdowns.
/// The close button is hidden while the user must pick a scene (first load).
/// </summary>
public class LoadSceneModelView : MonoBehaviour
{
    [SerializeField] private APEXDropdown sortDropdown;
    [SerializeField] private APEXDropdown groupDropdown;
    [SerializeField] private SceneFilesBrowseView sceneFileBrowser;
    [SerializeField] private Text headerText;
    [SerializeField] private APEXButton closeButton;

    public SceneFilesBrowseView FileBrowser
    {
        get
        {
            return sceneFileBrowser;
        }
    }

    public bool IsCloseActive
    {
        get
        {
            return closeButton.gameObject.activeSelf;
        }
        set
        {
            closeButton.gameObject.SetActive(value);
        }
    }

    void Start()
    {
        FileBrowser.Init("Open...", headerText, sortDropdown, groupDropdown, closeButton);
    }
}
