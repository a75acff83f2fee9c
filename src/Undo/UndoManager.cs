/*
 * Owns the on-screen undo/redo toolbar and exposes it as a singleton. CreateSingletonInstance
 * builds a GameObject that holds the manager and an UndoMultiplayer, then builds the UI. Building
 * the UI loads and parents the toolbar prefab, finds and themes its two buttons, wires their
 * clicks to UndoAction, and enables each button from UndoAction.CanUndo or CanRedo. The buttons'
 * enabled state changes only when UpdateButtonAvailabilities is called.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Runtime.InteropServices;
using UnityEngine.Events;
using TMPro;

public class UndoManager : MonoBehaviour {
    const string TOOLBAR_PREFAB = "UI_v2/UndoRedoToolbar";

    const string UNDO_BUTTON = "UndoButton";
    const string REDO_BUTTON = "RedoButton";

    public static bool isModified = false;

    GameObject toolbarGO;
    public enum Status { OnUndo, OnRedo, None };

    APEXButton undoButton;
    APEXButton redoButton;

    UndoMultiplayer _undoMultiplayerRef;
    UndoMultiplayer undoMultiplayerRef {
        get { return _undoMultiplayerRef ?? (_undoMultiplayerRef = GetComponent<UndoMultiplayer>()); }
    }

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
    static extern System.IntPtr GetActiveWindow();

    // Singleton instance
    static UndoManager _instance;
    public static UndoManager instance {
        get {
            return _instance;
        }
    }
    
    public static void CreateSingletonInstance() {

        // A second call logs an error and leaves the existing instance and its UI untouched.
        if (_instance != null) {
            Debug.LogError("Already has a singleton instance: " + _instance);
            return;
        }

        var newGO = new GameObject("UndoManager");
        var undoManager = newGO.AddComponent<UndoManager>();
        // Adding UndoMultiplayer also adds UndoMultiplayerDelegates through its RequireComponent
        // attribute.
        undoManager._undoMultiplayerRef = undoManager.gameObject.AddComponent<UndoMultiplayer>();
        // Called directly so _instance is set before InstantiateUI runs; both this call and
        // Unity's own call assign the same instance.
        undoManager.Awake();
        undoManager.InstantiateUI();
        
    }

    void Awake() {
        _instance = this;
    }

    void OnDestroy() {
        Destroy(toolbarGO);
        _instance = null;
    }

    #region UI

    public void InstantiateUI() {
        // Returns early once the toolbar exists, so repeated calls create no second toolbar and
        // add no duplicate click listeners.
        if (toolbarGO != null) {
            return;
        }
        InitializeToolbarGameObject();
        InitializeButtons();
        AddButtonDelegates();

        UpdateButtonAvailabilities();
    }

    void InitializeToolbarGameObject() {
        var undoToolbarPrefab = Resources.Load(TOOLBAR_PREFAB) as GameObject;
        toolbarGO = Instantiate(undoToolbarPrefab) as GameObject;
        toolbarGO.transform.SetParent(Toolbar.self.transform.parent);
        // As the first sibling, the toolbar is drawn before, and so beneath, the other UI under
        // the same parent.
        toolbarGO.transform.SetAsFirstSibling();

        FullScreenModeButtons.cachedToolbarGo = toolbarGO;
        FullScreenModeButtons.InitializeFullScreenButton();
        // Offsets the toolbar from its anchor: 25 * (1,1) * -1 gives (-25,-25).
        toolbarGO.GetComponent<RectTransform>().anchoredPosition = 25*Vector2.one * -1f;
    }

    void InitializeButtons() {
        undoButton = toolbarGO.transform.Find(UNDO_BUTTON).GetComponent<APEXButton>();
        redoButton = toolbarGO.transform.Find(REDO_BUTTON).GetComponent<APEXButton>();

        ApplyButtonTheme.ApplyButtonColor(undoButton);
        ApplyButtonTheme.ApplyButtonColor(redoButton);
        {
            var colors = undoButton.colors;
            var disabledColor = colors.normalColor;
            disabledColor.a = .5f;
            colors.disabledColor = disabledColor;
            undoButton.colors = redoButton.colors = colors;
        }

        undoButton.SetNavigationMode(Navigation.Mode.None);
        redoButton.SetNavigationMode(Navigation.Mode.None);
    }

    void AddButtonDelegates() {
        undoButton.onClick.AddListener(InternalOnClickUndo);
        redoButton.onClick.AddListener(InternalOnClickRedo);
    }

    public void ShowUndoRedoButtons(bool show) {
        undoButton.gameObject.SetActive(show);
        redoButton.gameObject.SetActive(show);
    }

    void InternalOnClickUndo() {
        UndoAction.DoUndo();
    }

    void InternalOnClickRedo() {
        UndoAction.DoRedo();
    }

    public void UpdateButtonAvailabilities() {
        undoButton.interactable = UndoAction.CanUndo();
        redoButton.interactable = UndoAction.CanRedo();
    }
    #endregion
}
