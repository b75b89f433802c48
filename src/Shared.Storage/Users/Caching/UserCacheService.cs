/*
 * Runs a background loop that asks UserCache to refresh itself when its list is more than five
 * minutes old, checking once a minute. StartAsync starts the loop without waiting for it, and
 * StopAsync, which needs StartAsync to have run first, cancels it and waits up to one minute for
 * it to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Users.Caching
{
    public class UserCacheService : IStartupService
    {
        readonly UserCache _userCache;
        Task _refreshTask;
        readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public UserCacheService(UserCache userCache)
        {
            _userCache = userCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }

        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // Failures are logged and the loop continues; once cancellation is requested
                    // they are not logged but leave the loop, and the outer catch swallows
                    // OperationCanceledException so the task ends normally.
                    try
                    {
                        await _userCache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        ApplicationLog.WriteError(e);
                    }

                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
