// Stand-in for MiniJSON (Calvin Rien's public-domain single file; namespace MiniJSON): Json.Serialize writes JSON as the
// original does: IDictionary -> object, IList -> array, strings escaped, bools, null, numbers invariant (floats "R"),
// anything else as its ToString() string. Json.Deserialize reads JSON (through System.Text.Json) into the same shapes:
// Dictionary<string, object>, List<object>, string, long or double, bool, null; null for text that is not JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try {
                // Unlike MiniJSON, which reads the first value and ignores any text after it, here
                // any text after the value makes the parse fail, which gives null.
                using (JsonDocument doc = JsonDocument.Parse(json)) return ToValue(doc.RootElement);
            }
            catch (JsonException) { return null; }
        }

        static object ToValue(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject()) obj[p.Name] = ToValue(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(ToValue(item));
                    return list;
                case JsonValueKind.String: return e.GetString();
                // A number with an exponent but no decimal point, such as 1e5, gives the double
                // 100000 here. MiniJSON parses any number without a '.' as a long, so it gives 0
                // for that text.
                case JsonValueKind.Number: long l; return e.TryGetInt64(out l) ? (object)l : e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        public static string Serialize(object obj)
        {
            var sb = new StringBuilder();
            SerializeValue(obj, sb);
            return sb.ToString();
        }

        static void SerializeValue(object value, StringBuilder sb)
        {
            string s;
            IList list;
            IDictionary dict;
            if (value == null) sb.Append("null");
            else if ((s = value as string) != null) SerializeString(s, sb);
            else if (value is bool b) sb.Append(b ? "true" : "false");
            else if ((list = value as IList) != null) SerializeArray(list, sb);
            else if ((dict = value as IDictionary) != null) SerializeObject(dict, sb);
            else if (value is char c) SerializeString(new string(c, 1), sb);
            else SerializeOther(value, sb);
        }

        static void SerializeObject(IDictionary obj, StringBuilder sb)
        {
            bool first = true;
            sb.Append('{');
            foreach (object key in obj.Keys)
            {
                if (!first) sb.Append(',');
                SerializeString(key.ToString(), sb);
                sb.Append(':');
                SerializeValue(obj[key], sb);
                first = false;
            }
            sb.Append('}');
        }

        static void SerializeArray(IList array, StringBuilder sb)
        {
            sb.Append('[');
            bool first = true;
            foreach (object item in array)
            {
                if (!first) sb.Append(',');
                SerializeValue(item, sb);
                first = false;
            }
            sb.Append(']');
        }

        static void SerializeString(string str, StringBuilder sb)
        {
            sb.Append('\"');
            foreach (char c in str)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        int code = Convert.ToInt32(c);
                        if (code >= 32 && code <= 126) sb.Append(c);
                        else sb.Append("\\u").Append(code.ToString("x4"));
                        break;
                }
            }
            sb.Append('\"');
        }

        static void SerializeOther(object value, StringBuilder sb)
        {
            // Floats keep every digit ("R"); other numbers are written plainly; anything else becomes a string.
            if (value is float f) sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
            else if (value is int || value is uint || value is long || value is sbyte || value is byte || value is short || value is ushort || value is ulong)
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is double || value is decimal)
                sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
            else SerializeString(Convert.ToString(value, CultureInfo.InvariantCulture), sb);
        }
    }
}
