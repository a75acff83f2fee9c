/*
 * Popup used both to create and to rename an area; the two modes differ only in header text. Its
 * buttons forward to a single listener set through SetListener, and Save passes the current field
 * text. SetListener must be called before any click, because the handlers call the listener
 * directly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CreateNewView : MonoBehaviour {

    [SerializeField] Text header;
    [SerializeField] TMP_InputField field;
    [SerializeField] Button exit;
    [SerializeField] Button cancel;
    [SerializeField] Button save;

    Event listener;

    private void Awake()
    {
        cancel.onClick.AddListener(OnCancelClicked);
        save.onClick.AddListener(OnSaveClicked);
        exit.onClick.AddListener(OnExitClicked);
    }

    private void OnExitClicked()
    {
        listener.OnExitClicked();
    }

    private void OnSaveClicked()
    {
        listener.OnSaveAreaClicked(field.text);
    }

    private void OnCancelClicked()
    {
        listener.OnCancelClicked();
    }

    public void SetAsEdit()
    {
        header.text = "Edit Area";
    }

    public void SetAsNew()
    {
        header.text = "New Area";
    }

    public void SetListener(Event evt)
    {
        listener = evt;
    }

    public void SetText(string label)
    {
        field.text = label;
    }

    /// <summary>
    /// Callbacks the popup raises; AreaSideBar implements them.
    /// </summary>
    public interface Event
    {
        void OnSaveAreaClicked(string name);
        void OnCancelClicked();
        void OnExitClicked();
    }
}
