// Stand-in for UnityEngine.Application (Unity is not here): paths come from environment variables
// (SCRIBE_PERSISTENT_DATA_PATH, SCRIBE_DATA_PATH, SCRIBE_PLATFORM, SCRIBE_ONLINE, SCRIBE_SERVER_URL); Quit hands on to the host.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static bool quitCancelled;

        /// <summary>Where the app keeps its files: $SCRIBE_PERSISTENT_DATA_PATH, else ~/.local/share/Scribe (created on first use).</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    string home = Environment.GetEnvironmentVariable("HOME");
                    if (string.IsNullOrEmpty(home)) home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    path = Path.Combine(home, ".local", "share", "Scribe");
                }
                return EnsureFolder(path);
            }
        }

        /// <summary>The game data folder: $SCRIBE_DATA_PATH, else &lt;persistentDataPath&gt;/Data.</summary>
        public static string dataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SCRIBE_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = persistentDataPath + "/Data";
                return EnsureFolder(path);
            }
        }

        public static string streamingAssetsPath { get { return EnsureFolder(dataPath + "/StreamingAssets"); } }

        public static string temporaryCachePath { get { return EnsureFolder(persistentDataPath + "/Cache"); } }

        static string EnsureFolder(string path)
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            if (path.Length == 0) path = "/";
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>LinuxPlayer unless $SCRIBE_PLATFORM names another RuntimePlatform value.</summary>
        public static RuntimePlatform platform
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("SCRIBE_PLATFORM");
                RuntimePlatform value;
                if (!string.IsNullOrEmpty(name) && Enum.TryParse(name.Trim(), true, out value)) return value;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isEditor { get { return false; } }

        public static bool isPlaying { get { return true; } }

        public static bool isMobilePlatform
        {
            get
            {
                RuntimePlatform p = platform;
                return p == RuntimePlatform.Android || p == RuntimePlatform.IPhonePlayer;
            }
        }

        public static string version { get { return "1.0"; } }
        public static string productName { get { return "Scribe"; } }
        public static string companyName { get { return "Scribe"; } }
        public static string identifier { get { return "com.Scribe.Scribe"; } }

        /// <summary>NotReachable unless $SCRIBE_ONLINE is 1, or the setting SCRIBE_SERVER_URL (player preference, else
        /// environment variable) names a server on this machine that answers (the web requests reach only this machine).</summary>
        public static NetworkReachability internetReachability
        {
            get
            {
                return Environment.GetEnvironmentVariable("SCRIBE_ONLINE") == "1" || LocalServerAnswers()
                    ? NetworkReachability.ReachableViaLocalAreaNetwork
                    : NetworkReachability.NotReachable;
            }
        }

        static bool LocalServerAnswers()
        {
            string server = PlayerPrefs.GetString("SCRIBE_SERVER_URL", "");
            if (string.IsNullOrEmpty(server)) server = Environment.GetEnvironmentVariable("SCRIBE_SERVER_URL");
            Uri uri;
            if (string.IsNullOrEmpty(server) || !Uri.TryCreate(server, UriKind.Absolute, out uri) || !uri.IsLoopback) return false;
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                    return client.ConnectAsync(uri.Host, uri.Port).Wait(1000) && client.Connected;
            }
            catch (Exception) { return false; }
        }

        public static SystemLanguage systemLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                if (culture.Name == "zh-CN" || culture.Name == "zh-SG" || culture.Name == "zh-Hans") return SystemLanguage.ChineseSimplified;
                if (culture.Name.StartsWith("zh", StringComparison.Ordinal)) return SystemLanguage.ChineseTraditional;
                string english = culture.IsNeutralCulture || culture.Parent == null ? culture.EnglishName : culture.Parent.EnglishName;
                int cut = english.IndexOf(' ');
                if (cut > 0) english = english.Substring(0, cut);
                SystemLanguage lang;
                if (Enum.TryParse(english, out lang)) return lang;
                return culture.Equals(CultureInfo.InvariantCulture) ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }

        public static int targetFrameRate = -1;

        public static bool runInBackground = false;

        /// <summary>Asked when the app is about to quit; a handler that returns false cancels the quit.</summary>
        public static event Func<bool> wantsToQuit;

        /// <summary>Quits the player: hands on to the host, which asks wantsToQuit and sends OnApplicationQuit.</summary>
        public static void Quit()
        {
            Host.RequestQuit();
        }

        /// <summary>Cancels a quit in progress (called from OnApplicationQuit).</summary>
        [Obsolete("CancelQuit is deprecated. Use the wantsToQuit event instead.")]
        public static void CancelQuit()
        {
            quitCancelled = true;
        }

        /// <summary>Calls a function of the web page that holds a WebGL player; there is no page here, so nothing happens.</summary>
        [Obsolete("Application.ExternalCall is deprecated. See https://docs.unity3d.com/Manual/webgl-interactingwithbrowserscripting.html for alternatives.")]
        public static void ExternalCall(string functionName, params object[] args)
        {
        }

        /// <summary>Opens nothing here: the URL is logged.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }

        // For the host: asks every wantsToQuit handler (all are asked, as Unity does); false if one said no.
        internal static bool InvokeWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null) return true;
            bool quit = true;
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                if (!handler()) quit = false;
            }
            return quit;
        }

        // For the host: clears the CancelQuit flag before sending OnApplicationQuit, and reads it after.
        internal static void ClearQuitCancelled() { quitCancelled = false; }
        internal static bool WasQuitCancelled() { return quitCancelled; }

        // For Host.Reset().
        internal static void ResetState()
        {
            wantsToQuit = null;
            quitCancelled = false;
            targetFrameRate = -1;
            runInBackground = false;
        }
    }
}
