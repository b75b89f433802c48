/*
 * Read-only Json.NET converter that turns JSON into plain CLR values. The top-level object becomes
 * EntityValues, nested objects become read-only dictionaries, arrays become read-only collections,
 * and scalars keep the reader's value. ReadValue dispatches on the current token, and ReadObject
 * and ReadList recurse back into it, with the first flag set only for the outermost object.
 * Comments are skipped everywhere, and running out of tokens before a closing bracket throws
 * JsonSerializationException. CanWrite is false, so Json.NET never calls WriteJson.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
	public class EntityValuesConverter: JsonConverter
	{
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException(
				$"{nameof(EntityValuesConverter)} should only be used while deserializing."
			);
		}

		public override object ReadJson(
			JsonReader reader, Type objectType,
			object existingValue, JsonSerializer serializer
		) =>
			ReadValue(reader, first: true);

		private object ReadValue(JsonReader reader, bool first)
		{
			// Skips leading comments so the switch below sees a value token.
			while (reader.TokenType == JsonToken.Comment)
			{
				if (!reader.Read())
					throw new JsonSerializationException(
						"Unexpected end when reading EntityValues."
					);
			}

			switch (reader.TokenType)
			{
				case JsonToken.StartObject:
					return ReadObject(reader, first);

				case JsonToken.StartArray:
					return ReadList(reader);

				case JsonToken.Integer:
				case JsonToken.Float:
				case JsonToken.String:
				case JsonToken.Boolean:
				case JsonToken.Null:
				case JsonToken.Undefined:
				case JsonToken.Date:
				case JsonToken.Bytes:
					// Scalars are returned as the reader produced them, so an Integer arrives as
					// long. Under ValueSerializer's DateParseHandling.None, dates stay strings.
					return reader.Value;

				// Reaching EndObject, EndArray or PropertyName here means the input is malformed.
				default:
					throw new JsonSerializationException(
						$"Unexpected token when converting EntityValues: {reader.TokenType}"
					);
			}
		}

		private ReadOnlyCollection<object> ReadList(JsonReader reader)
		{
			IList<object> list = new List<object>();

			while (reader.Read())
			{
				switch (reader.TokenType)
				{
					case JsonToken.Comment:
						break;

					case JsonToken.EndArray:
						return new ReadOnlyCollection<object>(list);

					default:
						list.Add(ReadValue(reader, first: false));
						break;
				}
			}

			throw new JsonSerializationException(
				$"Unexpected end when reading {nameof(ExpandoObject)}."
			);
		}

		private object ReadObject(JsonReader reader, bool first)
		{
			IDictionary<string, object> dict = new Dictionary<string, object>();

			while (reader.Read())
			{
				switch (reader.TokenType)
				{
					case JsonToken.PropertyName:
						string propertyName = reader.Value.ToString();

						if (!reader.Read())
						{
							throw new JsonSerializationException(
								$"Unexpected end when reading {nameof(ExpandoObject)}."
							);
						}

						// Assignment by indexer means a duplicate property name keeps its last
						// value.
						dict[propertyName] = ReadValue(reader, first: false);
						break;

					case JsonToken.EndObject:
						// Only the outermost object becomes EntityValues: {"a":{"b":1}} gives
						// EntityValues with "a" mapped to a ReadOnlyDictionary holding "b" = 1L.
						if (first)
							return new EntityValues(dict);

						return new ReadOnlyDictionary<string, object>(dict);

					case JsonToken.Comment:
						break;
				}
			}

			throw new JsonSerializationException(
				$"Unexpected end when reading {nameof(ExpandoObject)}."
			);
		}

		public override bool CanConvert(Type objectType) =>
			objectType == typeof(EntityValues);

		public override bool CanWrite => false;
	}
}
