// Stands in for the Windows API (Windows.Data.Json) on this machine, over System.Text.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Windows.Data.Json
{
	public interface IJsonValue
	{
	}

	// A value other than an object, kept as its JSON element.
	public sealed class JsonValue : IJsonValue
	{
		internal readonly JsonElement mElement;

		private JsonValue(JsonElement element) => mElement = element;

		public static JsonValue CreateStringValue(string input) => new JsonValue(JsonSerializer.SerializeToElement(input ?? ""));

		internal static IJsonValue of(JsonElement element) => element.ValueKind == JsonValueKind.Object ? new JsonObject(element) : new JsonValue(element.Clone());
	}

	public sealed class JsonObject : IJsonValue
	{
		private readonly Dictionary<string, IJsonValue> mValues = new Dictionary<string, IJsonValue>();

		public JsonObject() { }

		internal JsonObject(JsonElement element)
		{
			foreach (var property in element.EnumerateObject())
			{
				mValues[property.Name] = JsonValue.of(property.Value);
			}
		}

		// Text that is not a JSON object throws.
		public static JsonObject Parse(string input)
		{
			using (var document = JsonDocument.Parse(input))
			{
				return new JsonObject(document.RootElement);
			}
		}

		public ICollection<string> Keys => mValues.Keys;

		// Throws on a key that is already present.
		public void Add(string key, IJsonValue value) => mValues.Add(key, value ?? throw new ArgumentNullException(nameof(value)));

		public bool Remove(string key) => mValues.Remove(key);

		// Throws on a missing key or a value that is not a string.
		public string GetNamedString(string name)
		{
			if (!mValues.TryGetValue(name, out var value))
			{
				throw new KeyNotFoundException("no value named " + name);
			}
			return value is JsonValue json && json.mElement.ValueKind == JsonValueKind.String ? json.mElement.GetString() : throw new InvalidOperationException("the value named " + name + " is not a string");
		}

		public string Stringify()
		{
			var stream = new MemoryStream();
			using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
			{
				write(writer);
			}
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		private void write(Utf8JsonWriter writer)
		{
			writer.WriteStartObject();
			foreach (var pair in mValues)
			{
				writer.WritePropertyName(pair.Key);
				if (pair.Value is JsonObject o)
				{
					o.write(writer);
				}
				else
				{
					((JsonValue)pair.Value).mElement.WriteTo(writer);
				}
			}
			writer.WriteEndObject();
		}
	}
}
