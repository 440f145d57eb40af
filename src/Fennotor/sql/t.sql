IF DB_ID('t') IS NULL CREATE DATABASE t;
GO
USE t;
GO
CREATE TABLE SyncSettings (
    ID int IDENTITY PRIMARY KEY,
    Enable bit NOT NULL DEFAULT 1,
    Registers nvarchar(max) NOT NULL,
    TrayBgImagePath nvarchar(260) NULL,
    TrayWinCaption nvarchar(200) NULL
);
CREATE TABLE MSLog (
    ID int IDENTITY PRIMARY KEY,
    AppID int NOT NULL,
    AppVersion nvarchar(50) NULL,
    MsgType nvarchar(50) NULL,
    Msg nvarchar(max) NULL,
    LogTime datetime NOT NULL
);
