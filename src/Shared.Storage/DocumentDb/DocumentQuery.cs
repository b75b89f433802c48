/*
 * Describes which documents an operation selects, by ids, keys, indexes, owners and a timestamp
 * string. Queries are built as an immutable chain: every With method clones the query and replaces
 * one field, so the With methods never change the shared All instance, which sets nothing. Batch
 * splits a query whose filter list is too long into several smaller queries.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.DocumentDb
{
    public class DocumentQuery
    {
        public static readonly DocumentQuery All = new DocumentQuery();

        public string[] Ids { get; private set; }
        public string[] Keys { get; private set; }
        public string[] Indexes { get; private set; }
        public string[] Owners { get; private set; }
        public string Timestamp { get; private set; }

        /// <summary>
        /// The clone shares the same array instances as its source, so arrays passed to the With
        /// methods must not be changed afterwards.
        /// </summary>
        private DocumentQuery Clone()
        {
            return new DocumentQuery
            {
                Ids = Ids,
                Keys = Keys,
                Indexes = Indexes,
                Owners = Owners,
                Timestamp = Timestamp
            };
        }

        /// <summary>
        /// Null is accepted and clears the id filter. An empty array throws, so an empty selection
        /// cannot be expressed this way.
        /// </summary>
        public DocumentQuery WithIds(params string[] ids)
        {
            if (ids != null && ids.Length == 0)
            {
                throw new ArgumentException(
                    $"Array must contain more than 0 elements. Actual length: {ids.Length}", "ids");
            }
            var result = Clone();
            result.Ids = ids;
            return result;
        }

        public DocumentQuery WithKeys(params string[] keys)
        {
            if (keys != null && keys.Length == 0)
            {
                throw new ArgumentException(
                    $"Array must contain more than 0 elements. Actual length: {keys.Length}", "keys");
            }
            var result = Clone();
            result.Keys = keys;
            return result;
        }

        /// <summary>
        /// Wraps the value in a one-element array without any checks, so a null index becomes an
        /// array holding null.
        /// </summary>
        public DocumentQuery WithIndex(string index)
        {
            var result = Clone();
            result.Indexes = new[] { index };
            return result;
        }

        public DocumentQuery WithIndexes(params string[] indexes)
        {
            if (indexes != null && indexes.Length == 0)
            {
                throw new ArgumentException(
                    $"Array must contain more than 0 elements. Actual length: {indexes.Length}", "indexes");
            }
            var result = Clone();
            result.Indexes = indexes;
            return result;
        }

        public DocumentQuery WithOwner(string owner)
        {
            var result = Clone();
            result.Owners = new[] { owner };
            return result;
        }

        public DocumentQuery WithOwners(params string[] owners)
        {
            if (owners != null && owners.Length == 0)
            {
                throw new ArgumentException(
                    $"Array must contain more than 0 elements. Actual length: {owners.Length}", "owners");
            }
            var result = Clone();
            result.Owners = owners;
            return result;
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            var result = Clone();
            result.Timestamp = timestamp;
            return result;
        }

        /// <summary>
        /// Each entry pairs a filter array with the With method that rebuilds this query with a
        /// different array for that field. The method groups are bound to this instance, so the
        /// split queries keep every other filter and the timestamp.
        /// </summary>
        public DocumentQuery[] Batch()
        {
            var fields = new[]
            {
                (Ids, (Func<string[], DocumentQuery>) WithIds),
                (Keys, (Func<string[], DocumentQuery>) WithKeys),
                (Indexes, (Func<string[], DocumentQuery>) WithIndexes),
                (Owners, (Func<string[], DocumentQuery>) WithOwners)
            };

            // A null field counts as not exceeded because the lifted comparison yields false, and
            // exactly 100 entries is still within bounds. For example, 150 ids with 5 keys splits
            // only the ids, while 150 ids with 150 keys throws below.
            var fieldsWithExceededNumberOfEntities = fields.Count(x => x.Item1?.Length > 100);
            if (fieldsWithExceededNumberOfEntities == 0)
            {
                return new[] { this };
            }
            if (fieldsWithExceededNumberOfEntities > 1)
            {
                throw new ArgumentException("Too many fields with exceeded number of entries.");
            }
            var fieldWithExceedNoOfEntities = fields.Single(x => x.Item1?.Length > 100);
            return fieldWithExceedNoOfEntities.Item1.Batch(100)
                .Select(batch => fieldWithExceedNoOfEntities.Item2(batch)).ToArray();
        }
    }
}
