/*
 * Converts entity values and change lists to and from gzip-compressed UTF-8 JSON, timing each
 * stage in a profiler scope. Serializing goes from JSON to UTF-8 bytes to gzip, and deserializing
 * reverses those steps using shared settings that register EntityValuesConverter and turn off date
 * parsing. Empty entity values are stored as null, and null reads back as EntityValues.Empty.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Timelines
{
	public static class ValueSerializer
	{
		/// <summary>
		/// These settings are used only for reading; both serialize methods call SerializeObject
		/// with Json.NET defaults. DateParseHandling.None keeps date-like strings as strings.
		/// </summary>
		private static readonly JsonSerializerSettings
			JsonSerializerSettings =
				new JsonSerializerSettings()
				{
					DateParseHandling = DateParseHandling.None,
					Converters = new[]
					{
						new EntityValuesConverter(),
					},
				};

		public static byte[] Serialize(EntityValues values)
		{
			using (Profiler.Task("Serialize"))
			{
				// Empty values produce null instead of a compressed empty object.
				if (values.IsEmpty)
					return null;

				string json;
				using (Profiler.Task("JsonSerialize"))
				{
					json = JsonConvert.SerializeObject(values);
				}

				byte[] bytes;
				using (Profiler.Task("GetBytes"))
				{
					bytes = Encoding.UTF8.GetBytes(json);
				}

				using (Profiler.Task("Zip"))
				{
					return Zip(bytes);
				}
			}
		}

		public static EntityValues Deserialize(byte[] value)
		{
			using (Profiler.Task("Deserialize"))
			{
				// Null maps back to Empty, and any other input must be valid gzip.
				if (value == null)
					return EntityValues.Empty;

				byte[] bytes = Unzip(value);

				string json;
				using (Profiler.Task("GetString"))
				{
					json = Encoding.UTF8.GetString(bytes);
				}
				using (Profiler.Task("JsonDeserialize"))
				{
					return JsonConvert.DeserializeObject<EntityValues>(
						json, JsonSerializerSettings
					);
				}
			}
		}

		public static byte[] SerializeChanges(ChangeDto[] changes)
		{
			using (Profiler.Task("SerializeChanges"))
			{
				string json;
				using (Profiler.Task("JsonSerialize"))
				{
					json = JsonConvert.SerializeObject(changes);
				}

				byte[] bytes;
				using (Profiler.Task("GetBytes"))
				{
					bytes = Encoding.UTF8.GetBytes(json);
				}

				using (Profiler.Task("Zip"))
				{
					return Zip(bytes);
				}
			}
		}

		public static ChangeDto[] DeserializeChanges(byte[] value)
		{
			using (Profiler.Task("DeserializeChanges"))
			{
				// There is no null check here, so a null array fails in the MemoryStream
				// constructor with ArgumentNullException.
				byte[] bytes = Unzip(value);

				string json;
				using (Profiler.Task("GetString"))
				{
					json = Encoding.UTF8.GetString(bytes);
				}
				using (Profiler.Task("JsonDeserialize"))
				{
					return JsonConvert.DeserializeObject<ChangeDto[]>(
						json, JsonSerializerSettings
					);
				}
			}
		}

		private static byte[] Zip(byte[] bytes)
		{
			using (MemoryStream ms = new MemoryStream(bytes))
			using (MemoryStream outStream = new MemoryStream())
			{
				// The gzip stream is disposed before ToArray so its last block and footer reach
				// outStream; reading earlier would give truncated data.
				using (GZipStream gz = new GZipStream(outStream, CompressionMode.Compress))
					ms.CopyTo(gz);

				return outStream.ToArray();
			}
		}

		private static byte[] Unzip(byte[] bytes)
		{
			using (Profiler.Task("Unzip"))
			using (var ms = new MemoryStream(bytes))
			using (var outStream = new MemoryStream())
			{
				// Decompresses the whole input into outStream before the bytes are copied out.
				using (var gz = new GZipStream(ms, CompressionMode.Decompress))
					gz.CopyTo(outStream);

				return outStream.ToArray();
			}
		}
	}
}
