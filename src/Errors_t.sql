-- The table DBHelper.SaveError writes error reports to.
CREATE TABLE Errors_t (
    Timestamp DATETIME,
    ErrorID INT,
    ErrorDesc VARCHAR(8000),
    provider VARCHAR(255),
    applist VARCHAR(8000),
    IP VARCHAR(64),
    OS VARCHAR(255),
    OSver VARCHAR(255),
    plugin_ver VARCHAR(255),
    browser VARCHAR(1000),
    Stacktrace VARCHAR(8000)
);
