// Stand-in for UnityEngine.ScriptableObject, TextAsset, AsyncOperation and ResourceRequest (Unity is not here):
// ScriptableObject.CreateInstance sends Awake and OnEnable; an AsyncOperation is a yield instruction that the
// host's player loop waits on until it is done.
using System;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            ScriptableObject instance = Construct(type);
            Host.SendAssetMessage(instance, "Awake");
            Host.SendAssetMessage(instance, "OnEnable");
            return instance;
        }

        internal static ScriptableObject Construct(Type type)
        {
            try
            {
                return (ScriptableObject)Activator.CreateInstance(type, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;

        public TextAsset() : this("") { }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? new byte[0];
        }

        /// <summary>The file's text (UTF-8, without a byte-order mark).</summary>
        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }

        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } }

        public override string ToString() { return text; }
    }

    public class AsyncOperation : YieldInstruction
    {
        bool m_Done;
        Action<AsyncOperation> m_Completed;

        public AsyncOperation() { }

        /// <summary>True once the operation finished.</summary>
        public bool isDone { get { return IsDoneNow(); } }

        /// <summary>0 to 1; 1 when done.</summary>
        public float progress { get { return isDone ? 1f : Progress(); } }

        /// <summary>Kept for SceneManager.LoadSceneAsync (the host reads it).</summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>
        /// Only stored; nothing here reads it. Unity uses it to order pending asynchronous
        /// operations.
        /// </summary>
        public int priority { get; set; }

        /// <summary>Called once the operation is done (at once if it already is).</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value?.Invoke(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        internal virtual bool IsDoneNow() { return m_Done; }

        /// <summary>
        /// Base operations report 0 until done and 1 after; Unity reports progress in between.
        /// </summary>
        internal virtual float Progress() { return 0f; }

        // The player loop keeps a coroutine that yields this operation waiting until it is done.
        internal override bool KeepWaitingForHost { get { return !isDone; } }

        /// <summary>Marks the operation done and calls the completed handlers (SceneManager.LoadSceneAsync, Resources).</summary>
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            InvokeCompleted();
        }

        internal void InvokeCompleted()
        {
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers != null) handlers(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public ResourceRequest() { }

        /// <summary>The loaded asset (null if nothing was found).</summary>
        public Object asset { get { return m_Asset; } }
    }
}
