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
