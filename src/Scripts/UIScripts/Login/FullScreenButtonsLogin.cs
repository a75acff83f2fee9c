/*
 * Adds minimize, maximize and exit buttons to the login screen in standalone builds only. The
 * buttons are shown and wired in Start. FullScreenGo is also handed to
 * FullScreenModeButtons.getFullScreenGo. Exit quits straight away, with no unsaved-changes check,
 * but Application.Quit still passes through FullScreenModeButtons' wantsToQuit hook.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using UnityEngine.UI;

	public class FullScreenButtonsLogin : MonoBehaviour 
	{
		public APEXButton minimizeButton;
		public APEXButton maximizeButton;
		public APEXButton exitButton;

		public GameObject FullScreenGo;

		private const int SW_MINIMIZE = 2;

		[DllImport("user32.dll", EntryPoint = "ShowWindow")]
		private static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);

		[DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
		static extern System.IntPtr GetActiveWindow();

		void Start ()
		{
			if(!Application.isEditor)
			{
				minimizeButton.gameObject.SetActive(true);
				maximizeButton.gameObject.SetActive(true);
				exitButton.gameObject.SetActive(true);

				minimizeButton.onClick.AddListener(()=>
				{
					Minimize(minimizeButton);
				});

				exitButton.onClick.AddListener(()=>
				{
					Close();
				});

				maximizeButton.onClick.AddListener(()=>
				{
					Maximize(minimizeButton,maximizeButton,exitButton);
				});

				FullScreenModeButtons.getFullScreenGo = FullScreenGo;

			}
		}

		void Minimize(APEXButton minimizeButton)
		{
			// SW_MINIMIZE (2) is the Win32 ShowWindow command that minimizes the active window;
			// toggling enabled re-runs the button's OnDisable and OnEnable.
			ShowWindow(GetActiveWindow(),SW_MINIMIZE);
			minimizeButton.enabled = false;
			minimizeButton.enabled = true;

		}

		void Maximize(APEXButton minimizeButton, APEXButton maximizeButton, APEXButton exitButton)
		{

			// Flips fullscreen and, when the result reads as fullscreen, hands the change to
			// WindowsHelper.
			Screen.fullScreen = !Screen.fullScreen;

			Image maxImage = maximizeButton.transform.GetChild(0).GetComponent<Image>();

			if(Screen.fullScreen)
			{
				WindowsHelper.self.DoFullScreen(false);
			}
		}

		void Close()
		{
			Application.Quit();
		}

}
