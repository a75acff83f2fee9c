// Stands in for the trigger messages of Unity's physics step: after the fixed steps of a frame, a trigger collider that
// has started or stopped overlapping another collider (boxes as oriented boxes, other shapes as their world bounds),
// with a Rigidbody on either side, sends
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
                    if (a.bounds.Intersects(b.bounds) && Overlap(a, b)) now.Add((a, b));
                }
            }
            foreach (var pair in now)
                if (!s_Overlaps.Contains(pair)) Send(pair, "OnTriggerEnter");
            foreach (var pair in s_Overlaps)
                if (!now.Contains(pair) && pair.Item1 != null && pair.Item2 != null) Send(pair, "OnTriggerExit");
            s_Overlaps = now;
        }

        // Separating-axis test of the two shapes as oriented boxes (a box collider as such, others as their bounds)
        static bool Overlap(Collider a, Collider b)
        {
            Box(a, out Vector3 ca, out Vector3[] ua, out Vector3 ea);
            Box(b, out Vector3 cb, out Vector3[] ub, out Vector3 eb);
            var axes = new List<Vector3>(ua);
            axes.AddRange(ub);
            foreach (Vector3 x in ua)
                foreach (Vector3 y in ub)
                    axes.Add(Vector3.Cross(x, y));
            Vector3 t = cb - ca;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-10f) continue;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += ea[i] * Mathf.Abs(Vector3.Dot(ua[i], axis));
                    rb += eb[i] * Mathf.Abs(Vector3.Dot(ub[i], axis));
                }
                if (Mathf.Abs(Vector3.Dot(t, axis)) > ra + rb) return false;
            }
            return true;
        }

        static void Box(Collider c, out Vector3 centre, out Vector3[] axes, out Vector3 extents)
        {
            BoxCollider box = c as BoxCollider;
            // A collider that is not a box is tested as its world-aligned bounds. So a sphere or
            // capsule counts as overlapping at the box corners, where Unity's exact shape test
            // finds no contact.
            if (box == null)
            {
                Bounds b = c.bounds;
                centre = b.center;
                axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
                extents = b.extents;
                return;
            }
            Transform tr = box.transform;
            Vector3 s = tr.lossyScale;
            centre = tr.TransformPoint(box.center);
            axes = new[] { tr.right, tr.up, tr.forward };
            extents = new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z)) * 0.5f;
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
                // Unlike Unity, this stub skips disabled behaviours. Unity also sends trigger
                // messages to disabled scripts, so they can enable themselves in response.
                if (mb == null || !mb.enabled) continue;
                MethodInfo m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null);
                if (m == null) continue;
                try { m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, new object[] { other }, null); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
