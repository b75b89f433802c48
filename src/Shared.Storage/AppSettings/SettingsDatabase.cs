using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.AppSettings
{
    /// <summary>
    /// Wraps a cached document database that holds "Settings" documents and converts between
    /// SettingsDocument and ScopedSettings through the id parser. Reads and batch writes share one
    /// async lock, so a read never overlaps a write made through this class.
    /// </summary>
    public class SettingsDatabase
    {
        private readonly DocumentDatabaseWithCaching<ScopedSettings, ScopedSettingsId, SettingsDocument> _documentDatabase;
        private readonly AsyncLock _asyncLock = new AsyncLock();

        public SettingsDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
        {
            // Documents are keyed by their formatted id and have no sequence. Each timestamp is
            // computed by parsing the current one and taking its Next value.
            var documentConfiguration = DocumentConfiguration
                .Create<SettingsDocument>()
                .SetDocumentType("Settings")
                .SetId(d => d.Id)
                .DisableSequence()
                .SetOwner(d => d.OwnerId)
                .SetUpdatedUtcTime(d => d.UpdatedUtcTime)
                .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetContent(d => d.Content)
                .SetUpdateDocumentMetadata((d, dm) =>
                {
                    // Only the id, update time and timestamp are copied back from the stored
                    // metadata; owner and content keep the values already in the document.
                    d.Id = dm.Id;
                    d.UpdatedUtcTime = dm.UpdatedUtcTime;
                    d.Timestamp = dm.Timestamp;
                    return d;
                });

            // Supplies the conversions in both directions for entities, documents and ids, plus
            // accessors for entity id, timestamp and update time.
            var configuration =
                DocumentDatabaseWithCachingConfiguration.Create<ScopedSettings, ScopedSettingsId, SettingsDocument>(
                    documentConfiguration,
                    d => d.CreateScopedSettings(),
                    ScopedSettingsIdParser.Parse,
                    SettingsDocument.Create,
                    ScopedSettingsIdParser.Format,
                    e => e.Id,
                    e => e.Timestamp,
                    e => e.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5));
            _documentDatabase = documentDatabaseFactory.Create<ScopedSettings, ScopedSettingsId, SettingsDocument>(configuration);
        }

        public async Task<ScopedSettings[]> GetAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SettingsDatabase.Get"))
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ScopedSettings[]> UpdateAsync(
            ScopedSettings[] creates,
            ScopedSettings[] updates,
            ScopedSettings[] deletes,
            CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Every change goes in one batch in the order deletes, updates, creates; the batch
                // result is returned to the caller.
                return await _documentDatabase.ExecuteBatchAsync(
                    deletes.Select(DocumentDatabaseBatchCommand.Delete)
                    .Concat(updates.Select(DocumentDatabaseBatchCommand.Update))
                    .Concat(creates.Select(DocumentDatabaseBatchCommand.Create))
                    .ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
