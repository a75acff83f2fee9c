// Stand-in for Unity's serializer rules (Unity is not here): which fields Unity serializes, and the reading of
// JSON values into .NET values; shared by JsonUtility and the prefab/asset reader behind Resources.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    // A serialized member: a field, or (for Rect and Bounds, whose fields are private) a property.
    internal sealed class SerializedMember
    {
        public string name;
        public Type type;
        public FieldInfo field;
        public PropertyInfo property;

        public object Get(object target) { return field != null ? field.GetValue(target) : property.GetValue(target); }

        public void Set(object target, object value)
        {
            if (field != null) field.SetValue(target, value);
            else property.SetValue(target, value);
        }
    }

    internal static class UnitySerializer
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly ConcurrentDictionary<Type, SerializedMember[]> membersCache = new ConcurrentDictionary<Type, SerializedMember[]>();

        // Marks "leave the current value as it is" (no JSON value that fits the member's type).
        internal static readonly object Skip = new object();

        internal static bool IsUnityObject(Type t) { return typeof(Object).IsAssignableFrom(t); }

        // The math structs of the engine (Vector3, Color, Rect, ...): serialized although not marked [Serializable].
        static bool IsEngineStruct(Type t)
        {
            return t.IsValueType && !t.IsEnum && !t.IsPrimitive && t.Assembly == typeof(Object).Assembly
                && t.Namespace == "UnityEngine";
        }

        static bool IsFromSystem(Type t)
        {
            return t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        internal static bool IsListType(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        }

        internal static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            if (IsListType(t)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool IsSimple(Type t)
        {
            return (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t == typeof(string) || t.IsEnum;
        }

        // Unity's rule for the type of a serialized field.
        internal static bool IsSerializableType(Type t)
        {
            if (IsSimple(t)) return true;
            if (IsUnityObject(t)) return true;
            if (t.IsArray || IsListType(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                Type e = ElementType(t);
                return !e.IsArray && !IsListType(e) && IsSerializableType(e);
            }
            if (IsEngineStruct(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.ContainsGenericParameters) return false;
#pragma warning disable SYSLIB0050 // Unity's rule is the [Serializable] flag itself.
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !IsFromSystem(t);
#pragma warning restore SYSLIB0050
        }

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(false))
                if (a.GetType().Name == "SerializeField") return true;
            return false;
        }

        // The members Unity serializes for a type, base class first.
        internal static SerializedMember[] Members(Type type)
        {
            return membersCache.GetOrAdd(type, BuildMembers);
        }

        static SerializedMember[] BuildMembers(Type type)
        {
            List<SerializedMember> result = new List<SerializedMember>();
            if (type == typeof(Rect))
            {
                foreach (string n in new[] { "x", "y", "width", "height" })
                    result.Add(new SerializedMember { name = n, type = typeof(float), property = type.GetProperty(n) });
                return result.ToArray();
            }
            if (type == typeof(Bounds))
            {
                result.Add(new SerializedMember { name = "m_Center", type = typeof(Vector3), property = type.GetProperty("center") });
                result.Add(new SerializedMember { name = "m_Extent", type = typeof(Vector3), property = type.GetProperty("extents") });
                return result.ToArray();
            }
            bool engineStruct = IsEngineStruct(type);
            bool unityObject = IsUnityObject(type);
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            foreach (Type t in chain)
            {
                // The engine's own base classes (Object, Component, MonoBehaviour, ...) add nothing here.
                if (unityObject && t.Assembly == typeof(Object).Assembly) continue;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] is Unity's rule too.
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
#pragma warning restore SYSLIB0050
                    if (engineStruct ? !f.IsPublic : !(f.IsPublic || HasSerializeField(f))) continue;
                    if (!IsSerializableType(f.FieldType)) continue;
                    result.Add(new SerializedMember { name = f.Name, type = f.FieldType, field = f });
                }
            }
            return result.ToArray();
        }

        // A new instance as Unity's serializer makes it: the parameterless constructor (field initialisers run) when there is one.
        internal static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                try { return Activator.CreateInstance(type, true); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // Resolves a JSON value meant for a UnityEngine.Object member (prefab references, asset paths); null: not resolvable.
        internal delegate object ObjectResolver(JsonElement value, Type type);

        // Converts a JSON value to a value of the given type; returns Skip when the value does not fit.
        // 'existing' is the current value (reused for classes, as FromJsonOverwrite does).
        // anyMember: set any field or settable property by name (prefabs), not only Unity's serialized fields.
        internal static object ReadValue(JsonElement e, Type type, object existing, ObjectResolver resolver, bool anyMember)
        {
            if (type == typeof(object)) return Skip;
            if (IsUnityObject(type))
            {
                if (resolver == null) return Skip;
                if (e.ValueKind == JsonValueKind.Null) return null;
                object resolved = resolver(e, type);
                return resolved ?? Skip;
            }
            if (e.ValueKind == JsonValueKind.Null) return type.IsValueType ? Skip : (type == typeof(string) ? Skip : null);
            if (type == typeof(string))
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.String: return e.GetString();
                    case JsonValueKind.Number: return e.GetRawText();
                    case JsonValueKind.True: return "True";
                    case JsonValueKind.False: return "False";
                    default: return Skip;
                }
            }
            if (type == typeof(bool))
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.True: return true;
                    case JsonValueKind.False: return false;
                    case JsonValueKind.Number: return e.GetDouble() != 0.0;
                    case JsonValueKind.String:
                        bool b;
                        if (bool.TryParse(e.GetString(), out b)) return b;
                        double d;
                        if (double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d != 0.0;
                        return Skip;
                    default: return Skip;
                }
            }
            if (type.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                if (e.ValueKind == JsonValueKind.String)
                {
                    object value;
                    if (Enum.TryParse(type, e.GetString(), true, out value)) return value;
                }
                return Skip;
            }
            if (type == typeof(char))
            {
                if (e.ValueKind == JsonValueKind.Number) return (char)e.GetInt32();
                if (e.ValueKind == JsonValueKind.String && e.GetString().Length == 1) return e.GetString()[0];
                return Skip;
            }
            if (type.IsPrimitive)
            {
                double number;
                if (e.ValueKind == JsonValueKind.Number)
                {
                    long whole;
                    if (type != typeof(float) && type != typeof(double) && e.TryGetInt64(out whole))
                        return Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                    if (type == typeof(ulong) && e.TryGetUInt64(out ulong big)) return big;
                    number = e.GetDouble();
                }
                else if (e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) { }
                else if (e.ValueKind == JsonValueKind.True) number = 1;
                else if (e.ValueKind == JsonValueKind.False) number = 0;
                else return Skip;
                if (type == typeof(float)) return (float)number;
                if (type == typeof(double)) return number;
                try { return Convert.ChangeType(Math.Truncate(number), type, CultureInfo.InvariantCulture); }
                catch (OverflowException) { return Skip; }
            }
            if (type.IsArray || IsListType(type))
            {
                if (e.ValueKind != JsonValueKind.Array) return Skip;
                Type elementType = ElementType(type);
                IList existingList = existing as IList;
                List<object> items = new List<object>();
                int i = 0;
                foreach (JsonElement item in e.EnumerateArray())
                {
                    object old = existingList != null && i < existingList.Count ? existingList[i] : null;
                    object v = ReadValue(item, elementType, old, resolver, anyMember);
                    if (v == Skip) v = elementType.IsValueType ? Activator.CreateInstance(elementType) : null;
                    items.Add(v);
                    i++;
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int k = 0; k < items.Count; k++) array.SetValue(items[k], k);
                    return array;
                }
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object v in items) list.Add(v);
                return list;
            }
            if (type == typeof(Color) || type == typeof(Color32))
            {
                if (e.ValueKind == JsonValueKind.String)
                {
                    Color32 c32;
                    if (!TryParseHtmlColor(e.GetString(), out c32)) return Skip;
                    if (type == typeof(Color32)) return c32;
                    return new Color(c32.r / 255f, c32.g / 255f, c32.b / 255f, c32.a / 255f);
                }
            }
            if (e.ValueKind == JsonValueKind.Array && type.IsValueType)
                return ReadStructFromArray(e, type);
            if (e.ValueKind != JsonValueKind.Object) return Skip;
            object target = existing ?? CreateInstance(type);
            ReadObject(e, target, resolver, anyMember);
            return target;
        }

        // Sets the members of 'target' named in a JSON object. A boxed struct is changed in place.
        internal static void ReadObject(JsonElement obj, object target, ObjectResolver resolver, bool anyMember)
        {
            Type type = target.GetType();
            foreach (JsonProperty p in obj.EnumerateObject())
            {
                SerializedMember m = anyMember ? FindAnyMember(type, p.Name) : FindMember(type, p.Name);
                if (m == null) continue;
                object current = null;
                if (m.field != null || m.property.CanRead)
                    current = m.Get(target);
                object value = ReadValue(p.Value, m.type, current, resolver, anyMember);
                if (value != Skip) m.Set(target, value);
            }
        }

        static SerializedMember FindMember(Type type, string name)
        {
            foreach (SerializedMember m in Members(type))
                if (m.name == name) return m;
            return null;
        }

        static readonly ConcurrentDictionary<(Type, string), SerializedMember> anyMemberCache = new ConcurrentDictionary<(Type, string), SerializedMember>();

        // Any instance field (public or private, inherited too) by name, else a settable property; Unity's serialized names first.
        internal static SerializedMember FindAnyMember(Type type, string name)
        {
            return anyMemberCache.GetOrAdd((type, name), key =>
            {
                SerializedMember m = FindMember(key.Item1, key.Item2);
                if (m != null) return m;
                for (Type t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
                {
                    FieldInfo f = t.GetField(key.Item2, Declared);
                    if (f != null && !f.IsInitOnly && !f.IsLiteral) return new SerializedMember { name = f.Name, type = f.FieldType, field = f };
                }
                for (Type t = key.Item1; t != null && t != typeof(object); t = t.BaseType)
                {
                    PropertyInfo p = t.GetProperty(key.Item2, Declared);
                    if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                        return new SerializedMember { name = p.Name, type = p.PropertyType, property = p };
                }
                return null;
            });
        }

        // [x, y, z] into a struct through its constructor of as many numeric parameters (Vector3, Color, Rect, ...).
        static object ReadStructFromArray(JsonElement e, Type type)
        {
            int n = e.GetArrayLength();
            foreach (ConstructorInfo ctor in type.GetConstructors())
            {
                ParameterInfo[] ps = ctor.GetParameters();
                if (ps.Length != n) continue;
                bool numeric = true;
                foreach (ParameterInfo p in ps)
                    if (!p.ParameterType.IsPrimitive || p.ParameterType == typeof(bool) || p.ParameterType == typeof(char)) numeric = false;
                if (!numeric) continue;
                object[] args = new object[n];
                int i = 0;
                foreach (JsonElement item in e.EnumerateArray())
                {
                    object v = ReadValue(item, ps[i].ParameterType, null, null, false);
                    if (v == Skip) return Skip;
                    args[i++] = v;
                }
                return ctor.Invoke(args);
            }
            return Skip;
        }

        // "#RGB", "#RRGGBB", "#RRGGBBAA" (the '#' optional), as ColorUtility.TryParseHtmlString reads them.
        internal static bool TryParseHtmlColor(string s, out Color32 color)
        {
            color = new Color32(0, 0, 0, 255);
            if (string.IsNullOrEmpty(s)) return false;
            // Hex digits without a leading '#' are read here, and colour names such as "red" are
            // not; Unity's TryParseHtmlString reads colour names and takes hex only after '#'.
            if (s[0] == '#') s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                string wide = "";
                foreach (char ch in s) wide += new string(ch, 2);
                s = wide;
            }
            if (s.Length != 6 && s.Length != 8) return false;
            uint v;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
