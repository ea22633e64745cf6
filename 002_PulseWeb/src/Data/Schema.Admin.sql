-- Administration: agents, health services, the catalog's classes and management packs, agent push jobs,
-- notification channels and subscribers, Run As accounts, pools, connectors, events, relations and grooming.
-- The service fills these from SCOM; the web app reads them and queues changes as Actions.

CREATE TABLE IF NOT EXISTS ScomAgent (
    Id              TEXT PRIMARY KEY COLLATE NOCASE,
    Name            TEXT NOT NULL DEFAULT '',
    DisplayName     TEXT NOT NULL DEFAULT '',
    Domain          TEXT NOT NULL DEFAULT '',
    IPAddress       TEXT NOT NULL DEFAULT '',
    Version         TEXT NOT NULL DEFAULT '',
    HealthState     INTEGER NOT NULL DEFAULT 0,
    Available       INTEGER NOT NULL DEFAULT 1,
    Grey            INTEGER NOT NULL DEFAULT 0,
    PrimaryServer   TEXT NOT NULL DEFAULT '',
    FailoverServers TEXT NOT NULL DEFAULT '',
    ManuallyInstalled INTEGER NOT NULL DEFAULT 0,
    ProxyingEnabled INTEGER NOT NULL DEFAULT 0,
    ProxyJobId      INTEGER,
    ActionAccount   TEXT NOT NULL DEFAULT '',
    InstallTime     TEXT,
    LastModified    TEXT,
    HostObjectId    TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_ScomAgent_Name ON ScomAgent (Name COLLATE NOCASE);

CREATE TABLE IF NOT EXISTS PendingAgent (
    Id               TEXT PRIMARY KEY COLLATE NOCASE,
    Name             TEXT NOT NULL DEFAULT '',
    Type             TEXT NOT NULL DEFAULT '',
    Version          TEXT NOT NULL DEFAULT '',
    ManagementServer TEXT NOT NULL DEFAULT '',
    Time             TEXT
);

-- Every health service: agents, management servers and gateways (Kind 'agent', 'managementserver', 'gateway').
CREATE TABLE IF NOT EXISTS HealthService (
    Id           TEXT PRIMARY KEY COLLATE NOCASE,
    Name         TEXT NOT NULL DEFAULT '',
    Kind         TEXT NOT NULL DEFAULT 'agent',
    PoolObjectId TEXT NOT NULL DEFAULT '',
    HostObjectId TEXT NOT NULL DEFAULT '',
    HealthState  INTEGER NOT NULL DEFAULT 0,
    Available    INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ScomClass (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    BaseId         TEXT NOT NULL DEFAULT '',
    Name           TEXT NOT NULL DEFAULT '',
    DisplayName    TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    IsAbstract     INTEGER NOT NULL DEFAULT 0,
    GroupKind      TEXT NOT NULL DEFAULT '',
    GroupRulesJson TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_ScomClass_Name ON ScomClass (Name COLLATE NOCASE);
CREATE INDEX IF NOT EXISTS IX_ScomClass_Base ON ScomClass (BaseId);

CREATE TABLE IF NOT EXISTS ManagementPack (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    Name        TEXT NOT NULL DEFAULT '',
    DisplayName TEXT NOT NULL DEFAULT '',
    Version     TEXT NOT NULL DEFAULT '',
    Sealed      INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ResolutionState (
    Value INTEGER PRIMARY KEY,
    Name  TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS AgentPushJob (
    Id                INTEGER PRIMARY KEY AUTOINCREMENT,
    ActionId          INTEGER,
    Kind              TEXT NOT NULL DEFAULT 'install',
    Status            TEXT NOT NULL DEFAULT 'Queued',
    RequestedBy       TEXT NOT NULL DEFAULT '',
    RequestedUtc      TEXT NOT NULL,
    StartedUtc        TEXT,
    CompletedUtc      TEXT,
    PrimaryServerId   TEXT NOT NULL DEFAULT '',
    PrimaryServerName TEXT NOT NULL DEFAULT '',
    FailoverJson      TEXT NOT NULL DEFAULT '[]',
    AccountMode       TEXT NOT NULL DEFAULT 'action',
    AccountUser       TEXT NOT NULL DEFAULT '',
    CredentialHandle  TEXT NOT NULL DEFAULT '',
    OptionsJson       TEXT NOT NULL DEFAULT '{}',
    Summary           TEXT NOT NULL DEFAULT '',
    CancelRequested   INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS AgentPushTarget (
    Id         INTEGER PRIMARY KEY AUTOINCREMENT,
    JobId      INTEGER NOT NULL REFERENCES AgentPushJob (Id) ON DELETE CASCADE,
    Input      TEXT NOT NULL DEFAULT '',
    Name       TEXT NOT NULL DEFAULT '',
    Stage      TEXT NOT NULL DEFAULT 'Queued',
    Percent    INTEGER NOT NULL DEFAULT 0,
    Preflight  TEXT NOT NULL DEFAULT 'ok',
    Summary    TEXT NOT NULL DEFAULT '',
    Detail     TEXT NOT NULL DEFAULT '',
    ErrorCode  TEXT NOT NULL DEFAULT '',
    ErrorClass TEXT NOT NULL DEFAULT '',
    NextAction TEXT NOT NULL DEFAULT '',
    UpdatedUtc TEXT
);
CREATE INDEX IF NOT EXISTS IX_AgentPushTarget_Job ON AgentPushTarget (JobId);

CREATE TABLE IF NOT EXISTS NotificationChannel (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    Name        TEXT NOT NULL DEFAULT '',
    DisplayName TEXT NOT NULL DEFAULT '',
    Kind        TEXT NOT NULL DEFAULT '',
    Detail      TEXT NOT NULL DEFAULT '',
    ConfigJson  TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS NotificationSubscriber (
    Id              TEXT PRIMARY KEY COLLATE NOCASE,
    Name            TEXT NOT NULL DEFAULT '',
    Devices         TEXT NOT NULL DEFAULT '',
    ScheduleSummary TEXT NOT NULL DEFAULT '',
    ConfigJson      TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS RunAsAccount (
    Id           TEXT PRIMARY KEY COLLATE NOCASE,
    Name         TEXT NOT NULL DEFAULT '',
    Description  TEXT NOT NULL DEFAULT '',
    Type         TEXT NOT NULL DEFAULT '',
    UserName     TEXT NOT NULL DEFAULT '',
    Distribution TEXT NOT NULL DEFAULT '',
    LastModified TEXT,
    ConfigJson   TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS RunAsProfile (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    Name           TEXT NOT NULL DEFAULT '',
    DisplayName    TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    Associations   TEXT NOT NULL DEFAULT '',
    ConfigJson     TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS ResourcePool (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    Name        TEXT NOT NULL DEFAULT '',
    DisplayName TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT '',
    IsDynamic   INTEGER NOT NULL DEFAULT 0,
    Members     TEXT NOT NULL DEFAULT '',
    ConfigJson  TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Connector (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    Name        TEXT NOT NULL DEFAULT '',
    DisplayName TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT '',
    Initialized INTEGER NOT NULL DEFAULT 0,
    IsInternal  INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ScomEvent (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    ObjectId    TEXT NOT NULL DEFAULT '',
    TimeUtc     TEXT,
    Number      INTEGER NOT NULL DEFAULT 0,
    Level       TEXT NOT NULL DEFAULT '',
    Channel     TEXT NOT NULL DEFAULT '',
    Publisher   TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_ScomEvent_Object ON ScomEvent (ObjectId, TimeUtc);

-- Grooming settings mirrored from the operational database, in days; RequestId is the queued change that set it.
CREATE TABLE IF NOT EXISTS DbGrooming (
    Key        TEXT PRIMARY KEY,
    Days       INTEGER NOT NULL,
    RequestId  INTEGER,
    UpdatedUtc TEXT
);
