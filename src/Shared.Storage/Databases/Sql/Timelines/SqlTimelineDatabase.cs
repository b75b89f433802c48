using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlTimelineDatabase : ITimelineDatabase, ICacheThingsAsync
    {
        /// <summary>
        /// Connection source for the timeline database, resolved once from the timeline provider's
        /// connection info; every connection and transaction opened here comes from it.
        /// </summary>
        private readonly ISqlDatabase _database;
        /// <summary>
        /// Supplies the server-info SQL and classifies exceptions, which lets a constraint
        /// violation on insert be turned into a DBConcurrencyException when a timeline or change
        /// log already exists.
        /// </summary>
        private readonly ISqlDatabaseProvider _databaseProvider;
        /// <summary>
        /// Builds table names and SQL for the per-change-log tables (change rows, content, entity
        /// source map), all addressed by change log key.
        /// </summary>
        private readonly ISqlTimelineDatabaseProvider _timelineDatabaseProvider;
        /// <summary>
        /// Holds every document type used here; the Configure methods called from the constructor
        /// register how each DTO maps to ids, keys, indexes and timestamps.
        /// </summary>
        private readonly SqlDocumentDatabase _documentDatabase;
        /// <summary>
        /// Shared cache of change log metadata plus per-change-log content and change caches. This
        /// class writes to it only from plain connections or after a transaction has committed, so
        /// uncommitted rows never reach it.
        /// </summary>
        private readonly ChangeLogCache _changeLogCache;
        /// <summary>
        /// Named sequences that hand out content ids, one sequence per change log as named by
        /// ContentIdSequenceName.
        /// </summary>
        private readonly ISqlSequence _sequence;
        /// <summary>
        /// Timeline cache keyed by TimelineKey and versioned by Timestamp; it reloads entries
        /// through GetTimelineTimestampsFromDbAsync and GetTimelinesFromDbAsync.
        /// </summary>
        private readonly EntityCache<Timeline, string> _timelineCache;
        /// <summary>
        /// Number of changes per content block given to newly created change logs; existing change
        /// logs keep the size stored with them, so changing the setting never re-blocks existing
        /// data.
        /// </summary>
        private readonly int _defaultContentSize;
        /// <summary>
        /// Keyed async lock that serializes saves and deletes of the same timeline key within this
        /// instance; different timelines proceed in parallel.
        /// </summary>
        private readonly AsyncLockWithKey _timelineLock;
        /// <summary>
        /// Tables found without a matching change log, each with a stopwatch started when the table
        /// was first seen that way; CollectGarbageAsync locks on this dictionary while reading and
        /// changing it.
        /// </summary>
        private readonly Dictionary<string, Stopwatch> _garbageTablesWithAge = new Dictionary<string, Stopwatch>();

        /// <summary>
        /// Resolves the database, builds both caches and registers every document type before any
        /// method can read or write a document.
        /// </summary>
        public SqlTimelineDatabase(
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider,
            SqlDocumentDatabase documentDatabase,
            ChangeLogCache changeLogCache,
            ISqlSequence sequence)
        {
            _database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionInfo);
            _databaseProvider = databaseProvider;
            _timelineDatabaseProvider = timelineDatabaseProvider;
            _documentDatabase = documentDatabase;
            _changeLogCache = changeLogCache;
            _sequence = sequence;
            // The cache gets a key selector, a version selector, a timestamp loader used to detect
            // stale entries, a full loader for timelines, and a five-minute TimeSpan.
            _timelineCache = new EntityCache<Timeline, string>(
                t => t.TimelineKey,
                t => t.Timestamp,
                GetTimelineTimestampsFromDbAsync,
                GetTimelinesFromDbAsync,
                TimeSpan.FromMinutes(5));
            // Clamped to at least one, so a missing, zero or negative setting (0 or -5) gives a
            // block size of 1 rather than a zero size that would break block index arithmetic.
            _defaultContentSize = Math.Max(1, appSettingsSnapshot.Get<int>("timeline.database.changeLogContentSize"));
            _timelineLock = new AsyncLockWithKey(false);
            ConfigureTimelineDatabase();
            ConfigureChangeLogDatabase();
            ConfigureTimelineSubscriptionDatabase();
            ConfigureDeviceUpdateStateDatabase();
            ConfigureTimelineLastUpdateDatabase();
            ConfigureTimelineHistoryDatabase();
            ConfigureTimelinePropertyDatabase();
        }

        /// <summary>
        /// Runs the provider's server-info SQL on a fresh connection; the `as string` cast turns
        /// any non-string scalar, including DBNull, into null.
        /// </summary>
        public async Task<string> GetServerInfoAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetServerInfo"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    return await connection.ExecuteScalarAsync(_databaseProvider.GetServerInfoSql(), new DbQueryParameter[0], cancellationToken) as string;
                }
            }
        }

        /// <summary>
        /// Reads one timeline through the cache; with invalidateCache only this key is dropped
        /// first, forcing a reload of that single entry while other cached timelines stay.
        /// </summary>
        public async Task<Timeline> GetTimelineAsync(string timelineKey, bool invalidateCache, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetTimeline"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (invalidateCache)
                {
                    _timelineCache.Invalidate(timelineKey);
                }
                return await _timelineCache.GetSingleAsync(OpenEntityCacheConnection, timelineKey, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Loads all timelines through the cache and filters in memory. SingleOrDefault returns
        /// null when no timeline matches and throws when two share the same single-instance key.
        /// </summary>
        public async Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetTimelineBySingleInstanceKey"))
            {
                // Without this check a null key would match every timeline whose SingleInstanceKey
                // is null.
                if (singleInstanceKey == null)
                {
                    throw new ArgumentNullException(nameof(singleInstanceKey));
                }
                var timelines = await _timelineCache.GetAsync(OpenEntityCacheConnection, null, cancellationToken).ConfigureAwait(false);
                return timelines.SingleOrDefault(t => t.SingleInstanceKey == singleInstanceKey);
            }
        }

        /// <summary>
        /// With invalidateCache the whole cache is cleared, so every timeline is reloaded from the
        /// database.
        /// </summary>
        public async Task<Timeline[]> GetTimelinesAsync(bool invalidateCache, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetTimelines"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (invalidateCache)
                {
                    _timelineCache.Invalidate();
                }
                return await _timelineCache.GetAsync(OpenEntityCacheConnection, null, cancellationToken).ConfigureAwait(false);                
            }

        }

        /// <summary>
        /// Public save entry point: under the timeline's lock it checks that every change set
        /// targets the public or private change log, then delegates to the private overload with a
        /// callback that saves each changed change log together with its own changes.
        /// </summary>
        public async Task<Timeline> SaveTimelineAsync(
            Timeline currentTimeline, 
            Timeline updatedTimeline, 
            IDictionary<string, Change[]> changesToAddByChangeLogKey, 
            EntitySourceMapEntry[] entitySourceCreates, 
            EntitySourceMapEntry[] entitySourceUpdates, 
            TimelineHistoryEntry timelineHistoryEntry,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.SaveTimelineAsync"))
            {
                using (await _timelineLock.LockAsync(updatedTimeline.TimelineKey, cancellationToken).ConfigureAwait(false))
                {
                    // Undo change logs cannot receive changes this way; for example keys {public,
                    // "u1"} make "u1" the invalid key. A null dictionary makes the whole
                    // expression null and skips the check.
                    var invalidChangeLogKey = changesToAddByChangeLogKey?.Keys.FirstOrDefault(k => k != updatedTimeline.PublicChangeLogKey && k != updatedTimeline.PrivateChangeLogKey);
                    if (invalidChangeLogKey != null)
                    {
                        throw new InvalidOperationException($"Change log key '{invalidChangeLogKey}' should equal private or public change log key. Public change log key is '{updatedTimeline.PublicChangeLogKey}'. Private change log key is '{updatedTimeline.PrivateChangeLogKey}.");
                    }
                    // The callback looks up changes by change log key; a change log with no entry
                    // gets null, which the inner SaveChangeLogAsync treats as metadata-only with
                    // nothing to add.
                    return await SaveTimelineAsync(
                        currentTimeline,
                        updatedTimeline,
                        entitySourceCreates,
                        entitySourceUpdates,
                        timelineHistoryEntry,
                        (transaction, changeLog, ct) =>
                            SaveChangeLogAsync(transaction, changeLog, changesToAddByChangeLogKey?.GetValueOrDefault(changeLog.ChangeLogKey), ct),
                        cancellationToken);
                }
            }
        }

        /// <summary>
        /// Creates a new timeline whose change logs are copies of existing ones. Each change log of
        /// the new timeline must map, through sourceChangeLogKeys, to a source change log whose
        /// content size, content-id sequence position, change rows and content rows are copied
        /// inside the save transaction.
        /// </summary>
        public async Task<Timeline> CreateTimelineFromExistingChangeLogsAsync(
            Timeline timeline,
            TimelineHistoryEntry timelineHistoryEntry,
            Dictionary<string, string> sourceChangeLogKeys,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.CopyTimelineAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A non-null timestamp means the timeline was already stored, and this path only
                // creates.
                if (timeline.Timestamp != null)
                {
                    throw new ArgumentException("Timeline already exists.");
                }
                // Only the Changes protocol or no protocol is accepted; the copy callback copies
                // change and content tables but no entity source map.
                if (!timeline.UpdateProtocol.IsAnyOf(null, TimelineUpdateProtocol.Changes))
                {
                    throw new ArgumentException("Timeline update protocol must be 'Changes' or null.");
                }
                // Locks on the new timeline's key; the source change logs are read inside the
                // transaction, not under their own timeline's lock.
                using (await _timelineLock.LockAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false))
                {
                    return await SaveTimelineAsync(
                        null,
                        timeline,
                        null,
                        null,
                        timelineHistoryEntry,
                        async (transaction, changeLog, ct) =>
                        {
                            // Every change log the new timeline needs must have a source; a
                            // missing mapping throws and rolls the whole transaction back.
                            if (!sourceChangeLogKeys.TryGetValue(changeLog.ChangeLogKey, out var sourceChangeLogKey))
                            {
                                throw new InvalidOperationException("Unknonw change log key: '" + changeLog.ChangeLogKey + "'");
                            }
                            // Reads the source through the cache-validated path using the
                            // transaction, so the cache is not updated from inside it.
                            var sourceChangeLog = (await GetChangeLogsAsync(transaction, new []{ sourceChangeLogKey }, ct).ConfigureAwait(false)).SingleOrDefault();
                            if (sourceChangeLog == null)
                            {
                                throw new InvalidOperationException("Source change log not found: '" + sourceChangeLogKey + "'");
                            }
                            // The copy takes the source's content size, so block indexes computed
                            // from the copied change rows line up exactly as they did in the
                            // source.
                            await SaveChangeLogAsync(transaction, 
                                new SqlChangeLog(changeLog, sourceChangeLog.ContentSize), 
                                ct).ConfigureAwait(false);
                            // Moves the new change log's content-id sequence to the source's
                            // current value, so content created later in the copy gets ids after
                            // those copied over. If the source sequence has no value, the new
                            // sequence is left alone.
                            var currentSequenceId = await _sequence.GetCurrentValueAsync(transaction, ContentIdSequenceName(sourceChangeLogKey), cancellationToken).ConfigureAwait(false);
                            if (currentSequenceId != null)
                            {
                                await _sequence.SetCurrentValueAsync(transaction, ContentIdSequenceName(changeLog.ChangeLogKey), currentSequenceId.Value, true, cancellationToken).ConfigureAwait(false);
                            }
                            // Change rows are copied first, then content rows; both target tables
                            // were created before the transaction started and checked empty when
                            // the change log row was created.
                            await transaction.ExecuteNonQueryAsync(
                                _timelineDatabaseProvider.CopyTableDataSql(
                                    _timelineDatabaseProvider.GetChangeLogChangeTableName(sourceChangeLogKey),
                                    _timelineDatabaseProvider.GetChangeLogChangeTableName(changeLog.ChangeLogKey)), 
                                cancellationToken).ConfigureAwait(false);
                            await transaction.ExecuteNonQueryAsync(
                                _timelineDatabaseProvider.CopyTableDataSql(
                                    _timelineDatabaseProvider.GetChangeLogContentTableName(sourceChangeLogKey),
                                    _timelineDatabaseProvider.GetChangeLogContentTableName(changeLog.ChangeLogKey)),
                                cancellationToken).ConfigureAwait(false);
                            // Re-reads the new change log in the transaction so the returned
                            // SqlChangeLog carries the timestamp the database assigned, which the
                            // caller merges into the timeline.
                            return (await GetChangeLogsAsync(transaction, new [] { changeLog.ChangeLogKey }, cancellationToken).ConfigureAwait(false)).Single();
                        },
                        cancellationToken).ConfigureAwait(false);
                }
            }

        }

        /// <summary>
        /// Core save shared by both public paths. It checks timestamps, creates missing tables
        /// outside the transaction, then in one transaction writes the timeline document, last
        /// update, device state, properties, optional history entry, changed change logs and entity
        /// source map, re-reads the timeline, commits, and only then updates the caches.
        /// </summary>
        private async Task<Timeline> SaveTimelineAsync(
            Timeline currentTimeline, 
            Timeline updatedTimeline,
            EntitySourceMapEntry[] entitySourceCreates,
            EntitySourceMapEntry[] entitySourceUpdates,
            TimelineHistoryEntry timelineHistoryEntry,
            Func<IDatabaseTransaction, ChangeLog, CancellationToken, Task<SqlChangeLog>> saveChangeLogAsync,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.SaveTimelineAsync"))
            {
                // The updated timeline must carry the same timestamp as the current one it was
                // derived from; both are null when the timeline is new.
                if (!Equals(currentTimeline?.Timestamp, updatedTimeline.Timestamp))
                {
                    throw new ArgumentException(string.Format("Timeline timestamps do not match: '{0}', '{1}", currentTimeline?.Timestamp, updatedTimeline.Timestamp));
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Optimistic concurrency check against the cache. If the caller's timestamp is A
                // but the cache holds B, or the cache has the timeline while the caller passes
                // null, nothing is written and DBConcurrencyException is thrown.
                var timelineInCache = await _timelineCache.GetSingleAsync(
                    OpenEntityCacheConnection, 
                    updatedTimeline.TimelineKey, 
                    cancellationToken).ConfigureAwait(false);
                if (!Equals(timelineInCache?.Timestamp, currentTimeline?.Timestamp))
                {
                    throw new DBConcurrencyException(
                        $"Timeline not saved. Timeline timestamp should be '{currentTimeline?.Timestamp}', but was '{timelineInCache?.Timestamp}' in cache. "
                        + $"Timeline key is '{updatedTimeline.TimelineKey}'.");
                }

                // Change logs with a null timestamp are new. Their tables are created on a
                // separate connection before the transaction, so they remain if the transaction
                // rolls back; CollectGarbageAsync drops tables left without a change log row.
                var changeLogKeysToEnsureCreated = EnumerateTimelineChangeLogs(updatedTimeline).Where(cl => cl.Timestamp == null).Select(cl => cl.ChangeLogKey).ToArray();
                await EnsureChangeLogTablesCreatedAsync(changeLogKeysToEnsureCreated, cancellationToken).ConfigureAwait(false);
                // A new Activities timeline also needs an entity source map table, named after its
                // public change log.
                if (updatedTimeline.UpdateProtocol == TimelineUpdateProtocol.Activities && updatedTimeline.Timestamp == null)
                {
                    await CreateEntitySourceMapTableAsync(updatedTimeline.PublicChangeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);
                }

                using (Profiler.Task("Transaction"))
                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Change logs are matched by key and compared with Equals; only new or
                    // modified ones are saved. If only the private change log differs from the
                    // current timeline, only it reaches the callback.
                    var databaseChangeLogs = EnumerateTimelineChangeLogs(currentTimeline).ToDictionary(cl => cl.ChangeLogKey);
                    var updatedChangeLogsByKey = EnumerateTimelineChangeLogs(updatedTimeline).ToDictionary(cl => cl.ChangeLogKey);
                    var changeLogsToUpdate = updatedChangeLogsByKey.Values.Where(cl => !Equals(cl, databaseChangeLogs.GetValueOrDefault(cl.ChangeLogKey))).ToArray();
                    // Each change log to save is folded back into the timeline with
                    // UpdateChangeLog before the timeline document is written.
                    updatedTimeline = changeLogsToUpdate.Aggregate(updatedTimeline, (current, changeLog) => current.UpdateChangeLog(changeLog));

                    // Update timeline
                    RandomSequence newTimestamp;
                    try
                    {
                        // A concurrency failure from the document write means the cached entry is
                        // stale, so it is dropped before rethrowing and the next read reloads it.
                        newTimestamp = await SaveTimelineAsync(transaction, updatedTimeline, cancellationToken).ConfigureAwait(false);
                    }
                    catch (DBConcurrencyException)
                    {
                        _timelineCache.Invalidate(updatedTimeline.TimelineKey);
                        throw;
                    }
                    // Last update, device update state and properties are separate documents keyed
                    // by timeline key and written in the same transaction as the timeline.
                    await UpdateLastUpdateAsync(transaction, updatedTimeline.TimelineKey, currentTimeline?.LastUpdate, updatedTimeline.LastUpdate, cancellationToken).ConfigureAwait(false);
                    await UpdateDeviceUpdateStateAsync(transaction, updatedTimeline.TimelineKey, currentTimeline?.DeviceUpdateState, updatedTimeline.DeviceUpdateState, cancellationToken).ConfigureAwait(false);
                    await UpdateTimelinePropertiesAsync(transaction, currentTimeline, updatedTimeline, cancellationToken).ConfigureAwait(false);

                    using (Profiler.Task("CreateTimelineHistoryEntry"))
                    {
                        // The history entry is optional; when given, it commits or rolls back
                        // together with the timeline.
                        if (timelineHistoryEntry != null)
                        {
                            await _documentDatabase.CreateAsync(transaction, TimelineHistoryEntryDto.CreateFrom(timelineHistoryEntry), cancellationToken);
                        }
                    }


                    // Stamps the timeline with the timestamp produced by the document write before
                    // the saved change logs are merged in.
                    updatedTimeline = updatedTimeline.SetTimestamp(newTimestamp);

                    // Update change logs
                    var updatedChangeLogs = new List<SqlChangeLog>();
                    foreach (var changeLogToUpdate in changeLogsToUpdate)
                    {
                        // Each callback returns the change log as stored, with its new timestamp;
                        // it is merged into the timeline and kept for the cache update after
                        // commit.
                        var updatedChangeLog = await saveChangeLogAsync(transaction, changeLogToUpdate, cancellationToken).ConfigureAwait(false);
                        updatedTimeline = updatedTimeline.UpdateChangeLog(updatedChangeLog.ChangeLog);
                        updatedChangeLogs.Add(updatedChangeLog);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Update entity source map
                    if (updatedTimeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
                    {
                        // Entity source map rows are created and updated in the same transaction,
                        // so a failed update rolls back the timeline too.
                        await UpdateEntitySourceMapAsync(transaction, 
                            updatedTimeline.PublicChangeLog.ChangeLogKey, 
                            entitySourceCreates, 
                            entitySourceUpdates, 
                            cancellationToken);
                    }

                    // Re-reads the timeline inside the transaction so the returned and cached
                    // value reflects everything just written. GetTimelinesFromDbAsync skips
                    // timelines without a last update document, so Single throws if the saved
                    // timeline has no LastUpdate.
                    var timelines = await GetTimelinesFromDbAsync(transaction, DocumentQuery.All.WithIds(new[] { updatedTimeline.TimelineKey }), cancellationToken).ConfigureAwait(false);
                    updatedTimeline = timelines.Single();

                    try
                    {
                        // A failed commit leaves the cache unsure of the stored state, so the
                        // entry is invalidated before rethrowing.
                        transaction.Commit();
                    }
                    catch
                    {
                        _timelineCache.Invalidate(updatedTimeline.TimelineKey);
                        throw;
                    }
                    // Caches change only after a successful commit, so a rollback never leaves
                    // uncommitted timelines or change logs cached.
                    _timelineCache.Update(updatedTimeline);
                    updatedChangeLogs.Each(cl => _changeLogCache.UpdateChangeLog(cl));
                }
                return updatedTimeline;
            }

        }

        /// <summary>
        /// Diffs properties by name between the current and updated timeline: names that
        /// disappeared are deleted, names kept with a different value, updated time or public flag
        /// are updated, and new names are created. With no current timeline every property is
        /// created.
        /// </summary>
        private async Task UpdateTimelinePropertiesAsync(
            IDatabaseTransaction transaction,
            Timeline currentTimeline,
            Timeline updatedTimeline,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.UpdateTimelineProperties"))
            {
                if (currentTimeline != null)
                {
                    // Delete
                    var propertiesToDelete = currentTimeline.Properties.Values.Where(p => !updatedTimeline.Properties.ContainsKey(p.Name)).ToArray();
                    if (propertiesToDelete.Any())
                    {
                        // Property document ids are built from the timeline key and the property
                        // name, matching the computed id registered in
                        // ConfigureTimelinePropertyDatabase.
                        var query = DocumentQuery.All
                            .WithIds(propertiesToDelete.Select(p => TimelinePropertyDto.FormatId(updatedTimeline.TimelineKey, p.Name)).ToArray());
                        await _documentDatabase.DeleteAsync<TimelinePropertyDto>(transaction, query, cancellationToken).ConfigureAwait(false);
                    }

                    // Update
                    var propertiesToUpdate = updatedTimeline.Properties.Values
                        .Select(p => new
                        {
                            CurrentProperty = currentTimeline.Properties.GetValueOrDefault(p.Name),
                            UpdatedProperty = p
                        })
                        .Where(x => x.CurrentProperty != null && (
                            x.CurrentProperty.Name != x.UpdatedProperty.Name
                            || x.CurrentProperty.Value != x.UpdatedProperty.Value
                            || x.CurrentProperty.UpdatedUtcTime != x.UpdatedProperty.UpdatedUtcTime
                            || x.CurrentProperty.IsPublic != x.UpdatedProperty.IsPublic
                        ))
                        .Select(x => x.UpdatedProperty)
                        .ToArray();
                    // Properties are updated one document at a time inside the caller's
                    // transaction.
                    if (propertiesToUpdate.Any())
                    {
                        foreach (var property in propertiesToUpdate)
                        {
                            await _documentDatabase
                                .UpdateAsync(transaction, TimelinePropertyDto.CreateFrom(updatedTimeline.TimelineKey, property), cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }
                }

                // Create
                var propertiesToCreate = updatedTimeline.Properties.Values
                    .Where(p => currentTimeline?.Properties.ContainsKey(p.Name) != true).ToArray();
                // The selection above keeps a property when the current timeline is null (null !=
                // true) or lacks its name.
                if (propertiesToCreate.Any())
                {
                    foreach (var property in propertiesToCreate)
                    {
                        await _documentDatabase
                            .CreateAsync(transaction, TimelinePropertyDto.CreateFrom(updatedTimeline.TimelineKey, property), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the last update into its own document: created when it appears, deleted when it
        /// becomes null, updated when Equals reports a difference, and left alone when both are
        /// null or equal.
        /// </summary>
        private async Task UpdateLastUpdateAsync(
            IDatabaseTransaction transaction, 
            string timelineKey,
            TimelineLastUpdate oldUpdate,
            TimelineLastUpdate newUpdate,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UpdateLastUpdateAsync"))
            {
                if (oldUpdate == null && newUpdate != null)
                {
                    await _documentDatabase.CreateAsync(transaction, TimelineLastUpdateDto.CreateFrom(timelineKey, newUpdate), cancellationToken).ConfigureAwait(false);
                }
                else if (oldUpdate != null && newUpdate == null)
                {
                    await _documentDatabase.DeleteAsync<TimelineLastUpdateDto>(transaction, DocumentQuery.All.WithIds(new[] { timelineKey }), cancellationToken).ConfigureAwait(false);
                }
                else if (!Equals(oldUpdate, newUpdate))
                {
                    await _documentDatabase.UpdateAsync(transaction, TimelineLastUpdateDto.CreateFrom(timelineKey, newUpdate), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Same create, delete or update rule as UpdateLastUpdateAsync, applied to the device
        /// update state document.
        /// </summary>
        private async Task UpdateDeviceUpdateStateAsync(
            IDatabaseTransaction transaction, 
            string timelineKey,
            DeviceUpdateState oldUpdateState,
            DeviceUpdateState newUpdateState,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UpdateDeviceUpdateStateAsync"))
            {
                if (oldUpdateState == null && newUpdateState != null)
                {
                    await _documentDatabase.CreateAsync(transaction, DeviceUpdateStateDto.CreateFrom(timelineKey, newUpdateState), cancellationToken).ConfigureAwait(false);
                }
                else if (oldUpdateState != null && newUpdateState == null)
                {
                    await _documentDatabase.DeleteAsync<DeviceUpdateStateDto>(transaction, DocumentQuery.All.WithIds(new[] { timelineKey }), cancellationToken).ConfigureAwait(false);
                }
                else if (!Equals(oldUpdateState, newUpdateState))
                {
                    await _documentDatabase.UpdateAsync(transaction, DeviceUpdateStateDto.CreateFrom(timelineKey, newUpdateState), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Deletes a timeline under its lock: checks the caller's timestamp against the cache,
        /// deletes the timeline document only if the database timestamp still matches, removes its
        /// history-linked, property, last update, change log and device state data, commits, then
        /// clears caches and drops the change log tables.
        /// </summary>
        public async Task DeleteTimelineAsync(string timelineKey, RandomSequence timestamp, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.DeleteTimeline"))
            {
                using (await _timelineLock.LockAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                {
                    ChangeLog[] changeLogsToDelete;
                    using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // Checks against the cache first, so a missing or stale cached entry fails
                        // before any delete statement runs.
                        var timeline = await _timelineCache.GetSingleAsync(OpenEntityCacheConnection, timelineKey, cancellationToken).ConfigureAwait(false);
                        if (timeline == null)
                        {
                            throw new DBConcurrencyException("Timeline not deleted. Timeline not found in cache.");
                        }
                        if (!timeline.Timestamp.Equals(timestamp))
                        {
                            throw new DBConcurrencyException($"Timeline not deleted. Timeline timestamp should be '{timestamp}', but was '{timeline.Timestamp}' in cache. Timeline key is '{timeline.TimelineKey}'.");
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        // The delete is conditioned on the timestamp, so a count of zero means the
                        // row changed or vanished since the cache loaded it; the cached entry is
                        // then invalidated.
                        var count = await _documentDatabase
                            .DeleteAsync<TimelineDto>(transaction, DocumentQuery.All.WithIds(new[] { timelineKey }).WithTimestamp(timestamp.Format()), cancellationToken)
                            .ConfigureAwait(false);
                        if (count == 0)
                        {
                            _timelineCache.Invalidate(timeline.TimelineKey);
                            throw new DBConcurrencyException("Timeline not deleted. Timeline was not found in database.");
                        }

                        // The history entry is written in the delete transaction, so it exists
                        // only if the delete commits.
                        if (timelineHistoryEntry != null)
                        {
                            await _documentDatabase.CreateAsync(transaction, TimelineHistoryEntryDto.CreateFrom(timelineHistoryEntry), cancellationToken);
                        }

                        // Properties are removed by index, which ConfigureTimelinePropertyDatabase
                        // sets to the timeline key.
                        await _documentDatabase.DeleteAsync<TimelinePropertyDto>(transaction, DocumentQuery.All.WithIndex(timelineKey), cancellationToken).ConfigureAwait(false);
                        await _documentDatabase.DeleteAsync<TimelineLastUpdateDto>(transaction, DocumentQuery.All.WithIds(new[] { timelineKey }), cancellationToken).ConfigureAwait(false);
                        changeLogsToDelete = EnumerateTimelineChangeLogs(timeline).ToArray();
                        foreach (var changeLog in changeLogsToDelete)
                        {
                            // Each change log row delete is timestamp-checked and also removes the
                            // change log's content-id sequence.
                            await DeleteChangeLogRowAsync(transaction, changeLog.ChangeLogKey, changeLog.Timestamp, cancellationToken).ConfigureAwait(false);
                        }

                        if (timeline.DeviceUpdateState != null)
                        {
                            // Passing null as the new state selects the delete branch of
                            // UpdateDeviceUpdateStateAsync.
                            await UpdateDeviceUpdateStateAsync(transaction, timelineKey, timeline.DeviceUpdateState, null, cancellationToken).ConfigureAwait(false);
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        try
                        {
                            transaction.Commit();
                        }
                        catch
                        {
                            _timelineCache.Invalidate(timeline.TimelineKey);
                            throw;
                        }

                        // The timeline leaves the cache only after the commit succeeds.
                        _timelineCache.Delete(timeline);

                    }
                    // Cache removal and table drops happen after the transaction. Drops run on
                    // their own connection, so if one fails the documents are already gone and the
                    // remaining tables are left for CollectGarbageAsync.
                    changeLogsToDelete.Each(cl => _changeLogCache.RemoveChangeLog(cl.ChangeLogKey));
                    await DeleteChangeLogTablesAsync(changeLogsToDelete.SelectMany(cl => EnumerateChangeLogTableNames(cl.ChangeLogKey)).ToArray(), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Lists change log keys from document metadata only, without loading or deserializing the
        /// change logs.
        /// </summary>
        public async Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return (await _documentDatabase.GetMetadataAsync<ChangeLogDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .Select(dm => dm.Id)
                    .ToArray();
            }
        }

        /// <summary>
        /// Goes through the cache-validated read on a plain connection, so a database hit refreshes
        /// the change log cache; returns null when the key does not exist.
        /// </summary>
        public async Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var changeLogs = await GetChangeLogsAsync(connection, new [] { changeLogKey }, cancellationToken).ConfigureAwait(false);
                return changeLogs.Select(t => t.ChangeLog).SingleOrDefault();
            }
        }

        /// <summary>
        /// Inclusive range: from 3 to 5 asks for sequences 3, 4 and 5. maxChangeCount caps the
        /// result, and changes read this way are not added to the change cache.
        /// </summary>
        public Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            return GetChangesAsync(changeLogKey, Enumerate(fromSequence, toSequence), maxChangeCount, c => c, false, cancellationToken);
        }

        /// <summary>
        /// Arbitrary sequences are sorted and deduplicated because the enumeration relies on
        /// ascending distinct input; [7, 3, 7] becomes 3, 7. Only this overload caches the changes
        /// it reads.
        /// </summary>
        public Task<Change[]> GetChangesAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken)
        {
            return GetChangesAsync(changeLogKey, sequences.OrderBy(s => s).Distinct(), null, c => c, true, cancellationToken);
        }

        /// <summary>
        /// Resolves entity source ids to the current Change of each entity in the timeline's public
        /// change log: the entity source map is queried in batches to get each source id's change
        /// sequence, those changes are loaded, and each source id is paired with its change.
        /// </summary>
        public async Task<Dictionary<string, Change>> GetChangesAsync(Timeline timeline, byte entityTypeId, IEnumerable<string> entitySourceIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetChangesAsync.EntitySourceIds"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var changeSequences = new Dictionary<string, int>();
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using(Profiler.Task("GetEntitySourceMapChangeIds"))
                    foreach (var batch in entitySourceIds.Batch(SqlSettings.ParameterBatchSize))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Parameters are named EntitySourceId0, EntitySourceId1 and so on so the
                        // provider can list them in the SQL; EntityTypeId is appended to every
                        // batch.
                        var parameters = batch.Select((id, i) => DbQueryParameter.Create($"EntitySourceId{i}", id)).ToArray();
                        var sql = _timelineDatabaseProvider.GetEntitySourceMapChangeIdsSql(timeline.PublicChangeLogKey, parameters.Select(p => p.Name));
                        // Add throws if the map returns the same source id twice across batches.
                        connection.EnumerateValues(sql, parameters.AppendItem(DbQueryParameter.Create("EntityTypeId", entityTypeId)).ToArray())
                            .Each(r => changeSequences.Add(r[0].AsString(), r[1].AsInt32()));
                    }
                }
                var changes = await GetChangesAsync(timeline.PublicChangeLogKey, changeSequences.Select(cs => cs.Value), cancellationToken).ConfigureAwait(false);
                var changeBySequence = changes.ToDictionary(c => c.ChangeId.Sequence);
                // The indexer throws KeyNotFoundException when a mapped sequence produced no
                // change, for example one outside the committed range.
                return changeSequences.ToDictionary(
                    kv => kv.Key,
                    kv => changeBySequence[kv.Value]);
            }
        }

        /// <summary>
        /// Same inclusive range and cap as the Change overload, projected to change ids.
        /// </summary>
        public Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            return GetChangesAsync(changeLogKey, Enumerate(fromSequence, toSequence), maxChangeCount, c => c.ChangeId, false, cancellationToken);
        }

        /// <summary>
        /// Sorted and deduplicated like the Change overload, but changes read here are not cached.
        /// </summary>
        public Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken)
        {
            return GetChangesAsync(changeLogKey, sequences.OrderBy(s => s).Distinct(), null, c => c.ChangeId, false, cancellationToken);
        }

        /// <summary>
        /// Saves one change log in its own transaction, outside any timeline lock. A new change log
        /// gets its tables first; the cache is updated only after commit.
        /// </summary>
        public async Task<ChangeLog> SaveChangeLogAsync(ChangeLog changeLog, Change[] changesToAdd, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (changeLog.Timestamp == null)
            {
                await EnsureChangeLogTablesCreatedAsync(new[] { changeLog.ChangeLogKey }, cancellationToken).ConfigureAwait(false);
            }
            SqlChangeLog createdChangeLog;
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                createdChangeLog = await SaveChangeLogAsync(transaction, changeLog, changesToAdd, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                transaction.Commit();
                _changeLogCache.UpdateChangeLog(createdChangeLog);
            }
            return createdChangeLog.ChangeLog;
        }

        /// <summary>
        /// Timestamp-checked delete of the change log row and its content-id sequence, then cache
        /// removal, then drops of its three tables on a separate connection.
        /// </summary>
        public async Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await DeleteChangeLogRowAsync(transaction, changeLogKey, timestamp, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                transaction.Commit();
            }
            _changeLogCache.RemoveChangeLog(changeLogKey);
            await DeleteChangeLogTablesAsync(EnumerateChangeLogTableNames(changeLogKey).ToArray(), cancellationToken).ConfigureAwait(false);
        }

        public Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken)
        {
            return GetSubscriptionsAsync(DocumentQuery.All, cancellationToken);
        }

        public async Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            // Subscriptions are looked up by a key composed from subscription name and publish
            // key, the same key ConfigureTimelineSubscriptionDatabase computes with GetKey.
            var query = DocumentQuery.All.WithKeys(new [] { TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey) });
            return (await GetSubscriptionsAsync(query, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// Creates a subscription document in its own transaction; a failure in CreateAsync leaves
        /// nothing committed.
        /// </summary>
        public async Task<TimelineSubscription> CreateSubscriptionAsync(
            string subscriptionKey,
            string subscriptionName,
            string timelineKey,
            string timelinePublishKey,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var subscription = new TimelineSubscriptionDto
            {
                SubscriptionKey = subscriptionKey,
                SubscriptionName = subscriptionName,
                TimelineKey = timelineKey,
                TimelinePublishKey = timelinePublishKey
            };
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _documentDatabase.CreateAsync(transaction, subscription, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            return subscription.CreateTimelineSubscription();
        }

        /// <summary>
        /// Optimistic update of a subscription's position: the stored timestamp must equal the
        /// caller's, otherwise, or when the subscription is missing, DBConcurrencyException is
        /// thrown. A null newPosition is stored as null.
        /// </summary>
        public async Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var subscriptions = await _documentDatabase.GetAsync<TimelineSubscriptionDto>(transaction, DocumentQuery.All.WithIds(new[] { subscriptionKey }), cancellationToken).ConfigureAwait(false);
                var subscription = subscriptions.SingleOrDefault();
                if (subscription == null || !Equals(RandomSequence.Parse(subscription.Timestamp), timestamp))
                {
                    throw new DBConcurrencyException();
                }
                subscription.SubscriptionPosition = newPosition?.Format();
                await _documentDatabase.UpdateAsync(transaction, subscription, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                // Returns the Timestamp the DTO holds after the update call, which the caller
                // needs for its next update or delete.
                return RandomSequence.Parse(subscription.Timestamp);
            }
        }

        /// <summary>
        /// Deletes only when the stored timestamp matches; any count other than one aborts the
        /// transaction.
        /// </summary>
        public async Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = await _documentDatabase.DeleteAsync<TimelineSubscriptionDto>(transaction, DocumentQuery.All.WithIds(new[] { subscriptionKey }).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false);
                if (count != 1)
                {
                    throw new DBConcurrencyException();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Keeps the newest maxKeepCount history entries, judged by numeric id. With 120 entries
        /// and maxKeepCount 100, ids are sorted descending, the first 100 kept and the 20 lowest
        /// deleted in batches.
        /// </summary>
        public async Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.DeleteOldTimelineHistoryEntries"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var count = await _documentDatabase
                    .CountAsync<TimelineHistoryEntryDto>(transaction, DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                if (count > maxKeepCount)
                {
                    var idsToDelete = (await _documentDatabase.GetMetadataAsync<TimelineHistoryEntryDto>(transaction, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                            .OrderByDescending(e => Convert.ToInt32(e.Id))
                            .Skip(maxKeepCount)
                            .Select(e => e.Id)
                            .ToArray();
                    foreach (var batchIds in idsToDelete.Batch(SqlSettings.ParameterBatchSize))
                    {
                        await _documentDatabase.DeleteAsync<TimelineHistoryEntryDto>(transaction, DocumentQuery.All.WithIds(batchIds), cancellationToken).ConfigureAwait(false);
                    }
                }
                // Commits even when nothing was deleted, which also happens when count is at or
                // below maxKeepCount.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns all history entries with no ordering applied here.
        /// </summary>
        public async Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _documentDatabase.GetAsync<TimelineHistoryEntryDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .Select(e => e.CreateTimelineHistoryEntry())
                    .ToArray();
            }
        }

        /// <summary>
        /// Maps entity ids to entity source ids via the change log's entity source map, querying in
        /// batches of 100 with the entity type name converted to its type id. An empty array
        /// returns an empty dictionary without querying.
        /// </summary>
        public async Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string changeLogKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var sourceIdByEntityId = new Dictionary<int, string>();
                foreach (var batch in entityIds.Batch(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var parameters = batch.Select((k, i) => DbQueryParameter.Create("EntityId" + i, k)).ToArray();
                    connection.EnumerateValues(
                        _timelineDatabaseProvider.GetEntitySourceMapSourceIdsSql(
                            changeLogKey, parameters.Select(p => p.Name)),
                            parameters.AppendItem(DbQueryParameter.Create("EntityTypeId", EntitySourceIdMapEntityTypes.GetEntityTypeId(entityType))).ToArray())
                        .Each(r => sourceIdByEntityId.Add(r[0].AsInt32(), r[1].AsString()));
                }
                return sourceIdByEntityId;
            }
        }

        /// <summary>
        /// Drops tables that no change log claims once they have stayed unclaimed longer than
        /// maxAge across calls, so a table created just before its change log row commits is not
        /// dropped on first sight.
        /// </summary>
        public async Task CollectGarbageAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            var existingChangeLogKeys = await GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false);
            // Each change log key yields three expected table names; comparison ignores case so
            // names reported by the database in another case still match.
            var expectedTables = existingChangeLogKeys
                .SelectMany(EnumerateChangeLogTableNames)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existingTables = await GetChangeLogTablesAsync(cancellationToken).ConfigureAwait(false);            
            var unknownTables = existingTables
                .Where(k => !expectedTables.Contains(k))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            string[] garbageTablesToDelete;
            lock (_garbageTablesWithAge)
            {
                // Stops tracking tables that are no longer unknown, for example ones whose change
                // log was created or that were dropped since the last call.
                _garbageTablesWithAge.Keys.ToArray()
                    .Where(k => !unknownTables.Contains(k))
                    .Each(k => _garbageTablesWithAge.Remove(k));
                // Newly seen unknown tables get a fresh stopwatch; tables already tracked keep
                // their running clock.
                unknownTables
                    .Where(t => !_garbageTablesWithAge.ContainsKey(t))
                    .Each(k => _garbageTablesWithAge.Add(k, Stopwatch.StartNew()));
                
                // A table is dropped only once its stopwatch, started at first sighting, exceeds
                // maxAge; with maxAge one hour, a table first seen at 10:00 goes at the first call
                // after 11:00.
                garbageTablesToDelete = _garbageTablesWithAge
                    .Where(kv => kv.Value.Elapsed > maxAge)
                    .Select(kv => kv.Key).ToArray();
            }
            // Drops run outside the lock; dropped tables stay tracked until the next call sees
            // they are gone.
            await DeleteChangeLogTablesAsync(garbageTablesToDelete, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Drops each table with its own statement on a plain connection, not in a transaction; an
        /// empty list returns without opening a connection.
        /// </summary>
        private async Task DeleteChangeLogTablesAsync(string[] tableNames, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!tableNames.Any())
            {
                return;
            }
            using (var connection = await _database.OpenConnectionAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var tableName in tableNames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await connection.ExecuteNonQueryAsync(
                        _timelineDatabaseProvider.DeleteTableSql(tableName), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Creates the entity source map table for a public change log on its own connection,
        /// before the save transaction starts.
        /// </summary>
        private async Task CreateEntitySourceMapTableAsync(string publicChangeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                await connection.ExecuteScriptAsync(
                    _timelineDatabaseProvider.CreateEntitySourceMapTableSql(publicChangeLogKey), 
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the create scripts for the change and content tables of each key on one plain
        /// connection; the entity source map table is created separately by
        /// CreateEntitySourceMapTableAsync.
        /// </summary>
        private async Task EnsureChangeLogTablesCreatedAsync(string[] changeLogKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.EnsureChangeLogTablesCreatedAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!changeLogKeys.Any())
                {
                    return;
                }
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    foreach (var changeLogKey in changeLogKeys)
                    {
                        await connection.ExecuteScriptAsync(
                            _timelineDatabaseProvider.CreateChangeLogChangeTableSql(changeLogKey), 
                            cancellationToken).ConfigureAwait(false);
                        await connection.ExecuteScriptAsync(
                            _timelineDatabaseProvider.CreateChangeLogContentTableSql(changeLogKey), 
                            cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the change log document only if its timestamp still matches; zero rows means it
        /// changed or vanished and raises DBConcurrencyException. The content-id sequence goes in
        /// the same transaction, while the tables are dropped later by the callers.
        /// </summary>
        private async Task DeleteChangeLogRowAsync(IDatabaseTransaction transaction, string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var query = DocumentQuery.All.WithIds(new[] { changeLogKey }).WithTimestamp(timestamp.Format());
            if (await _documentDatabase.DeleteAsync<ChangeLogDto>(transaction, query, cancellationToken).ConfigureAwait(false) == 0)
            {
                throw new DBConcurrencyException("Change log not updated.");
            }
            await _sequence.DeleteAsync(transaction, ContentIdSequenceName(changeLogKey), cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Saves one change log inside a transaction: reads its previous state, writes the metadata
        /// row, stores new changes into content blocks, then trims stored changes when the
        /// committed range was cleared or its start moved forward. Returns the change log as
        /// re-read from the transaction.
        /// </summary>
        private async Task<SqlChangeLog> SaveChangeLogAsync(
            IDatabaseTransaction transaction, ChangeLog changeLog, Change[] changesToAdd, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.SaveChangeLogAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A new change log has no previous state; an existing one is read through the
                // cache-validated path using the transaction.
                var changeLogBeforeSave = changeLog.Timestamp == null
                    ? null
                    : (await GetChangeLogsAsync(transaction, new[] {changeLog.ChangeLogKey}, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                // Content size is fixed when the change log is created: existing logs keep their
                // stored size, new ones get the configured default.
                var sqlChangeLog = new SqlChangeLog(changeLog, changeLogBeforeSave?.ContentSize ?? _defaultContentSize);
                var contentSequenceCalculator = new ContentSequenceCalculator(sqlChangeLog.ContentSize);
                await SaveChangeLogAsync(transaction, sqlChangeLog, cancellationToken).ConfigureAwait(false);

                var changeLogContentCache = _changeLogCache.GetOrCreateChangeLogContentCache(changeLog.ChangeLogKey);
                // A null or empty change array skips content writing and only the metadata and
                // range trimming apply.
                if (changesToAdd != null && changesToAdd.Any())
                {
                    // The committed range must end at the last added change: if the changes end at
                    // sequence 42, CommitedRange.To must be that change id. Changes are expected
                    // in ascending sequence order.
                    if (changeLog.CommitedRange == null 
                        || !changeLog.CommitedRange.To.Equals(changesToAdd.Last().ChangeId))
                    {
                        throw new InvalidOperationException($"Invalid commited range. To should be '{changesToAdd.Last().ChangeId}', "
                                                            + $"but is '{changeLog.CommitedRange?.To}'.");
                    }
                    // The previous committed range tells AddContentAsync which block held the last
                    // stored change, so a partial trailing block can be completed and merged.
                    var changeRows = 
                        await AddContentAsync(transaction, changeLog.ChangeLogKey, changeLogBeforeSave?.ChangeLog?.CommitedRange, contentSequenceCalculator, changesToAdd, changeLogContentCache, cancellationToken).ConfigureAwait(false);
                    await UpdateChangeRowsAndDeleteUnreferencedContentAsync(transaction, changeLog.ChangeLogKey, changeRows.Item1, changeRows.Item2, changeLogContentCache, cancellationToken).ConfigureAwait(false);
                }

                // Trimming applies only when a previous range existed and differs. If the new
                // range is null every change and content row is deleted; otherwise From and To may
                // only move forward.
                if (changeLogBeforeSave?.ChangeLog?.CommitedRange != null
                    && !changeLogBeforeSave.ChangeLog.CommitedRange.Equals(changeLog.CommitedRange))
                {
                    if (changeLog.CommitedRange == null)
                    {
                        await DeleteAllChangesAsync(transaction, changeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Example: before 5..40, after 3..40 or 5..30 is rejected, since ranges
                        // may not grow backwards or shrink at the end.
                        if (changeLog.CommitedRange.To.Sequence < changeLogBeforeSave.ChangeLog.CommitedRange.To.Sequence 
                            || changeLog.CommitedRange.From.Sequence < changeLogBeforeSave.ChangeLog.CommitedRange.From.Sequence)
                        {
                            throw new InvalidOperationException($"New commited range is invalid: before: {changeLogBeforeSave.ChangeLog.CommitedRange}; after: {changeLog.CommitedRange}");
                        }
                        // Example: before 1..40, after 11..50 calls DeleteChangesToAsync with
                        // toSequence 10, dropping changes 1 to 10.
                        if (changeLog.CommitedRange.From.Sequence > changeLogBeforeSave.ChangeLog.CommitedRange.From.Sequence)
                        {
                            await DeleteChangesToAsync(transaction, changeLog.ChangeLogKey, changeLog.CommitedRange.From.Sequence - 1, contentSequenceCalculator, changeLogContentCache, cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                // Re-reads in the transaction so the result carries the new timestamp; as a
                // transaction read it does not touch the change log cache.
                return (await GetChangeLogsAsync(transaction, new[] {changeLog.ChangeLogKey}, cancellationToken).ConfigureAwait(false)).Single();
            }
        }

        /// <summary>
        /// Replaces change rows: old rows are deleted by LastSequence before new rows are inserted,
        /// because a replacement row can reuse the same LastSequence and EnumerateChanges expects
        /// one row per LastSequence. Content of replaced rows is deleted next, and the content
        /// cache is cleaned only after commit so a rollback leaves it matching the database.
        /// </summary>
        private async Task UpdateChangeRowsAndDeleteUnreferencedContentAsync(
            IDatabaseTransaction transaction,
            string changeLogKey,
            ChangeRow[] changeRowsToCreate,
            ChangeRow[] changeRowsToDelete,
            ChangeLogContentCache changeLogContentCache,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.UpdateChangeRowsAndDeleteUnreferencedContentAsync"))
            {
                await DeleteChangeRowsAsync(transaction, changeLogKey, changeRowsToDelete.Select(c => c.LastSequence), cancellationToken).ConfigureAwait(false);
                await AddChangeRowsAsync(transaction, changeLogKey, changeRowsToCreate, cancellationToken).ConfigureAwait(false);

                await DeleteContentAsync(transaction, changeLogKey, changeRowsToDelete.Select(c => c.ContentId), cancellationToken).ConfigureAwait(false);
                
                transaction.ExecuteAfterSuccessfulCommit(() =>
                {
                    changeRowsToDelete.Each(cr => changeLogContentCache.Remove(cr.ContentId));
                });
            }
        }

        /// <summary>
        /// Deletes change rows by LastSequence in batches of 500 parameters named LastSequence0,
        /// LastSequence1 and so on.
        /// </summary>
        private async Task DeleteChangeRowsAsync(IDatabaseTransaction transaction, string changeLogKey, IEnumerable<int> lastSequences, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var batch in lastSequences.Batch(500))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parameters = batch.Select((k, i) => DbQueryParameter.Create("LastSequence" + i, k)).ToArray();
                await transaction.ExecuteNonQueryAsync(
                    _timelineDatabaseProvider.DeleteChangesSql(changeLogKey, parameters.Select(p => p.Name)), 
                    parameters, 
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Empties the change table and then the content table of one change log, used when the
        /// committed range becomes null.
        /// </summary>
        private async Task DeleteAllChangesAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sql = _timelineDatabaseProvider.DeleteAllChangesSql(changeLogKey);
            await transaction.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            var deleteContentSql = _timelineDatabaseProvider.DeleteAllContentSql(changeLogKey);
            await transaction.ExecuteNonQueryAsync(deleteContentSql, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes all changes up to and including toSequence. Rows whose LastSequence is at or
        /// below it are deleted whole; a row reaching past it has its content rewritten without the
        /// removed changes and is replaced by a new row under the same LastSequence.
        /// </summary>
        private async Task DeleteChangesToAsync(
            IDatabaseTransaction transaction, string changeLogKey, int toSequence, ContentSequenceCalculator contentSequenceCalculator, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Loads rows from the first block through the block holding toSequence, ordered by
            // LastSequence.
            var changeRows = GetChangeRows(transaction, changeLogKey, contentSequenceCalculator, 0, contentSequenceCalculator.GetContentIndexBySequence(toSequence), cancellationToken);
            var changeRowsToCreate = new List<ChangeRow>();
            var changeRowsToDelete = new List<ChangeRow>();

            foreach (var changeRow in changeRows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (changeRow.LastSequence <= toSequence)
                {
                    changeRowsToDelete.Add(changeRow);
                }
                else
                {
                    // Example: a row with LastSequence 15 holding changes 11 to 15 and toSequence
                    // 12 keeps 13, 14 and 15 in new content under LastSequence 15. SkipWhile
                    // relies on content stored in ascending sequence order.
                    var changesBeforeClear = GetChanges(transaction, changeLogKey, changeRow.ContentId, changeLogContentCache, cancellationToken).ToArray();
                    var changesToStay = changesBeforeClear.SkipWhile(c => c.ChangeId.Sequence <= toSequence).ToArray();
                    // If nothing was removed from the row (all its changes are after toSequence)
                    // it is left untouched.
                    if (changesBeforeClear.Length != changesToStay.Length)
                    {
                        changeRowsToDelete.Add(changeRow);
                        // If every change was removed, the row is deleted with no replacement.
                        if (changesToStay.Any())
                        {
                            var newContentId = await CreateContentAsync(
                                    transaction, changeLogKey, new[] { changesToStay }, cancellationToken)
                                .ConfigureAwait(false);
                            changeRowsToCreate.Add(new ChangeRow(changeRow.LastSequence, newContentId));
                        }
                    }
                }

                // Rows are ordered by LastSequence, so once a row reaches toSequence no later row
                // can hold sequences at or below it.
                if (changeRow.LastSequence >= toSequence)
                {
                    break;
                }
            }
            await UpdateChangeRowsAndDeleteUnreferencedContentAsync(transaction, changeLogKey, changeRowsToCreate.ToArray(), changeRowsToDelete.ToArray(), changeLogContentCache, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the changes of one content row, from the content cache if present, otherwise
        /// deserialized from the content table; null when no such row exists.
        /// </summary>
        private Change[] GetChanges(IDatabaseQueryable queryable, string changeLogKey, int contentId, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetChanges.ContentId"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var changes = changeLogContentCache.GetChanges(contentId);
                if (changes == null)
                {
                    var sql = _timelineDatabaseProvider.GetContentSql(changeLogKey);
                    changes = queryable.EnumerateValues(sql, DbQueryParameter.Create("ContentId", contentId))
                        .Select(r => ValueSerializer.DeserializeChanges(r[0] as byte[])
                            .Select(c => c.CreateChange())
                            .ToArray()).FirstOrDefault();
                    // Database results are not put into the content cache here; outside a
                    // transaction a row found missing also clears any entry for that content id.
                    var isInTransaction = queryable is IDatabaseTransaction;
                    if (!isInTransaction && changes == null)
                    {
                        changeLogContentCache.Remove(contentId);
                    }
                }
                return changes;
            }
        }

        /// <summary>
        /// Inserts one change row per statement, pairing a LastSequence with its content id.
        /// </summary>
        private async Task AddChangeRowsAsync(IDatabaseTransaction transaction, string changeLogKey, ChangeRow[] changeRows, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var insertSql = _timelineDatabaseProvider.CreateChangeSql(changeLogKey);
            foreach (var changeRow in changeRows)
            {
                await transaction.ExecuteNonQueryAsync(insertSql, new[] { DbQueryParameter.Create("LastSequence", changeRow.LastSequence), DbQueryParameter.Create("ContentId", changeRow.ContentId) }, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns change logs for the given keys: cache entries confirmed by stored timestamps,
        /// plus database reads in batches for the rest. Missing keys are simply absent, and results
        /// are not in input order.
        /// </summary>
        private async Task<SqlChangeLog[]> GetChangeLogsAsync(IDatabaseQueryable queryable, string[] changeLogKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetChangeLogs"))
            {
                var cachedChangeLogs = await GetCachedChangeLogsAsync(queryable, changeLogKeys, cancellationToken).ConfigureAwait(false);
                var dbChangeLogs = new List<SqlChangeLog>();
                foreach (var batch in changeLogKeys.Where(k => !cachedChangeLogs.ContainsKey(k)).Batch(SqlSettings.ParameterBatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    dbChangeLogs.AddRange((await _documentDatabase.GetAsync<ChangeLogDto>(queryable, DocumentQuery.All.WithIds(batch), cancellationToken).ConfigureAwait(false)).Select(cl => cl.CreateChangeLog()));
                }

                // Database results are cached only outside a transaction, so rows that could still
                // roll back never enter the shared cache.
                var isInTransaction = queryable is IDatabaseTransaction;
                if (!isInTransaction)
                {
                    dbChangeLogs.Each(_changeLogCache.UpdateChangeLog);
                }

                return cachedChangeLogs.Values.Concat(dbChangeLogs).ToArray();
            }
        }

        /// <summary>
        /// Validates cached change logs against stored metadata timestamps. Entries whose document
        /// is gone or whose timestamp differs are dropped from the result and, outside a
        /// transaction, from the cache.
        /// </summary>
        private async Task<Dictionary<string, SqlChangeLog>> GetCachedChangeLogsAsync(
            IDatabaseQueryable queryable, string[] changeLogKeys, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cachedChangeLogs = changeLogKeys
                .OrderBy(c => c)
                .Select(_changeLogCache.GetChangeLog)
                .Where(cl => cl != null).ToDictionary(c => c.ChangeLog.ChangeLogKey);
            var validCachedChangeLogKeys = new HashSet<string>();
            // Metadata is fetched in parameter-sized batches; keys with no metadata row never
            // reach validCachedChangeLogKeys and are removed below.
            foreach (var batch in cachedChangeLogs.Keys.Batch(SqlSettings.ParameterBatchSize))
            {
                foreach (var metadata in await _documentDatabase.GetMetadataAsync<ChangeLogDto>(queryable, DocumentQuery.All.WithIds(batch), cancellationToken).ConfigureAwait(false))
                {
                    var changeLogKey = metadata.Id;
                    var metadataTimestamp = RandomSequence.Parse(metadata.Timestamp);
                    var cachedTimestamp = cachedChangeLogs[changeLogKey].ChangeLog.Timestamp;
                    if (!Equals(metadataTimestamp, cachedTimestamp))
                    {
                        // The cache is read again, which picks up an entry replaced in the cache
                        // while the metadata query ran; it is used if its timestamp matches the
                        // stored one.
                        var cachedInsideTransaction = _changeLogCache.GetChangeLog(changeLogKey);
                        if (!Equals(metadataTimestamp, cachedInsideTransaction?.ChangeLog.Timestamp))
                        {
                            continue;
                        }
                        cachedChangeLogs[changeLogKey] = cachedInsideTransaction;
                    }
                    validCachedChangeLogKeys.Add(changeLogKey);
                }
            }
            foreach (var cachedChangeLogKeyToRemove in cachedChangeLogs.Keys.Where(k => !validCachedChangeLogKeys.Contains(k)).ToArray())
            {
                // Inside a transaction the cache is left alone, because the metadata read there
                // may reflect uncommitted writes.
                if (!(queryable is IDatabaseTransaction))
                {
                    _changeLogCache.RemoveChangeLog(cachedChangeLogKeyToRemove);
                }
                cachedChangeLogs.Remove(cachedChangeLogKeyToRemove);
            }
            return cachedChangeLogs;
        }

        /// <summary>
        /// Writes the change log document: a new one is created and a constraint violation, meaning
        /// the key already exists, becomes DBConcurrencyException; an existing one is updated.
        /// </summary>
        private async Task SaveChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SaveChangeLogAsync.Transaction"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (changeLog.ChangeLog.Timestamp == null)
                {
                    try
                    {
                        var entityDto = await _documentDatabase.CreateAsync(transaction, ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false);
                        RandomSequence.Parse(entityDto.Timestamp);
                    }
                    catch (Exception e) when (_databaseProvider.GetExceptionType(e) == SqlDatabaseExceptionType.Constraint)
                    {
                        throw new DBConcurrencyException("Change log already exists.", e);
                    }
                    // A new change log must start with empty tables; rows left behind, for example
                    // by an earlier change log with the same key whose tables were never dropped,
                    // make the save fail.
                    await EnsureChangeLogTablesEmptyAsync(transaction, changeLog.ChangeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _documentDatabase.UpdateAsync(transaction, ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Each check runs an existence query and fails only when the scalar converts to true; a
        /// null scalar counts as no rows.
        /// </summary>
        private async Task EnsureChangeLogTablesEmptyAsync(IDatabaseQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((await queryable.ExecuteScalarAsync(_timelineDatabaseProvider.ChangeRowsExistSql(changeLogKey), cancellationToken).ConfigureAwait(false)).AsNullableBoolean() == true)
            {
                throw new InvalidOperationException("Change rows exist for change log '" + changeLogKey + "'.");
            }
            if ((await queryable.ExecuteScalarAsync(_timelineDatabaseProvider.ContentRowsExistSql(changeLogKey), cancellationToken).ConfigureAwait(false)).AsNullableBoolean() == true)
            {
                throw new InvalidOperationException("Content rows exist for change log '" + changeLogKey + "'.");
            }
        }

        /// <summary>
        /// Stores added changes as content. Changes are grouped by content block; a first group
        /// that completes the block holding the last stored change is merged with that block's
        /// single-change rows; the final group, if it does not complete its block, gets one content
        /// row per change; every other group gets one content row keyed by its block's last
        /// sequence. Returns rows to insert and rows to delete.
        /// </summary>
        private async Task<Tuple<ChangeRow[], ChangeRow[]>> AddContentAsync(
            IDatabaseTransaction transaction,
            string changeLogKey,
            RandomSequenceRange commitedRangeBeforeAdd, 
            ContentSequenceCalculator contentSequenceCalculator, 
            Change[] changes,
            ChangeLogContentCache changeLogContentCache,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("AddContent"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var contentIndexesWithChanges = changes
                    .GroupBy(c => contentSequenceCalculator.GetContentIndexBySequence(c.ChangeId.Sequence))
                    .Select(g => Tuple.Create(g.Key, g.ToArray())).ToList();
                // Null when nothing was committed before, so the merge below never applies to a
                // change log's first save.
                var lastCommitedContentIndexBeforeAdd = commitedRangeBeforeAdd == null
                    ? (int?)null
                    : contentSequenceCalculator.GetContentIndexBySequence(commitedRangeBeforeAdd.To.Sequence);
                var changeRowsToCreate = new List<ChangeRow>();
                var changeRowsToDelete = new List<ChangeRow>();

                // First() needs at least one change, which the caller guarantees by calling only
                // for a non-empty array.
                var firstContentIndex = contentIndexesWithChanges.First().Item1;
                // Merge happens only when the new changes start in the same block as the last
                // stored change and complete it; existing per-change rows of that block are read,
                // placed before the new changes, and queued for deletion.
                if (firstContentIndex == lastCommitedContentIndexBeforeAdd 
                    && contentSequenceCalculator.IsLastSequence(contentIndexesWithChanges.First().Item2.Last().ChangeId.Sequence))
                {
                    // Join change rows for the last content id
                    var changeRows = GetChangeRowsWithChanges(transaction, changeLogKey, contentSequenceCalculator, lastCommitedContentIndexBeforeAdd.Value, lastCommitedContentIndexBeforeAdd.Value, changeLogContentCache, cancellationToken);
                    var changesForLastContentId = changeRows.SelectMany(c => c.Item2).OrderBy(c => c.ChangeId.Sequence).Concat(contentIndexesWithChanges[0].Item2).ToArray();
                    contentIndexesWithChanges[0] = Tuple.Create(contentIndexesWithChanges[0].Item1, changesForLastContentId);
                    changeRowsToDelete.AddRange(changeRows.Select(c => c.Item1));
                }

                foreach (var indexWithChanges in contentIndexesWithChanges)
                {
                    // The final group that does not reach its block's last sequence stays split
                    // into one content row per change so the next save can merge it.
                    if (indexWithChanges.Item1 == contentIndexesWithChanges.Last().Item1 
                        && !contentSequenceCalculator.IsLastSequence(indexWithChanges.Item2.Last().ChangeId.Sequence))
                    {
                        // Last sequence did not fill a content block
                        var contentChanges = indexWithChanges.Item2.Select(c => new[] { c }).ToArray();
                        // One call reserves consecutive content ids: three changes at sequences
                        // 41, 42 and 43 with first id 100 give rows (41, 100), (42, 101) and (43,
                        // 102).
                        var firstContentId = await CreateContentAsync(transaction, changeLogKey, contentChanges, cancellationToken).ConfigureAwait(false);
                        var index = 0;
                        foreach (var change in indexWithChanges.Item2)
                        {
                            var lastSequence = change.ChangeId.Sequence;
                            var contentId = firstContentId + index;
                            changeRowsToCreate.Add(new ChangeRow(lastSequence, contentId));
                            // Copies the index so the post-commit callback uses this iteration's
                            // value rather than the loop variable's final value.
                            var localIndex = index;
                            // Content is cached only after commit, so a rollback leaves no cached
                            // content for ids that were never stored.
                            transaction.ExecuteAfterSuccessfulCommit(() =>
                            {
                                changeLogContentCache.Add(contentId, lastSequence,
                                    contentChanges[localIndex]);
                            });
                            index++;
                        }
                        continue;
                    }
                    var contentChangesForContent = indexWithChanges.Item2;
                    // A complete block's row is keyed by the block's last sequence, so any
                    // sequence in the block finds it through that value.
                    var lastSequenceForContent = contentSequenceCalculator.GetLastContentSequenceFromIndex(indexWithChanges.Item1);
                    var newContentId = await CreateContentAsync(transaction, changeLogKey, new[] { contentChangesForContent }, cancellationToken).ConfigureAwait(false);
                    changeRowsToCreate.Add(new ChangeRow(lastSequenceForContent, newContentId));
                    transaction.ExecuteAfterSuccessfulCommit(() =>
                    {
                        changeLogContentCache.Add(newContentId, lastSequenceForContent, contentChangesForContent);
                    });
                }

                return Tuple.Create(changeRowsToCreate.ToArray(), changeRowsToDelete.ToArray());
            }
        }

        /// <summary>
        /// Converts block indexes to LastSequence bounds: from the sequence after the previous
        /// block's end to the end of the last requested block, so both full-block rows and
        /// single-change rows inside those blocks are found.
        /// </summary>
        private ChangeRow[] GetChangeRows(IDatabaseQueryable queryable, string changeLogKey, ContentSequenceCalculator contentSequenceCalculator, int fromContentSequenceIndex, int toContentSequenceIndex, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetChangeRows"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fromLastSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(fromContentSequenceIndex - 1) + 1;
                var toLastSequence = contentSequenceCalculator.GetLastContentSequenceFromIndex(toContentSequenceIndex);
                return GetChangeRows(queryable, changeLogKey, fromLastSequence, toLastSequence);
            }
        }

        /// <summary>
        /// Returns the change rows whose LastSequence lies between the bounds, sorted by
        /// LastSequence, an order DeleteChangesToAsync and AddContentAsync depend on.
        /// </summary>
        private ChangeRow[] GetChangeRows(IDatabaseQueryable queryable, string changeLogKey, int fromLastSequence, int toLastSequence)
        {
            var sql = _timelineDatabaseProvider.GetChangeRowsSql(changeLogKey);
            return queryable.EnumerateValues(sql, 
                    DbQueryParameter.Create("FromLastSequence", fromLastSequence), 
                    DbQueryParameter.Create("ToLastSequence", toLastSequence))
                .Select(r => new ChangeRow(r[0].AsInt32(), r[1].AsInt32()))
                .OrderBy(c => c.LastSequence).ToArray();
        }

        private Tuple<ChangeRow, Change[]>[] GetChangeRowsWithChanges(IDatabaseQueryable queryable, string changeLogKey, ContentSequenceCalculator contentSequenceCalculator, int fromContentSequenceIndex, int toContentSequenceIndex, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var changeRows = GetChangeRows(queryable, changeLogKey, contentSequenceCalculator, fromContentSequenceIndex, toContentSequenceIndex, cancellationToken);

            // Content cache hits are taken first; the rest are loaded one content row at a time.
            var changesByContentId = changeRows.Select(c => new KeyValuePair<int, Change[]>(c.ContentId, changeLogContentCache.GetChanges(c.ContentId))).Where(kv => kv.Value != null).ToDictionary();
            foreach (var changeRow in changeRows.Where(cr => !changesByContentId.ContainsKey(cr.ContentId)).ToArray())
            {
                var changes = GetChanges(queryable, changeLogKey, changeRow.ContentId, changeLogContentCache, cancellationToken);
                if (changes != null)
                {
                    changesByContentId.Add(changeRow.ContentId, changes);
                }
            }
            
            // Rows whose content could not be found are dropped from the result.
            return changeRows.Select(cr => Tuple.Create(cr, changesByContentId.GetValueOrDefault(cr.ContentId))).Where(t => t.Item2 != null).ToArray();
        }

        /// <summary>
        /// Yields the public change log, the private one and then the undo change logs, skipping
        /// null public or private logs; UndoChangeLogs itself must be non-null.
        /// </summary>
        private IEnumerable<ChangeLog> EnumerateTimelineChangeLogs(Timeline timeline)
        {
            if (timeline == null)
            {
                yield break;
            }
            if (timeline.PublicChangeLog != null)
            {
                yield return timeline.PublicChangeLog;
            }
            if (timeline.PrivateChangeLog != null)
            {
                yield return timeline.PrivateChangeLog;
            }
            foreach (var changeLog in timeline.UndoChangeLogs)
            {
                yield return changeLog;
            }
        }

        /// <summary>
        /// Same order for stored timeline DTOs, used when loading timelines to collect the change
        /// log keys they reference.
        /// </summary>
        private IEnumerable<TimelineChangeLogDto> EnumerateTimelineChangeLogs(TimelineDto timeline)
        {
            if (timeline == null)
            {
                yield break;
            }
            if (timeline.PublicChangeLog != null)
            {
                yield return timeline.PublicChangeLog;
            }
            if (timeline.PrivateChangeLog != null)
            {
                yield return timeline.PrivateChangeLog;
            }
            foreach (var changeLog in timeline.UndoChangeLogs)
            {
                yield return changeLog;
            }
        }

        /// <summary>
        /// Reserves changes.Length consecutive content ids from the change log's sequence and
        /// inserts one serialized content row per inner array, returning the first id; two arrays
        /// and a first value of 57 give ids 57 and 58.
        /// </summary>
        private async Task<int> CreateContentAsync(
            IDatabaseTransaction transaction,
            string changeLogKey,
            Change[][] changes,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateContent"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var contentId = await _sequence.GetNextValueAsync(transaction, ContentIdSequenceName(changeLogKey), changes.Length, false, cancellationToken).ConfigureAwait(false);
                var rows = changes.Select((c, i) => DbRow.Create(contentId + i, ValueSerializer.SerializeChanges(c.Select(ChangeDto.CreateFrom).ToArray()))).ToArray();
                await transaction.InsertRowsAsync(_timelineDatabaseProvider.ContentTable(changeLogKey), rows, cancellationToken).ConfigureAwait(false);
                return contentId;
            }
        }

        /// <summary>
        /// One sequence per change log; key "abc" gives "Timeline/Content/abc/Id". The same name is
        /// used to copy, delete and advance it.
        /// </summary>
        private string ContentIdSequenceName(string changeLogKey)
        {
            return "Timeline/Content/" + changeLogKey + "/Id";
        }

        /// <summary>
        /// Deletes content rows by id in batches of 500 parameters.
        /// </summary>
        private async Task DeleteContentAsync(IDatabaseTransaction transaction, string changeLogKey, IEnumerable<int> contentIds, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var batch in contentIds.Batch(500))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("ContentId" + i, id)).ToArray();
                await transaction.ExecuteNonQueryAsync(
                    _timelineDatabaseProvider.DeleteContentSql(changeLogKey, parameters.Select(p => p.Name)), 
                    parameters, 
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates or updates the timeline document and returns the timestamp the document database
        /// computed for it; a constraint violation on create becomes DBConcurrencyException.
        /// </summary>
        private async Task<RandomSequence> SaveTimelineAsync(IDatabaseTransaction transaction, Timeline updatedTimeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SaveTimelineAsync.Transaction"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (updatedTimeline.Timestamp == null)
                {
                    try
                    {
                        var createdEntity = await _documentDatabase.CreateAsync(transaction, TimelineDto.CreateFrom(updatedTimeline), cancellationToken).ConfigureAwait(false);
                        return RandomSequence.Parse(createdEntity.Timestamp);
                    }
                    catch (Exception e) when (_databaseProvider.GetExceptionType(e) == SqlDatabaseExceptionType.Constraint)
                    {
                        throw new DBConcurrencyException("Timeline already exists.", e);
                    }
                }

                var updatedEntity = await _documentDatabase.UpdateAsync(transaction, TimelineDto.CreateFrom(updatedTimeline), cancellationToken).ConfigureAwait(false);
                return RandomSequence.Parse(updatedEntity.Timestamp);
            }
        }

        /// <summary>
        /// Every change log referenced by a loaded timeline must exist; a missing one, such as one
        /// deleted concurrently, is reported as DBConcurrencyException naming the timeline and
        /// change log.
        /// </summary>
        private static void AssertChangeLogsValid(
            Dictionary<TimelineDto, TimelineChangeLogDto[]> changeLogsByTimeline, 
            Dictionary<string, ChangeLog> changeLogs)
        {
            foreach (var timelineWithChangeLogs in changeLogsByTimeline)
            {
                foreach (var timelineChangeLog in timelineWithChangeLogs.Value)
                {
                    if (changeLogs.GetValueOrDefault(timelineChangeLog.ChangeLogKey) == null)
                    {
                        throw new DBConcurrencyException(
                            "Change log for timeline not found. Timeline: '" + timelineWithChangeLogs.Key.TimelineKey + "', "
                            + $"{timelineWithChangeLogs.Key.OwnerId}, '{timelineWithChangeLogs.Key.Schema.Type.Name}'; "
                            + $"ChangeLog: '{timelineChangeLog.ChangeLogKey}'");
                    }
                }
            }
        }

        /// <summary>
        /// Loads changes for sorted distinct sequences: a missing change log throws, a null
        /// committed range yields an empty array, and sequences outside the range are cut off. With
        /// range 5..9, sequences 1 to 12 become 5 to 9.
        /// </summary>
        private async Task<T[]> GetChangesAsync<T>(string changeLogKey, IEnumerable<int> sortedDistinctSequences, int? take, Func<Change, T> select, bool cacheChanges, CancellationToken cancellationToken)
        {
            using (Profiler.Task("GetChangesAsync.Sequences"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var changeLogs = await GetChangeLogsAsync(connection, new[] { changeLogKey }, cancellationToken).ConfigureAwait(false);
                    var changeLog = changeLogs.SingleOrDefault();
                    if (changeLog == null)
                    {
                        throw new InvalidOperationException("Change log not found: " + changeLogKey);
                    }
                    if (changeLog.ChangeLog.CommitedRange == null)
                    {
                        return new T[0];
                    }
                    // SkipWhile and TakeWhile are correct only because the input is ascending.
                    var sequencesInCommitedRange = sortedDistinctSequences.SkipWhile(s => s < changeLog.ChangeLog.CommitedRange.From.Sequence)
                        .TakeWhile(s => s <= changeLog.ChangeLog.CommitedRange.To.Sequence);
                    var contentSequenceCalculator = new ContentSequenceCalculator(changeLog.ContentSize);

                    var changes = EnumerateChanges(connection, changeLogKey, changeLog.ChangeLog.CommitedRange.To.Sequence, contentSequenceCalculator, sequencesInCommitedRange, cacheChanges, cancellationToken)
                        .Select(select);

                    // Take applies after projection; the enumeration is lazy, so loading stops
                    // once enough changes are produced.
                    if (take != null)
                    {
                        changes = changes.Take(take.Value);
                    }
                    
                    return changes.ToArray();
                }
            }
        }

        /// <summary>
        /// Lazily yields changes for ascending sequences. For each sequence it finds the change row
        /// covering it, then serves the change from the change cache or from the row's content,
        /// loaded once per row; sequences with no row or no matching change are skipped.
        /// </summary>
        private IEnumerable<Change> EnumerateChanges(
            IDatabaseConnection queryable, 
            string changeLogKey, 
            int lastCommitedSequence, 
            ContentSequenceCalculator contentSequenceCalculator, 
            IEnumerable<int> sortedDistinctSequences, 
            bool cacheChanges,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("EnumerateChanges"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var changeLogContentCache = _changeLogCache.GetOrCreateChangeLogContentCache(changeLogKey);
                var changeLogChangeCache = _changeLogCache.GetOrCreateChangeLogChangeCache(changeLogKey);
                int? lastSequence = null;
                ChangeRow changeRow = null;
                Dictionary<int, Change> contentChanges = null;
                foreach (var sequence in sortedDistinctSequences)
                {
                    // Because input is ascending, one row lookup serves every sequence up to that
                    // row's LastSequence; a new lookup happens only when a sequence passes it.
                    if (lastSequence == null || sequence > lastSequence)
                    {
                        lastSequence = contentSequenceCalculator.GetLastContentSequence(sequence, lastCommitedSequence);
                        changeRow = GetChangeRows(queryable, changeLogKey, lastSequence.Value, lastSequence.Value).SingleOrDefault();
                        contentChanges = null;
                    }
                    if (changeRow != null)
                    {
                        var changeInCache = changeLogChangeCache.GetChange(sequence, changeRow.ContentId);
                        if (changeInCache != null)
                        {
                            yield return changeInCache;
                        }
                        else
                        {
                            // Missing content becomes an empty dictionary, so later sequences of
                            // the same row skip without querying again.
                            contentChanges = contentChanges ??
                                             GetChanges(queryable, changeLogKey, changeRow.ContentId, changeLogContentCache,
                                                    cancellationToken)
                                                 ?.ToDictionary(c => c.ChangeId.Sequence) ??
                                             new Dictionary<int, Change>();
                            var change = contentChanges.GetValueOrDefault(sequence);
                            if (change != null)
                            {
                                // Only the Change-returning overload for a sequence list asks for
                                // caching.
                                if (cacheChanges)
                                {
                                    changeLogChangeCache.Add(changeRow.ContentId, new[] {change});
                                }
                                yield return change;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the change-log tables in the database as reported by the provider's SQL, taking
        /// the first column as the table name.
        /// </summary>
        private async Task<string[]> GetChangeLogTablesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return connection.EnumerateValues(
                        _timelineDatabaseProvider.GetChangeLogTablesSql())
                    .Select(r => r[0] as string)
                    .ToArray();
            }
        }

        /// <summary>
        /// Inclusive range; when from is greater than to nothing is yielded.
        /// </summary>
        private static IEnumerable<int> Enumerate(int from, int to)
        {
            for (var current = from; current <= to; current++)
            {
                yield return current;
            }
        }

        /// <summary>
        /// Three table names per change log, including an entity source map name even for change
        /// logs that never had one.
        /// </summary>
        private IEnumerable<string> EnumerateChangeLogTableNames(string changeLogKey)
        {
            yield return _timelineDatabaseProvider.GetChangeLogChangeTableName(changeLogKey);
            yield return _timelineDatabaseProvider.GetChangeLogContentTableName(changeLogKey);
            yield return _timelineDatabaseProvider.GetEntitySourceMapTableName(changeLogKey);
        }

        /// <summary>
        /// Loads subscriptions matching the query on a plain connection.
        /// </summary>
        private async Task<TimelineSubscription[]> GetSubscriptionsAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetSubscriptions"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var subscriptions = await _documentDatabase.GetAsync<TimelineSubscriptionDto>(connection, query, cancellationToken).ConfigureAwait(false);
                    return subscriptions
                        .Select(t => t.CreateTimelineSubscription())
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Maps TimelineDto onto documents: id is the timeline key, key is the single-instance key,
        /// and owner and timestamp live in metadata. The computed timestamp creates a new value on
        /// first write and advances it on every update, which gives the version compared in
        /// optimistic checks.
        /// </summary>
        private void ConfigureTimelineDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineDto>()
                    .SetDocumentType("Timeline")
                    .SetId(t => t.TimelineKey)
                    .DisableSequence()
                    .SetKey(t => t.SingleInstanceKey)
                    .DoNotSerialize(t => t.Timestamp)
                    .SetComputedOwner(t => t.OwnerId.ToString())
                    .DoNotSerialize(t => t.OwnerId)
                    .SetComputedTimestamp(t => t.Timestamp, t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
                    .SetUpdateDocumentMetadata((t, dm) =>
                    {
                        t.TimelineKey = dm.Id;
                        t.SingleInstanceKey = dm.Key;
                        // Owner is stored as text and parsed back with Convert.ToInt32, so it must
                        // be an integer string.
                        t.OwnerId = Convert.ToInt32(dm.Owner);
                        t.Timestamp = dm.Timestamp;
                        return t;
                    }));
        }

        /// <summary>
        /// Same id and timestamp scheme for change logs, plus the updated time kept in metadata.
        /// </summary>
        private void ConfigureChangeLogDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<ChangeLogDto>()
                    .SetDocumentType("ChangeLog")
                    .SetId(t => t.ChangeLogKey)
                    .DisableSequence()
                    .DoNotSerialize(t => t.Timestamp)
                    .SetComputedTimestamp(t => t.Timestamp, t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
                    .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                    .SetUpdateDocumentMetadata((t, dm) =>
                    {
                        t.ChangeLogKey = dm.Id;
                        t.Timestamp = dm.Timestamp;
                        t.UpdatedUtcTime = dm.UpdatedUtcTime;
                        return t;
                    }));
        }

        /// <summary>
        /// The computed key lets subscriptions be found by name and publish key as well as by
        /// subscription key.
        /// </summary>
        private void ConfigureTimelineSubscriptionDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineSubscriptionDto>()
                    .SetDocumentType("TimelineSubscription")
                    .SetId(t => t.SubscriptionKey)
                    .DisableSequence()
                    .SetComputedKey(t => t.GetKey())
                    .DoNotSerialize(t => t.Timestamp)
                    .SetComputedTimestamp(t => t.Timestamp, t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
                    .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                    .SetUpdateDocumentMetadata((t, dm) =>
                    {
                        t.SubscriptionKey = dm.Id;
                        t.UpdatedUtcTime = dm.UpdatedUtcTime;
                        t.Timestamp = dm.Timestamp;
                        return t;
                    }));
        }

        /// <summary>
        /// One device update state document per timeline, keyed by timeline key, so timeline-id
        /// queries also find it.
        /// </summary>
        private void ConfigureDeviceUpdateStateDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<DeviceUpdateStateDto>()
                    .SetDocumentType("DeviceUpdateState")
                    .SetId(t => t.TimelineKey)
                    .DisableSequence());
        }

        /// <summary>
        /// One last update document per timeline, keyed by timeline key; a timeline without it is
        /// not returned by GetTimelinesFromDbAsync.
        /// </summary>
        private void ConfigureTimelineLastUpdateDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineLastUpdateDto>()
                    .SetDocumentType("TimelineLastUpdate")
                    .SetId(t => t.TimelineKey)
                    .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                    .DisableSequence());            
        }

        /// <summary>
        /// History entries are indexed by timeline key and keep their created time as the updated
        /// time.
        /// </summary>
        private void ConfigureTimelineHistoryDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelineHistoryEntryDto>()
                    .SetDocumentType("TimelineHistory")
                    .SetId(t => t.TimelineHistoryEntryId)
                    .SetIndex(t => t.TimelineKey)
                    .SetUpdatedUtcTime(t => t.CreatedUtcTime));
        }

        /// <summary>
        /// Property ids are computed from timeline key and name; the timeline-key index is what
        /// lets DeleteTimelineAsync and loading query all properties of a timeline.
        /// </summary>
        private void ConfigureTimelinePropertyDatabase()
        {
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TimelinePropertyDto>()
                    .SetDocumentType("TimelineProperty")
                    .SetComputedId(p => p.FormatId())
                    .SetIndex(p => p.TimelineKey)
                    .SetUpdatedUtcTime(p => p.UpdatedUtcTime)
                    .SetUpdateDocumentMetadata((p, dm) =>
                    {
                        p.TimelineKey = dm.Index;
                        p.UpdatedUtcTime = dm.UpdatedUtcTime;
                        return p;
                    }));
        }

        /// <summary>
        /// Inserts new entity source map rows in bulk, then updates each changed entry's current
        /// sequence; every update must hit exactly one row by entity type and source id, otherwise
        /// DBConcurrencyException rolls the save back.
        /// </summary>
        private async Task UpdateEntitySourceMapAsync(IDatabaseTransaction transaction,
            string publicChangeLogKey,
            EntitySourceMapEntry[] entitySourceCreates,
            EntitySourceMapEntry[] entitySourceUpdates,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateEntitySourceMapEntry"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (entitySourceCreates != null && entitySourceCreates.Any())
                {
                    await transaction.InsertRowsAsync(_timelineDatabaseProvider.EntitySourceMapTable(publicChangeLogKey), 
                        entitySourceCreates.Select(c => DbRow.Create(c.EntityTypeId, c.EntitySourceId, c.EntityId, c.CurrentChangeSequence)).ToArray(),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            using (Profiler.Task("UpdateEntitySourceMapEntry"))
            {
                foreach (var entitySourceMapUpdate in entitySourceUpdates ?? Enumerable.Empty<EntitySourceMapEntry>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (await transaction.ExecuteNonQueryAsync(
                            _timelineDatabaseProvider.UpdateEntitySourceMapEntrySql(publicChangeLogKey),
                            new[]
                            {
                                DbQueryParameter.Create("EntityTypeId", entitySourceMapUpdate.EntityTypeId), 
                                DbQueryParameter.Create("EntitySourceId", entitySourceMapUpdate.EntitySourceId), 
                                DbQueryParameter.Create("CurrentChangeSequence", entitySourceMapUpdate.CurrentChangeSequence)
                            },
                            cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new DBConcurrencyException("Error update entity source map entry " +
                            $"{entitySourceMapUpdate.EntityTypeId}, {entitySourceMapUpdate.EntitySourceId}.");
                    }
                }
            }
        }

        /// <summary>
        /// Timestamp loader for the timeline cache; null keys mean every timeline.
        /// </summary>
        private async Task<Dictionary<string, RandomSequence>> GetTimelineTimestampsFromDbAsync(IDatabaseConnection connection, string[] timelineKeys, CancellationToken cancellationToken)
        {
            var query = DocumentQuery.All;
            if (timelineKeys != null)
            {
                query = query.WithIds(timelineKeys);
            }
            return (await _documentDatabase.GetTimestampsAsync<TimelineDto>(connection, query, cancellationToken).ConfigureAwait(false))
                .ToDictionary(dt => dt.Id, dt => RandomSequence.Parse(dt.Timestamp));
        }

        /// <summary>
        /// Full loader for the timeline cache; null keys mean every timeline.
        /// </summary>
        private async Task<Timeline[]> GetTimelinesFromDbAsync(IDatabaseConnection connection, string[] timelineKeys, CancellationToken cancellationToken)
        {
            var query = DocumentQuery.All;
            if (timelineKeys != null)
            {
                query = query.WithIds(timelineKeys);
            }
            return await GetTimelinesFromDbAsync(connection, query, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds Timeline objects: timeline documents, then device states and last updates with
        /// the same query since their ids are timeline keys, properties by timeline-key index, and
        /// change logs through the cache-validated path. Timelines without a last update document
        /// are left out.
        /// </summary>
        private async Task<Timeline[]> GetTimelinesFromDbAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetTimelinesFromDb"))
            {
                if (query.Ids?.Any() == true)
                {
                    Profiler.Info("TimelineKey", string.Join(",", query.Ids));
                }

                if (query.Keys?.Any() == true)
                {
                    Profiler.Info("TimelineSingleInstanceKey", string.Join(",", query.Keys));
                }

                var timelines = await _documentDatabase.GetAsync<TimelineDto>(queryable, query, cancellationToken).ConfigureAwait(false);

                var deviceUpdateStates = await _documentDatabase.GetAsync<DeviceUpdateStateDto>(queryable, query, cancellationToken).ConfigureAwait(false);
                var deviceUpdateStateByTimelineKey = deviceUpdateStates.ToDictionary(s => s.TimelineKey);
                var timelineLastUpdates = await _documentDatabase.GetAsync<TimelineLastUpdateDto>(queryable, query, cancellationToken).ConfigureAwait(false);
                var timelineLastUpdateByTimelineKey = timelineLastUpdates.ToDictionary(s => s.TimelineKey);

                var timelineProperties =
                    await _documentDatabase
                        .GetAsync<TimelinePropertyDto>(queryable,
                            DocumentQuery.All.WithIndexes(timelines.Select(t => t.TimelineKey).ToArray()),
                            cancellationToken).ConfigureAwait(false);
                var timelinePropertiesByTimelineKey = timelineProperties
                                                          .GroupBy(p => p.TimelineKey)
                                                          .ToDictionary(g => g.Key, g => g.ToArray());

                var changeLogsByTimeline = timelines.ToDictionary(t => t, t => EnumerateTimelineChangeLogs(t).ToArray());
                string[] changeLogKeys = changeLogsByTimeline.SelectMany(kv => kv.Value).Select(cl => cl.ChangeLogKey).ToArray();
                // Inside a transaction this reads without touching the change log cache; on a
                // plain connection it refreshes it.
                SqlChangeLog[] changeLogList = await GetChangeLogsAsync(queryable, changeLogKeys, cancellationToken).ConfigureAwait(false);
                var changeLogs = changeLogList.Select(c => c.ChangeLog).ToDictionary(cl => cl.ChangeLogKey);
                // Throws if any referenced change log is missing, before timelines are built.
                AssertChangeLogsValid(changeLogsByTimeline, changeLogs);

                return changeLogsByTimeline.Keys
                    .Where(t => timelineLastUpdateByTimelineKey.ContainsKey(t.TimelineKey))
                    .Select(t => t.CreateTimeline(
                        deviceUpdateStateByTimelineKey.GetValueOrDefault(t.TimelineKey),
                        timelineLastUpdateByTimelineKey[t.TimelineKey],
                        changeLogs,
                        timelinePropertiesByTimelineKey.GetValueOrDefault(t.TimelineKey))).ToArray();
            }
        }

        /// <summary>
        /// Passes cache enabling through to the timeline cache only; the change log cache is not
        /// affected here.
        /// </summary>
        public Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken)
        {
            return _timelineCache.EnableCacheAsync(enabled, cancellationToken);
        }

        /// <summary>
        /// Connection factory given to the timeline cache; each cache load opens its own
        /// connection.
        /// </summary>
        private async Task<EntityCacheDatabaseConnection> OpenEntityCacheConnection(CancellationToken cancellationToken)
        {
            return new EntityCacheDatabaseConnection(await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false), true);
        }
    }
}
