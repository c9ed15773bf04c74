// Stand-in for the engine's serialization (Unity 6 API): JsonUtility and the field copy that
// Instantiate uses, by the engine's rules. Written for this project, not the engine's code.
// Serialized: public and [SerializeField] instance fields that are not readonly or
// [NonSerialized], of primitive, string, enum, engine struct, [Serializable] class, array or
// List types; engine objects by instance id. Nulls are written as empty values; fields missing
// from the text keep their defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Turns objects into JSON text and back by reflecting over their serializable fields, and
    /// copies those fields for Instantiate. ToJson walks Fields recursively through WriteValue,
    /// nesting records up to depth 10. FromJsonOverwrite first parses the whole text with
    /// JsonParser into dictionaries, lists and raw number text. Fill then walks the target's fields
    /// and converts only the names present, so absent fields keep their values. CopyFields uses the
    /// same field list and swaps engine objects that appear as keys in the supplied map.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// prettyPrint is ignored here, so the output is always compact text, whereas the engine
        /// indents the JSON when it is true.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringBuilder();
            Serialization.WriteObject(text, obj, 0);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            var parser = new JsonParser(json);
            if (parser.Parse() is not Dictionary<string, object> values) throw new ArgumentException("JSON parse error: an object was expected.");
            Serialization.Fill(objectToOverwrite, values);
        }
    }

    internal static class Serialization
    {
        public static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new Stack<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Push(t);
            foreach (var t in chain)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        && Supported(field.FieldType))
                        yield return field;
        }

        /// <summary>
        /// Element types are checked recursively, so nested containers such as
        /// List&lt;List&lt;int&gt;&gt; or int[][] count as serializable here, whereas the engine
        /// skips fields of nested container types.
        /// </summary>
        private static bool Supported(Type type) =>
            type.IsPrimitive || type == typeof(string) || type.IsEnum || typeof(Object).IsAssignableFrom(type) ||
            type.IsArray && type.GetArrayRank() == 1 && Supported(type.GetElementType()) ||
            IsList(type) && Supported(type.GetGenericArguments()[0]) ||
            IsRecord(type);

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        /// <summary>
        /// Generic types are rejected here, while the engine also serializes fields of concrete
        /// generic [Serializable] types such as a Wrapper&lt;int&gt;.
        /// </summary>
        private static bool IsRecord(Type type) =>
            !type.IsAbstract && !type.IsGenericType && (type.IsValueType && type.Namespace == "UnityEngine" || type.IsDefined(typeof(SerializableAttribute), false) && !type.IsPrimitive && !type.IsEnum);

        /// <summary>Copies serialized fields for Instantiate; references into the copied hierarchy are remapped.</summary>
        public static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var field in Fields(source.GetType())) field.SetValue(target, Copy(field.GetValue(source), field.FieldType, map, 0));
        }

        private static object Copy(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object reference) return map.TryGetValue(reference, out var mapped) ? mapped : reference;
            if (type.IsArray)
            {
                var source = (Array)value;
                var copy = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++) copy.SetValue(Copy(source.GetValue(i), type.GetElementType(), map, depth), i);
                return copy;
            }
            if (IsList(type))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) copy.Add(Copy(item, type.GetGenericArguments()[0], map, depth));
                return copy;
            }
            if (IsRecord(type) && !type.IsValueType && depth < 10)
            {
                var copy = Activator.CreateInstance(type, true);
                foreach (var field in Fields(type)) field.SetValue(copy, Copy(field.GetValue(value), field.FieldType, map, depth + 1));
                return copy;
            }
            return value;
        }

        public static void WriteObject(StringBuilder text, object obj, int depth)
        {
            text.Append('{');
            bool first = true;
            foreach (var field in Fields(obj.GetType()))
            {
                if (!first) text.Append(',');
                first = false;
                WriteString(text, field.Name);
                text.Append(':');
                WriteValue(text, field.GetValue(obj), field.FieldType, depth);
            }
            text.Append('}');
        }

        private static void WriteValue(StringBuilder text, object value, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
                text.Append("{\"instanceID\":").Append(value is Object o && o != null ? o.GetInstanceID() : 0).Append('}');
            else if (type == typeof(string)) WriteString(text, (string)value ?? "");
            else if (type == typeof(bool)) text.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) text.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (type == typeof(float)) text.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) text.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (type.IsArray || IsList(type))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                text.Append('[');
                int index = 0;
                foreach (var item in (IEnumerable)value ?? Array.Empty<object>())
                {
                    if (index++ > 0) text.Append(',');
                    WriteValue(text, item, element, depth);
                }
                text.Append(']');
            }
            else if (depth < 10) WriteObject(text, value ?? Activator.CreateInstance(type, true), depth + 1);
            else text.Append("{}");
        }

        private static void WriteString(StringBuilder text, string value)
        {
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
                        else text.Append(c);
                        break;
                }
            }
            text.Append('"');
        }

        public static void Fill(object target, Dictionary<string, object> values)
        {
            foreach (var field in Fields(target.GetType()))
                if (values.TryGetValue(field.Name, out var value)) field.SetValue(target, Read(value, field.FieldType, field.GetValue(target)));
        }

        private static object Read(object value, Type type, object current)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                return value is Dictionary<string, object> reference && reference.TryGetValue("instanceID", out var id) && id is string number
                    ? Object.FindById(int.Parse(number, CultureInfo.InvariantCulture)) : null;
            if (type == typeof(string)) return value as string ?? throw new ArgumentException("JSON: a string was expected.");
            if (type == typeof(bool)) return value is bool flag ? flag : throw new ArgumentException("JSON: a boolean was expected.");
            if (type.IsEnum) return Enum.ToObject(type, long.Parse((string)value, CultureInfo.InvariantCulture));
            if (type.IsPrimitive) return Convert.ChangeType(ParseNumber((string)value, type), type, CultureInfo.InvariantCulture);
            if (type.IsArray || IsList(type))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = (value as List<object> ?? throw new ArgumentException("JSON: an array was expected.")).Select(item => Read(item, element, null)).ToList();
                if (IsList(type)) { var list = (IList)Activator.CreateInstance(type); items.ForEach(item => list.Add(item)); return list; }
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            var fields = value as Dictionary<string, object> ?? throw new ArgumentException("JSON: an object was expected.");
            var record = type.IsValueType && current != null ? current : Activator.CreateInstance(type, true);
            Fill(record, fields);
            return record;
        }

        private static object ParseNumber(string text, Type type)
        {
            if (type == typeof(float) || type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(ulong)) return ulong.Parse(text, CultureInfo.InvariantCulture);
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)
                ? whole : (long)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Reads JSON into dictionaries, lists, strings, booleans and null; numbers stay as their text.</summary>
    internal sealed class JsonParser
    {
        private readonly string text;
        private int at;
        public JsonParser(string text) { this.text = text ?? ""; }

        public object Parse()
        {
            var value = Value();
            Skip();
            if (at != text.Length) Fail();
            return value;
        }

        private void Fail() => throw new ArgumentException("JSON parse error at position " + at + ".");
        private void Skip() { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }
        private char Peek() { Skip(); if (at >= text.Length) Fail(); return text[at]; }
        private void Expect(char c) { if (Peek() != c) Fail(); at++; }

        private object Value()
        {
            switch (Peek())
            {
                case '{':
                    at++;
                    var fields = new Dictionary<string, object>();
                    if (Peek() == '}') { at++; return fields; }
                    do { var key = String(); Expect(':'); fields[key] = Value(); } while (Next('}'));
                    return fields;
                case '[':
                    at++;
                    var items = new List<object>();
                    if (Peek() == ']') { at++; return items; }
                    do items.Add(Value()); while (Next(']'));
                    return items;
                case '"': return String();
                default:
                    int start = at;
                    while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] is '-' or '+' or '.')) at++;
                    var word = text.Substring(start, at - start);
                    if (word == "true") return true;
                    if (word == "false") return false;
                    if (word == "null") return null;
                    if (word.Length == 0 || !double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) Fail();
                    return word;
            }
        }

        private bool Next(char close)
        {
            char c = Peek();
            at++;
            if (c == ',') return true;
            if (c != close) Fail();
            return false;
        }

        private string String()
        {
            Expect('"');
            var value = new StringBuilder();
            while (true)
            {
                if (at >= text.Length) Fail();
                char c = text[at++];
                if (c == '"') return value.ToString();
                if (c != '\\') { value.Append(c); continue; }
                if (at >= text.Length) Fail();
                char e = text[at++];
                switch (e)
                {
                    case 'n': value.Append('\n'); break;
                    case 'r': value.Append('\r'); break;
                    case 't': value.Append('\t'); break;
                    case 'b': value.Append('\b'); break;
                    case 'f': value.Append('\f'); break;
                    case 'u':
                        if (at + 4 > text.Length) Fail();
                        value.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    default: value.Append(e); break;
                }
            }
        }
    }
}
