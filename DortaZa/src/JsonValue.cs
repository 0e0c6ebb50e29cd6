using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DortaZa
{
    public enum JsonValueType { Null, Boolean, Number, String, Array, Object }

    /// <summary>
    /// Any IJsonValue that is not a JsonValue is copied into the tree through its Stringify text,
    /// so that text must be valid JSON.
    /// </summary>
    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string Stringify();
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    /// <summary>
    /// A JSON value; JsonObject and JsonArray derive from it. Get... of another type throws
    /// InvalidOperationException.
    /// </summary>
    public class JsonValue : IJsonValue
    {
        /// <summary>
        /// Holds the string, boxed double or boxed bool for those types, and null for Null, Object
        /// and Array, whose contents live in the subclasses.
        /// </summary>
        readonly object value;

        public JsonValueType ValueType { get; }

        protected JsonValue(JsonValueType type, object value)
        {
            ValueType = type;
            this.value = value;
        }

        /// <summary>
        /// A null string gives a JSON null.
        /// </summary>
        public static JsonValue CreateStringValue(string input) => new JsonValue(input == null ? JsonValueType.Null : JsonValueType.String, input);

        public static JsonValue CreateNumberValue(double input) => new JsonValue(JsonValueType.Number, input);

        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(JsonValueType.Boolean, input);

        /// <summary>
        /// Throws JsonException on text that is not JSON.
        /// </summary>
        public static JsonValue Parse(string input)
        {
            // From copies every string and number out of the document, so nothing refers to its
            // pooled buffers once the using block disposes it.
            using (var doc = JsonDocument.Parse(input))
                return From(doc.RootElement);
        }

        static JsonValue From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    // The parser accepts duplicate member names and SetNamedValue lets the last
                    // one win, so {"a":1,"a":2} yields a = 2.
                    foreach (var p in e.EnumerateObject())
                        obj.SetNamedValue(p.Name, From(p.Value));
                    return obj;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (var item in e.EnumerateArray())
                        array.Add(From(item));
                    return array;
                case JsonValueKind.String:
                    return CreateStringValue(e.GetString());
                case JsonValueKind.Number:
                    // Every number becomes a double, so integers above 2^53 lose precision:
                    // 9007199254740993 reads back as 9007199254740992.
                    return CreateNumberValue(e.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return CreateBooleanValue(e.GetBoolean());
                default:
                    return new JsonValue(JsonValueType.Null, null);
            }
        }

        /// <summary>
        /// A JsonValue is stored by reference, not copied, so one instance added to two containers
        /// is shared by both. A null argument becomes JSON null.
        /// </summary>
        internal static JsonValue Of(IJsonValue v) => v == null ? new JsonValue(JsonValueType.Null, null) : v as JsonValue ?? Parse(v.Stringify());

        /// <summary>
        /// Only the exact type passes. A JSON null asked for a string also throws, with the message
        /// "JSON value is Null, not String".
        /// </summary>
        T As<T>(JsonValueType type) => ValueType == type ? (T)value : throw new InvalidOperationException("JSON value is " + ValueType + ", not " + type);

        public string GetString() => As<string>(JsonValueType.String);

        public double GetNumber() => As<double>(JsonValueType.Number);

        public bool GetBoolean() => As<bool>(JsonValueType.Boolean);

        /// <summary>
        /// Checked by runtime class rather than ValueType, since only JsonArray holds the items.
        /// </summary>
        public JsonArray GetArray() => this as JsonArray ?? throw new InvalidOperationException("JSON value is " + ValueType + ", not Array");

        public JsonObject GetObject() => this as JsonObject ?? throw new InvalidOperationException("JSON value is " + ValueType + ", not Object");

        public string Stringify()
        {
            using (var ms = new MemoryStream())
            {
                // The writer buffers its output and flushes on dispose, so the stream is read only
                // after the inner using ends.
                using (var w = new Utf8JsonWriter(ms))
                    Write(w);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// JsonObject and JsonArray override this. Any type without its own case here writes null.
        /// </summary>
        internal virtual void Write(Utf8JsonWriter w)
        {
            if (ValueType == JsonValueType.String)
                w.WriteStringValue((string)value);
            else if (ValueType == JsonValueType.Number)
                w.WriteNumberValue((double)value);
            else if (ValueType == JsonValueType.Boolean)
                w.WriteBooleanValue((bool)value);
            else
                w.WriteNullValue();
        }
    }

    /// <summary>
    /// Members keep the order they were added in.
    /// </summary>
    public class JsonObject : JsonValue
    {
        readonly Dictionary<string, JsonValue> members = new Dictionary<string, JsonValue>();

        public JsonObject() : base(JsonValueType.Object, null) { }

        /// <summary>
        /// This is a live view of the member names; changing the object while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        public ICollection<string> Keys => members.Keys;

        /// <summary>
        /// Throws ArgumentException when the name is already there.
        /// </summary>
        public void Add(string name, IJsonValue value) => members.Add(name, Of(value));

        /// <summary>
        /// Throws KeyNotFoundException when there is no such member.
        /// </summary>
        public JsonValue GetNamedValue(string name) => members[name];

        /// <summary>
        /// Adds the member or replaces an existing one, unlike Add.
        /// </summary>
        public void SetNamedValue(string name, IJsonValue value) => members[name] = Of(value);

        public bool TryGetValue(string name, out IJsonValue value)
        {
            bool found = members.TryGetValue(name, out JsonValue v);
            // value is null when the name is absent.
            value = v;
            return found;
        }

        internal override void Write(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            foreach (var m in members)
            {
                w.WritePropertyName(m.Key);
                m.Value.Write(w);
            }
            w.WriteEndObject();
        }
    }

    public class JsonArray : JsonValue
    {
        readonly List<JsonValue> items = new List<JsonValue>();

        public JsonArray() : base(JsonValueType.Array, null) { }

        public int Count => items.Count;

        /// <summary>
        /// Throws ArgumentOutOfRangeException outside 0 to Count - 1.
        /// </summary>
        public JsonValue this[int index] => items[index];

        public void Add(IJsonValue value) => items.Add(Of(value));

        internal override void Write(Utf8JsonWriter w)
        {
            w.WriteStartArray();
            foreach (var item in items)
                item.Write(w);
            w.WriteEndArray();
        }
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// ISO 8601 round-trip text: a UTC time ends in Z, a local one carries its offset, an
        /// unspecified one has neither.
        /// </summary>
        public static string ToIsoString(this DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);
    }
}
