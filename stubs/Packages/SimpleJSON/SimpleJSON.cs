// Stand-in for SimpleJSON: a JSON tree over System.Text.Json nodes, read by key, value and enumeration.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string json) { return JSONNode.Wrap(JsonNode.Parse(json)); }
    }

    /// <summary>
    /// A node of the tree. A key that is not there gives a missing node, which compares equal to null and reads
    /// as "" / 0 / an empty array, so chains like node["a"]["b"].AsFloat do not throw.
    /// </summary>
    public class JSONNode : IEnumerable<JSONNode>
    {
        /// <summary>The System.Text.Json node; null for a missing node.</summary>
        readonly JsonNode node;

        internal JSONNode(JsonNode node) { this.node = node; }

        internal static JSONNode Wrap(JsonNode node) { return node is JsonArray ? new JSONArray(node) : new JSONNode(node); }

        public JSONNode this[string key]
        {
            get { return Wrap(node is JsonObject obj && obj.TryGetPropertyValue(key, out JsonNode child) ? child : null); }
        }

        /// <summary>The text of a string, number or bool; "" for anything else.</summary>
        public string Value
        {
            get
            {
                if (!(node is JsonValue value)) return "";
                return value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
            }
        }

        public float AsFloat
        {
            get { return float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f; }
        }

        /// <summary>This node as an array: itself if it is one, empty if it is missing, else null.</summary>
        public JSONArray AsArray
        {
            get { return node == null ? new JSONArray(new JsonArray()) : this as JSONArray; }
        }

        /// <summary>The items of an array or the values of an object.</summary>
        public IEnumerator<JSONNode> GetEnumerator()
        {
            IEnumerable<JsonNode> children = node is JsonArray array ? array
                : node is JsonObject obj ? obj.Select(pair => pair.Value) : Enumerable.Empty<JsonNode>();
            return children.Select(Wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public static bool operator ==(JSONNode a, object b)
        {
            if (b == null) return ReferenceEquals(a, null) || a.node == null;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(JSONNode a, object b) { return !(a == b); }

        public override bool Equals(object obj) { return this == obj; }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class JSONArray : JSONNode
    {
        internal JSONArray(JsonNode node) : base(node) { }
    }
}
