-- The schema of the service's local database, applied each time the service opens it.
CREATE TABLE IF NOT EXISTS DeviceType (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Description TEXT);
CREATE TABLE IF NOT EXISTS Credential (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserName TEXT, Password TEXT);
CREATE TABLE IF NOT EXISTS DeviceModel (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, DeviceTypeId INTEGER, CredentialsId INTEGER, SchedulePolicy TEXT);
CREATE TABLE IF NOT EXISTS DeviceProperties (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Value TEXT, IsEncrypted INTEGER);
CREATE TABLE IF NOT EXISTS DeviceModelPropertiesMapper (Id INTEGER PRIMARY KEY AUTOINCREMENT, DeviceModelId INTEGER, DevicePropertyId INTEGER);
CREATE TABLE IF NOT EXISTS Asset (Id INTEGER PRIMARY KEY AUTOINCREMENT, ServiceTag TEXT, Name TEXT, DeviceModelId INTEGER);
CREATE TABLE IF NOT EXISTS AssetOverview (Id INTEGER PRIMARY KEY AUTOINCREMENT, ServiceTag TEXT, DeviceType TEXT, DeviceTypeDescription TEXT, Model TEXT, Inventory TEXT);
CREATE TABLE IF NOT EXISTS SerialNumberServiceTagMapper (Id INTEGER PRIMARY KEY AUTOINCREMENT, SerialNumber TEXT, ServiceTag TEXT, DeviceModelId INTEGER);
CREATE TABLE IF NOT EXISTS ApplicationSetting (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Value TEXT, IsEncrypted INTEGER);
CREATE TABLE IF NOT EXISTS SupportCase (Id INTEGER PRIMARY KEY AUTOINCREMENT, CaseNumber TEXT, AlertId TEXT, ServiceTag TEXT, IsBasicWarranty INTEGER, CreatedDate TEXT);
-- The device models whose credentials may still be in the registry of an older version.
INSERT INTO DeviceModel (Name) SELECT 'Windows' WHERE NOT EXISTS (SELECT 1 FROM DeviceModel WHERE Name = 'Windows');
INSERT INTO DeviceModel (Name) SELECT 'Linux' WHERE NOT EXISTS (SELECT 1 FROM DeviceModel WHERE Name = 'Linux');
INSERT INTO DeviceModel (Name) SELECT 'VM' WHERE NOT EXISTS (SELECT 1 FROM DeviceModel WHERE Name = 'VM');
INSERT INTO DeviceModel (Name) SELECT 'PowerConnect' WHERE NOT EXISTS (SELECT 1 FROM DeviceModel WHERE Name = 'PowerConnect');
INSERT INTO DeviceModel (Name) SELECT 'IDrac7' WHERE NOT EXISTS (SELECT 1 FROM DeviceModel WHERE Name = 'IDrac7');
