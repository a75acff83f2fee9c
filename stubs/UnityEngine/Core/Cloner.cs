// Part of the Unity stand-in's Object.Instantiate (Unity is not here): a deep copy of a GameObject tree with its
// components. Fields are copied as Unity's serializer would (the app's public or [SerializeField] fields; every
// field of a stand-in type), containers are copied, references into the copied tree point at the copies, and
// run-time listeners of UnityEvents are not carried over. Awake/OnEnable run on the copy once it is placed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Assembly s_StubAssembly = typeof(Object).Assembly;

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go)
                return CloneTree(go, parent, worldPositionStays, position, rotation, null);
            if (original is Component c)
            {
                Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                CloneTree(c.gameObject, parent, worldPositionStays, position, rotation, map);
                return (Object)map[c];
            }
            return CloneAsset(original);
        }

        static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Vector3? position,
            Quaternion? rotation, Dictionary<object, object> map)
        {
            if (map == null) map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();

            GameObject root = BuildNode(original, null, map, pairs);
            root.name = original.name + "(Clone)";

            foreach (var p in pairs) CopyComponent(p.from, p.to, map);

            Transform ot = original.transform, ct = root.transform;
            if (position.HasValue)
            {
                if (parent != null) ct.SetParent(parent, false);
                ct.position = position.Value;
                ct.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    ct.localPosition = ot.position;
                    ct.localRotation = ot.rotation;
                }
                ct.SetParent(parent, worldPositionStays);
            }
            else if (ot.m_Parent != null)
            {
                ct.localPosition = ot.position;
                ct.localRotation = ot.rotation;
            }

            root.m_IsAsset = false;
            if (parent == null) root.m_SceneHandle = Host.CurrentSceneHandle;
            Host.ActivationChanged(root, false);
            return root;
        }

        static GameObject BuildNode(GameObject src, Transform cloneParent, Dictionary<object, object> map,
            List<(Component, Component)> pairs)
        {
            Transform st = src.transform;
            GameObject clone = st is RectTransform
                ? new GameObject(src.name, typeof(RectTransform))
                : new GameObject(src.name);
            if (cloneParent == null) clone.m_IsAsset = true;   // kept out of the scene until it is complete
            else
            {
                clone.transform.m_Parent = cloneParent;
                cloneParent.m_Children.Add(clone.transform);
            }
            clone.m_ActiveSelf = src.m_ActiveSelf;
            clone.tag = src.tag;
            clone.layer = src.layer;
            map[src] = clone;

            Transform ct = clone.transform;
            map[st] = ct;
            ct.m_LocalRotation = st.m_LocalRotation;
            ct.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform) CopyFields(typeof(RectTransform), st, ct, map, true);
            else ct.SetLocalPosition(st.GetLocalPosition());

            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component sc = src.m_Components[i];
                if (sc.m_Destroyed) continue;
                Component cc = clone.CreateComponentInstance(sc.GetType());
                map[sc] = cc;
                pairs.Add((sc, cc));
            }
            foreach (Transform child in st.m_Children.ToArray())
                if (!child.m_Destroyed) BuildNode(child.gameObject, ct, map, pairs);
            return clone;
        }

        static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).m_Enabled = fb.m_Enabled;
            for (Type t = from.GetType(); t != null && !IsCoreBase(t); t = t.BaseType)
                CopyFields(t, from, to, map, t.Assembly == s_StubAssembly);
        }

        static bool IsCoreBase(Type t)
        {
            return t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)
                || t == typeof(Transform) || t == typeof(Object) || t == typeof(object);
        }

        // Copies the fields declared on one level of the type hierarchy.
        static void CopyFields(Type level, object from, object to, Dictionary<object, object> map, bool allFields)
        {
            foreach (FieldInfo f in level.GetFields(InstanceFields))
            {
                if (f.IsLiteral || f.IsNotSerialized) continue;
                if (!allFields && !IsSerializedField(f)) continue;
                if (f.IsInitOnly && !allFields) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, allFields));
            }
        }

        // Unity serializes public or [SerializeField] fields whose type it can store.
        static bool IsSerializedField(FieldInfo f)
        {
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(f.FieldType, true);
        }

        static bool IsSerializableType(Type t, bool allowContainer)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray)
                return allowContainer && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return allowContainer && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.Assembly == s_StubAssembly) return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false) || typeof(Events.UnityEventBase).IsAssignableFrom(t);
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool stubOwner)
        {
            // A null field stays null in the copy here, while Unity's serializer cannot store null
            // for a field of a plain serializable class and gives the copy a new default instance
            // of it.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate) return null;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(t, true);
            // Through map, two fields that hold one list, dictionary or serializable object get
            // one shared copy, whereas Unity's serializer stores plain serializable classes and
            // lists inline, so each field gets its own copy there.
            if (map.TryGetValue(v, out object done)) return done;

            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, stubOwner), i);
                return copy;
            }
            if (t.IsValueType)
            {
                if (t.Assembly == s_StubAssembly || t.IsGenericType) return v;
                CopyFields(t, v, v, map, false);
                return v;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (object e in list) copy.Add(CopyValue(e, map, stubOwner));
                return copy;
            }
            if (v is IDictionary dict && HasDefaultConstructor(t))
            {
                IDictionary copy = (IDictionary)Activator.CreateInstance(t, true);
                map[v] = copy;
                foreach (DictionaryEntry e in dict) copy[CopyValue(e.Key, map, stubOwner)] = CopyValue(e.Value, map, stubOwner);
                return copy;
            }
            // A class that Unity would not serialize is shared (only stand-in types get this far with one).
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object clone = HasDefaultConstructor(t) ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = clone;
            bool stubType = t.Assembly == s_StubAssembly;
            for (Type l = t; l != null && l != typeof(object); l = l.BaseType)
                CopyFields(l, v, clone, map, stubType);
            return clone;
        }

        static bool HasDefaultConstructor(Type t)
        {
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        // Instantiate of an asset (Material, Mesh, ScriptableObject...): a copy with its own arrays and lists.
        static Object CloneAsset(Object original)
        {
            Object copy = original.CloneInstance();
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[original] = copy;
            for (Type t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool stub = t.Assembly == s_StubAssembly;
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (f.IsLiteral) continue;
                    object value = f.GetValue(original);
                    if (value == null || value is Object || value is string || value.GetType().IsPrimitive) continue;
                    if (!stub && !IsSerializedField(f)) continue;
                    f.SetValue(copy, CopyValue(value, map, stub));
                }
            }
            copy.name = original.name + "(Clone)";
            if (Host.IsScriptableObject(copy))
            {
                Host.SendAssetMessage(copy, "Awake");
                Host.SendAssetMessage(copy, "OnEnable");
            }
            return copy;
        }
    }
}
