using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Users.Caching
{
    public partial class UserCacheService : IStartupService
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
    }
}
