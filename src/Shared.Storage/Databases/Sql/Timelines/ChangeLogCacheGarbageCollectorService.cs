/*
 * Periodically evicts cache entries for change logs that no longer exist in the timeline database.
 * A one-shot timer, with its interval in seconds taken from settings, runs CollectGarbageAsync.
 * That method compares the cached keys with the database keys, removes the difference, and
 * restarts the timer. An async lock serializes collection with StopAsync, so no collection or
 * timer restart happens after a stop, and an interval of zero or less creates no timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Timelines;
using Timer = System.Timers.Timer;

namespace Shared.Storage.Databases.Sql.Timelines
{
	public class ChangeLogCacheGarbageCollectorService: IStartupService
	{
		public ChangeLogCacheGarbageCollectorService(
			IGlobalAppSettingsSnapshot appSettingsSnapshot,
			ITimelineDatabase timelineDatabase,
			ChangeLogCache changeLogCache
		)
		{
			_timelineDatabase = timelineDatabase;
			_changeLogCache = changeLogCache;

			int garbageCollectorIntervalSeconds = appSettingsSnapshot.Get<int>(
				"timeline.database.garbageCollectorInterval"
			);

			if (garbageCollectorIntervalSeconds > 0)
			{
				// With AutoReset off, the timer fires once per start and is restarted only after a
				// run finishes, so runs never overlap: with 60, the next run begins 60 seconds
				// after the previous one ends.
				_timer = new Timer(garbageCollectorIntervalSeconds * 1000)
				{
					AutoReset = false,
				};

				_timer.Elapsed += (sender, args) =>
					OnTimerElapsed().Forget();
			}
		}

		public Task<StartupServiceStartResult> StartAsync(
			CancellationToken cancellationToken
		)
		{
			_timer?.Start();

			return Task.FromResult(StartupServiceStartResult.Started);
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			using (await _lock.LockAsync(cancellationToken))
			{
				// The flag is set under the lock, so any pending or later collection returns
				// before touching the disposed timer.
				_isStopped = true;
				_timer?.Dispose();
			}
		}

		public async Task CollectGarbageAsync()
		{
			using (await _lock.LockAsync())
			{
				if (_isStopped)
					return;

				try
				{
					string[] changeLogCachedKeys = _changeLogCache.GetChangeLogKeys();
					string[] changeLogKeys = await _timelineDatabase.GetChangeLogKeysAsync(
						CancellationToken.None
					);

					// Keys that are cached but absent from the database are removed, and keys that
					// exist only in the database are ignored.
					EnumerableHelper.Each(
						changeLogCachedKeys.Except(changeLogKeys),
						_changeLogCache.RemoveChangeLog
					);
				}
				catch (Exception ex)
				{
					// Errors are logged and swallowed, so the finally block still restarts the
					// timer.
					ApplicationLog.WriteError(ex);
				}
				finally
				{
					_timer.Start();
				}
			}
		}

		private async Task OnTimerElapsed()
		{
			using (Profiler.NewTask($"{nameof(ChangeLogCacheGarbageCollectorService)}.CollectTimer"))
			{
				await CollectGarbageAsync().ConfigureAwait(false);
			}
		}

		private readonly ChangeLogCache _changeLogCache;
		private readonly Timer _timer;
		private readonly ITimelineDatabase _timelineDatabase;
		private readonly AsyncLock _lock = new AsyncLock();

		private bool _isStopped;
	}
}
