/*
 * Keeps one DocumentConfiguration per document type and uses it to turn documents into DocumentRow
 * values (content plus metadata) and back. Going out, the content is either a configured string
 * property or the document serialized to JSON with the DoNotSerialize paths removed, and the
 * metadata comes from the configured getters. Coming in, the document is built from the content,
 * then metadata values are written into its writable configured properties, and finally the result
 * passes through the optional metadata callback. Every public method except Configure,
 * GetDocumentId and GetDocumentTimestamp throws InvalidOperationException for a type that was not
 * configured first.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Shared.Storage.DocumentDb
{
    /// <summary>Turns configured documents into document rows (JSON content in camel case, and metadata) and back.</summary>
    public class DocumentDatabaseMapper
    {
        /// <summary>
        /// Values are DocumentConfiguration&lt;T&gt; stored as object under typeof(T), so
        /// GetConfiguration casts them back. Configuring a type again replaces its entry.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _configurations = new ConcurrentDictionary<Type, object>();

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            _configurations[typeof(T)] = configuration;
        }

        public DocumentConfiguration<T> GetConfiguration<T>()
        {
            return _configurations.TryGetValue(typeof(T), out var configuration)
                ? (DocumentConfiguration<T>)configuration
                : throw new InvalidOperationException("Document not configured: " + typeof(T).Name);
        }

        public DocumentRow DocumentToRow<T>(T document)
        {
            var configuration = GetConfiguration<T>();
            var content = configuration.Content != null
                ? (string)configuration.Content.GetValue(document)
                : Serialize(document, configuration);
            return new DocumentRow(content, CreateMetaData(document));
        }

        public DocumentMetadata CreateMetaData<T>(T document)
        {
            var configuration = GetConfiguration<T>();
            // Key, index, owner and timestamp are null when their getter is not configured, and
            // the update time is default(DateTime) when no property is set for it.
            return new DocumentMetadata(
                GetDocumentId(document, configuration),
                configuration.GetKey?.Invoke(document),
                configuration.GetIndex?.Invoke(document),
                configuration.GetOwner?.Invoke(document),
                configuration.UpdatedUtcTime == null ? default : (DateTime)configuration.UpdatedUtcTime.GetValue(document),
                GetDocumentTimestamp(document, configuration));
        }

        public T RowToDocument<T>(DocumentRow row)
        {
            var configuration = GetConfiguration<T>();
            T document;
            if (configuration.Content != null)
            {
                // Content-property documents need a public parameterless constructor, because
                // Activator.CreateInstance<T> builds the document before the raw content string is
                // assigned.
                document = Activator.CreateInstance<T>();
                configuration.Content.SetValue(document, row.Content);
            }
            else
            {
                // Members removed by DoNotSerialize are absent from the content, so they keep
                // whatever value construction gives them.
                document = JsonConvert.DeserializeObject<T>(row.Content, JsonSettings.Default);
            }
            return UpdateDocumentWithMetadata(document, row.Metadata);
        }

        public T UpdateDocumentWithMetadata<T>(T document, DocumentMetadata metadata)
        {
            var configuration = GetConfiguration<T>();
            // Metadata overwrites content: an id, key, index or owner read from the JSON is
            // replaced by the row's value whenever the property is writable.
            SetValue(configuration.Id, document, metadata.Id);
            SetValue(configuration.Key, document, metadata.Key);
            SetValue(configuration.Index, document, metadata.Index);
            SetValue(configuration.Owner, document, metadata.Owner);
            SetValue(configuration.UpdatedUtcTime, document, metadata.UpdatedUtcTime);
            // The callback's return value becomes the result, so it can return a new instance for
            // an immutable document.
            return configuration.UpdateDocumentMetadata == null ? document : configuration.UpdateDocumentMetadata(document, metadata);
        }

        public string GetDocumentId<T>(T document, DocumentConfiguration<T> configuration)
        {
            return configuration.GetId?.Invoke(document);
        }

        public string GetDocumentTimestamp<T>(T document, DocumentConfiguration<T> configuration)
        {
            return configuration.GetTimestamp?.Invoke(document);
        }

        private static string Serialize<T>(T document, DocumentConfiguration<T> configuration)
        {
            // Building a JObject first lets SelectToken find paths such as "settings.mailServer"
            // before the text is written.
            var content = JObject.FromObject(document, JsonSerializer.Create(JsonSettings.Default));
            foreach (var path in configuration.DoNotSerializePaths)
            {
                // Removing the token's parent removes the whole property, name and value together.
                // A path missing from the document is skipped.
                content.SelectToken(path)?.Parent?.Remove();
            }
            return content.ToString(Formatting.None);
        }

        // Get-only properties (immutable documents) are left to the metadata callback.
        private static void SetValue(PropertyInfo property, object document, object value)
        {
            if (property == null || !property.CanWrite)
            {
                return;
            }
            // The value is converted to the property's type, with Nullable<T> unwrapped first, so
            // a metadata id "42" fills an int or int? property with 42. A null value is set as
            // null.
            property.SetValue(document, value == null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture));
        }
    }
}
