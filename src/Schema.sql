-- The report database's layout. The loaders read columns by position, so the column order of
-- every table is fixed. Times are Windows file times (100 ns ticks since 1601, UTC).

CREATE TABLE TaskEvent (
    id INTEGER PRIMARY KEY,
    tableId INTEGER,
    severity INTEGER,
    timestamp INTEGER
);

CREATE TABLE ParentalControlApplicationControlAppFinishEvent (
    TaskEvent_id INTEGER,
    action INTEGER,
    userName TEXT,
    uuid TEXT,
    appId INTEGER,
    appName TEXT,
    appPath TEXT,
    startTime INTEGER,
    stopTime INTEGER
);

CREATE TABLE ParentalControlApplicationControlAppStartEvent (
    TaskEvent_id INTEGER,
    action INTEGER,
    userName TEXT,
    uuid TEXT,
    startTime INTEGER,
    appId INTEGER,
    appName TEXT,
    appPath TEXT
);

CREATE TABLE ParentalControlFileDownloadEvent (
    TaskEvent_id INTEGER,
    action INTEGER,
    url TEXT,
    domain TEXT,
    extension TEXT,
    filename TEXT,
    userName TEXT,
    contentCategory INTEGER
);

CREATE TABLE ParentalControlPersonalInfoControlEvent (
    TaskEvent_id INTEGER,
    userName TEXT,
    recipient TEXT,
    personalInfo TEXT,
    keyword TEXT,
    protocol INTEGER
);

-- categories is a bit mask: category n sets bit n-1; 0 means no category.
CREATE TABLE ParentalControlWebSiteEvent (
    TaskEvent_id INTEGER,
    action INTEGER,
    url TEXT,
    domain TEXT,
    userName TEXT,
    categories INTEGER
);

CREATE TABLE ParentalControlWebsiteStatistics (
    interval INTEGER,
    userName TEXT,
    domain TEXT,
    categories INTEGER,
    allowedRequests INTEGER,
    blockedRequests INTEGER
);

-- Every value of WebsiteCategory; the category report joins the masks against it.
CREATE TABLE ParentalControlWebsiteCategoryEnum (
    value INTEGER PRIMARY KEY
);

INSERT INTO ParentalControlWebsiteCategoryEnum (value) VALUES
    (0), (1), (2), (3), (4), (5), (6), (7), (8), (9), (10), (11), (12), (13), (14), (15), (16),
    (17), (18), (20), (21), (22), (27), (28), (34), (35), (36), (37), (38), (39), (40), (41),
    (42), (43), (44), (45), (46);

-- stopTime is NULL while the program runs; the reports then end the period at lastWorkTime.
CREATE TABLE ParentalControlApplicationUsageStatistics (
    appId INTEGER,
    appName TEXT,
    appPath TEXT,
    uuid TEXT,
    userName TEXT,
    startTime INTEGER,
    stopTime INTEGER,
    lastWorkTime INTEGER,
    isValid INTEGER
);

CREATE TABLE ParentalControlComputerUsageStatistics (
    uuid TEXT,
    userName TEXT,
    startTime INTEGER,
    stopTime INTEGER,
    lastWorkTime INTEGER,
    isValid INTEGER
);

CREATE TABLE ParentalControlInternetUsageStatistics (
    uuid TEXT,
    userName TEXT,
    startTime INTEGER,
    stopTime INTEGER,
    lastWorkTime INTEGER,
    isValid INTEGER
);
