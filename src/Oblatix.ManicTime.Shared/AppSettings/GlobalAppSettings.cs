/*
 * Lays the Global-scope entry of a settings source's scoped list over the settings read from the
 * host's file; entries of other scopes are kept but never enter a snapshot. Each GetSnapshot
 * merges afresh into a new copy, and each change to the source list is pushed to subscribers as a
 * new snapshot. SetSourceUpdater adopts a source's current list at once and then follows its
 * changes; Update changes one global key either through the source or in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>The settings of the host's file, with the global settings of its settings source laid over them.</summary>
    public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>, IGlobalAppSettingsUpdater
    {
        private readonly DynamicSettings _settings;
        private readonly Subject<IGlobalAppSettingsSnapshot> _subject = new Subject<IGlobalAppSettingsSnapshot>();
        private IReadOnlyList<ScopedDynamicSettings> _sourceSettings = new ScopedDynamicSettings[0];
        private IDynamicSettingsSourceUpdater _sourceUpdater;
        private IDisposable _sourceSubscription;

        public GlobalAppSettings(DynamicSettings settings)
        {
            _settings = settings;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            return new Snapshot(_settings.Merge(GetGlobalSourceSettings()));
        }

        public void SetSourceUpdater(IDynamicSettingsSourceUpdater sourceUpdater)
        {
            // Drops the previous source's subscription first, so a replaced source can no longer
            // overwrite the list.
            _sourceSubscription?.Dispose();
            _sourceUpdater = sourceUpdater;
            OnSourceSettingsChanged(sourceUpdater.Settings);
            _sourceSubscription = sourceUpdater.Subscribe(OnSourceSettingsChanged);
        }

        /// <summary>Sets a global setting; saved through the settings source when <paramref name="save"/> is set and there is one.</summary>
        public void Update(string key, object value, bool save)
        {
            // Rebuilds the whole list: every non-global entry is kept as is, and the global entry,
            // with the key set, is moved to the end.
            var settings = _sourceSettings
                .Where(s => !s.Scope.Equals(SettingsScope.Global))
                .Append(new ScopedDynamicSettings(SettingsScope.Global, GetGlobalSourceSettings().Set(key, value)))
                .ToArray();
            if (save && _sourceUpdater != null)
            {
                // Blocks until the source has stored the list; the local list and subscribers
                // change only when the source publishes it back through the subscription made in
                // SetSourceUpdater.
                _sourceUpdater.UpdateAsync(settings, CancellationToken.None).GetAwaiter().GetResult();
            }
            else
            {
                // Without saving, or with no source, the change lives only in memory until the
                // source next publishes.
                OnSourceSettingsChanged(settings);
            }
        }

        public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer)
        {
            // Subject does not replay: an observer gets only snapshots published after it
            // subscribes.
            return _subject.Subscribe(observer);
        }

        private DynamicSettings GetGlobalSourceSettings()
        {
            // Gives empty settings when the source has no Global entry, so the merge leaves the
            // file settings as they are.
            return _sourceSettings.FirstOrDefault(s => s.Scope.Equals(SettingsScope.Global))?.Settings ?? new DynamicSettings(null);
        }

        private void OnSourceSettingsChanged(IReadOnlyList<ScopedDynamicSettings> settings)
        {
            _sourceSettings = settings;
            _subject.OnNext(GetSnapshot());
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly DynamicSettings _settings;

            public Snapshot(DynamicSettings settings)
            {
                _settings = settings;
            }

            public T Get<T>(string key)
            {
                return _settings.Get<T>(key);
            }

            public object Get(string key)
            {
                return _settings.Get(key);
            }

            public T[] GetArray<T>(string key)
            {
                return _settings.Get<T[]>(key);
            }
        }
    }
}
