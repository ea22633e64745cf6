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
