// Stand-in for SimpleJSON (Bunny83's single-file JSON library for Unity; namespace SimpleJSON): a real parser and writer.
// As the library does: a missing key or index gives a lazy node that compares equal to null, reads as "" / 0 / false,
// and attaches itself to its parent once something is set on it; ToString() writes compact JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[int aIndex] { get { return null; } set { } }
        public virtual JSONNode this[string aKey] { get { return null; } set { } }
        public virtual string Value { get { return ""; } set { } }
        public virtual int Count { get { return 0; } }

        public virtual bool IsNumber { get { return false; } }
        public virtual bool IsString { get { return false; } }
        public virtual bool IsBoolean { get { return false; } }
        public virtual bool IsNull { get { return false; } }
        public virtual bool IsArray { get { return false; } }
        public virtual bool IsObject { get { return false; } }

        public virtual void Add(string aKey, JSONNode aItem) { }
        public virtual void Add(JSONNode aItem) { Add("", aItem); }

        public virtual double AsDouble
        {
            get
            {
                double v;
                return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
            }
            set { Value = value.ToString(CultureInfo.InvariantCulture); }
        }

        public virtual int AsInt { get { return (int)AsDouble; } set { AsDouble = value; } }
        public virtual float AsFloat { get { return (float)AsDouble; } set { AsDouble = value; } }

        public virtual bool AsBool
        {
            get
            {
                bool v;
                if (bool.TryParse(Value, out v)) return v;
                return !string.IsNullOrEmpty(Value);
            }
            set { Value = value ? "true" : "false"; }
        }

        public virtual JSONArray AsArray { get { return this as JSONArray; } }
        public virtual JSONObject AsObject { get { return this as JSONObject; } }

        public override string ToString()
        {
            var sb = new StringBuilder();
            WriteToStringBuilder(sb);
            return sb.ToString();
        }

        internal abstract void WriteToStringBuilder(StringBuilder aSB);

        public static implicit operator JSONNode(string s) { return s == null ? (JSONNode)new JSONNull() : new JSONString(s); }
        public static implicit operator string(JSONNode d) { return d == null ? null : d.Value; }
        public static implicit operator JSONNode(double n) { return new JSONNumber(n); }
        public static implicit operator double(JSONNode d) { return d == null ? 0 : d.AsDouble; }
        public static implicit operator JSONNode(float n) { return new JSONNumber(n); }
        public static implicit operator float(JSONNode d) { return d == null ? 0 : d.AsFloat; }
        public static implicit operator JSONNode(int n) { return new JSONNumber(n); }
        public static implicit operator int(JSONNode d) { return d == null ? 0 : d.AsInt; }
        public static implicit operator JSONNode(bool b) { return new JSONBool(b); }
        public static implicit operator bool(JSONNode d) { return d == null ? false : d.AsBool; }

        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            bool aIsNull = a is JSONNull || ReferenceEquals(a, null) || a is JSONLazyCreator;
            bool bIsNull = b is JSONNull || ReferenceEquals(b, null) || b is JSONLazyCreator;
            if (aIsNull && bIsNull) return true;
            return !aIsNull && a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b) { return !(a == b); }
        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
        public override int GetHashCode() { return base.GetHashCode(); }

        internal static string Escape(string aText)
        {
            var sb = new StringBuilder(aText.Length + 2);
            foreach (char c in aText)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public static JSONNode Parse(string aJSON)
        {
            if (aJSON == null) return null;
            var p = new Parser(aJSON);
            p.SkipSpace();
            if (p.AtEnd) return null;
            JSONNode result = p.ParseValue();
            p.SkipSpace();
            if (!p.AtEnd) throw new Exception("JSON Parse: unexpected '" + aJSON[p.pos] + "' at " + p.pos);
            return result;
        }

        // A recursive parser; like the library it also takes bare (unquoted) tokens: null, true, false, numbers, else strings.
        sealed class Parser
        {
            readonly string s;
            internal int pos;

            internal Parser(string text) { s = text; }
            internal bool AtEnd => pos >= s.Length;

            internal void SkipSpace()
            {
                while (pos < s.Length)
                {
                    char c = s[pos];
                    if (char.IsWhiteSpace(c) || c == '\uFEFF') pos++;
                    else if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
                    {
                        while (pos < s.Length && s[pos] != '\n') pos++;
                    }
                    else break;
                }
            }

            internal JSONNode ParseValue()
            {
                SkipSpace();
                if (AtEnd) throw new Exception("JSON Parse: unexpected end of text");
                char c = s[pos];
                if (c == '{') return ParseObject();
                if (c == '[') return ParseArray();
                if (c == '"') return new JSONString(ParseString());
                if (c == '}' || c == ']' || c == ',' || c == ':') throw new Exception("JSON Parse: unexpected '" + c + "' at " + pos);
                return ParseToken();
            }

            JSONObject ParseObject()
            {
                var obj = new JSONObject();
                pos++;
                SkipSpace();
                if (!AtEnd && s[pos] == '}') { pos++; return obj; }
                while (true)
                {
                    SkipSpace();
                    if (AtEnd) throw new Exception("JSON Parse: object not closed");
                    string key = s[pos] == '"' ? ParseString() : ParseBareWord();
                    SkipSpace();
                    if (AtEnd || s[pos] != ':') throw new Exception("JSON Parse: ':' expected at " + pos);
                    pos++;
                    obj.Add(key, ParseValue());
                    SkipSpace();
                    if (AtEnd) throw new Exception("JSON Parse: object not closed");
                    if (s[pos] == ',') { pos++; SkipSpace(); if (!AtEnd && s[pos] == '}') { pos++; return obj; } continue; }
                    if (s[pos] == '}') { pos++; return obj; }
                    throw new Exception("JSON Parse: ',' or '}' expected at " + pos);
                }
            }

            JSONArray ParseArray()
            {
                var arr = new JSONArray();
                pos++;
                SkipSpace();
                if (!AtEnd && s[pos] == ']') { pos++; return arr; }
                while (true)
                {
                    arr.Add(ParseValue());
                    SkipSpace();
                    if (AtEnd) throw new Exception("JSON Parse: array not closed");
                    if (s[pos] == ',') { pos++; SkipSpace(); if (!AtEnd && s[pos] == ']') { pos++; return arr; } continue; }
                    if (s[pos] == ']') { pos++; return arr; }
                    throw new Exception("JSON Parse: ',' or ']' expected at " + pos);
                }
            }

            string ParseString()
            {
                var sb = new StringBuilder();
                pos++;
                while (true)
                {
                    if (AtEnd) throw new Exception("JSON Parse: string not closed");
                    char c = s[pos++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (AtEnd) throw new Exception("JSON Parse: string not closed");
                    char e = s[pos++];
                    switch (e)
                    {
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (pos + 4 > s.Length) throw new Exception("JSON Parse: bad \\u escape");
                            sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier));
                            pos += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
            }

            string ParseBareWord()
            {
                int start = pos;
                while (pos < s.Length && ",:]}".IndexOf(s[pos]) < 0 && !char.IsWhiteSpace(s[pos])) pos++;
                return s.Substring(start, pos - start);
            }

            JSONNode ParseToken()
            {
                string token = ParseBareWord();
                if (token == "null") return new JSONNull();
                if (token == "true") return new JSONBool(true);
                if (token == "false") return new JSONBool(false);
                double d;
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new JSONNumber(d);
                return new JSONString(token);
            }
        }
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> m_List = new List<JSONNode>();

        public override bool IsArray { get { return true; } }
        public override int Count { get { return m_List.Count; } }

        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_List.Count) return new JSONLazyCreator(this);
                return m_List[aIndex];
            }
            set
            {
                if (value == null) value = new JSONNull();
                if (aIndex < 0 || aIndex >= m_List.Count) m_List.Add(value);
                else m_List[aIndex] = value;
            }
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this); }
            set { if (value == null) value = new JSONNull(); m_List.Add(value); }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aItem == null) aItem = new JSONNull();
            m_List.Add(aItem);
        }

        internal override void WriteToStringBuilder(StringBuilder aSB)
        {
            aSB.Append('[');
            for (int i = 0; i < m_List.Count; i++)
            {
                if (i > 0) aSB.Append(',');
                m_List[i].WriteToStringBuilder(aSB);
            }
            aSB.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        readonly List<KeyValuePair<string, JSONNode>> m_Items = new List<KeyValuePair<string, JSONNode>>();

        public override bool IsObject { get { return true; } }
        public override int Count { get { return m_Items.Count; } }

        int IndexOf(string aKey)
        {
            for (int i = 0; i < m_Items.Count; i++)
                if (m_Items[i].Key == aKey) return i;
            return -1;
        }

        public override JSONNode this[string aKey]
        {
            get
            {
                int i = IndexOf(aKey);
                return i >= 0 ? m_Items[i].Value : new JSONLazyCreator(this, aKey);
            }
            set
            {
                if (value == null) value = new JSONNull();
                int i = IndexOf(aKey);
                if (i >= 0) m_Items[i] = new KeyValuePair<string, JSONNode>(aKey, value);
                else m_Items.Add(new KeyValuePair<string, JSONNode>(aKey, value));
            }
        }

        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_Items.Count) return null;
                return m_Items[aIndex].Value;
            }
            set
            {
                if (value == null) value = new JSONNull();
                if (aIndex < 0 || aIndex >= m_Items.Count) return;
                m_Items[aIndex] = new KeyValuePair<string, JSONNode>(m_Items[aIndex].Key, value);
            }
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aItem == null) aItem = new JSONNull();
            if (aKey == null) aKey = Guid.NewGuid().ToString();
            this[aKey] = aItem;
        }

        internal override void WriteToStringBuilder(StringBuilder aSB)
        {
            aSB.Append('{');
            for (int i = 0; i < m_Items.Count; i++)
            {
                if (i > 0) aSB.Append(',');
                aSB.Append('\"').Append(Escape(m_Items[i].Key)).Append("\":");
                m_Items[i].Value.WriteToStringBuilder(aSB);
            }
            aSB.Append('}');
        }
    }

    public class JSONString : JSONNode
    {
        string m_Data;

        public JSONString(string aData) { m_Data = aData; }
        public override bool IsString { get { return true; } }
        public override string Value { get { return m_Data; } set { m_Data = value; } }

        internal override void WriteToStringBuilder(StringBuilder aSB)
        {
            aSB.Append('\"').Append(Escape(m_Data)).Append('\"');
        }

        public override bool Equals(object obj)
        {
            if (base.Equals(obj)) return true;
            if (obj is string s) return m_Data == s;
            if (obj is JSONString s2) return m_Data == s2.m_Data;
            return false;
        }

        public override int GetHashCode() { return m_Data == null ? 0 : m_Data.GetHashCode(); }
    }

    public class JSONNumber : JSONNode
    {
        double m_Data;

        public JSONNumber(double aData) { m_Data = aData; }
        public override bool IsNumber { get { return true; } }

        public override string Value
        {
            get { return m_Data.ToString(CultureInfo.InvariantCulture); }
            set
            {
                double v;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) m_Data = v;
            }
        }

        public override double AsDouble { get { return m_Data; } set { m_Data = value; } }

        internal override void WriteToStringBuilder(StringBuilder aSB) { aSB.Append(Value); }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (base.Equals(obj)) return true;
            if (obj is JSONNumber n) return m_Data == n.m_Data;
            if (obj is double || obj is float || obj is int || obj is long || obj is short || obj is byte || obj is uint || obj is ulong || obj is decimal)
                return m_Data == Convert.ToDouble(obj, CultureInfo.InvariantCulture);
            return false;
        }

        public override int GetHashCode() { return m_Data.GetHashCode(); }
    }

    public class JSONBool : JSONNode
    {
        bool m_Data;

        public JSONBool(bool aData) { m_Data = aData; }
        public override bool IsBoolean { get { return true; } }

        public override string Value
        {
            get { return m_Data ? "true" : "false"; }
            set { bool v; if (bool.TryParse(value, out v)) m_Data = v; }
        }

        public override bool AsBool { get { return m_Data; } set { m_Data = value; } }

        internal override void WriteToStringBuilder(StringBuilder aSB) { aSB.Append(m_Data ? "true" : "false"); }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj is bool b) return m_Data == b;
            if (obj is JSONBool jb) return m_Data == jb.m_Data;
            return false;
        }

        public override int GetHashCode() { return m_Data.GetHashCode(); }
    }

    public class JSONNull : JSONNode
    {
        public override bool IsNull { get { return true; } }
        public override string Value { get { return "null"; } set { } }
        public override bool AsBool { get { return false; } set { } }

        internal override void WriteToStringBuilder(StringBuilder aSB) { aSB.Append("null"); }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            return obj is JSONNull;
        }

        public override int GetHashCode() { return 0; }
    }

    // What a missing key or index gives: equal to null until a value is set through it, which attaches it to its parent.
    internal class JSONLazyCreator : JSONNode
    {
        JSONNode m_Node;
        readonly string m_Key;

        /// <summary>
        /// Setting AsInt, AsFloat, AsDouble or AsBool on a lazy node falls through to the JSONNode
        /// setters and then to JSONNode's empty Value setter, so nothing is attached to the parent
        /// and the key stays missing. This is unlike the library, whose lazy node overrides these
        /// setters to add a number or boolean to its parent.
        /// </summary>
        public JSONLazyCreator(JSONNode aNode) { m_Node = aNode; m_Key = null; }
        public JSONLazyCreator(JSONNode aNode, string aKey) { m_Node = aNode; m_Key = aKey; }

        T Set<T>(T aVal) where T : JSONNode
        {
            if (m_Key == null) m_Node.Add(aVal);
            else m_Node.Add(m_Key, aVal);
            m_Node = null;
            return aVal;
        }

        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this); }
            set { Set(new JSONArray()).Add(value); }
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { Set(new JSONObject()).Add(aKey, value); }
        }

        public override void Add(JSONNode aItem) { Set(new JSONArray()).Add(aItem); }
        public override void Add(string aKey, JSONNode aItem) { Set(new JSONObject()).Add(aKey, aItem); }

        public override bool Equals(object obj)
        {
            if (obj == null) return true;
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode() { return 0; }

        public override JSONArray AsArray { get { return m_Node == null ? null : Set(new JSONArray()); } }
        public override JSONObject AsObject { get { return m_Node == null ? null : Set(new JSONObject()); } }

        internal override void WriteToStringBuilder(StringBuilder aSB) { aSB.Append("null"); }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON) { return JSONNode.Parse(aJSON); }
    }
}
