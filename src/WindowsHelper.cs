/*
 * Keeps one helper alive across scene loads and checks Screen every frame. When the width, height
 * or full-screen state differs from the values it last recorded, it records the new ones and
 * raises onWindowSizeChange. Callers reach the helper through self, which builds its GameObject on
 * first use.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// The desktop window of the app: full screen, minimise, quit and title, and an event when its size changes.
/// Minimise and title reach the window through user32 on Windows; elsewhere the window manager keeps them.
/// </summary>
public class WindowsHelper : MonoBehaviour
{
    static WindowsHelper _self;
    public static WindowsHelper self
    {
        get
        {
            // Unity's null test is also true for a destroyed component, so a helper destroyed
            // along with its object is built again here.
            if (_self == null)
            {
                GameObject go = new GameObject("WindowsHelper");
                DontDestroyOnLoad(go);
                // AddComponent runs Awake at once, and Awake already sets _self and records the
                // current screen values.
                _self = go.AddComponent<WindowsHelper>();
            }
            return _self;
        }
    }

    public static event Action onWindowSizeChange;

    int lastWidth, lastHeight;
    bool lastFullScreen;

    void Awake()
    {
        if (_self == null)
            _self = this;
        lastWidth = Screen.width;
        lastHeight = Screen.height;
        lastFullScreen = Screen.fullScreen;
    }

    void Update()
    {
        if (Screen.width != lastWidth || Screen.height != lastHeight || Screen.fullScreen != lastFullScreen)
            OnSizeChanged();
    }

    void OnSizeChanged()
    {
        lastWidth = Screen.width;
        lastHeight = Screen.height;
        lastFullScreen = Screen.fullScreen;
        // Invoking the event with no subscribers would throw, so it is tested first.
        if (onWindowSizeChange != null)
            onWindowSizeChange();
    }

    public void DoFullScreen(bool fullScreen)
    {
        if (fullScreen)
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
        else
            Screen.fullScreen = false;
        // Raises the event at once with what Screen reports now. If those values change in a later
        // frame, Update raises it again.
        OnSizeChanged();
    }

    public void QuitWindow()
    {
        Application.Quit();
    }

    public void MinimizeWindow()
    {
        if (IsWindows())
            ShowWindow(GetActiveWindow(), SW_MINIMIZE);
    }

    public void SetWindowTitle(string title)
    {
        if (IsWindows())
            SetWindowText(GetActiveWindow(), title);
    }

    static bool IsWindows()
    {
        return Application.platform == RuntimePlatform.WindowsPlayer;
    }

    const int SW_MINIMIZE = 6;

    [DllImport("user32.dll")]
    static extern IntPtr GetActiveWindow();

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SetWindowText(IntPtr hWnd, string text);
}
