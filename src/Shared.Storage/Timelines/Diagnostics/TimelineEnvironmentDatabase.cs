/*
 * Stores one timeline environment per environment id in a cached document database and announces
 * every create, update or delete as a TimelineEnvironmentSaved notification. Writes for the same
 * environment id are serialized by a keyed async lock: each write method reads the stored entity
 * under the lock, decides whether anything changed, then creates or updates it. Only after the
 * lock is released is the before/after pair pushed to subscribers of Observe. The document
 * configuration keeps the environment id and timestamp out of the stored body and restores both
 * from document metadata on load, while reads go straight to the cache-backed database without
 * locking.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Helpers;
using System.Reactive.Subjects;
using System.Collections.Generic;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentDatabase
    {
        /// <summary>
        /// Entries may be served from cache for up to five minutes, and the entity id and document
        /// id are the same string, the environment id.
        /// </summary>
        private readonly DocumentDatabaseWithCaching<TimelineEnvironment, string, TimelineEnvironmentDocument> _documentDatabase;
        /// <summary>
        /// Subscribers receive only notifications raised after they subscribe; nothing is replayed
        /// to late subscribers.
        /// </summary>
        private readonly Subject<TimelineEnvironmentSaved> _savedSubject = new Subject<TimelineEnvironmentSaved>();
        /// <summary>
        /// Keyed by environment id, so writers on the same id wait for each other while writers on
        /// different ids run independently.
        /// </summary>
        private readonly AsyncLockWithKey _writeLock = new AsyncLockWithKey(false);

        public TimelineEnvironmentDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
        {
            // The next timestamp is derived from the previous stored one by parsing it, advancing
            // it with Next and formatting it again. The id and timestamp are both excluded from
            // serialization and come back through SetUpdateDocumentMetadata.
            var configuration = DocumentConfiguration.Create<TimelineEnvironmentDocument>()
                .SetDocumentType("TimelineEnvironment")
                .SetComputedId(te => te.Environment.EnvironmentId)
                .DisableSequence()
                .SetUpdatedUtcTime(te => te.UpdatedUtcTime, false)
                .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .DoNotSerialize(te => te.Environment.EnvironmentId)
                .SetUpdateDocumentMetadata((te, dm) =>
                {
                    // These values restore the fields excluded from serialization; if
                    // EnvironmentId were left null, the TimelineEnvironment constructor reached
                    // through CreateTimelineEnvironment would throw.
                    te.UpdatedUtcTime = dm.UpdatedUtcTime;
                    te.Timestamp = dm.Timestamp;
                    te.Environment.EnvironmentId = dm.Id;
                    return te;
                });

            _documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create
            (
                documentConfiguration: configuration,
                createEntity: d => d.CreateTimelineEnvironment(),
                createEntityId: did => did,
                createDocument: TimelineEnvironmentDocument.CreateFrom,
                createDocumentId: eid => eid,
                getEntityId: e => e.Environment.EnvironmentId,
                getEntityTimestamp: e => e.Timestamp,
                getEntityUpdatedUtcTime: e => e.UpdatedUtcTime,
                maxCacheAge: TimeSpan.FromMinutes(5)
            ));
        }

        /// <summary>
        /// Observe changes in timeline environment.
        /// </summary>
        /// <returns>Observable system environment changes.</returns>
        public IObservable<TimelineEnvironmentSaved> Observe()
        {
            return _savedSubject;
        }

        /// <summary>
        /// Create or update system environment. Update is processed if at least one value is different, otherwise
        /// existing timeline environment instance is returned.
        /// </summary>
        /// <param name="environment">The environment.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="forceUpdate">Force update that environment timestamp is updated even if values are not changed.</param>
        /// <returns>Created or updated timeline environment.</returns>
        public async Task<TimelineEnvironment> CreateOrUpdateSystemEnvironmentAsync(SystemEnvironment environment, CancellationToken cancellationToken, bool forceUpdate = false)
        {
            using (Profiler.Task("TimelineEnvironmentDatabase.CreateOrUpdateSystemEnvironment"))
            {
                // A null environment or a null id is not an error: the call returns null, and
                // nothing is saved or published.
                if (environment?.EnvironmentId == null)
                {
                    return null;
                }

                // The id format is checked before the lock is taken, so an invalid id throws
                // ArgumentException without touching storage.
                if (!KeyValidator.IsValid(environment.EnvironmentId))
                {
                    throw new ArgumentException("Invalid environmentId format.");
                }

                TimelineEnvironment timelineEnvironmentAfterSave;
                TimelineEnvironment timelineEnvironmentBefore;
                // Read, compare and write all happen inside the lock, so two concurrent calls for
                // the same id cannot both see the old state and both write.
                using (await _writeLock.LockAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false))
                {
                    timelineEnvironmentBefore = await _documentDatabase.GetSingleAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);

                    // Without forceUpdate, an unchanged environment returns the stored instance
                    // with no write and no notification. When nothing is stored,
                    // EnvironmentsEqual(null, environment) is false because environment is
                    // non-null, so creation goes ahead.
                    if (!forceUpdate)
                    {
                        if (EnvironmentsEqual(timelineEnvironmentBefore?.Environment, environment))
                        {
                            return timelineEnvironmentBefore;
                        }
                    }

                    // For a new record the display name comes from the "deviceName" value, falling
                    // back to "deviceSystemName". The MinValue time and null timestamp are
                    // replaced by document metadata on the returned entity.
                    if (timelineEnvironmentBefore == null)
                    {
                        timelineEnvironmentAfterSave = await _documentDatabase.CreateAsync(new TimelineEnvironment(
                                environment,
                                environment.GetValueOrDefault("deviceName") ?? environment.GetValueOrDefault("deviceSystemName"),
                                DateTime.MinValue,
                                null), cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        // The environment values are replaced, but a stored display name is kept.
                        // The deviceName or deviceSystemName fallback applies only when the stored
                        // name is null, so a name set by CreateOrUpdateDeviceDisplayNameAsync
                        // survives later environment updates.
                        timelineEnvironmentAfterSave = await _documentDatabase.UpdateAsync(timelineEnvironmentBefore.WithEnvironment(environment).WithDeviceDisplayName(timelineEnvironmentBefore.DeviceDisplayName ?? environment.GetValueOrDefault("deviceName") ?? environment.GetValueOrDefault("deviceSystemName")), cancellationToken).ConfigureAwait(false);
                    }
                }

                // The notification is raised outside the lock; Before is null when the record was
                // just created.
                _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironmentBefore, timelineEnvironmentAfterSave));
                return timelineEnvironmentAfterSave;
            }
        }

        /// <summary>
        /// Changes only the display name. An unknown id creates a record whose environment holds
        /// nothing but the id. An unchanged name returns the stored entity without a write or
        /// notification, and a null name is stored as null, which makes GetDisplayName fall back to
        /// the device name.
        /// </summary>
        public async Task<TimelineEnvironment> CreateOrUpdateDeviceDisplayNameAsync(string environmentId, string deviceDisplayName, CancellationToken cancellationToken)
        {
            if (environmentId == null)
            {
                throw new ArgumentNullException(nameof(environmentId));
            }

            TimelineEnvironment timelineEnvironmentAfterSave;
            TimelineEnvironment timelineEnvironmentBefore;
            using (await _writeLock.LockAsync(environmentId, cancellationToken).ConfigureAwait(false))
            {
                timelineEnvironmentBefore = await _documentDatabase.GetSingleAsync(environmentId, cancellationToken).ConfigureAwait(false);
                if (timelineEnvironmentBefore == null)
                {
                    var systemEnvironment = new SystemEnvironment { EnvironmentId = environmentId };
                    timelineEnvironmentAfterSave = await _documentDatabase.CreateAsync(new TimelineEnvironment(systemEnvironment, deviceDisplayName, DateTime.MinValue, null), cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Uses ordinal string equality, so names differing only in letter case count
                    // as a change and are saved.
                    if (timelineEnvironmentBefore.DeviceDisplayName == deviceDisplayName)
                    {
                        return timelineEnvironmentBefore;
                    }

                    timelineEnvironmentAfterSave = await _documentDatabase.UpdateAsync(timelineEnvironmentBefore.WithDeviceDisplayName(deviceDisplayName), cancellationToken).ConfigureAwait(false);
                }
            }

            _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironmentBefore, timelineEnvironmentAfterSave));
            return timelineEnvironmentAfterSave;
        }

        /// <summary>
        /// Gets all timeline environments.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>All timeline environments.</returns>
        public async Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineEnvironmentDatabase.GetAll"))
            {
                return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gets the timeline environment with the specified id.
        /// </summary>
        /// <param name="environmentId">The environment id.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("TimelineEnvironmentDatabase.Get"))
            {
                return await _documentDatabase.GetSingleAsync(environmentId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes the specified timeline environment.
        /// </summary>
        /// <param name="timelineEnvironment">The timeline environment.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task.</returns>
        public async Task DeleteAsync(TimelineEnvironment timelineEnvironment, CancellationToken cancellationToken)
        {
            // Locks on the entity's own environment id, so timelineEnvironment and its Environment
            // must be non-null.
            using (await _writeLock.LockAsync(timelineEnvironment.Environment.EnvironmentId, cancellationToken).ConfigureAwait(false))
            {
                await _documentDatabase.DeleteAsync(timelineEnvironment, cancellationToken).ConfigureAwait(false);
            }

            // After is null for a deletion, so subscribers get the id from
            // TimelineEnvironmentBeforeSave.
            _savedSubject.OnNext(new TimelineEnvironmentSaved(timelineEnvironment, null));
        }

        /// <summary>
        /// Two environments are equal when both are null, or when both are non-null with the same
        /// key set and values equal by == for each key. For example, {a:1,b:2} equals {b:2,a:1},
        /// but {a:1} does not equal {a:1,b:2} because the key sets differ.
        /// </summary>
        public static bool EnvironmentsEqual(SystemEnvironment env1, SystemEnvironment env2)
        {
            if (env1 == null && env2 == null)
            {
                return true;
            }

            return env1 != null && env2 != null && env1.Keys.IsEquivalentTo(env2.Keys) && env1.All(kv => kv.Value == env2[kv.Key]);
        }
    }
}
