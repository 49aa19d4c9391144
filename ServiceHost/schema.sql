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
    AlternateAcronym TEXT NULL,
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
    AlternateLabel TEXT NULL,
    SourceIndex INTEGER NOT NULL,
    BaseKV INTEGER NOT NULL DEFAULT 0
);

CREATE VIEW ActiveMeasurements AS
SELECT 'PPA:' || Measurement.PointID AS ID, Measurement.SignalID, Measurement.PointTag, Device.Acronym AS Device,
    SignalType.Acronym AS SignalType, Measurement.Adder, Measurement.Multiplier, Device.Longitude, Device.Latitude,
    Phasor.BaseKV, Phasor.Phase
FROM Measurement
    JOIN SignalType ON SignalType.ID = Measurement.SignalTypeID
    LEFT JOIN Device ON Device.ID = Measurement.DeviceID
    LEFT JOIN Phasor ON Phasor.DeviceID = Measurement.DeviceID AND Phasor.SourceIndex = Measurement.PhasorSourceIndex
WHERE Measurement.Enabled <> 0 AND COALESCE(Device.Enabled, 1) <> 0;

CREATE VIEW PhasorValues AS
SELECT Phasor.ID, Magnitude.SignalID AS SignalID, Device.Acronym AS Device, Phasor.Label, Phasor.AlternateLabel,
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

-- The configuration web API (010).
CREATE TABLE Vendor(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL,
    Name TEXT NOT NULL,
    URL TEXT NULL
);

CREATE TABLE VendorDevice(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    VendorID INTEGER NOT NULL REFERENCES Vendor(ID),
    Name TEXT NOT NULL,
    Description TEXT NULL,
    URL TEXT NULL
);

CREATE VIEW VendorDeviceDetail AS
SELECT VendorDevice.ID, VendorDevice.VendorID, Vendor.Acronym AS VendorAcronym, Vendor.Name AS VendorName, VendorDevice.Name,
    VendorDevice.Description, VendorDevice.URL
FROM VendorDevice JOIN Vendor ON Vendor.ID = VendorDevice.VendorID;

CREATE TABLE Historian(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL,
    Name TEXT NOT NULL DEFAULT '',
    AssemblyName TEXT NOT NULL DEFAULT '',
    TypeName TEXT NOT NULL DEFAULT '',
    ConnectionString TEXT NOT NULL DEFAULT '',
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AuthenticationProvider(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    ConnectionString TEXT NOT NULL DEFAULT '',
    Enabled INTEGER NOT NULL DEFAULT 0
);

-- An output stream sends on its devices' phasors, digitals and analogs, and the measurements of OutputStreamMeasurement.
CREATE TABLE OutputStream(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL DEFAULT '',
    ConnectionString TEXT NOT NULL DEFAULT '',
    Enabled INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OutputStreamDevice(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterID INTEGER NOT NULL REFERENCES OutputStream(ID),
    IDCode INTEGER NOT NULL DEFAULT 0,
    Acronym TEXT NOT NULL,
    Name TEXT NOT NULL DEFAULT '',
    PhasorDataFormat INTEGER NOT NULL DEFAULT 1,
    FrequencyDataFormat INTEGER NOT NULL DEFAULT 1,
    AnalogDataFormat INTEGER NOT NULL DEFAULT 1,
    CoordinateFormat INTEGER NOT NULL DEFAULT 1,
    LoadOrder INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OutputStreamDevicePhasor(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    OutputStreamDeviceID INTEGER NOT NULL REFERENCES OutputStreamDevice(ID),
    Label TEXT NOT NULL DEFAULT '',
    Type TEXT NOT NULL DEFAULT 'V',
    Phase TEXT NOT NULL DEFAULT '+',
    AngleSignalID TEXT NOT NULL,
    MagnitudeSignalID TEXT NOT NULL,
    LoadOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OutputStreamDeviceDigital(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    OutputStreamDeviceID INTEGER NOT NULL REFERENCES OutputStreamDevice(ID),
    OutputMeasurementID TEXT NOT NULL,
    Label TEXT NOT NULL DEFAULT '',
    LoadOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OutputStreamDeviceAnalog(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    OutputStreamDeviceID INTEGER NOT NULL REFERENCES OutputStreamDevice(ID),
    OutputMeasurementID TEXT NOT NULL,
    Label TEXT NOT NULL DEFAULT '',
    Type INTEGER NOT NULL DEFAULT 0,
    LoadOrder INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE OutputStreamMeasurement(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AdapterID INTEGER NOT NULL REFERENCES OutputStream(ID),
    HistorianID INTEGER NULL,
    PointID INTEGER NOT NULL,
    SignalReference TEXT NOT NULL DEFAULT '',
    UNIQUE(AdapterID, PointID)
);

-- Measurements written by bulk adapters; their point tags are never regenerated.
CREATE TABLE BulkAdapterMappings(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    OutputMeasurementID TEXT NOT NULL
);

-- Columns of the core tables that the web API reads and writes.
ALTER TABLE Device ADD COLUMN ParentID INTEGER NULL REFERENCES Device(ID);
ALTER TABLE Device ADD COLUMN AccessID INTEGER NOT NULL DEFAULT 0;
ALTER TABLE Device ADD COLUMN VendorDeviceID INTEGER NULL REFERENCES VendorDevice(ID);
ALTER TABLE SignalType ADD COLUMN Suffix TEXT NOT NULL DEFAULT '';
UPDATE SignalType SET Suffix = CASE Acronym WHEN 'IPHM' THEN 'PM' WHEN 'VPHM' THEN 'PM' WHEN 'IPHA' THEN 'PA' WHEN 'VPHA' THEN 'PA'
    WHEN 'FREQ' THEN 'FQ' WHEN 'DFDT' THEN 'DF' WHEN 'ALOG' THEN 'AV' WHEN 'FLAG' THEN 'ST' WHEN 'DIGI' THEN 'DV' WHEN 'CALC' THEN 'CV'
    WHEN 'STAT' THEN 'ST' WHEN 'ALRM' THEN 'AL' WHEN 'QUAL' THEN 'QF' ELSE '' END;
ALTER TABLE Measurement ADD COLUMN HistorianID INTEGER NULL REFERENCES Historian(ID);
ALTER TABLE Measurement ADD COLUMN AlternateTag TEXT NULL;
ALTER TABLE Measurement ADD COLUMN AlternateTag2 TEXT NULL;
ALTER TABLE Measurement ADD COLUMN AlternateTag3 TEXT NULL;
ALTER TABLE Measurement ADD COLUMN SignalReference TEXT NOT NULL DEFAULT '';
ALTER TABLE Measurement ADD COLUMN Description TEXT NULL;
ALTER TABLE Measurement ADD COLUMN Internal INTEGER NOT NULL DEFAULT 1;
ALTER TABLE Measurement ADD COLUMN Subscribed INTEGER NOT NULL DEFAULT 0;
ALTER TABLE Measurement ADD COLUMN Manual INTEGER NOT NULL DEFAULT 0;
ALTER TABLE Phasor ADD COLUMN Type TEXT NOT NULL DEFAULT 'V';
ALTER TABLE Phasor ADD COLUMN Phase TEXT NOT NULL DEFAULT '+';

CREATE VIEW DeviceDetail AS
SELECT Device.ID, Device.ParentID, Parent.Acronym AS ParentAcronym, Device.AccessID, Device.Acronym, COALESCE(Device.Name, '') AS Name,
    Device.VendorDeviceID, Device.Enabled
FROM Device LEFT JOIN Device AS Parent ON Parent.ID = Device.ParentID;

CREATE VIEW MeasurementDetail AS
SELECT Measurement.*, Device.Acronym AS DeviceAcronym, VendorDevice.VendorID, Vendor.Acronym AS VendorAcronym,
    SignalType.Acronym AS SignalAcronym, SignalType.Suffix AS SignalTypeSuffix
FROM Measurement
    JOIN SignalType ON SignalType.ID = Measurement.SignalTypeID
    LEFT JOIN Device ON Device.ID = Measurement.DeviceID
    LEFT JOIN VendorDevice ON VendorDevice.ID = Device.VendorDeviceID
    LEFT JOIN Vendor ON Vendor.ID = VendorDevice.VendorID;
