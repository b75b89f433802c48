/*
 * Keeps an in-memory list of per-scope dynamic settings in step with the settings database and
 * pushes each changed list to subscribers. UpdateAsync splits the incoming settings into one
 * serialized entry per scope and root key. It compares those entries with the stored rows, writes
 * creates, updates and deletes in one batch, then rebuilds the list from the resulting rows.
 * RefreshAsync just reloads every row and rebuilds the list. Both run under one async lock, so a
 * reload and a write never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSource : IDynamicSettingsSourceUpdater
    {
        private readonly SettingsDatabase _settingsDatabase;
        /// <summary>
        /// Serializes UpdateAsync and RefreshAsync, so the read-compare-write sequence and the
        /// Settings assignment happen as one unit.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();
        /// <summary>
        /// A plain Rx subject with no replay, so a new subscriber gets only lists published after
        /// it subscribes, not the current one.
        /// </summary>
        private readonly Subject<IReadOnlyList<ScopedDynamicSettings>> _subject = new Subject<IReadOnlyList<ScopedDynamicSettings>>();

        private IReadOnlyList<ScopedDynamicSettings> _settings;

        public IReadOnlyList<ScopedDynamicSettings> Settings
        {
            get => _settings;
            set
            {
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if (value == null) throw new ArgumentNullException(nameof(value));

                // Compares element by element using ScopedDynamicSettings' own equality; a list
                // judged equal is neither stored nor published.
                if (value.SequenceEqual(_settings)) return;
                _settings = value;

                _subject.OnNext(value);
            }
        }

        public DatabaseSettingsSource(SettingsDatabase settingsDatabase)
        {
            _settingsDatabase = settingsDatabase;

            // Starts empty rather than null, so SequenceEqual in the setter has a list to compare
            // against before the first refresh.
            _settings = new ScopedDynamicSettings[0];
        }

        public IDisposable Subscribe(IObserver<IReadOnlyList<ScopedDynamicSettings>> observer)
        {
            return _subject.Subscribe(observer);
        }

        public async Task UpdateAsync(IReadOnlyList<ScopedDynamicSettings> settings, CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var updatedSettings = await StoreSettingsAsync(settings, cancellationToken).ConfigureAwait(false);

                // The list rebuilt from stored rows, not the caller's input, becomes Settings, so
                // subscribers see what the database holds after the write.
                Settings = CreateScopedSettings(updatedSettings);
            }
        }

        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var dbSettings = await _settingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false);

                Settings = CreateScopedSettings(dbSettings);
            }
        }

        /// <summary>
        /// Example: the input yields ids A and B, and the database holds B with other content plus
        /// C; the result is create A, update B, delete C. ToDictionary throws if two input entries
        /// share scope and key.
        /// </summary>
        private async Task<ScopedSettings[]> StoreSettingsAsync(IReadOnlyList<ScopedDynamicSettings> settings, CancellationToken cancellationToken)
        {
            var updatedContents = settings
                .SelectMany(GetScopedSettingsContent)
                .ToDictionary(c => c.Id, c => c.Content);

            var dbSettings = (await _settingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false))
                .ToDictionary(s => s.Id, s => s);

            var creates = updatedContents.Where(kv => !dbSettings.ContainsKey(kv.Key))
                .Select(kv => ScopedSettings.CreateNew(kv.Key, kv.Value))
                .ToArray();
            var updates = updatedContents.Select(kv => new { dbSetting = dbSettings.GetValueOrDefault(kv.Key), updatedContent = kv.Value })
                .Where(x => x.dbSetting != null && x.dbSetting.Content != x.updatedContent)
                .Select(x => x.dbSetting.Update(x.updatedContent))
                .ToArray();
            var deletes = dbSettings.Where(kv => !updatedContents.ContainsKey(kv.Key))
                .Select(kv => kv.Value)
                .ToArray();

            // When nothing differs, no write is made and the rows are returned exactly as read.
            if (creates.Any() || updates.Any() || deletes.Any())
            {
                var created = await _settingsDatabase.UpdateAsync(creates, updates, deletes, cancellationToken).ConfigureAwait(false);

                // Deleted ids are removed and rows returned by the batch overwrite their entries,
                // giving the set that is handed back to UpdateAsync.
                deletes.Each(s => dbSettings.Remove(s.Id));
                created.Each(s => dbSettings[s.Id] = s);
            }

            return dbSettings.Values.ToArray();
        }

        private IEnumerable<(ScopedSettingsId Id, string Content)> GetScopedSettingsContent(ScopedDynamicSettings settings)
        {
            // Yields one entry per root key, where the content is the serialized value stored
            // under that key.
            return settings.Settings.GetAllRootKeys()
                .Select(k => (new ScopedSettingsId(settings.Scope, k), DynamicSettingsSerializer.Serialize(settings.Settings.Get(k))));
        }

        private ScopedDynamicSettings[] CreateScopedSettings(IEnumerable<ScopedSettings> settings)
        {
            // Groups rows by scope; each group's key and content pairs become one DynamicSettings
            // for that scope.
            return settings
                .GroupBy(s => s.Id.Scope)
                .Select(g => new ScopedDynamicSettings(g.Key, CreateDynamicSettings(g.Select(i => (i.Id.Key, i.Content)))))
                .ToArray();
        }

        private DynamicSettings CreateDynamicSettings(IEnumerable<(string Key, string Value)> items)
        {
            // Deserializes each row's content, keys the values by setting key, then serializes the
            // whole dictionary as the DynamicSettings payload. Keys within a scope are distinct
            // because row ids are unique.
            return new DynamicSettings(DynamicSettingsSerializer.Serialize(items.ToDictionary(i => i.Key, i => DynamicSettingsSerializer.Deserialize<object>(i.Value))));
        }

        public void Dispose()
        {
            // After this, an OnNext from the Settings setter would raise ObjectDisposedException.
            _subject.Dispose();
        }
    }
}
