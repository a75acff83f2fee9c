/*
 * Runs a "Save As" popup. Start restricts the filename field, sets up the file browser and adds
 * Cancel and Save footer buttons, and clicking a listed file copies its main name into the field.
 * Save asks the owner-assigned IsFilenameExisting callback first; if it returns true, an overwrite
 * confirmation appears whose second button continues the save, otherwise the save runs at once.
 * The save passes the field's text to OnSaveClicked. SetCurrentSceneName pre-fills the field,
 * optionally with a date.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SaveSceneModelView : MonoBehaviour
{
    [SerializeField] private ButtonOptionView footerButtons;
    [SerializeField] private APEXDropdown sortDropdown;
    [SerializeField] private APEXDropdown groupDropdown;
    [SerializeField] private Image sortCheckmark;
    [SerializeField] private Image groupCheckmark;
    [SerializeField] private SceneFilesBrowseView sceneFileBrowser;
    [SerializeField] private InputField targetFileInputField;
	[SerializeField] private Text headerText;
    [SerializeField] private APEXButton closeButton;

    
    /// <summary>
    /// filename
    /// </summary>
    public Action<string> OnSaveClicked;
    /// <summary>
    /// Should return true when the current filename is already taken; when left null, Save skips
    /// the overwrite confirmation entirely.
    /// </summary>
    public Func<bool> IsFilenameExisting;

    public SceneFilesBrowseView FileBrowser {
        get {
            return sceneFileBrowser;
        }
    }

    public string targetFilename {
        get {
            return targetFileInputField.text;
        }
    }

    ButtonOptionView.OptionData CreateCancel() {
        return new ButtonOptionView.OptionData {
            label = "Cancel",
            onClick = QueuedPopupViews.CloseCurrent
        };
    }

    void DoOverwriteConfirmation() {
        PopupUtility.PopupParameters p = PopupUtility.CreateParameters();
        p.headerTitle = "Hold on!";
        p.description = "This filename already exists. Are you sure you want to overwrite it?";
        p.btn1Str = "Cancel";
        p.btn1Width = 100;
        // Cancel has no action attached, so only "Overwrite File" reaches DoSaveProcess.
        p.btn1Method = null;
        p.btn2Str = "Overwrite File";
        p.btn2Width = 200;
        p.btn2Method = DoSaveProcess;
        PopupUtility.Show(p, false);
    }

    /// <summary>
    /// Reads the field at the moment it runs and does nothing when no save listener is assigned.
    /// </summary>
    void DoSaveProcess() {
        if (OnSaveClicked != null) {
            OnSaveClicked(targetFileInputField.text);
        }
    }

    ButtonOptionView.OptionData EvaluateSave()
    {
        return new ButtonOptionView.OptionData
        {
            label = "Save",
            onClick = () => {
                Debug.Log("Handle Save!");
                if (IsFilenameExisting != null && IsFilenameExisting()) {
                    DoOverwriteConfirmation();
                    return;
                }

                DoSaveProcess();
            }
        };
    }

    void Start() {
        targetFileInputField.GetComponent<APEXInputField>().AllowAlphaNumericsOnly();

        // this should probably be overridden in theming.
        sortCheckmark.color = Color.white;
        groupCheckmark.color = Color.white;

        FileBrowser.Init("Save As...", headerText, sortDropdown, groupDropdown, closeButton);

        var options = new List<ButtonOptionView.OptionData> {
            CreateCancel(),
            EvaluateSave()
        };
        footerButtons.AddOptions(options);
        footerButtons.Show();
        // Buttons are matched by their label text, so the label string in CreateCancel must stay
        // "Cancel" for the warning style to bind.
        foreach(ButtonOptionView.ButtonItemInstance button in footerButtons.createdItems) {
            if(button.text.text == "Cancel") {
                button.button.BindSelectableWarning();
            }
            button.text.fontSize = 30;
        }
        // From here on, picking a file replaces whatever name the user typed.
        sceneFileBrowser.onPrimaryClicked += OnFileClicked;
    }

    public void SetCurrentSceneName(string name, DateTime? appendDateTime)
    {
        string finalName = "";
        if(appendDateTime != null)
        {
            string format = "{0} {1}";
            // The format puts literal dots between a two-digit day, a two-digit month and a
            // four-digit year, and a space separates it from the name.
            string date = appendDateTime.Value.ToString("dd.MM.yyyy");
            finalName = string.Format(format, name, date);
        }
        else
        {
            finalName = name;
        }
        targetFileInputField.text = finalName;
    }

    void OnFileClicked(SceneFilesBrowseView.SceneFileView fileView)
    {
        var data = fileView.data;
        targetFileInputField.text = data.mainName;
    }

}
