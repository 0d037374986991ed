-- The PMS database tables the module uses, in SQLite form (see README: sqlite3 <file> < schema.sql).

-- Hotel of this installation; LoadConfig puts HOTELWEB into every log event.
CREATE TABLE INITINFO (
    HOTELWEB varchar(128)
);
INSERT INTO INITINFO (HOTELWEB) VALUES ('www.hotel.example');

-- Settings the module reads: "select isnull(IntVal,0) from CfgDict where Title = ?".
-- -1 means "not set" (VatDefault, SnoDefault); UseSNO is 0 or 1.
CREATE TABLE CfgDict (
    Title  varchar(64) PRIMARY KEY,
    IntVal integer
);
INSERT INTO CfgDict (Title, IntVal) VALUES ('VatDefault', -1);
INSERT INTO CfgDict (Title, IntVal) VALUES ('SnoDefault', -1);
INSERT INTO CfgDict (Title, IntVal) VALUES ('UseSNO', 0);

-- Registration card of the running modules (PMSDefinitions.RegService).
-- The command source keeps one row per module: InterfaceId, SubInterfaceId = its AppModuleId.
CREATE TABLE RegServices (
    ID             integer PRIMARY KEY,
    InterfaceId    integer NOT NULL,
    SubInterfaceId integer NOT NULL,
    Host           varchar(128),
    IP             varchar(64),
    LocalPort      integer NOT NULL DEFAULT 0,
    Registration   timestamp,
    Description    varchar(255),
    Status         varchar(32),
    LastUpdate     timestamp,
    DbInterval     integer NOT NULL DEFAULT 0,
    VersionModule  varchar(64)
);

-- Commands for the cash register, one row each, taken by AppModuleId in ID order.
-- Receipt is the JSON of a PMSDefinitions.Receipt. Status: 0 new, 1 in work, 2 done, 3 failed.
-- The result columns are written back from the receipt after printing.
CREATE TABLE FrCommands (
    ID                 integer PRIMARY KEY,
    AppModuleId        integer NOT NULL,
    Receipt            text NOT NULL,
    Status             integer NOT NULL DEFAULT 0,
    ResultCode         integer,
    JobResult          varchar(1024),
    FiscalDocNumber    integer,
    DocumentFiscalSign varchar(64),
    DocumentDateTime   varchar(32)
);
