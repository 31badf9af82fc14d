-- The one table the service owns: run once on the ConfigLogging database.
-- A row is written for each log entry once its alert has been mailed.
CREATE TABLE Alerts (LogEntry_RecordID int NOT NULL PRIMARY KEY, Processed bit NOT NULL);
