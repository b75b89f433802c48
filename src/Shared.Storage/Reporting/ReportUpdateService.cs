/*
 * Adapts the report update controller to the startup service contract, so updating begins at
 * startup and the controller's own stop task is awaited at shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Reporting
{
    public class ReportUpdateService : IStartupService
    {
        private readonly ReportUpdateController _reportUpdateController;

        public ReportUpdateService(ReportUpdateController reportUpdateController)
        {
            _reportUpdateController = reportUpdateController;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Started is returned as soon as StartUpdating returns, without awaiting anything, and
            // the token is not consulted.
            _reportUpdateController.StartUpdating();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _reportUpdateController.StopUpdatingAsync(cancellationToken);
        }
    }
}
