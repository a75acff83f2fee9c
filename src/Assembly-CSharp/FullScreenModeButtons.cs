/*
 * Adds window controls for a borderless standalone build and guards application quit against
 * unsaved scene changes. RunOnStart hooks Application.wantsToQuit at load. After that, every quit
 * path checks SceneModified.isModified or the latched isModified flag and, when set, shows the
 * unsaved-changes popup instead of quitting. Quit sets quitConfirmation before calling
 * Application.Quit, so the re-entered WantsToQuit lets it through. InitializeFullScreenButton
 * needs cachedToolbarGo assigned first, and wires the minimize, maximize and exit buttons from a
 * prefab outside the editor.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using DG.Tweening;
using TMPro;

	public class FullScreenModeButtons : MonoBehaviour
	{

		/// <summary>
		/// Latched by Minimize and Maximize when the scene is modified, so the quit checks still
		/// prompt from that point on.
		/// </summary>
		public static bool isModified;
		public static APEXButton minimizeButton;
		public static APEXButton maximizeButton;
		public static APEXButton exitButton;
		public static GameObject cachedToolbarGo;
		public static GameObject getFullScreenGo;
		private static HorizontalLayoutGroup hlgToolbarGO;

		/// <summary>
		/// Once true, every later quit request is allowed without prompting.
		/// </summary>
		public static bool quitConfirmation = false;

		private const int SW_MINIMIZE = 2;

		[DllImport("user32.dll", EntryPoint = "ShowWindow")]
		private static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);

		[DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
		static extern System.IntPtr GetActiveWindow();

		/// <summary>
		/// Unity calls this attribute-marked method once on load, so the quit hook is registered
		/// before any quit can happen.
		/// </summary>
		[RuntimeInitializeOnLoadMethod]
		static void RunOnStart()
		{
			Application.wantsToQuit += WantsToQuit;
		}

		static bool WantsToQuit() {
			if(quitConfirmation)
			{
                return true;
			}
            if (SceneModified.isModified || isModified)
			{
				// Returning false cancels this quit. The popup's callbacks later call Quit, which
				// sets quitConfirmation and quits again through this hook.
				quitConfirmation = false;
				PopupUtilityExtensions.ShowSceneHaveChanges(
					Quit,
					OnSaveAndLeaveButtonClicked
				);
				return quitConfirmation;
			}
			else
			{
				quitConfirmation = true;
				Quit();
				return quitConfirmation;
			}
        }

		public static void InitializeFullScreenButton()
		{
			if(!Application.isEditor)
			{
				// The prefab's children are expected in the order minimize (0), maximize (1), exit
				// (2), matching the GetChild calls below.
				GameObject fullModeButtons = (GameObject.Instantiate(Resources.Load("UI_v2/FullScreenButtons"))) as GameObject;
				fullModeButtons.transform.SetParent(cachedToolbarGo.transform);
				fullModeButtons.transform.position = new Vector3(-13f, -25f, 0);

				minimizeButton = fullModeButtons.transform.GetChild(0).GetComponent<APEXButton>();
				minimizeButton.onClick.AddListener(()=>
				{
					Minimize(minimizeButton);

				});


				exitButton = fullModeButtons.transform.GetChild(2).GetComponent<APEXButton>();
				exitButton.onClick.AddListener(()=>
				{
					Close();
				});

				maximizeButton = fullModeButtons.transform.GetChild(1).GetComponent<APEXButton>();
				maximizeButton.onClick.AddListener(()=>
				{
					Maximize(minimizeButton,maximizeButton,exitButton);

				});
				hlgToolbarGO = cachedToolbarGo.GetComponent<HorizontalLayoutGroup>();
				// The 60-unit top padding leaves room for the window buttons in the toolbar
				// layout; the editor gets no buttons and no padding.
				hlgToolbarGO.padding.top = 60;
			}
			else
			{
				hlgToolbarGO = cachedToolbarGo.GetComponent<HorizontalLayoutGroup>();
				hlgToolbarGO.padding.top = 0;
			}
		}

		static void Minimize(APEXButton minimizeButton)
		{
			if(SceneModified.isModified)
			{
				isModified = true;
			}

			// SW_MINIMIZE (2) is the Win32 ShowWindow command that minimizes the window.
			ShowWindow(GetActiveWindow(), SW_MINIMIZE);
			// Disabling and re-enabling the component runs its OnDisable and OnEnable again.
			minimizeButton.enabled = false;
			minimizeButton.enabled = true;
		}

		static void Maximize(APEXButton minimizeButton, APEXButton maximizeButton, APEXButton exitButton)
		{
			// Toggles fullscreen. When the result reads as fullscreen, the window buttons are
			// hidden.
			Screen.fullScreen = !Screen.fullScreen;
			Image maxImage = maximizeButton.transform.GetChild(0).GetComponent<Image>();

			if(SceneModified.isModified)
			{
				isModified = true;
			}

			if(Screen.fullScreen)
			{
				WindowsHelper.self.DoFullScreen(false);

				minimizeButton.gameObject.SetActive(false);
				maximizeButton.gameObject.SetActive(false);
				exitButton.gameObject.SetActive(false);
			}

			// The padding and the anchored positions of toolbar children 0 and 1 are reset on
			// every toggle, whichever way it went.
			hlgToolbarGO.padding.top = 0;
			RectTransform modifiedImageRt =  cachedToolbarGo.transform.GetChild(0).GetComponent<RectTransform>();
			modifiedImageRt.anchoredPosition = new Vector2(25f,-25f);
			RectTransform searchBoxRt = cachedToolbarGo.transform.GetChild(1).GetComponent<RectTransform>();
			searchBoxRt.anchoredPosition = new Vector2(85f,-25f);
		}

		static void Close()
		{
			if (SceneModified.isModified || isModified)
			{
                Debug.LogError("Modified");
                PopupUtilityExtensions.ShowSceneHaveChanges(
					Quit,
					OnSaveAndLeaveButtonClicked
				);
			}
			else
			{
				Quit();
			}
		}

		/// <summary>
		/// The flag must be set before Application.Quit, because that call runs WantsToQuit, which
		/// otherwise could prompt again.
		/// </summary>
		static void Quit()
		{
			quitConfirmation = true;
			Application.Quit();
		}

		public static void OnSaveAndLeaveButtonClicked()
		{
			NewSceneController nsCtrl = new NewSceneController();
			#pragma warning disable 612
			CameraController camCtrl = CameraController.self;
			camCtrl.saveSceneController.CheckAlerts(() => {
				SaveSceneController scc = camCtrl.saveSceneController;
				string path = camCtrl.GetSceneFile(null);
				if (nsCtrl.IsPathNeedsSaveScreen(path)) {
					scc.TrySave(() => {
						Quit();
					});
				} else {
					QueuedPopupViews.CloseAll();
					scc.TrySaveAs(() => {
						Quit();
					});
				}
			});
			#pragma warning restore 612
		}
	}
