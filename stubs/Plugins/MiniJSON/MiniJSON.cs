// Replaces the MiniJSON reader and writer (ArrayList/Hashtable flavour): System.Text.Json parses and writes,
// this turns its nodes into Hashtable, ArrayList, string, double, bool and null, and back.
using System;
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class MiniJSON
{
	/// <summary>The value of a JSON text, or null when the text is not JSON.</summary>
	public static object jsonDecode(string json)
	{
		if (json == null)
			return null;
		try
		{
			return Decode(JsonNode.Parse(json));
		}
		catch (Exception)
		{
			return null;
		}
	}

	static object Decode(JsonNode node)
	{
		if (node == null)
			return null;
		if (node is JsonObject)
		{
			var table = new Hashtable();
			foreach (var pair in (JsonObject)node)
				table[pair.Key] = Decode(pair.Value);
			return table;
		}
		if (node is JsonArray)
		{
			var list = new ArrayList();
			foreach (JsonNode item in (JsonArray)node)
				list.Add(Decode(item));
			return list;
		}
		JsonElement e = node.GetValue<JsonElement>();
		switch (e.ValueKind)
		{
			case JsonValueKind.String: return e.GetString();
			case JsonValueKind.Number: return e.GetDouble();
			case JsonValueKind.True: return true;
			case JsonValueKind.False: return false;
			default: return null;
		}
	}

	/// <summary>JSON text for a Hashtable/ArrayList tree (any object goes as its public fields), or null when it can't be written.</summary>
	public static string jsonEncode(object json)
	{
		try
		{
			JsonNode node = Encode(json);
			return node != null ? node.ToJsonString() : "null";
		}
		catch (Exception)
		{
			return null;
		}
	}

	static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

	static JsonNode Encode(object value)
	{
		if (value == null)
			return null;
		if (value is string || value is char)
			return JsonValue.Create(value.ToString());
		if (value is bool)
			return JsonValue.Create((bool)value);
		if (value.GetType().IsPrimitive || value is decimal)
			return JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture));
		if (value is IDictionary)
		{
			var o = new JsonObject();
			foreach (DictionaryEntry e in (IDictionary)value)
				o[e.Key.ToString()] = Encode(e.Value);
			return o;
		}
		if (value is IEnumerable)
		{
			var a = new JsonArray();
			foreach (object item in (IEnumerable)value)
				a.Add(Encode(item));
			return a;
		}
		return JsonSerializer.SerializeToNode(value, value.GetType(), options);
	}
}
