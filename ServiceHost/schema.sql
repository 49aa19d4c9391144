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

CREATE TABLE Device(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT NULL,
    Longitude REAL NULL,
    Latitude REAL NULL,
    Enabled INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE SignalType(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL
);

INSERT INTO SignalType(Acronym, Name) VALUES
    ('IPHM', 'Current Magnitude'), ('IPHA', 'Current Phase Angle'), ('VPHM', 'Voltage Magnitude'),
    ('VPHA', 'Voltage Phase Angle'), ('FREQ', 'Frequency'), ('DFDT', 'Frequency Delta (dF/dt)'),
    ('ALOG', 'Analog Value'), ('FLAG', 'Status Flags'), ('DIGI', 'Digital Value'), ('CALC', 'Calculated Value'),
    ('STAT', 'Statistic'), ('ALRM', 'Alarm'), ('QUAL', 'Quality Flags');

-- One signal; its key is 'PPA:' || PointID. SignalID is a GUID in upper-case text.
CREATE TABLE Measurement(
    PointID INTEGER PRIMARY KEY AUTOINCREMENT,
    SignalID TEXT NOT NULL UNIQUE,
    DeviceID INTEGER NULL REFERENCES Device(ID),
    PointTag TEXT NOT NULL UNIQUE,
    SignalTypeID INTEGER NOT NULL REFERENCES SignalType(ID),
    PhasorSourceIndex INTEGER NULL,
    Adder REAL NOT NULL DEFAULT 0,
    Multiplier REAL NOT NULL DEFAULT 1,
    Enabled INTEGER NOT NULL DEFAULT 1
);

-- One phasor of a device; its magnitude and angle measurements are those of the device whose
-- PhasorSourceIndex is the phasor's SourceIndex.
CREATE TABLE Phasor(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    DeviceID INTEGER NOT NULL REFERENCES Device(ID),
    Label TEXT NOT NULL,
    SourceIndex INTEGER NOT NULL
);

CREATE VIEW ActiveMeasurements AS
SELECT 'PPA:' || Measurement.PointID AS ID, Measurement.SignalID, Measurement.PointTag, Device.Acronym AS Device,
    SignalType.Acronym AS SignalType, Measurement.Adder, Measurement.Multiplier, Device.Longitude, Device.Latitude
FROM Measurement
    JOIN SignalType ON SignalType.ID = Measurement.SignalTypeID
    LEFT JOIN Device ON Device.ID = Measurement.DeviceID
WHERE Measurement.Enabled <> 0 AND COALESCE(Device.Enabled, 1) <> 0;

CREATE VIEW PhasorValues AS
SELECT Phasor.ID, Magnitude.SignalID AS SignalID, Device.Acronym AS Device, Phasor.Label,
    Magnitude.SignalID AS MagnitudeSignalID, Angle.SignalID AS AngleSignalID, Device.Longitude, Device.Latitude
FROM Phasor
    JOIN Device ON Device.ID = Phasor.DeviceID
    LEFT JOIN Measurement AS Magnitude ON Magnitude.DeviceID = Phasor.DeviceID AND Magnitude.PhasorSourceIndex = Phasor.SourceIndex
        AND Magnitude.SignalTypeID IN (SELECT ID FROM SignalType WHERE Acronym IN ('VPHM', 'IPHM'))
    LEFT JOIN Measurement AS Angle ON Angle.DeviceID = Phasor.DeviceID AND Angle.PhasorSourceIndex = Phasor.SourceIndex
        AND Angle.SignalTypeID IN (SELECT ID FROM SignalType WHERE Acronym IN ('VPHA', 'IPHA'));

-- Events opened (StartTime) and closed (EndTime) by alarm measurements; EventGuid is their AlarmID.
CREATE TABLE EventDetails(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    EventGuid TEXT NOT NULL UNIQUE,
    Type TEXT NOT NULL,
    Details TEXT NOT NULL DEFAULT '',
    StartTime TEXT NOT NULL,
    EndTime TEXT NULL
);
