-- Failover coordination database schema, accepted as is by SQL Server and SQLite.
-- The watcher's active site is the one row with Status = 1 and Deprecated = 0.

CREATE TABLE Site
(
    Name VARCHAR(64) NOT NULL PRIMARY KEY,
    Status INT NOT NULL DEFAULT 0,
    Deprecated BIT NOT NULL DEFAULT 0,
    StatusUpdatedAt DATETIME NULL,
    StatusUpdatedBy VARCHAR(128) NULL
);

CREATE TABLE FailoverHistory
(
    ChangedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PreviousActive VARCHAR(64) NULL,
    NewActive VARCHAR(64) NOT NULL,
    ChangedBy VARCHAR(128) NOT NULL,
    Reason VARCHAR(512) NOT NULL
);
