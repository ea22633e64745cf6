// Stand-in for the service's side of the settings page and its status: the heartbeat it writes every round, the
// handshakes it answers (SCOM database read-access probe, performance-source comparison, user role re-read,
// performance wake) and the work items it carries out (Data Warehouse test, refreshes). The service reads no real SCOM here: it reports what the settings
// and the loaded inventory hold.
using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse.Stubs.ScomService
{
    public static partial class WorkQueue
    {
        private static readonly bool HeartbeatRegistered = Poll(() =>
        {
            var now = Db.Now();
            SettingsRepository.SetMany(new Dictionary<string, string>
            {
                { "Service.Heartbeat", now },
                { "Service.State", SettingsRepository.Get("Service.State", "").Length > 0 ? SettingsRepository.Get("Service.State", "") : "Running" }
            });
        });

        private static readonly bool ReadProbeRegistered = Poll(() =>
        {
            var requested = SettingsRepository.Get("Reads.ProbeRequested", "");
            if (requested.Length == 0 || requested == SettingsRepository.Get("Reads.ProbeCompleted", "")) return;
            var mode = SettingsRepository.Get("Reads.OperationsManager", "sdk");
            var summary = "Read through " + (mode == "sql" ? "SQL" : "the SDK") + " as the service account: "
                + Db.ScalarLong("SELECT COUNT(*) FROM UserRole") + " user roles readable (SCOM service stand-in).";
            SettingsRepository.SetMany(new Dictionary<string, string> { { "Reads.ProbeSummary", summary }, { "Reads.ProbeCompleted", requested } });
        });

        private static readonly bool PerfCompareRegistered = Poll(() =>
        {
            var requested = SettingsRepository.Get("Perf.CompareRequested", "");
            if (requested.Length == 0 || requested == SettingsRepository.Get("Perf.CompareCompleted", "")) return;
            var warehouse = SettingsRepository.Get("Warehouse.Server", "").Trim();
            var summary = "SDK: " + PerfRepository.SeriesCount() + " series, " + PerfRepository.SampleCount() + " samples cached. "
                + (warehouse.Length == 0 ? "Data Warehouse: none registered." : "Data Warehouse " + warehouse + ": " + PerfRepository.WarehouseSampleCount() + " samples cached.");
            SettingsRepository.SetMany(new Dictionary<string, string>
            {
                { "Perf.CompareSummary", summary }, { "Perf.CompareUtc", Db.Now() }, { "Perf.CompareCompleted", requested }
            });
        });

        // An identity change in the settings asks for the user roles to be read again (Sync.RefreshRequested); the answer
        // is a new Sync.UserRolesStamp, which the web app keys its role cache on.
        private static readonly bool RoleRefreshRegistered = Poll(() =>
        {
            var requested = SettingsRepository.Get("Sync.RefreshRequested", "");
            if (requested.Length == 0 || requested == SettingsRepository.Get("Sync.RefreshCompleted", "")) return;
            NewRoleStamp();
            SettingsRepository.Set("Sync.RefreshCompleted", requested);
        });

        // A page that showed a stale series asks for performance soon (Perf.WakeRequestedUtc): the series that pages
        // touched are read again (LastFetchedUtc, by which the web app judges staleness) and Sync.Perf.Last is set.
        private static readonly bool PerfWakeRegistered = Poll(() =>
        {
            var requested = SettingsRepository.Get("Perf.WakeRequestedUtc", "");
            if (requested.Length == 0 || string.CompareOrdinal(requested, SettingsRepository.Get("Sync.Perf.Last", "")) <= 0) return;
            var now = Db.Now();
            Db.Execute("UPDATE PerfSeries SET LastFetchedUtc = ?1, LastSampleUtc = COALESCE((SELECT MAX(TimeUtc) FROM PerfSample WHERE SeriesId = PerfSeries.Id), LastSampleUtc), "
                + "LastValue = COALESCE((SELECT Value FROM PerfSample WHERE SeriesId = PerfSeries.Id ORDER BY TimeUtc DESC LIMIT 1), LastValue) WHERE TouchedUtc IS NOT NULL", now);
            SettingsRepository.Set("Sync.Perf.Last", now);
        });

        private static readonly bool WarehouseTestRegistered = On("TestWarehouse", item =>
        {
            var server = SettingsRepository.Get("Warehouse.Server", "").Trim();
            if (server.Length == 0)
            {
                SettingsRepository.Set("Warehouse.LastError", "No Data Warehouse is registered in the management group.");
                throw new InvalidOperationException("No Data Warehouse is registered in the management group.");
            }
            SettingsRepository.SetMany(new Dictionary<string, string> { { "Warehouse.LastError", "" }, { "Warehouse.LastOkUtc", Db.Now() } });
            return "Connected to the Data Warehouse on " + server + ".";
        });

        private static readonly bool RefreshRegistered = On("RefreshAll", item =>
        {
            var now = Db.Now();
            SettingsRepository.SetMany(new Dictionary<string, string> { { "Sync.Alert.Last", now }, { "Sync.Object.Last", now }, { "Sync.Catalog.Last", now } });
            return "Alerts, objects and the catalog were read again.";
        }) && On("RefreshCatalog", item =>
        {
            SettingsRepository.Set("Sync.Catalog.Last", Db.Now());
            return "The catalog was read again.";
        });
    }
}
