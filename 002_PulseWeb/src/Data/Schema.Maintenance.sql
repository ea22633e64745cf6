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
