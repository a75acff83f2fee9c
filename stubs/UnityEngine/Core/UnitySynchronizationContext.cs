// Stand-in for Unity's UnitySynchronizationContext (Unity is not here): the context of the thread that runs the
// player loop, so that what a script awaits goes on in the player loop (after Update, as in Unity), not on a pool
// thread. Host installs it on that thread; Host.Reset starts a new one, so that what an earlier run awaited goes
// on no more (as when Unity quits).
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    sealed class UnitySynchronizationContext : SynchronizationContext
    {
        static UnitySynchronizationContext s_Context = new UnitySynchronizationContext();
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        internal static void Install()
        {
            if (Current != s_Context) SetSynchronizationContext(s_Context);
        }

        internal static void Renew()
        {
            s_Context = new UnitySynchronizationContext();
            Install();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
        }

        public override SynchronizationContext CreateCopy() { return this; }

        // Runs what was posted before this frame's turn (what these post runs in the next frame).
        internal static void ExecuteTasks()
        {
            KeyValuePair<SendOrPostCallback, object>[] tasks;
            lock (s_Context.m_Queue)
            {
                tasks = s_Context.m_Queue.ToArray();
                s_Context.m_Queue.Clear();
            }
            foreach (KeyValuePair<SendOrPostCallback, object> task in tasks)
            {
                try { task.Key(task.Value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
