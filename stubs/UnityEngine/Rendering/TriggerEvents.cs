// Stands in for the trigger messages of Unity's physics step: after the fixed steps of a frame, a trigger collider that
// has started or stopped overlapping another collider (their world bounds), with a Rigidbody on either side, sends
// OnTriggerEnter / OnTriggerExit to the enabled behaviours of both objects, as the engine does after a move.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class TriggerEvents
    {
        static HashSet<(Collider, Collider)> s_Overlaps = new HashSet<(Collider, Collider)>();

        internal static void Step()
        {
            var live = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && c.bounds.size != Vector3.zero) live.Add(c);
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider a in live)
            {
                if (!a.isTrigger) continue;
                foreach (Collider b in live)
                {
                    if (a == b || (b.isTrigger && b.GetInstanceID() < a.GetInstanceID())) continue;
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if ((ra == null && rb == null) || (ra != null && ra == rb)) continue;
                    if (a.bounds.Intersects(b.bounds)) now.Add((a, b));
                }
            }
            foreach (var pair in now)
                if (!s_Overlaps.Contains(pair)) Send(pair, "OnTriggerEnter");
            foreach (var pair in s_Overlaps)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null) Send(pair, "OnTriggerExit");
            s_Overlaps = now;
        }

        static void Send((Collider, Collider) pair, string message)
        {
            Send(pair.Item1, pair.Item2, message);
            Send(pair.Item2, pair.Item1, message);
        }

        static void Send(Collider to, Collider other, string message)
        {
            if (to == null || other == null) return;
            foreach (MonoBehaviour mb in to.gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb == null || !mb.enabled) continue;
                MethodInfo m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null);
                if (m == null) continue;
                try { m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, new object[] { other }, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
