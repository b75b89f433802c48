/*
 * A startup step that first loads the stored settings into the database source and then attaches
 * that source to the global app settings as its updater. Because of this order, the settings
 * already hold the database values when the source is attached. Stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSourceStartupService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly DatabaseSettingsSource _databaseSettingsSource;

        public DatabaseSettingsSourceStartupService(GlobalAppSettings appSettings, DatabaseSettingsSource databaseSettingsSource)
        {
            _appSettings = appSettings;
            _databaseSettingsSource = databaseSettingsSource;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // A cancelled or failed refresh throws before SetSourceUpdater runs, so the source is
            // never attached.
            await _databaseSettingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);

            _appSettings.SetSourceUpdater(_databaseSettingsSource);

            return StartupServiceStartResult.Started;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
