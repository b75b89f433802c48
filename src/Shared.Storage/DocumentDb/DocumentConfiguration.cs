/*
 * Describes, for one document type T, how a document maps to a stored row. It names the properties
 * or functions that give the id, key, index, owner, update time and timestamp, says whether the
 * content is one string property or serialized JSON, and lists the members left out of that JSON.
 * A configuration is built by chaining calls from Create<T>(). Each call clones the current
 * instance with MemberwiseClone and changes only the clone, so an earlier configuration can be
 * kept and reused as a base. DocumentDatabaseMapper reads these members when it turns documents
 * into rows and back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    /// <summary>
    /// How documents of type T are stored: their document type and where their id, key, index, owner,
    /// update time, timestamp and content come from. Each Set... returns a changed copy.
    /// </summary>
    public class DocumentConfiguration<T>
    {
        /// <summary>
        /// Turns member names into camel case, so DoNotSerialize paths match member names in
        /// camel-case JSON content.
        /// </summary>
        private static readonly NamingStrategy ContentNaming = new CamelCaseNamingStrategy();

        public string DocumentType { get; private set; }
        public PropertyInfo Id { get; private set; }
        /// <summary>
        /// For SetId this wraps the compiled expression in invariant-culture formatting; for
        /// SetComputedId it is the given function unchanged.
        /// </summary>
        public Func<T, string> GetId { get; private set; }
        public PropertyInfo Key { get; private set; }
        public Func<T, string> GetKey { get; private set; }
        public PropertyInfo Index { get; private set; }
        public Func<T, string> GetIndex { get; private set; }
        public PropertyInfo Owner { get; private set; }
        public Func<T, string> GetOwner { get; private set; }
        public PropertyInfo UpdatedUtcTime { get; private set; }
        public PropertyInfo Timestamp { get; private set; }
        public Func<T, string> GetTimestamp { get; private set; }
        /// <summary>
        /// Set only together with GetTimestamp, by SetComputedTimestamp.
        /// </summary>
        public Func<string, string> CreateNewTimestamp { get; private set; }
        /// <summary>
        /// When set, the mapper stores this string property's value as the content unchanged, and
        /// no JSON serialization or DoNotSerialize path applies.
        /// </summary>
        public PropertyInfo Content { get; private set; }
        /// <summary>
        /// Starts as an empty array, so the Append in DoNotSerialize and the mapper's loop over the
        /// paths need no null check.
        /// </summary>
        public string[] DoNotSerializePaths { get; private set; } = new string[0];
        /// <summary>
        /// The mapper calls this after writing metadata into writable properties, and the document
        /// it returns replaces the one passed in, so documents with get-only properties can be
        /// rebuilt here.
        /// </summary>
        public Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; }
        public bool IsSingleInstanceDocument { get; private set; }
        public bool IsSequenceDisabled { get; private set; }

        // Documents with a computed id, or with the sequence disabled, take no id from a sequence.
        public string ActualSequenceName =>
            IsSequenceDisabled || (Id == null && GetId != null) ? null : "Document/" + DocumentType + "/Id";

        public DocumentConfiguration<T> SetDocumentType(string documentType) => With(c => c.DocumentType = documentType);

        /// <summary>
        /// Id is the property named by the expression body, and GetId turns its value into text
        /// with the invariant culture, so an int id 42 becomes "42".
        /// </summary>
        public DocumentConfiguration<T> SetId<TId>(Expression<Func<T, TId>> id, bool autoIncrement = false) =>
            With(c => (c.Id, c.GetId) = (GetProperty(id), Format(id.Compile())));

        /// <summary>
        /// A computed id has no property, so Id is null, and ActualSequenceName gives null unless
        /// GetId is also null.
        /// </summary>
        public DocumentConfiguration<T> SetComputedId(Func<T, string> getId) => With(c => (c.Id, c.GetId) = (null, getId));

        public DocumentConfiguration<T> SetKey(Expression<Func<T, string>> key) => With(c => (c.Key, c.GetKey) = (GetProperty(key), key.Compile()));

        public DocumentConfiguration<T> SetComputedKey(Func<T, string> getKey) => With(c => (c.Key, c.GetKey) = (null, getKey));

        public DocumentConfiguration<T> SetIndex(Expression<Func<T, string>> index) => With(c => (c.Index, c.GetIndex) = (GetProperty(index), index.Compile()));

        public DocumentConfiguration<T> SetComputedIndex(Func<T, string> getIndex) => With(c => (c.Index, c.GetIndex) = (null, getIndex));

        public DocumentConfiguration<T> SetOwner(Expression<Func<T, string>> owner) => With(c => (c.Owner, c.GetOwner) = (GetProperty(owner), owner.Compile()));

        public DocumentConfiguration<T> SetComputedOwner(Func<T, string> getOwner) => With(c => (c.Owner, c.GetOwner) = (null, getOwner));

        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> updatedUtcTime, bool autoInitialize = false) =>
            With(c => c.UpdatedUtcTime = GetProperty(updatedUtcTime));

        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> getTimestamp, Func<string, string> createNewTimestamp) =>
            With(c => (c.GetTimestamp, c.CreateNewTimestamp) = (getTimestamp, createNewTimestamp));

        public DocumentConfiguration<T> SetContent(Expression<Func<T, string>> content) => With(c => c.Content = GetProperty(content));

        /// <summary>
        /// Each call appends a new path, so repeating a member adds it twice. For example, d =&gt;
        /// d.Settings.MailServer adds "settings.mailServer".
        /// </summary>
        public DocumentConfiguration<T> DoNotSerialize<TMember>(Expression<Func<T, TMember>> member) =>
            With(c => c.DoNotSerializePaths = DoNotSerializePaths.Append(GetContentPath(member.Body)).ToArray());

        /// <summary>
        /// Makes ActualSequenceName null even when Id is a property.
        /// </summary>
        public DocumentConfiguration<T> DisableSequence() => With(c => c.IsSequenceDisabled = true);

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata) =>
            With(c => c.UpdateDocumentMetadata = updateDocumentMetadata);

        /// <summary>
        /// MemberwiseClone is shallow, but DoNotSerialize replaces the only array instead of
        /// changing it in place, and nothing else in this class writes to it, so copies do not
        /// share changes.
        /// </summary>
        private DocumentConfiguration<T> With(Action<DocumentConfiguration<T>> change)
        {
            var copy = (DocumentConfiguration<T>)MemberwiseClone();
            change(copy);
            return copy;
        }

        /// <summary>
        /// Expects a body like d =&gt; d.Name. A body holding a conversion throws
        /// InvalidCastException on the MemberExpression cast, and a field access throws it on the
        /// PropertyInfo cast.
        /// </summary>
        private static PropertyInfo GetProperty(LambdaExpression expression) => (PropertyInfo)((MemberExpression)expression.Body).Member;

        /// <summary>
        /// The invariant culture keeps number formatting from varying with the current thread's
        /// culture.
        /// </summary>
        private static Func<T, string> Format<TId>(Func<T, TId> getId) => d => Convert.ToString(getId(d), CultureInfo.InvariantCulture);

        /// <summary>
        /// Recursion walks from the outermost member down to the parameter and joins camel-cased
        /// names with dots: for d.Settings.MailServer, the inner call on Settings sees a parameter
        /// below it and returns "settings", and the outer call adds ".mailServer". A body that is
        /// not a member access throws InvalidCastException.
        /// </summary>
        private static string GetContentPath(Expression expression) =>
            expression is MemberExpression member && member.Expression is MemberExpression
                ? GetContentPath(member.Expression) + "." + ContentNaming.GetPropertyName(member.Member.Name, false)
                : ContentNaming.GetPropertyName(((MemberExpression)expression).Member.Name, false);
    }
}
