// Stand-in for Org.Json's JSONArray and JSONException (Android), kept on System.Text.Json nodes.
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Org.Json
{
    public class JSONException : Exception
    {
        public JSONException(string message) : base(message) { }
    }

    public class JSONArray
    {
        readonly JsonArray node;

        public JSONArray() { node = new JsonArray(); }

        public JSONArray(string json)
        {
            try { node = JsonNode.Parse(json) as JsonArray; }
            catch (JsonException) { }
            if (node == null) throw new JSONException("Value " + json + " cannot be converted to JSONArray");
        }

        public int Length() { return node.Count; }

        // as Java's JSON: a string as it is, any other value in its JSON form
        public string GetString(int index)
        {
            JsonNode v = At(index);
            if (v == null) return "null";
            return v is JsonValue s && s.TryGetValue(out string str) ? str : v.ToJsonString();
        }

        public string OptString(int index) { return OptString(index, ""); }
        public string OptString(int index, string fallback) { return index >= 0 && index < node.Count ? GetString(index) : fallback; }

        public int GetInt(int index)
        {
            double d;
            if (At(index) is JsonValue v && (v.TryGetValue(out d) || (v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))))
                return (int)d;
            throw new JSONException("Value at " + index + " cannot be converted to int");
        }

        public int OptInt(int index) { return OptInt(index, 0); }
        public int OptInt(int index, int fallback) { try { return GetInt(index); } catch (JSONException) { return fallback; } }

        public override string ToString() { return node.ToJsonString(); }

        JsonNode At(int index)
        {
            if (index < 0 || index >= node.Count) throw new JSONException("Index " + index + " out of range [0.." + node.Count + ")");
            return node[index];
        }
    }
}
