using System;
using System.Data;

namespace Pulse.Data
{
    /// <summary>An agent of the management group (table ScomAgent); HostObjectId is the computer it runs on.</summary>
    public partial class ScomAgentInfo
    {
        public string Id = "", Name = "", DisplayName = "", Domain = "", IPAddress = "", Version = "";
        public int HealthState;
        /// <summary>Whether the health service heartbeats; Grey when SCOM has stopped hearing from it.</summary>
        public bool Available = true, Grey;
        public string PrimaryServer = "", FailoverServers = "", ActionAccount = "", HostObjectId = "";
        public bool ManuallyInstalled, ProxyingEnabled;
        public DateTime? InstallTime, LastModified;

        internal const string Columns = "Id, Name, DisplayName, Domain, IPAddress, Version, HealthState, Available, Grey, PrimaryServer, "
            + "FailoverServers, ManuallyInstalled, ProxyingEnabled, ActionAccount, InstallTime, HostObjectId, LastModified";

        internal static ScomAgentInfo Read(IDataRecord r)
        {
            return new ScomAgentInfo
            {
                Id = Db.Str(r, 0), Name = Db.Str(r, 1), DisplayName = Db.Str(r, 2), Domain = Db.Str(r, 3), IPAddress = Db.Str(r, 4),
                Version = Db.Str(r, 5), HealthState = AdminRepository.Int(r, 6), Available = AdminRepository.Int(r, 7) != 0,
                Grey = AdminRepository.Int(r, 8) != 0, PrimaryServer = Db.Str(r, 9), FailoverServers = Db.Str(r, 10),
                ManuallyInstalled = AdminRepository.Int(r, 11) != 0, ProxyingEnabled = AdminRepository.Int(r, 12) != 0,
                ActionAccount = Db.Str(r, 13), InstallTime = Db.Parse(Db.Str(r, 14)), HostObjectId = Db.Str(r, 15),
                LastModified = Db.Parse(Db.Str(r, 16))
            };
        }
    }

    /// <summary>A pending management action: a manual install awaiting approval, or a failed push/update (table PendingAgent).</summary>
    public partial class PendingAgentInfo
    {
        public string Id = "", Name = "", Type = "", Version = "", ManagementServer = "";
        public DateTime? Time;
    }

    /// <summary>A health service: an agent, a management server or a gateway (Kind agent/managementserver/gateway).</summary>
    public partial class HealthServiceInfo
    {
        public string Id = "", Name = "", Kind = "", PoolObjectId = "", HostObjectId = "";
        public int HealthState;
        public bool Available = true;
    }

    /// <summary>A management server or gateway as the infrastructure views show it (Kind ManagementServer/Gateway);
    /// ObjectId is its computer host.</summary>
    public partial class InfrastructureServerInfo
    {
        public string ObjectId = "", Name = "", Kind = "";
        public int HealthState;
        public bool Available = true;
    }

    /// <summary>Agent tallies by health.</summary>
    public partial class AgentHealthTally
    {
        public long Total, Healthy, Warning, Critical, Grey, Pending;
    }

    /// <summary>A notification subscriber (table NotificationSubscriber).</summary>
    public partial class SubscriberInfo
    {
        public string Id = "", Name = "", Devices = "", ScheduleSummary = "", ConfigJson = "";
    }

    /// <summary>A Run As account; the secret itself is never mirrored.</summary>
    public partial class RunAsAccountInfo
    {
        public string Id = "", Name = "", Description = "", Type = "", UserName = "", Distribution = "", ConfigJson = "";
        public DateTime? LastModified;
    }

    /// <summary>A Run As profile; Associations holds one association per line.</summary>
    public partial class RunAsProfileInfo
    {
        public string Id = "", Name = "", DisplayName = "", Description = "", ManagementPack = "", Associations = "", ConfigJson = "";
    }

    /// <summary>A resource pool; Members is a comma-separated list of member names.</summary>
    public partial class ResourcePoolInfo
    {
        public string Id = "", Name = "", DisplayName = "", Description = "", Members = "", ConfigJson = "";
        public bool IsDynamic;
    }

    /// <summary>A product connector; an internal one belongs to SCOM itself.</summary>
    public partial class ConnectorInfo
    {
        public string Id = "", Name = "", DisplayName = "", Description = "";
        public bool Initialized, IsInternal;
    }

    /// <summary>A Windows event collected for an object (table ScomEvent).</summary>
    public partial class ScomEventInfo
    {
        public string Id = "", Level = "", Channel = "", Publisher = "", Description = "";
        public long Number;
        public DateTime? TimeUtc;
    }
}
