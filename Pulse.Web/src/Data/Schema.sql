-- The SCOM Pulse cache. Db.Initialize runs this on every start: each statement must be idempotent.
-- Dates are UTC text ("2024-05-01T13:45:00Z"); booleans are 0/1.

CREATE TABLE IF NOT EXISTS Settings (
    Key   TEXT PRIMARY KEY COLLATE NOCASE,
    Value TEXT NOT NULL DEFAULT ''
);

-- SCOM user roles as the service syncs them (UserRoleRepository). Operations: JSON array of SCOM operation
-- names, or NULL for the profile's own; GrantState: '' (granted), 'Unreadable' or 'Silent'.
CREATE TABLE IF NOT EXISTS UserRole (
    Id          TEXT PRIMARY KEY COLLATE NOCASE,
    Name        TEXT NOT NULL DEFAULT '',
    DisplayName TEXT NOT NULL DEFAULT '',
    Profile     TEXT NOT NULL DEFAULT '',
    IsSystem    INTEGER NOT NULL DEFAULT 0,
    AllGroups   INTEGER NOT NULL DEFAULT 0,
    AllClasses  INTEGER NOT NULL DEFAULT 0,
    AllTasks    INTEGER NOT NULL DEFAULT 0,
    Operations  TEXT,
    GrantState  TEXT NOT NULL DEFAULT '',
    GrantNote   TEXT NOT NULL DEFAULT ''
);
-- The role's members: users and groups (DOMAIN\name, BUILTIN\Administrators, ...).
CREATE TABLE IF NOT EXISTS UserRolePrincipal (
    RoleId    TEXT NOT NULL COLLATE NOCASE,
    Principal TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY (RoleId, Principal)
);
-- The groups, classes and tasks a role is limited to (Kind: 'group', 'class', 'task').
CREATE TABLE IF NOT EXISTS UserRoleScope (
    RoleId  TEXT NOT NULL COLLATE NOCASE,
    Kind    TEXT NOT NULL,
    ScopeId TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY (RoleId, Kind, ScopeId)
);

-- Alerts, their history, the action queue (also the audit trail) and confirmation tokens.

-- Open and closed alerts as the service syncs them from SCOM (closed: ResolutionState 255).
CREATE TABLE IF NOT EXISTS Alerts (
    Id                   TEXT PRIMARY KEY COLLATE NOCASE,
    Name                 TEXT NOT NULL DEFAULT '',
    Description          TEXT NOT NULL DEFAULT '',
    Severity             INTEGER NOT NULL DEFAULT 0,    -- 0 information, 1 warning, 2 critical
    Priority             INTEGER NOT NULL DEFAULT 1,    -- 0 low, 1 medium, 2 high
    ResolutionState      INTEGER NOT NULL DEFAULT 0,
    IsMonitorAlert       INTEGER NOT NULL DEFAULT 0,
    MonitoringObjectId   TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    MonitoringObjectName TEXT NOT NULL DEFAULT '',
    MonitoringObjectPath TEXT NOT NULL DEFAULT '',
    ComputerName         TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ClassId              TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ClassName            TEXT NOT NULL DEFAULT '',
    RuleId               TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ManagementPack       TEXT NOT NULL DEFAULT '',
    Category             TEXT NOT NULL DEFAULT '',
    Owner                TEXT NOT NULL DEFAULT '',
    TicketId             TEXT NOT NULL DEFAULT '',
    RepeatCount          INTEGER NOT NULL DEFAULT 0,
    RaisedUtc            TEXT,
    LastModifiedUtc      TEXT,
    LastModifiedBy       TEXT NOT NULL DEFAULT '',
    ResolvedUtc          TEXT,
    ResolvedBy           TEXT NOT NULL DEFAULT '',
    Context              TEXT NOT NULL DEFAULT '',      -- the alert context XML
    CustomFields         TEXT NOT NULL DEFAULT '{}',    -- JSON object {"1": "...", ..., "10": "..."}
    PendingActionId      INTEGER                        -- set while a queued change is not yet applied by the service
);
CREATE INDEX IF NOT EXISTS IX_Alerts_State ON Alerts (ResolutionState, Severity);
CREATE INDEX IF NOT EXISTS IX_Alerts_Object ON Alerts (MonitoringObjectId);
CREATE INDEX IF NOT EXISTS IX_Alerts_Rule ON Alerts (RuleId);
CREATE INDEX IF NOT EXISTS IX_Alerts_Raised ON Alerts (RaisedUtc);

-- Resolution-state history of each alert: from SCOM, and local rows written when a change is queued here.
CREATE TABLE IF NOT EXISTS AlertHistory (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    AlertId         TEXT NOT NULL COLLATE NOCASE,
    TimeUtc         TEXT,
    ModifiedBy      TEXT NOT NULL DEFAULT '',
    Comment         TEXT NOT NULL DEFAULT '',
    ResolutionState INTEGER,
    IsLocal         INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_AlertHistory_Alert ON AlertHistory (AlertId, TimeUtc);

-- The action queue the service works from, and the audit trail (Record()ed entries are written already finished).
CREATE TABLE IF NOT EXISTS Actions (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Type            TEXT NOT NULL DEFAULT '',
    TargetId        TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    TargetName      TEXT NOT NULL DEFAULT '',
    Payload         TEXT NOT NULL DEFAULT '{}',
    Status          TEXT NOT NULL DEFAULT 'Queued',     -- Queued, Running, Done, Failed
    Result          TEXT,
    RequestedBy     TEXT NOT NULL DEFAULT '',
    RequestedUtc    TEXT,
    StartedUtc      TEXT,
    CompletedUtc    TEXT,
    EnqueuedTier    TEXT NOT NULL DEFAULT '',
    EnqueuedProfile TEXT NOT NULL DEFAULT '',
    Mac             TEXT NOT NULL DEFAULT '',           -- HMAC of the queued item, or 'service' for the service's own entries
    Principals      TEXT NOT NULL DEFAULT '[]'          -- JSON array: the principals the requester matched at enqueue time
);
CREATE INDEX IF NOT EXISTS IX_Actions_Status ON Actions (Status);
CREATE INDEX IF NOT EXISTS IX_Actions_Target ON Actions (TargetId, Type);
CREATE INDEX IF NOT EXISTS IX_Actions_User ON Actions (RequestedBy);

-- Per-target results of one action.
CREATE TABLE IF NOT EXISTS ActionItems (
    ActionId   INTEGER NOT NULL,
    TargetId   TEXT NOT NULL DEFAULT '',
    TargetName TEXT NOT NULL DEFAULT '',
    Ok         INTEGER NOT NULL DEFAULT 0,
    Result     TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_ActionItems_Action ON ActionItems (ActionId);

-- One-shot confirmations of bulk writes: only the token's hash is kept.
CREATE TABLE IF NOT EXISTS ConfirmTokens (
    TokenHash  TEXT PRIMARY KEY,
    Principal  TEXT NOT NULL COLLATE NOCASE,
    Intent     TEXT NOT NULL,
    Count      INTEGER NOT NULL,
    ExpiresUtc TEXT NOT NULL,
    UsedUtc    TEXT
);

-- Dashboards, saved views, per-user preferences and visit stamps, and shared links (UserRepository, ShareRepository).

CREATE TABLE IF NOT EXISTS Dashboards (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Owner         TEXT    NOT NULL COLLATE NOCASE,
    Name          TEXT    NOT NULL DEFAULT '',
    Icon          TEXT    NOT NULL DEFAULT '',
    IconImage     TEXT    NOT NULL DEFAULT '',
    Kind          TEXT    NOT NULL DEFAULT '',
    IsShared      INTEGER NOT NULL DEFAULT 0,
    LayoutJson    TEXT    NOT NULL DEFAULT '[]',
    VarsJson      TEXT    NOT NULL DEFAULT '',
    LayoutVersion INTEGER NOT NULL DEFAULT 1,
    BuiltInOrder  INTEGER,
    SortOrder     INTEGER NOT NULL DEFAULT 0,
    CreatedUtc    TEXT    NOT NULL,
    UpdatedUtc    TEXT    NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_Dashboards_Owner ON Dashboards (Owner, Kind);

CREATE TABLE IF NOT EXISTS UserPrefs (
    Principal TEXT NOT NULL COLLATE NOCASE,
    Key       TEXT NOT NULL,
    Value     TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (Principal, Key)
);

CREATE TABLE IF NOT EXISTS UserVisits (
    Principal TEXT NOT NULL COLLATE NOCASE,
    Page      TEXT NOT NULL,
    LastUtc   TEXT NOT NULL,
    PRIMARY KEY (Principal, Page)
);

CREATE TABLE IF NOT EXISTS SavedViews (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    Owner       TEXT    NOT NULL COLLATE NOCASE,
    Name        TEXT    NOT NULL DEFAULT '',
    Page        TEXT    NOT NULL DEFAULT 'alerts',
    QueryJson   TEXT    NOT NULL DEFAULT '{}',
    ColumnsJson TEXT    NOT NULL DEFAULT '',
    Description TEXT    NOT NULL DEFAULT '',
    Folder      TEXT    NOT NULL DEFAULT '',
    GroupId     TEXT    NOT NULL DEFAULT '',
    GroupName   TEXT    NOT NULL DEFAULT '',
    DashboardId INTEGER NOT NULL DEFAULT 0,
    IsShared    INTEGER NOT NULL DEFAULT 0,
    CreatedUtc  TEXT    NOT NULL,
    UpdatedUtc  TEXT
);

CREATE TABLE IF NOT EXISTS Shares (
    Id                     INTEGER PRIMARY KEY AUTOINCREMENT,
    Slug                   TEXT    NOT NULL UNIQUE COLLATE NOCASE,
    Token                  TEXT    NOT NULL DEFAULT '',
    Kind                   TEXT    NOT NULL DEFAULT 'dashboard',
    DashboardId            INTEGER NOT NULL DEFAULT 0,
    FolderId               TEXT    NOT NULL DEFAULT '',
    Audience               TEXT    NOT NULL DEFAULT 'link',
    AudienceList           TEXT    NOT NULL DEFAULT '',
    ScopeGroupIds          TEXT    NOT NULL DEFAULT '',
    Publisher              TEXT    NOT NULL DEFAULT '',
    PublisherPrincipals    TEXT    NOT NULL DEFAULT '',
    PublisherSeenUtc       TEXT    NOT NULL DEFAULT '',
    ExpiresUtc             TEXT    NOT NULL DEFAULT '',
    Status                 TEXT    NOT NULL DEFAULT 'active',
    Theme                  TEXT    NOT NULL DEFAULT '',
    FrameAncestors         TEXT    NOT NULL DEFAULT '',
    RefreshSeconds         INTEGER NOT NULL DEFAULT 30,
    RotateSeconds          INTEGER NOT NULL DEFAULT 0,
    Interaction            INTEGER NOT NULL DEFAULT 0,
    WholeGroupAcknowledged INTEGER NOT NULL DEFAULT 0,
    Note                   TEXT    NOT NULL DEFAULT '',
    CreatedUtc             TEXT    NOT NULL,
    UpdatedUtc             TEXT    NOT NULL
);

CREATE TABLE IF NOT EXISTS ShareVisits (
    Id       INTEGER PRIMARY KEY AUTOINCREMENT,
    ShareId  INTEGER NOT NULL,
    Viewer   TEXT    NOT NULL DEFAULT '',
    Ip       TEXT    NOT NULL DEFAULT '',
    Agent    TEXT    NOT NULL DEFAULT '',
    FirstUtc TEXT    NOT NULL,
    LastUtc  TEXT    NOT NULL,
    Hits     INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_ShareVisits_Share ON ShareVisits (ShareId, Viewer, Ip, Agent);

-- Objects, groups, monitors, performance, knowledge and effective configuration.
-- Idempotent: Db.Initialize runs it on every start. Dates are UTC text; booleans 0/1.

CREATE TABLE IF NOT EXISTS ScomObject (
    Id                  TEXT PRIMARY KEY COLLATE NOCASE,
    Name                TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    DisplayName         TEXT NOT NULL DEFAULT '',
    ClassId             TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ClassName           TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ClassDisplayName    TEXT NOT NULL DEFAULT '',
    Kind                TEXT NOT NULL DEFAULT 'object',   -- computer, unix, group, da, object
    Path                TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    HostComputer        TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    HealthState         INTEGER NOT NULL DEFAULT 0,       -- 0 unmonitored, 1 healthy, 2 warning, 3 critical
    IsAvailable         INTEGER NOT NULL DEFAULT 1,
    InMaintenance       INTEGER NOT NULL DEFAULT 0,
    MaintenanceUntilUtc TEXT,
    MaintenanceActionId INTEGER,                          -- the queued action an optimistic maintenance flag waits on
    IsDeleted           INTEGER NOT NULL DEFAULT 0,
    AgentManaged        INTEGER NOT NULL DEFAULT 0,
    Disabled            INTEGER NOT NULL DEFAULT 0,
    Untracked           INTEGER NOT NULL DEFAULT 0,       -- fetched on demand for a class outside Object.TrackedClasses
    TotalAlerts         INTEGER NOT NULL DEFAULT 0,
    TotalCritical       INTEGER NOT NULL DEFAULT 0,
    LastModifiedUtc     TEXT
);
CREATE INDEX IF NOT EXISTS IX_ScomObject_Class ON ScomObject (ClassName);
CREATE INDEX IF NOT EXISTS IX_ScomObject_Host ON ScomObject (HostComputer);
CREATE INDEX IF NOT EXISTS IX_ScomObject_Kind ON ScomObject (Kind);

-- Discovered properties of an object, fetched on demand (FetchObjectDetail).
CREATE TABLE IF NOT EXISTS ObjectDetail (
    ObjectId       TEXT PRIMARY KEY COLLATE NOCASE,
    PropertiesJson TEXT NOT NULL DEFAULT '{}',
    FetchedUtc     TEXT
);

-- Group and distributed-application membership, materialised by the service.
CREATE TABLE IF NOT EXISTS GroupMember (
    GroupId  TEXT NOT NULL COLLATE NOCASE,
    ObjectId TEXT NOT NULL COLLATE NOCASE,
    PRIMARY KEY (GroupId, ObjectId)
);
CREATE INDEX IF NOT EXISTS IX_GroupMember_Object ON GroupMember (ObjectId);

-- One row per group whose membership the service has synchronised.
CREATE TABLE IF NOT EXISTS GroupSync (
    GroupId   TEXT PRIMARY KEY COLLATE NOCASE,
    SyncedUtc TEXT
);

CREATE TABLE IF NOT EXISTS ObjectRelation (
    SourceId TEXT NOT NULL COLLATE NOCASE,
    TargetId TEXT NOT NULL COLLATE NOCASE,
    Kind     TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (SourceId, TargetId, Kind)
);
CREATE INDEX IF NOT EXISTS IX_ObjectRelation_Target ON ObjectRelation (TargetId);

-- Health state changes of objects (MonitorId '' for the object's rollup) and of their monitors.
CREATE TABLE IF NOT EXISTS StateChange (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    ObjectId            TEXT NOT NULL COLLATE NOCASE,
    ObjectName          TEXT NOT NULL DEFAULT '',
    MonitorId           TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    MonitorName         TEXT NOT NULL DEFAULT '',
    OldState            INTEGER NOT NULL DEFAULT 0,
    NewState            INTEGER NOT NULL DEFAULT 0,
    OldOperationalState TEXT NOT NULL DEFAULT '',
    NewOperationalState TEXT NOT NULL DEFAULT '',
    TimeUtc             TEXT NOT NULL,
    Context             TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_StateChange_Object ON StateChange (ObjectId, TimeUtc);

-- The monitor tree of an object (Health Explorer), fetched on demand (FetchMonitors).
CREATE TABLE IF NOT EXISTS MonitorState (
    ObjectId        TEXT NOT NULL COLLATE NOCASE,
    MonitorId       TEXT NOT NULL COLLATE NOCASE,
    MonitorName     TEXT NOT NULL DEFAULT '',
    Category        TEXT NOT NULL DEFAULT '',
    CategoryLabel   TEXT NOT NULL DEFAULT '',
    ParentMonitorId TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    Depth           INTEGER NOT NULL DEFAULT 0,
    IsAggregate     INTEGER NOT NULL DEFAULT 0,
    HealthState     INTEGER NOT NULL DEFAULT 0,
    LastModified    TEXT,
    HasOverride     INTEGER NOT NULL DEFAULT 0,
    ConfigJson      TEXT NOT NULL DEFAULT '{}',   -- resetKind (unit, aggregate, dependency), dependencies [...]
    FetchedUtc      TEXT,
    PRIMARY KEY (ObjectId, MonitorId)
);

-- When one monitor's state-change history was last read for an object (FetchMonitorHistory).
CREATE TABLE IF NOT EXISTS MonitorHistoryFetch (
    ObjectId   TEXT NOT NULL COLLATE NOCASE,
    MonitorId  TEXT NOT NULL COLLATE NOCASE,
    FetchedUtc TEXT,
    PRIMARY KEY (ObjectId, MonitorId)
);

-- Diagnostics and recoveries of monitors, from the management pack catalog.
CREATE TABLE IF NOT EXISTS MonitorAction (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    MonitorId      TEXT NOT NULL COLLATE NOCASE,
    Kind           TEXT NOT NULL DEFAULT 'diagnostic',   -- diagnostic, recovery
    Label          TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    ExecuteOnState TEXT NOT NULL DEFAULT '',
    ResetMonitor   INTEGER NOT NULL DEFAULT 0,
    Enabled        INTEGER NOT NULL DEFAULT 1,
    TimeoutSeconds INTEGER NOT NULL DEFAULT 60
);
CREATE INDEX IF NOT EXISTS IX_MonitorAction_Monitor ON MonitorAction (MonitorId);

-- Product knowledge of a rule or monitor, fetched on demand (FetchKnowledge).
CREATE TABLE IF NOT EXISTS Knowledge (
    WorkflowId TEXT PRIMARY KEY COLLATE NOCASE,
    Html       TEXT NOT NULL DEFAULT '',
    FetchedUtc TEXT
);

-- An object's effective configuration document, fetched on demand (FetchEffectiveConfig).
CREATE TABLE IF NOT EXISTS EffectiveConfig (
    ObjectId   TEXT NOT NULL COLLATE NOCASE,
    Recursive  INTEGER NOT NULL DEFAULT 0,
    Json       TEXT NOT NULL DEFAULT '',
    Source     TEXT NOT NULL DEFAULT '',      -- sdk, sql
    ElapsedMs  INTEGER NOT NULL DEFAULT 0,
    FetchedUtc TEXT,
    PRIMARY KEY (ObjectId, Recursive)
);

-- Performance series (one per object, perf object, counter and instance) and their live samples.
CREATE TABLE IF NOT EXISTS PerfSeries (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    ObjectId       TEXT NOT NULL COLLATE NOCASE,
    ObjectName     TEXT NOT NULL DEFAULT '',     -- the performance object, e.g. "Processor"
    CounterName    TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    InstanceName   TEXT NOT NULL DEFAULT '',
    DisplaySuffix  TEXT NOT NULL DEFAULT '',
    EntityGuid     TEXT NOT NULL DEFAULT '',     -- the managed entity the warehouse knows the series by
    LastSampleUtc  TEXT,
    LastValue      REAL,
    LastFetchedUtc TEXT,
    TouchedUtc     TEXT,                         -- last time a page showed it: the service keeps touched series fresh
    Pinned         INTEGER NOT NULL DEFAULT 0,
    PinnedBy       TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_PerfSeries_Object ON PerfSeries (ObjectId);
CREATE INDEX IF NOT EXISTS IX_PerfSeries_Counter ON PerfSeries (CounterName);

CREATE TABLE IF NOT EXISTS PerfSample (
    SeriesId INTEGER NOT NULL,
    TimeUtc  TEXT NOT NULL,
    Value    REAL NOT NULL,
    PRIMARY KEY (SeriesId, TimeUtc)
);

-- Data Warehouse rollups read for a series (Grain Raw, Hourly, Daily), and the windows read.
CREATE TABLE IF NOT EXISTS PerfWarehouseSample (
    SeriesId INTEGER NOT NULL,
    Grain    TEXT NOT NULL,
    TimeUtc  TEXT NOT NULL,
    Avg      REAL NOT NULL,
    Min      REAL,
    Max      REAL,
    PRIMARY KEY (SeriesId, Grain, TimeUtc)
);
CREATE TABLE IF NOT EXISTS PerfWarehouseFetch (
    SeriesId   INTEGER NOT NULL,
    Grain      TEXT NOT NULL,
    FromUtc    TEXT NOT NULL,
    ToUtc      TEXT NOT NULL,
    FetchedUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_PerfWarehouseFetch ON PerfWarehouseFetch (SeriesId, Grain);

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

-- Catalog: workflows, overrides, tasks and task runs, watchers, notification subscriptions.
-- Idempotent; dates are UTC text, booleans 0/1. The service fills these from SCOM; TaskRun rows are the web app's own.

CREATE TABLE IF NOT EXISTS Workflow (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    Name           TEXT NOT NULL DEFAULT '',
    Type           TEXT NOT NULL DEFAULT '',
    ClassId        TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ClassName      TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    MpName         TEXT NOT NULL DEFAULT '',
    Category       TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    Enabled        INTEGER NOT NULL DEFAULT 1,
    ParametersJson TEXT NOT NULL DEFAULT '',
    AlertInfoJson  TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_Workflow_Class ON Workflow (ClassId);

CREATE TABLE IF NOT EXISTS Override (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    DisplayName    TEXT NOT NULL DEFAULT '',
    WorkflowId     TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    WorkflowName   TEXT NOT NULL DEFAULT '',
    WorkflowType   TEXT NOT NULL DEFAULT '',
    Property       TEXT NOT NULL DEFAULT '',
    Value          TEXT NOT NULL DEFAULT '',
    ContextKind    TEXT NOT NULL DEFAULT 'class',
    ContextId      TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ContextName    TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    MpName         TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    Enabled        INTEGER NOT NULL DEFAULT 1,
    Enforced       INTEGER NOT NULL DEFAULT 0,
    LastModified   TEXT
);
CREATE INDEX IF NOT EXISTS IX_Override_Workflow ON Override (WorkflowId);
CREATE INDEX IF NOT EXISTS IX_Override_Context ON Override (ContextId);

CREATE TABLE IF NOT EXISTS Task (
    Id              TEXT PRIMARY KEY COLLATE NOCASE,
    Name            TEXT NOT NULL DEFAULT '',
    DisplayName     TEXT NOT NULL DEFAULT '',
    Description     TEXT NOT NULL DEFAULT '',
    TargetClassId   TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    TargetClassName TEXT NOT NULL DEFAULT '',
    ManagementPack  TEXT NOT NULL DEFAULT '',
    Category        TEXT NOT NULL DEFAULT '',
    ParametersJson  TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_Task_Class ON Task (TargetClassId);

CREATE TABLE IF NOT EXISTS ConsoleTask (
    Id             TEXT PRIMARY KEY COLLATE NOCASE,
    Label          TEXT NOT NULL DEFAULT '',
    Description    TEXT NOT NULL DEFAULT '',
    ManagementPack TEXT NOT NULL DEFAULT '',
    Category       TEXT NOT NULL DEFAULT '',
    Application    TEXT NOT NULL DEFAULT '',
    TargetClassId  TEXT NOT NULL DEFAULT '' COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS TaskRun (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    ActionId       INTEGER,
    TaskId         TEXT NOT NULL DEFAULT '',
    TaskName       TEXT NOT NULL DEFAULT '',
    ObjectId       TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ObjectName     TEXT NOT NULL DEFAULT '',
    BatchId        TEXT NOT NULL DEFAULT '',
    RequestedBy    TEXT NOT NULL DEFAULT '',
    ParametersJson TEXT NOT NULL DEFAULT '',
    Status         TEXT NOT NULL DEFAULT 'Queued',
    Output         TEXT NOT NULL DEFAULT '',
    Error          TEXT NOT NULL DEFAULT '',
    RequestedUtc   TEXT,
    StartedUtc     TEXT,
    CompletedUtc   TEXT
);
CREATE INDEX IF NOT EXISTS IX_TaskRun_Object ON TaskRun (ObjectId);
CREATE INDEX IF NOT EXISTS IX_TaskRun_Batch ON TaskRun (BatchId);

CREATE TABLE IF NOT EXISTS Watcher (
    Id            TEXT PRIMARY KEY COLLATE NOCASE,
    Kind          TEXT NOT NULL DEFAULT '',
    Name          TEXT NOT NULL DEFAULT '',
    WatcherName   TEXT NOT NULL DEFAULT '',
    DestinationMp TEXT NOT NULL DEFAULT '',
    ClassName     TEXT NOT NULL DEFAULT '',
    TargetMode    TEXT NOT NULL DEFAULT '',
    TargetName    TEXT NOT NULL DEFAULT '',
    ConfigJson    TEXT NOT NULL DEFAULT '',
    CreatedBy     TEXT NOT NULL DEFAULT '',
    CreatedUtc    TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS NotificationSubscription (
    Id               TEXT PRIMARY KEY COLLATE NOCASE,
    Name             TEXT NOT NULL DEFAULT '',
    DisplayName      TEXT NOT NULL DEFAULT '',
    Description      TEXT NOT NULL DEFAULT '',
    Criteria         TEXT NOT NULL DEFAULT '',
    CriteriaEditable INTEGER NOT NULL DEFAULT 1,
    Channels         TEXT NOT NULL DEFAULT '',
    ChannelIds       TEXT NOT NULL DEFAULT '',
    Recipients       TEXT NOT NULL DEFAULT '',
    RecipientIds     TEXT NOT NULL DEFAULT '',
    Groups           TEXT NOT NULL DEFAULT '',
    Classes          TEXT NOT NULL DEFAULT '',
    Enabled          INTEGER NOT NULL DEFAULT 1,
    LastModified     TEXT
);

-- Maintenance mode (MaintenanceRepository). Dates are UTC text; booleans 0/1.
-- One maintenance window of one object as SCOM recorded it; EndUtc NULL: open with no end known.
-- Source: 'pulse', 'schedule', 'console', ...; Coverage/CoverageSample: for a group, how many members it covered and a few names.
CREATE TABLE IF NOT EXISTS MaintenanceWindow (
    Id               INTEGER PRIMARY KEY AUTOINCREMENT,
    ObjectId         TEXT NOT NULL DEFAULT '' COLLATE NOCASE,
    ObjectName       TEXT NOT NULL DEFAULT '',
    ObjectKind       TEXT NOT NULL DEFAULT '',
    ClassDisplayName TEXT NOT NULL DEFAULT '',
    HostComputer     TEXT NOT NULL DEFAULT '',
    StartUtc         TEXT NOT NULL,
    EndUtc           TEXT,
    Reason           TEXT NOT NULL DEFAULT '',
    Comment          TEXT NOT NULL DEFAULT '',
    User             TEXT NOT NULL DEFAULT '',
    Source           TEXT NOT NULL DEFAULT '',
    Recursive        INTEGER NOT NULL DEFAULT 0,
    Coverage         TEXT NOT NULL DEFAULT '',
    CoverageSample   TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS IX_MaintenanceWindow_Object ON MaintenanceWindow (ObjectId, StartUtc);
CREATE INDEX IF NOT EXISTS IX_MaintenanceWindow_End ON MaintenanceWindow (EndUtc);

-- SCOM's own maintenance schedules. TargetIds: JSON array of object ids; RecurrenceJson: see Recurrence in NativeSchedule.cs;
-- ActiveStartUtc/ActiveEndUtc: the series' start and end; EndUtc: end of the window running now.
CREATE TABLE IF NOT EXISTS NativeSchedule (
    Id                 TEXT PRIMARY KEY COLLATE NOCASE,
    Name               TEXT NOT NULL DEFAULT '',
    Enabled            INTEGER NOT NULL DEFAULT 1,
    Status             TEXT NOT NULL DEFAULT '',
    IsRecurring        INTEGER NOT NULL DEFAULT 0,
    DurationMinutes    INTEGER NOT NULL DEFAULT 60,
    Recursive          INTEGER NOT NULL DEFAULT 1,
    RecurrenceKind     TEXT NOT NULL DEFAULT '',
    RecurrenceEditable INTEGER NOT NULL DEFAULT 1,
    RecurrenceJson     TEXT NOT NULL DEFAULT '',
    RecurrenceText     TEXT NOT NULL DEFAULT '',
    Reason             TEXT NOT NULL DEFAULT '',
    Comment            TEXT NOT NULL DEFAULT '',
    User               TEXT NOT NULL DEFAULT '',
    TargetIds          TEXT NOT NULL DEFAULT '[]',
    TargetNames        TEXT NOT NULL DEFAULT '',
    LastRunUtc         TEXT,
    NextRunUtc         TEXT,
    EndUtc             TEXT,
    ActiveStartUtc     TEXT,
    ActiveEndUtc       TEXT,
    LastModified       TEXT
);
