// The host API of the Unity stand-in (Unity is not here): the start program and the tests call it to play
// Unity's part. It keeps the registry of live objects and runs the player loop: Start, FixedUpdate, Update,
// coroutines, LateUpdate, end-of-frame coroutines, deferred destruction, scene loads, then the clock advances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        // ---- public host API ----

        // The length of one frame in seconds (Time.deltaTime before timeScale).
        public static float deltaTime = 1f / 30f;

        // Set once Application.Quit went through (RequestQuit); the start program stops its loop then.
        public static bool quitRequested;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) RunFrame();
        }

        public static void RegisterScene(string name, Action build)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A scene needs a name.", nameof(name));
            int i = s_SceneNames.IndexOf(name);
            if (i >= 0) s_SceneBuilders[i] = build;
            else
            {
                s_SceneNames.Add(name);
                s_SceneBuilders.Add(build);
            }
        }

        public static void Reset()
        {
            s_PendingDestroy.Clear();
            s_PendingLoads.Clear();
            s_MainContext.Clear();      // what a stopped player still had to continue is dropped
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && !go.m_IsAsset && go.transform.parent == null)
                    DestroyNow(go);
            s_GameObjects.RemoveAll(go => go.m_Destroyed);
            s_Behaviours.Clear();
            foreach (GameObject go in s_GameObjects)
                foreach (Component c in go.m_Components)
                    if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            s_Assets.Clear();
            s_Coroutines.Clear();
            s_SceneNames.Clear();
            s_SceneBuilders.Clear();
            s_LoadedScenes.Clear();
            s_ActiveScene = NewScene("", 0);
            s_FrameIndex = 0;
            s_Phase = Phase.None;
            s_BuildingSceneHandle = 0;
            quitRequested = false;
            s_RuntimeInitialized = false;   // Application.ResetState clears wantsToQuit: the next run hooks it again
            deltaTime = 1f / 30f;
            Time.ResetClock();
            Input.ResetState();
            Application.ResetState();
            Screen.ResetState();
            Cursor.ResetState();
            Resources.ResetState();     // loaded prefab templates and assets: each run loads its own
        }

        // Application.Quit hands on here once the quit is accepted: OnApplicationQuit goes to every script.
        // Application.wantsToQuit handlers may refuse, and Application.CancelQuit in OnApplicationQuit cancels.
        public static void RequestQuit()
        {
            if (quitRequested) return;
            if (!Application.InvokeWantsToQuit()) return;
            Application.ClearQuitCancelled();
            SendToAll("OnApplicationQuit", null);
            if (Application.WasQuitCancelled()) return;
            quitRequested = true;
        }

        // The app lost or regained focus / was paused or resumed (OnApplicationFocus / OnApplicationPause).
        public static void SendApplicationFocus(bool hasFocus) { SendToAll("OnApplicationFocus", new object[] { hasFocus }); }

        public static void SendApplicationPause(bool paused) { SendToAll("OnApplicationPause", new object[] { paused }); }

        // ---- registry ----

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();
        static int s_AssetPruneAt = 1024;

        internal static void RegisterGameObject(GameObject go) { s_GameObjects.Add(go); }

        internal static void RegisterBehaviour(MonoBehaviour mb) { s_Behaviours.Add(mb); }

        internal static void RegisterAsset(Object o)
        {
            s_Assets.Add(new WeakReference<Object>(o));
            if (s_Assets.Count >= s_AssetPruneAt)
            {
                s_Assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_Destroyed);
                s_AssetPruneAt = Math.Max(1024, s_Assets.Count * 2);
            }
        }

        // Live GameObjects of the loaded scenes (prefab templates excluded), in creation order.
        internal static IEnumerable<GameObject> SceneGameObjects()
        {
            for (int i = 0; i < s_GameObjects.Count; i++)
            {
                GameObject go = s_GameObjects[i];
                if (!go.m_Destroyed && !IsAssetTree(go)) yield return go;
            }
        }

        static bool IsAssetTree(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.m_Parent)
                if (t.gameObject.m_IsAsset) return true;
            return false;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in SceneGameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_Components.ToArray())
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                foreach (WeakReference<Object> w in s_Assets.ToArray())
                    if (w.TryGetTarget(out Object o) && !o.m_Destroyed && type.IsInstanceOfType(o))
                        yield return o;
            }
        }

        internal static int RootSiblingIndex(GameObject go)
        {
            int i = 0;
            foreach (GameObject g in SceneGameObjects())
            {
                if (g == go) return i;
                if (g.transform.m_Parent == null && g.m_SceneHandle == go.m_SceneHandle) i++;
            }
            return 0;
        }

        // ---- Unity messages ----

        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        // A method of a script by name, private or public, declared on the type or a base class.
        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            var key = (type, name, parameterCount);
            if (s_Methods.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition)
                    {
                        found = m;
                        break;
                    }
                if (found != null) break;
            }
            s_Methods[key] = found;
            return found;
        }

        static Messages MessagesOf(Type type)
        {
            if (!s_Messages.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = FindMethod(type, "Awake", 0),
                    OnEnable = FindMethod(type, "OnEnable", 0),
                    Start = FindMethod(type, "Start", 0),
                    Update = FindMethod(type, "Update", 0),
                    LateUpdate = FindMethod(type, "LateUpdate", 0),
                    FixedUpdate = FindMethod(type, "FixedUpdate", 0),
                    OnDisable = FindMethod(type, "OnDisable", 0),
                    OnDestroy = FindMethod(type, "OnDestroy", 0),
                };
                s_Messages[type] = m;
            }
            return m;
        }

        // Calls a message; an exception thrown by the script is logged and the loop goes on, as in Unity.
        static object Call(Object target, MethodInfo method, object[] args = null)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        // Awake/OnEnable/OnDisable/OnDestroy of an object that is not a component (a ScriptableObject).
        internal static void SendAssetMessage(Object target, string message)
        {
            Call(target, FindMethod(target.GetType(), message, 0));
        }

        static void SendToAll(string message, object[] args)
        {
            int n = args == null ? 0 : args.Length;
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_Awoken)
                    Call(mb, FindMethod(mb.GetType(), message, n), args);
        }

        // ---- life cycle ----

        // The behaviour's GameObject is (now) active in the hierarchy: Awake once, then OnEnable if enabled.
        internal static void Activate(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            Messages m = MessagesOf(mb.GetType());
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Call(mb, m.Awake);
                if (mb.m_Destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, m.OnEnable);
            }
        }

        // The behaviour's GameObject left the active hierarchy: OnDisable, and its coroutines stop.
        static void Deactivate(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, MessagesOf(mb.GetType()).OnDisable);
            }
            StopCoroutinesOf(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            if (mb.m_Enabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                Call(mb, MessagesOf(mb.GetType()).OnEnable);
            }
            else if (!mb.m_Enabled && mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                Call(mb, MessagesOf(mb.GetType()).OnDisable);
            }
        }

        // After SetActive or SetParent: if the object's activeInHierarchy changed, tell its subtree.
        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive) Propagate(go.transform, now, true);
        }

        static void Propagate(Transform t, bool activate, bool isRoot)
        {
            GameObject go = t.gameObject;
            if (!isRoot && !go.m_ActiveSelf) return;
            if (activate && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    if (activate)
                    {
                        if (go.activeInHierarchy) Activate(mb);
                    }
                    else Deactivate(mb);
                }
            foreach (Transform child in t.m_Children.ToArray())
                Propagate(child, activate, false);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_PendingDestroy.Add((obj, Time.time + Mathf.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Propagate(go.transform, false, true);
                SendOnDestroy(go.transform);
                Transform t = go.transform;
                if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
                MarkDestroyed(t);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    Deactivate(mb);
                    if (mb.m_Awoken) Call(mb, MessagesOf(mb.GetType()).OnDestroy);
                }
                c.m_Destroyed = true;
                c.gameObject?.m_Components.Remove(c);
            }
            else
            {
                if (IsScriptableObject(obj))
                {
                    SendAssetMessage(obj, "OnDisable");
                    SendAssetMessage(obj, "OnDestroy");
                }
                obj.m_Destroyed = true;
            }
        }

        internal static bool IsScriptableObject(Object obj)
        {
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
                if (t.FullName == "UnityEngine.ScriptableObject") return true;
            return false;
        }

        static void SendOnDestroy(Transform t)
        {
            foreach (Component c in t.gameObject.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken)
                    Call(mb, MessagesOf(mb.GetType()).OnDestroy);
            foreach (Transform child in t.m_Children.ToArray())
                SendOnDestroy(child);
        }

        static void MarkDestroyed(Transform t)
        {
            GameObject go = t.gameObject;
            foreach (Component c in go.m_Components)
            {
                c.m_Destroyed = true;
                if (c is MonoBehaviour mb) StopCoroutinesOf(mb);
            }
            go.m_Destroyed = true;
            foreach (Transform child in t.m_Children)
                MarkDestroyed(child);
        }

        // ---- coroutines ----

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (owner.m_Destroyed || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine { m_Routine = routine, m_Owner = owner, m_MethodName = methodName };
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner.m_Coroutines.Remove(co);
            s_Coroutines.Remove(co);
        }

        static void StopCoroutinesOf(MonoBehaviour mb)
        {
            if (mb.m_Coroutines.Count == 0) return;
            foreach (Coroutine co in mb.m_Coroutines.ToArray()) StopCoroutine(co);
        }

        static void Finish(Coroutine co)
        {
            StopCoroutine(co);
            Coroutine[] waiters = co.m_Waiters.ToArray();
            co.m_Waiters.Clear();
            foreach (Coroutine w in waiters)
                if (!w.m_Done) Advance(w);
        }

        // Runs the coroutine up to its next yield and records what it waits for.
        static void Advance(Coroutine co)
        {
            while (true)
            {
                if (co.m_Done) return;
                co.m_Wait = Coroutine.Wait.None;
                co.m_WaitObject = null;
                bool moved;
                try
                {
                    moved = co.m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    Finish(co);
                    return;
                }
                object y = co.m_Routine.Current;
                co.m_ResumeFrame = s_FrameIndex + 1;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.m_Wait = Coroutine.Wait.Seconds;
                        co.m_ResumeTime = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.m_Wait = Coroutine.Wait.EndOfFrame;
                        if (s_Phase != Phase.None && s_Phase < Phase.EndOfFrame) co.m_ResumeFrame = s_FrameIndex;
                        return;
                    case WaitForFixedUpdate _:
                        co.m_Wait = Coroutine.Wait.FixedUpdate;
                        if (s_Phase != Phase.None && s_Phase < Phase.FixedUpdate) co.m_ResumeFrame = s_FrameIndex;
                        return;
                    case Coroutine inner:
                        if (inner.m_Done) continue;
                        co.m_Wait = Coroutine.Wait.Routine;
                        co.m_WaitObject = inner;
                        inner.m_Waiters.Add(co);
                        return;
                    case IEnumerator nested:
                        Coroutine started = StartCoroutine(co.m_Owner, nested, null);
                        if (started == null || started.m_Done) continue;
                        co.m_Wait = Coroutine.Wait.Routine;
                        co.m_WaitObject = started;
                        started.m_Waiters.Add(co);
                        return;
                    case YieldInstruction yi when yi.KeepWaitingForHost:
                        co.m_Wait = Coroutine.Wait.Instruction;
                        co.m_WaitObject = yi;
                        return;
                    default:
                        // null, a number, a finished operation: wait for the next frame.
                        co.m_Wait = Coroutine.Wait.NextFrame;
                        return;
                }
            }
        }

        static void RunCoroutines(Coroutine.Wait phaseKind)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_ResumeFrame > s_FrameIndex) continue;
                bool resume;
                switch (co.m_Wait)
                {
                    case Coroutine.Wait.NextFrame:
                        resume = phaseKind == Coroutine.Wait.NextFrame;
                        break;
                    case Coroutine.Wait.Seconds:
                        resume = phaseKind == Coroutine.Wait.NextFrame && Time.time >= co.m_ResumeTime;
                        break;
                    case Coroutine.Wait.Instruction:
                        resume = phaseKind == Coroutine.Wait.NextFrame && !((YieldInstruction)co.m_WaitObject).KeepWaitingForHost;
                        break;
                    case Coroutine.Wait.EndOfFrame:
                    case Coroutine.Wait.FixedUpdate:
                        resume = phaseKind == co.m_Wait;
                        break;
                    default:
                        resume = false;
                        break;
                }
                if (resume) Advance(co);
            }
        }

        // ---- the player loop ----

        static readonly MainThreadContext s_MainContext = new MainThreadContext();

        // Unity's UnitySynchronizationContext: the main thread's context, so that the code after an await on the main
        // thread comes back to it, run by the player loop after Update (what the main thread itself sends runs at once).
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> m_Posted = new Queue<(SendOrPostCallback, object)>();
            int m_MainThread;

            internal void Install()
            {
                m_MainThread = Thread.CurrentThread.ManagedThreadId;
                SetSynchronizationContext(this);
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_Posted) m_Posted.Enqueue((d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == m_MainThread)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() { return this; }

            internal void Clear()
            {
                lock (m_Posted) m_Posted.Clear();
            }

            // Runs what was posted before this frame's turn (what those post in turn waits for the next frame).
            internal void RunPosted()
            {
                int count;
                lock (m_Posted) count = m_Posted.Count;
                for (int i = 0; i < count; i++)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (m_Posted) item = m_Posted.Dequeue();
                    try { item.d(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        internal enum Phase { None, Start, FixedUpdate, Update, Coroutines, LateUpdate, EndOfFrame, Cleanup }

        static Phase s_Phase = Phase.None;
        static int s_FrameIndex;
        static bool s_RuntimeInitialized;
        static readonly List<(Object obj, float time)> s_PendingDestroy = new List<(Object, float)>();

        static void RunFrame()
        {
            s_FrameIndex++;
            if (SynchronizationContext.Current != s_MainContext)
                s_MainContext.Install();
            if (!s_RuntimeInitialized)
            {
                s_RuntimeInitialized = true;
                RunRuntimeInitializeMethods();
            }

            s_Phase = Phase.Start;
            RunStarts();

            s_Phase = Phase.FixedUpdate;
            while (Time.s_FixedTime <= Time.s_Time)
            {
                Time.s_InFixedStep = true;
                try
                {
                    ForEachLive(m => m.FixedUpdate);
                    Rigidbody.Simulate(Time.fixedDeltaTime);
                    RunCoroutines(Coroutine.Wait.FixedUpdate);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
                Time.s_FixedTime += Time.fixedDeltaTime;
            }

            s_Phase = Phase.Start;
            RunStarts();

            s_Phase = Phase.Update;
            ForEachLive(m => m.Update);

            s_MainContext.RunPosted();

            s_Phase = Phase.Coroutines;
            RunCoroutines(Coroutine.Wait.NextFrame);

            s_Phase = Phase.LateUpdate;
            ForEachLive(m => m.LateUpdate);
            Camera.RenderAll();

            s_Phase = Phase.EndOfFrame;
            RunCoroutines(Coroutine.Wait.EndOfFrame);

            s_Phase = Phase.Cleanup;
            ProcessDestroyQueue();
            ProcessSceneLoads();
            if (s_Behaviours.Exists(b => b.m_Destroyed)) s_Behaviours.RemoveAll(b => b.m_Destroyed);
            if (s_GameObjects.Exists(g => g.m_Destroyed)) s_GameObjects.RemoveAll(g => g.m_Destroyed);

            s_Phase = Phase.None;
            Input.EndFrame();
            Time.s_FrameCount++;
            Time.s_Time += deltaTime * Time.timeScale;
            Time.s_UnscaledTime += deltaTime;
            Time.s_Realtime += deltaTime;
        }

        // Start runs once, before the first Update, on behaviours that are enabled on active objects.
        static void RunStarts()
        {
            for (int i = 0; i < s_Behaviours.Count; i++)
            {
                MonoBehaviour mb = s_Behaviours[i];
                if (mb.m_Started || mb.m_Destroyed || !mb.m_OnEnableCalled) continue;
                mb.m_Started = true;
                object result = Call(mb, MessagesOf(mb.GetType()).Start);
                if (result is IEnumerator routine && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    StartCoroutine(mb, routine, "Start");
            }
        }

        // Update/LateUpdate/FixedUpdate: enabled behaviours on active objects that have started.
        static void ForEachLive(Func<Messages, MethodInfo> pick)
        {
            int count = s_Behaviours.Count;
            for (int i = 0; i < count && i < s_Behaviours.Count; i++)
            {
                MonoBehaviour mb = s_Behaviours[i];
                if (mb.m_Destroyed || !mb.m_Started || !mb.m_OnEnableCalled) continue;
                MethodInfo m = pick(MessagesOf(mb.GetType()));
                if (m != null) Call(mb, m);
            }
        }

        static void ProcessDestroyQueue()
        {
            if (s_PendingDestroy.Count == 0) return;
            float now = Time.time;
            var due = s_PendingDestroy.FindAll(p => p.time <= now);
            s_PendingDestroy.RemoveAll(p => p.time <= now);
            foreach (var p in due)
                if (!p.obj.m_Destroyed) DestroyNow(p.obj);
        }

        static void RunRuntimeInitializeMethods()
        {
            Assembly stubs = typeof(Host).Assembly;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm != stubs && !References(asm, stubs)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetParameters().Length == 0 && !m.ContainsGenericParameters
                            && m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                            Call(null, m);
            }
        }

        static bool References(Assembly asm, Assembly target)
        {
            string name = target.GetName().Name;
            foreach (AssemblyName r in asm.GetReferencedAssemblies())
                if (r.Name == name) return true;
            return false;
        }

        // ---- scenes ----

        internal const int DontDestroyOnLoadScene = -1;

        sealed class SceneInfo
        {
            public int handle;
            public string name;
            public int buildIndex;
        }

        static readonly List<string> s_SceneNames = new List<string>();
        static readonly List<Action> s_SceneBuilders = new List<Action>();
        static readonly List<SceneInfo> s_LoadedScenes = new List<SceneInfo>();
        static int s_NextSceneHandle = 1;
        static SceneInfo s_ActiveScene = NewScene("", 0);
        static int s_BuildingSceneHandle;
        static readonly List<(string name, int index, LoadSceneMode mode, AsyncOperation op)> s_PendingLoads =
            new List<(string, int, LoadSceneMode, AsyncOperation)>();

        static SceneInfo NewScene(string name, int buildIndex)
        {
            SceneInfo s = new SceneInfo { handle = s_NextSceneHandle++, name = name, buildIndex = buildIndex };
            s_LoadedScenes.Add(s);
            return s;
        }

        static SceneInfo SceneOf(int handle) { return s_LoadedScenes.Find(s => s.handle == handle); }

        internal static int ActiveSceneHandle => s_ActiveScene.handle;

        // New GameObjects go to the scene being built, else to the active scene.
        internal static int CurrentSceneHandle => s_BuildingSceneHandle != 0 ? s_BuildingSceneHandle : s_ActiveScene.handle;

        internal static string SceneName(int handle)
        {
            if (handle == DontDestroyOnLoadScene) return "DontDestroyOnLoad";
            SceneInfo s = SceneOf(handle);
            return s != null ? s.name : null;
        }

        internal static int SceneBuildIndex(int handle)
        {
            SceneInfo s = SceneOf(handle);
            return s != null ? s.buildIndex : -1;
        }

        internal static bool SceneIsLoaded(int handle) { return SceneOf(handle) != null; }

        internal static void RequestSceneLoad(string name, int buildIndex, LoadSceneMode mode, AsyncOperation op)
        {
            if (name == null)
            {
                if (buildIndex < 0 || buildIndex >= s_SceneNames.Count)
                {
                    Debug.LogError("Scene with build index " + buildIndex + " couldn't be loaded because it has not been registered with Host.RegisterScene.");
                    return;
                }
                name = s_SceneNames[buildIndex];
            }
            // Unity loads at the end of the frame; outside a frame (the start program) it loads at once,
            // except an async load, which completes in the next frame.
            if (s_Phase == Phase.None && op == null) LoadSceneNow(name, mode);
            else s_PendingLoads.Add((name, buildIndex, mode, op));
        }

        static void ProcessSceneLoads()
        {
            if (s_PendingLoads.Count == 0) return;
            var loads = s_PendingLoads.ToArray();
            s_PendingLoads.Clear();
            foreach (var l in loads)
            {
                if (l.op != null && !l.op.allowSceneActivation)
                {
                    s_PendingLoads.Add(l);   // an async load waits until the app allows the activation
                    continue;
                }
                LoadSceneNow(l.name, l.mode);
                l.op?.Complete();
            }
        }

        static void LoadSceneNow(string name, LoadSceneMode mode)
        {
            int index = s_SceneNames.IndexOf(name);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in s_GameObjects.ToArray())
                    if (!go.m_Destroyed && !go.m_IsAsset && go.transform.m_Parent == null && go.m_SceneHandle != DontDestroyOnLoadScene)
                        DestroyNow(go);
                s_LoadedScenes.Clear();
                s_ActiveScene = NewScene(name, index);
                Time.s_LevelLoadTime = Time.s_Time;
            }
            SceneInfo scene = mode == LoadSceneMode.Single ? s_ActiveScene : NewScene(name, index);
            if (index < 0 || s_SceneBuilders[index] == null)
            {
                Debug.LogWarning("Scene '" + name + "' has no builder registered with Host.RegisterScene: it is empty.");
                return;
            }
            int previous = s_BuildingSceneHandle;
            s_BuildingSceneHandle = scene.handle;
            try
            {
                s_SceneBuilders[index]();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_BuildingSceneHandle = previous;
            }
        }
    }
}
