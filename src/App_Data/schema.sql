-- The main database (TelrevelDataContext) and the CRM data warehouse (CRMDataWarehouseEntities).
-- Applied by the host to a new database file.

-- Users and sign-in
CREATE TABLE Role (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL);
CREATE TABLE RolePermission (Id INTEGER PRIMARY KEY AUTOINCREMENT, RoleId INTEGER NOT NULL REFERENCES Role(Id), PermissionId INTEGER NOT NULL);
CREATE TABLE User (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Username TEXT NOT NULL,
    Email TEXT,
    FirstName TEXT,
    LastName TEXT,
    Fullname TEXT,
    MobileNumber TEXT,
    RoleId INTEGER REFERENCES Role(Id),
    Deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE MobileToken (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Token TEXT NOT NULL,
    UserId INTEGER NOT NULL REFERENCES User(Id),
    IssuedTimestamp DATETIME NOT NULL,
    ExpiresTimestamp DATETIME NOT NULL,
    LastTokenRenewedTimestamp DATETIME);

-- Jobs
CREATE TABLE Brand (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL);
CREATE TABLE JobType (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL);
CREATE TABLE JobStatus (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, NextStatusId INTEGER REFERENCES JobStatus(Id));
CREATE TABLE Job (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    MsCrmSiteId TEXT NOT NULL,
    StatusId INTEGER REFERENCES JobStatus(Id),
    TypeId INTEGER REFERENCES JobType(Id),
    BrandId INTEGER NOT NULL REFERENCES Brand(Id),
    Deleted INTEGER NOT NULL DEFAULT 0,
    MoneyworksJobSheetId TEXT,
    Description TEXT,
    JobDesignTime NUMERIC NOT NULL DEFAULT 0,
    JobPrewireTime NUMERIC NOT NULL DEFAULT 0,
    JobFitoffTime NUMERIC NOT NULL DEFAULT 0,
    JobProgrammingTime NUMERIC NOT NULL DEFAULT 0,
    JobProjectManagementTime NUMERIC NOT NULL DEFAULT 0);

-- Times and tasks

-- Materials and variations
CREATE TABLE Product (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL,
    Description TEXT,
    Supplier TEXT,
    Cost NUMERIC NOT NULL DEFAULT 0,
    Retail NUMERIC NOT NULL DEFAULT 0,
    BrandId INTEGER REFERENCES Brand(Id),
    Deleted INTEGER NOT NULL DEFAULT 0);

-- Notes

-- Stocktake

-- CRM data warehouse
