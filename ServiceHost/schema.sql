-- Configuration database of the service, in its plainest working form.

CREATE TABLE CustomActionAdapter(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterName TEXT NOT NULL,
    AssemblyName TEXT NOT NULL DEFAULT '',
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NOT NULL DEFAULT '',
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE CustomInputAdapter(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterName TEXT NOT NULL,
    AssemblyName TEXT NOT NULL DEFAULT '',
    TypeName TEXT NOT NULL,
    ConnectionString TEXT NOT NULL DEFAULT '',
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0
);
