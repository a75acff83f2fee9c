using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// App-wide background service that outlives the scenes: checks whether the Scribe server can be reached,
/// and remembers whether the app has been used on this machine before.
/// </summary>
public class BackgroundRoutines : MonoBehaviour
{
	private const string CONNECTION_CHECK_URL = "https://scribe.example/API";
	private const string HAS_USED_THE_APP_KEY = "HAS_USED_THE_APP";
	private const int CHECK_TIMEOUT = 10;

	private static BackgroundRoutines _instance;
	public static BackgroundRoutines instance
	{
		get
		{
			if (_instance == null)
			{
				GameObject go = new GameObject("BackgroundRoutines");
				DontDestroyOnLoad(go);
				_instance = go.AddComponent<BackgroundRoutines>();
			}
			return _instance;
		}
	}

	public bool isCheckingConnection { get; private set; }
	public bool isConnectedOnline { get; private set; }
	public bool isOffline { get { return !isConnectedOnline; } }

	/// True until the app has been used on this machine (HasUseTheApp)
	public bool isFirstLoad { get { return PlayerPrefs.GetInt(HAS_USED_THE_APP_KEY, 0) == 0; } }

	void Awake()
	{
		if (_instance == null)
			_instance = this;
	}

	public void RequestConnectionCheck()
	{
		if (isCheckingConnection)
			return;
		isCheckingConnection = true;
		StartCoroutine(CheckConnection());
	}

	IEnumerator CheckConnection()
	{
		bool online = false;
		if (Application.internetReachability != NetworkReachability.NotReachable)
		{
			using (UnityWebRequest request = UnityWebRequest.Get(ServiceUrls.Resolve(CONNECTION_CHECK_URL)))
			{
				request.timeout = CHECK_TIMEOUT;
				yield return request.SendWebRequest();
				// any answer of the server (even an HTTP error) means it is reachable
				online = !request.isNetworkError;
			}
		}
		isConnectedOnline = online;
		isCheckingConnection = false;
	}

	public void HasUseTheApp()
	{
		PlayerPrefs.SetInt(HAS_USED_THE_APP_KEY, 1);
		PlayerPrefs.Save();
	}
}
