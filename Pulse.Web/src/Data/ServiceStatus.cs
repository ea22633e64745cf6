using System;

namespace Pulse.Data
{
    /// <summary>
    /// What the SCOM Pulse service last reported in the Settings table: its state (Service.State: Running,
    /// Degraded, Stopped, Failed), a detail line, the management group and server it reads, its heartbeat
    /// (Service.Heartbeat) and the last alert, object and catalog syncs (Sync.Alert.Last, Sync.Object.Last,
    /// Sync.Catalog.Last). A service that never wrote a heartbeat is "Never"; one whose heartbeat is older than
    /// <see cref="StaleAfter"/> is "Stopped", whatever it last said.
    /// </summary>
    public partial class ServiceStatus
    {
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

        public string State = "Never";
        public string Detail = "";
        public string ManagementGroup = "";
        public string ManagementServer = "";
        public DateTime? Heartbeat;
        public DateTime? AlertLastSync;
        public DateTime? ObjectLastSync;
        public DateTime? CatalogLastSync;

        /// <summary>Running, with a fresh heartbeat.</summary>
        public bool IsHealthy
        {
            get { return State == "Running"; }
        }

        public static ServiceStatus Read()
        {
            return ReadAt(DateTime.UtcNow);
        }

        internal static ServiceStatus ReadAt(DateTime now)
        {
            var s = new ServiceStatus
            {
                Detail = SettingsRepository.Get("Service.Detail", ""),
                ManagementGroup = SettingsRepository.Get("Service.ManagementGroup", ""),
                ManagementServer = SettingsRepository.Get("Service.ManagementServer", ""),
                Heartbeat = Db.Parse(SettingsRepository.Get("Service.Heartbeat", "")),
                AlertLastSync = Db.Parse(SettingsRepository.Get("Sync.Alert.Last", "")),
                ObjectLastSync = Db.Parse(SettingsRepository.Get("Sync.Object.Last", "")),
                CatalogLastSync = Db.Parse(SettingsRepository.Get("Sync.Catalog.Last", ""))
            };
            var state = SettingsRepository.Get("Service.State", "");
            if (!s.Heartbeat.HasValue) s.State = "Never";
            else if (now - s.Heartbeat.Value > StaleAfter) s.State = "Stopped";
            else s.State = state.Length > 0 ? state : "Running";
            return s;
        }

        /// <summary>True when the service is running or degraded and its heartbeat is fresh at <paramref name="now"/>.</summary>
        public static bool IsAlive(DateTime now)
        {
            var s = ReadAt(now);
            return s.State == "Running" || s.State == "Degraded";
        }
    }
}
