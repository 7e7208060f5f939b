CREATE TABLE Master_VC (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    VCNO NVARCHAR(50) NOT NULL,
    Status NVARCHAR(20) NULL,
    CreateDate DATETIME NULL
);
CREATE TABLE Master_VINNO (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    VCId NVARCHAR(50) NOT NULL,
    VINNO NVARCHAR(50) NOT NULL,
    Status NVARCHAR(20) NULL,
    StickerRef NVARCHAR(500) NULL,
    StorageMethod NVARCHAR(20) NULL,
    PrintCount INT NOT NULL DEFAULT 0
);
CREATE TABLE EcoSticker (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    VCId NVARCHAR(50) NULL,
    Brand NVARCHAR(100) NULL,
    VINNO NVARCHAR(50) NULL,
    Model NVARCHAR(100) NULL,
    Grade NVARCHAR(100) NULL,
    CompanyInfo NVARCHAR(MAX) NULL,
    CarId NVARCHAR(50) NULL,
    Img_Thumnail NVARCHAR(50) NULL,
    Img_Picture NVARCHAR(50) NULL,
    Stk_Picture NVARCHAR(50) NULL,
    Stk_Pdf NVARCHAR(50) NULL,
    Privatekey NVARCHAR(MAX) NULL,
    Status NVARCHAR(20) NULL,
    CreateBy NVARCHAR(50) NULL,
    CreateDate DATETIME NULL,
    ModifyBy NVARCHAR(50) NULL,
    ModifyDate DATETIME NULL
);
CREATE TABLE Sys_FileAttach (
    ID NVARCHAR(50) NOT NULL PRIMARY KEY,
    RefId NVARCHAR(50) NULL,
    IsTemp BIT NULL,
    FileData NVARCHAR(MAX) NULL,
    FileDescription NVARCHAR(50) NULL
);
CREATE TABLE Master_Printer (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NULL,
    Status NVARCHAR(20) NULL,
    CreateBy NVARCHAR(50) NULL,
    CreateDate DATETIME NULL,
    ModifyBy NVARCHAR(50) NULL,
    ModifyDate DATETIME NULL
);
CREATE TABLE Master_User (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NULL,
    Username NVARCHAR(100) NULL,
    Password NVARCHAR(100) NULL,
    Tel NVARCHAR(50) NULL,
    Status NVARCHAR(20) NULL,
    CreateBy NVARCHAR(50) NULL,
    CreateDate DATETIME NULL,
    MidifyBy NVARCHAR(50) NULL,
    ModifyDate DATETIME NULL
);
CREATE TABLE Master_Role (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    Name NVARCHAR(50) NOT NULL,
    Status NVARCHAR(20) NULL
);
CREATE TABLE Mapping_RoleUser (
    UserId NVARCHAR(50) NOT NULL,
    RoleId NVARCHAR(50) NOT NULL
);
CREATE TABLE Log_Print (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    VINNo NVARCHAR(50) NULL,
    PrinterName NVARCHAR(100) NULL,
    PrintBy NVARCHAR(100) NULL,
    PrintDate DATETIME NULL,
    Remark NVARCHAR(MAX) NULL
);
CREATE TABLE Sys_Config (
    Id NVARCHAR(50) NOT NULL PRIMARY KEY,
    Value NVARCHAR(500) NULL,
    Description NVARCHAR(500) NULL,
    IsSystem BIT NULL
);
INSERT INTO Master_Role (Id, Name, Status) VALUES ('admin', 'Admin', 'active');
INSERT INTO Master_Role (Id, Name, Status) VALUES ('operator', 'Operator', 'active');
INSERT INTO Sys_Config (Id, Value, Description, IsSystem) VALUES ('WorkingPath', '/tmp', 'Folder that receives the XML of each printed VIN', 1);
