-- The SCOM Pulse cache. Db.Initialize runs this on every start: each statement must be idempotent.
-- Dates are UTC text ("2024-05-01T13:45:00Z"); booleans are 0/1.

CREATE TABLE IF NOT EXISTS Settings (
    Key   TEXT PRIMARY KEY COLLATE NOCASE,
    Value TEXT NOT NULL DEFAULT ''
);
