/*
 * Builds the storage object graph for one database and runs its startup services. The constructor
 * links databases to their caches through shared Rx subjects. It gives one SQL document database
 * to the document factory, the timeline database and the activity report database, and collects
 * the startup services in start order. StartAsync starts the settings-source service alone,
 * records this machine's environment, refreshes four caches in parallel, then starts the rest one
 * by one. StopAsync stops every service in reverse array order, and Program calls it only after
 * StartAsync.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.AppSettings;
using Shared.Storage.Categories;
using Shared.Storage.Categories.Caching;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.ReportQueries.ActiveTime;
using Shared.Storage.Reporting.ReportQueries.TopGroups;
using Shared.Storage.Reporting.ReportQueries.TopGroupUsers;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.Teams;
using Shared.Storage.Teams.Caching;
using Shared.Storage.TimelineAlerts.Caching;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Timelines.Diagnostics.Caching;
using Shared.Storage.Timelines.Locking;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Host
{
    /// <summary>The stores, caches and services of one storage database, joined as the host runs them.</summary>
    public class StorageServices
    {
        /// <summary>The prefix of the report tables' names.</summary>
        public const string ReportTablePrefix = "Report_";

        public GlobalAppSettings AppSettings { get; }
        /// <summary>
        /// Wraps the shared SQL document database with the provider and connection info; the
        /// settings, user, team, category and environment databases are all built on it.
        /// </summary>
        public DocumentDatabaseWithCachingFactory DocumentDatabaseFactory { get; }
        public SettingsDatabase SettingsDatabase { get; }
        public DatabaseSettingsSource DatabaseSettingsSource { get; }
        public UserDatabase UserDatabase { get; }
        public UserCache UserCache { get; }
        public TeamDatabase TeamDatabase { get; }
        public TeamCache TeamCache { get; }
        public CategoryDatabase CategoryDatabase { get; }
        public CategoryCache CategoryCache { get; }
        public CategoryGroupCache CategoryGroupCache { get; }
        public TimelineEnvironmentDatabase TimelineEnvironmentDatabase { get; }
        public TimelineEnvironmentCache TimelineEnvironmentCache { get; }
        public ChangeLogCache ChangeLogCache { get; }
        public SqlTimelineDatabase TimelineDatabase { get; }
        public TimelineService TimelineService { get; }
        public TimelineCache TimelineCache { get; }
        public TimelineLockService TimelineLockService { get; }
        public CommonReportingQueries CommonReportingQueries { get; }
        public SqlActivityReportDatabase ActivityReportDatabase { get; }
        public TimelineAlertsReportItemsCache TimelineAlertsReportItemsCache { get; }
        /// <summary>
        /// The same subject the activity report database and the report update waiter were given,
        /// exposed here only as an observable.
        /// </summary>
        public IObservable<ReportDeleted> ReportDeleted { get; }
        public TopGroupsReports TopGroupsReports { get; }
        public TopGroupUsersReports TopGroupUsersReports { get; }
        public ActiveTimeReports ActiveTimeReports { get; }
        public IDeviceInfoReader DeviceInfoReader { get; }
        public ActivityReportGenerator ReportGenerator { get; }
        public ReportUpdater ReportUpdater { get; }
        /// <summary>
        /// Start order matters: StartAsync starts index 0 alone and the rest in array order, and
        /// StopAsync walks the array backwards, so moving an entry changes both orders and the
        /// settings-source service must stay at index 0.
        /// </summary>
        public IStartupService[] StartupServices { get; }

        public StorageServices(GlobalAppSettings appSettings, ISqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
        {
            // Each subject is handed to a database and to the cache built from it (reportDeleted
            // to the report database and the update waiter), so both ends share one event stream;
            // categoryGroupSaved joins CategoryDatabase to CategoryGroupCache.
            var userSaved = new Subject<UserSaved>();
            var teamSaved = new Subject<TeamSaved>();
            var categorySaved = new Subject<CategorySaved>();
            var categoryGroupSaved = new Subject<CategoryGroupSaved>();
            var reportDeleted = new Subject<ReportDeleted>();

            // One instance is shared by the caching factory, the timeline database and the
            // activity report database, whereas a new SqlSequence is made for each consumer.
            var documentDatabase = new SqlDocumentDatabase(new SqlDocumentDatabaseProvider(), new SqlSequence());

            AppSettings = appSettings;
            DocumentDatabaseFactory = new DocumentDatabaseWithCachingFactory(documentDatabase, databaseProvider, connectionInfo);
            SettingsDatabase = new SettingsDatabase(DocumentDatabaseFactory);
            DatabaseSettingsSource = new DatabaseSettingsSource(SettingsDatabase);
            UserDatabase = new UserDatabase(DocumentDatabaseFactory, userSaved);
            UserCache = new UserCache(UserDatabase, userSaved);
            TeamDatabase = new TeamDatabase(DocumentDatabaseFactory, teamSaved);
            TeamCache = new TeamCache(TeamDatabase, teamSaved);
            CategoryDatabase = new CategoryDatabase(DocumentDatabaseFactory, categorySaved, categoryGroupSaved);
            CategoryCache = new CategoryCache(CategoryDatabase, categorySaved);
            CategoryGroupCache = new CategoryGroupCache(CategoryDatabase, categoryGroupSaved);
            TimelineEnvironmentDatabase = new TimelineEnvironmentDatabase(DocumentDatabaseFactory);
            TimelineEnvironmentCache = new TimelineEnvironmentCache(TimelineEnvironmentDatabase);
            ChangeLogCache = new ChangeLogCache();
            // Given a snapshot taken at construction, before StartAsync runs any startup service;
            // snapshots are merged copies, so later setting changes do not reach this one.
            TimelineDatabase = new SqlTimelineDatabase(appSettings.GetSnapshot(), databaseProvider, new PostgreSqlTimelineDatabaseProvider(connectionInfo),
                documentDatabase, ChangeLogCache, new SqlSequence());
            TimelineService = new TimelineService(TimelineDatabase);
            TimelineCache = new TimelineCache(TimelineDatabase);
            TimelineLockService = new TimelineLockService(TimelineService);
            CommonReportingQueries = new CommonReportingQueries(TeamDatabase);
            // Every report provider and the reporting database get ReportTablePrefix, the prefix
            // Program also hands to the report schema updater, so they all name the same tables.
            ActivityReportDatabase = new SqlActivityReportDatabase(
                databaseProvider,
                new SqlActivityReportDatabaseProvider(connectionInfo, ReportTablePrefix),
                new SqlEntityReportDatabaseProvider(ReportTablePrefix),
                new SqlEnvironmentReportDatabaseProvider(ReportTablePrefix),
                new SqlUserReportDatabaseProvider(ReportTablePrefix),
                new SqlTeamReportDatabaseProvider(ReportTablePrefix),
                new SqlCategoryReportDatabaseProvider(ReportTablePrefix),
                new SqlSequence(),
                new SqlReportingDatabase(ReportTablePrefix, new SqlSequence()),
                documentDatabase,
                new SqlEntityReportCache(),
                new SqlActivityReportCache(),
                CommonReportingQueries,
                new TenantAccessor(),
                reportDeleted);
            // Both readers wrap the entity report database of the activity report database just
            // built, so this must come after it.
            TimelineAlertsReportItemsCache = new TimelineAlertsReportItemsCache(
                new GroupReader(ActivityReportDatabase.EntityReportDatabase), new GroupListReader(ActivityReportDatabase.EntityReportDatabase));
            ReportDeleted = reportDeleted;
            TopGroupsReports = new TopGroupsReports(CommonReportingQueries, ActivityReportDatabase);
            TopGroupUsersReports = new TopGroupUsersReports(CommonReportingQueries, ActivityReportDatabase);
            ActiveTimeReports = new ActiveTimeReports(ActivityReportDatabase, CommonReportingQueries);
            DeviceInfoReader = new DeviceInfoReader(appSettings);
            // Is given the caches, not the databases, for users, environments, teams, categories
            // and category groups.
            ReportGenerator = new ActivityReportGenerator(ActivityReportDatabase, TimelineService, UserCache, TimelineEnvironmentCache, TeamCache, CategoryCache, CategoryGroupCache,
                new TenantScopeFactory());
            ReportUpdater = new ReportUpdater(appSettings, TimelineService, TimelineCache, TimelineCache, ReportGenerator, DeviceInfoReader);
            // TimelineCache is itself a startup service here, started after the environment
            // updater and stopped before it; the report update service, last, is started last and
            // stopped first.
            StartupServices = new IStartupService[]
            {
                new DatabaseSettingsSourceStartupService(appSettings, DatabaseSettingsSource),
                new UserCacheService(UserCache),
                new TimelineEnvironmentUpdaterService(TimelineEnvironmentDatabase, DeviceInfoReader, appSettings),
                TimelineCache,
                new ChangeLogCacheGarbageCollectorService(appSettings.GetSnapshot(), TimelineDatabase, ChangeLogCache),
                new TimelineGarbageCollectorService(appSettings, TimelineService, TimelineLockService),
                new ReportUpdateService(new ReportUpdateController(ReportUpdater, new ReportUpdateWaiter(TimelineCache, reportDeleted), ReportGenerator))
            };
        }

        /// <summary>Loads the database settings into the app settings, records this machine's environment, fills the caches and starts the other services.</summary>
        public async Task<TimelineEnvironment> StartAsync(CancellationToken cancellationToken)
        {
            // Only the settings-source service starts before settings are read; the device name
            // read next comes from a fresh app settings snapshot, so whatever this start puts into
            // GlobalAppSettings is visible to it.
            await StartupServices[0].StartAsync(cancellationToken).ConfigureAwait(false);
            var deviceInfo = await DeviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            // Creates or updates this machine's environment from system info and the device info
            // just read, before any cache is refreshed.
            var environment = await TimelineEnvironmentDatabase.CreateOrUpdateSystemEnvironmentAsync(
                SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo), cancellationToken).ConfigureAwait(false);
            // The four refreshes run concurrently and must all finish before any remaining service
            // starts; UserCache is not refreshed here but is handed to UserCacheService, which
            // starts next.
            await Task.WhenAll(
                TeamCache.RefreshAsync(cancellationToken),
                CategoryCache.RefreshAsync(cancellationToken),
                CategoryGroupCache.RefreshAsync(cancellationToken),
                TimelineEnvironmentCache.RefreshAsync(cancellationToken)).ConfigureAwait(false);
            // Services start one at a time in array order, each awaited; if one throws, the ones
            // after it are not started and those already started stay running.
            foreach (var service in StartupServices.Skip(1))
            {
                await service.StartAsync(cancellationToken).ConfigureAwait(false);
            }

            return environment;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Every service, the settings-source one included, stops in reverse array order, one
            // at a time; an exception ends the loop and leaves the earlier entries running.
            foreach (var service in StartupServices.Reverse())
            {
                await service.StopAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
