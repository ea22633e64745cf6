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
