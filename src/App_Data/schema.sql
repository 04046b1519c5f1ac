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

-- Times and tasks

-- Materials and variations

-- Notes

-- Stocktake

-- CRM data warehouse
