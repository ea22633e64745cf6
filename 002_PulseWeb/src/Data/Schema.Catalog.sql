-- Catalog: workflows, overrides, tasks and task runs, watchers, notification subscriptions (adminB's area).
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
