/*
 * Runs the splash-scene startup as a coroutine. It parses command-line arguments, sets the
 * resolution, waits for a background connection check, and shows a quit-only popup once a trial
 * has ended. Otherwise it requests a skybox and loads Walkthrough; if the connection is online
 * when the request finishes, the skybox bundle is initialized and preloaded.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SplashScene : MonoBehaviour
{
	private const bool DOWNLOAD_THEME = false;

	public ExpiryController expiryController;

	private CommandLineHandler commandLineHandler;

    void Awake()
    {
        // Popups are prepared in Awake, which runs before Start, so the end-of-trial dialog can be
        // shown there.
        PopupUtility.Initialize();
    }

    // Use this for initialization
    IEnumerator Start ()
	{
        commandLineHandler = CommandLineHandler.instance;
        commandLineHandler.ParseArguments();
        // With command-line parameters the window uses the given size and is not fullscreen, and
        // user settings are created before Walkthrough is loaded.
        if (commandLineHandler.hasCommanLineParameter)
        {
            Screen.SetResolution(commandLineHandler.defaultWidth, commandLineHandler.defaultHeight, false);
            SkyboxHandler skyboxHandler = new SkyboxHandler (this);
            skyboxHandler.CreateUserSettings ();
            SceneManager.LoadScene ("Walkthrough");
            yield return null;
        }
        else
        {
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
        }
        BackgroundRoutines.instance.RequestConnectionCheck();
        if(Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.WindowsPlayer || Application.isEditor)
        {
            //Wait for splash screen to finish
            yield return new WaitForSeconds(1);
        }
        
        // Polls once per frame so that isConnectedOnline is settled before the skybox callback
        // reads it.
        while (BackgroundRoutines.instance.isCheckingConnection)
		{
			yield return null;
		}

		// Check ExpiryController for trials
		if (expiryController.isEnabled && expiryController.isEndOfTrial())
		{
			// End of trial. Nothing to do.
			PopupUtility.Show(
				"End of trial",
				"Your 90 day trial period has ended. Please visit scribe.example to know more about Scribe.",
				"Quit",
				(PopupUtility.OnButtonClicked)(() => {
					Application.Quit();
				}),
				475,
				null
			);

			// The close button also quits, so the dialog cannot be dismissed to carry on.
			PopupUtility.instance.closeButton.onClick.AddListener(() => {
				Application.Quit();
			});

			PopupUtility.instance.gameObject.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
		}

		OnThemeEstablished();
	}

	void OnThemeEstablished()
    {
        // Repeats the trial check so an expired trial never reaches the scene load.
        if(expiryController.isEnabled && expiryController.isEndOfTrial())
        {
            return;
        }
		SkyboxHandler.RequestSkybox(OnSkyboxRequestFinished, BackgroundRoutines.instance);
		SceneManager.LoadScene("Walkthrough");
	}

	void OnSkyboxRequestFinished(bool state)
	{
		SkyboxHandler skyboxHandler = new SkyboxHandler (BackgroundRoutines.instance);
        // When offline, nothing is initialized or preloaded.
        if (BackgroundRoutines.instance.isConnectedOnline)
        {
            skyboxHandler.Initialize(finishedState =>
            {
                // Preloading starts only after initialization reports success.
                if(finishedState)
                    skyboxHandler.PreloadSkyboxBundle(isPreloaded => 
					{
                        Debug.Log("Preloading SkyBox Done");
                    });
            });
        }
    }
}
