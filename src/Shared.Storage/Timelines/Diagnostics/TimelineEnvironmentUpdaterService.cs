/*
 * Startup service that refreshes this device's stored environment after start and whenever the
 * "environment.deviceName" setting changes. Each trigger waits three seconds, reads the device
 * info, and only if a record already exists for that environment id rewrites it from the current
 * system information through TimelineEnvironmentDatabase. A pending flag merges triggers that
 * arrive during the delay into one run, and an async lock keeps runs from overlapping. StopAsync
 * ends the settings subscription and cancels pending and running updates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentUpdaterService : IStartupService
    {
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly GlobalAppSettings _appSettings;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly AsyncLock _asyncLock = new AsyncLock();

        /// <summary>
        /// Holds the last seen setting value; a settings notification starts an update only when
        /// the new value differs from it.
        /// </summary>
        private string _environmentDeviceName;
        private IDisposable _appSettingsSubscription;
        /// <summary>
        /// Set while a run waits out its delay; triggers in that window return at once, since the
        /// waiting run reads device info after the delay anyway.
        /// </summary>
        private bool _isPendingUpdate;

        public TimelineEnvironmentUpdaterService(TimelineEnvironmentDatabase timelineEnvironmentDatabase, IDeviceInfoReader deviceInfoReader, GlobalAppSettings appSettings)
        {
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _deviceInfoReader = deviceInfoReader;
            _appSettings = appSettings;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _environmentDeviceName = _appSettings.GetSnapshot().Get<string>("environment.deviceName");
            _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
            // Not awaited: StartAsync reports Started before the first update has run.
            UpdateTimelineEnvironmentAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _appSettingsSubscription.Dispose();
            // Cancellation ends a pending delay or lock wait with OperationCanceledException,
            // which the update catches silently.
            _cancellationTokenSource.Cancel();
            return Task.FromResult(true);
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
        {
            var environmentDeviceName = snapshot.Get<string>("environment.deviceName");
            if (environmentDeviceName != _environmentDeviceName)
            {
                _environmentDeviceName = environmentDeviceName;
                UpdateTimelineEnvironmentAsync(_cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// An async void method's exceptions never reach the caller, so every failure is handled in
        /// the catch blocks below.
        /// </summary>
        private async void UpdateTimelineEnvironmentAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (_isPendingUpdate)
                {
                    return;
                }

                _isPendingUpdate = true;
                await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
                using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The flag is cleared before the work starts, so a trigger during the update
                    // schedules a fresh run that then waits for this lock.
                    _isPendingUpdate = false;
                    using (Profiler.NewTask("TimelineEnvironmentUpdaterService.Update"))
                    {
                        // Uses CancellationToken.None, so stopping the service does not interrupt
                        // this read.
                        var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).ConfigureAwait(false);
                        var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(deviceInfo.EnvironmentId, cancellationToken).ConfigureAwait(false);

                        // Only existing records are refreshed; this service never creates one.
                        if (timelineEnvironment != null)
                        {
                            await _timelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo), cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                // After logging, the update calls itself again, which waits another three seconds;
                // a recurring failure therefore repeats about every three seconds until the
                // service is stopped.
                UpdateTimelineEnvironmentAsync(cancellationToken);
            }
        }
    }
}
