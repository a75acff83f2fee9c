// Stand-in for UnityEngine.SceneManagement (Unity is not here): scenes are not files but builders that the
// start program registers with Host.RegisterScene; loading one destroys the objects of the loaded scenes
// (except DontDestroyOnLoad ones) and runs the builder, at the end of the current frame as Unity does.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public string name => Host.SceneName(m_Handle);

        public int buildIndex => Host.SceneBuildIndex(m_Handle);

        public bool isLoaded => Host.SceneIsLoaded(m_Handle);

        /// <summary>
        /// Unity throws an ArgumentException for a scene that is not loaded, while this stub just
        /// returns the root objects that carry the handle, possibly none.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in Host.SceneGameObjects())
                if (go.transform.parent == null && go.m_SceneHandle == m_Handle)
                    roots.Add(go);
            return roots.ToArray();
        }

        public override int GetHashCode() { return m_Handle; }

        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }

        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }

        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene(Host.ActiveSceneHandle); }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            Host.RequestSceneLoad(sceneName, -1, mode, null);
        }

        public static void LoadScene(int sceneBuildIndex) { LoadScene(sceneBuildIndex, LoadSceneMode.Single); }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            Host.RequestSceneLoad(null, sceneBuildIndex, mode, null);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // An operation is returned for any name or index, while Unity returns null and logs an
            // error when the scene is not in the build.
            AsyncOperation op = new AsyncOperation();
            Host.RequestSceneLoad(sceneName, -1, mode, op);
            return op;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single); }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            Host.RequestSceneLoad(null, sceneBuildIndex, mode, op);
            return op;
        }
    }
}
