-- Stand-in for SQL Server: the tables of the Citrix Configuration Logging database that the
-- service reads, with only the columns that its queries name. DateTime is held in UTC.
CREATE TABLE CtxLog_AdminTask_LogEntry (LogEntry_RecordID int NOT NULL PRIMARY KEY, [DateTime] DATETIME NOT NULL, LogonUserName nvarchar(255));
CREATE TABLE CtxLog_AdminTask_Object (Object_RecordID int NOT NULL PRIMARY KEY, LogEntry_RecordID int NOT NULL, ObjectName nvarchar(255));
CREATE TABLE CtxLog_AdminTask_ReferenceList (ReferenceList_RecordID int NOT NULL PRIMARY KEY, Object_RecordID int NOT NULL);
