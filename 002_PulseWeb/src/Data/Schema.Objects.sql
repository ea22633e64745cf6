-- Objects, groups, monitors, performance, knowledge and effective configuration (helper "objects").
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
