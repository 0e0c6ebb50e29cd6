// Stand-in for Org.Json (Android's JSONArray, JSONObject and JSONException), kept on System.Text.Json nodes.
using System;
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
        internal readonly JsonArray Node;

        public JSONArray() { Node = new JsonArray(); }
        public JSONArray(string json) { Node = JSONObject.Parse(json) as JsonArray ?? throw new JSONException("Value " + json + " cannot be converted to JSONArray"); }

        public int Length() { return Node.Count; }
        public bool IsNull(int index) { return index >= Node.Count || Node[index] == null; }
        public string GetString(int index) { return JSONObject.AsString(At(index)); }
        public string OptString(int index) { return OptString(index, ""); }
        public string OptString(int index, string fallback) { return index >= 0 && index < Node.Count ? JSONObject.AsString(Node[index]) : fallback; }
        public int GetInt(int index) { return JSONObject.AsInt(At(index), index.ToString()); }
        public int OptInt(int index) { return OptInt(index, 0); }
        public int OptInt(int index, int fallback) { try { return GetInt(index); } catch (JSONException) { return fallback; } }
        public bool GetBoolean(int index) { return JSONObject.AsBool(At(index), index.ToString()); }
        public JSONObject GetJSONObject(int index) { return new JSONObject(At(index) as JsonObject ?? throw new JSONException("Value at " + index + " is not a JSONObject")); }
        public JSONArray Put(object value) { Node.Add(JSONObject.ToNode(value)); return this; }
        public override string ToString() { return Node.ToJsonString(); }

        JsonNode At(int index)
        {
            if (index < 0 || index >= Node.Count) throw new JSONException("Index " + index + " out of range [0.." + Node.Count + ")");
            return Node[index];
        }
    }

    public class JSONObject
    {
        internal readonly JsonObject Node;

        public JSONObject() { Node = new JsonObject(); }
        public JSONObject(string json) { Node = Parse(json) as JsonObject ?? throw new JSONException("Value " + json + " cannot be converted to JSONObject"); }
        internal JSONObject(JsonObject node) { Node = node; }

        public bool Has(string name) { return Node.ContainsKey(name); }
        public string GetString(string name) { return AsString(At(name)); }
        public string OptString(string name) { return OptString(name, ""); }
        public string OptString(string name, string fallback) { return Node.ContainsKey(name) ? AsString(Node[name]) : fallback; }
        public int GetInt(string name) { return AsInt(At(name), name); }
        public JSONObject Put(string name, object value) { Node[name] = ToNode(value); return this; }
        public override string ToString() { return Node.ToJsonString(); }

        JsonNode At(string name)
        {
            if (!Node.ContainsKey(name)) throw new JSONException("No value for " + name);
            return Node[name];
        }

        internal static JsonNode Parse(string json)
        {
            try { return JsonNode.Parse(json); }
            catch (JsonException) { return null; }
        }

        internal static JsonNode ToNode(object value)
        {
            if (value == null) return null;
            if (value is JSONArray a) return JsonNode.Parse(a.ToString());
            if (value is JSONObject o) return JsonNode.Parse(o.ToString());
            return JsonValue.Create(value);
        }

        // as Java's JSON: strings as they are, other values in their JSON form
        internal static string AsString(JsonNode node)
        {
            if (node == null) return "null";
            return node is JsonValue v && v.TryGetValue(out string s) ? s : node.ToJsonString();
        }

        internal static int AsInt(JsonNode node, string name)
        {
            double d;
            if (node is JsonValue v && (v.TryGetValue(out d) || (v.TryGetValue(out string s) && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))))
                return (int)d;
            throw new JSONException("Value at " + name + " cannot be converted to int");
        }

        internal static bool AsBool(JsonNode node, string name)
        {
            bool b;
            if (node is JsonValue v && (v.TryGetValue(out b) || (v.TryGetValue(out string s) && bool.TryParse(s, out b)))) return b;
            throw new JSONException("Value at " + name + " cannot be converted to boolean");
        }
    }
}
