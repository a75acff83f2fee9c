// Stand-in for UnityEngine.JsonUtility (Unity is not here): Unity's rules over reflection — public fields and
// [SerializeField] private fields of serializable types, arrays and List<T>, nested [Serializable] classes,
// the engine's structs as {"x":..}, enums as numbers, object references as {"instanceID":..}; no null for classes.
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (IsNotObjectType(type)) return "{}";
            StringBuilder sb = new StringBuilder();
            WriteObject(sb, obj, type, prettyPrint, 0, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException("type");
            if (UnitySerializer.IsUnityObject(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (IsNotObjectType(type)) throw new ArgumentException("JSON must represent an object type.");
            object target = UnitySerializer.CreateInstance(type);
            Read(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException("objectToOverwrite");
            Read(json, objectToOverwrite);
        }

        static bool IsNotObjectType(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsArray || UnitySerializer.IsListType(type);
        }

        static void Read(string json, object target)
        {
            JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json, options))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        throw new ArgumentException("JSON must represent an object type.");
                    UnitySerializer.ReadObject(doc.RootElement, target, null, false);
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
        }

        // ---- writing ----

        static void NewLine(StringBuilder sb, bool pretty, int indent)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', indent * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int indent, int depth)
        {
            SerializedMember[] members = UnitySerializer.Members(type);
            if (members.Length == 0 || depth > MaxDepth)
            {
                sb.Append("{}");
                return;
            }
            sb.Append('{');
            for (int i = 0; i < members.Length; i++)
            {
                if (i > 0) sb.Append(',');
                NewLine(sb, pretty, indent + 1);
                WriteString(sb, members[i].name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, members[i].Get(obj), members[i].type, pretty, indent + 1, depth + 1);
            }
            NewLine(sb, pretty, indent);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int indent, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type == typeof(float)) { sb.Append(FormatReal(((float)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(double)) { sb.Append(FormatReal(((double)value).ToString("R", CultureInfo.InvariantCulture))); return; }
            if (type == typeof(char)) { sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (UnitySerializer.IsUnityObject(type))
            {
                Object o = value as Object;
                sb.Append(pretty ? "{\"instanceID\": " : "{\"instanceID\":");
                sb.Append(o != null ? o.GetInstanceID().ToString(CultureInfo.InvariantCulture) : "0");
                sb.Append('}');
                return;
            }
            Type elementType = UnitySerializer.ElementType(type);
            if (elementType != null)
            {
                IList list = value as IList;
                if (list == null || list.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    NewLine(sb, pretty, indent + 1);
                    WriteValue(sb, list[i], elementType, pretty, indent + 1, depth + 1);
                }
                NewLine(sb, pretty, indent);
                sb.Append(']');
                return;
            }
            // A class field is never null in Unity's serializer: a default instance is written instead.
            if (value == null)
            {
                if (depth > MaxDepth) { sb.Append("{}"); return; }
                value = UnitySerializer.CreateInstance(type);
            }
            WriteObject(sb, value, type, pretty, indent, depth);
        }

        static string FormatReal(string s)
        {
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0 && s.IndexOf('N') < 0 && s.IndexOf('I') < 0) return s + ".0";
            return s;
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
