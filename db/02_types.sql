-- Table types (table-valued parameters). Keep _tTableTypeColumn (06_seed.sql) in step with them.
CREATE TYPE UserType AS TABLE (ID INT, Username VARCHAR(50), Password VARCHAR(100), Name VARCHAR(200), ID_Employee INT, ID_Company INT, ID_UserGroup INT, IsSystemUser BIT, IsActive BIT, ImageFile VARCHAR(300));
GO
CREATE TYPE ItemExcelImportListType AS TABLE (Code VARCHAR(100), Quantity VARCHAR(50), Description VARCHAR(500), UnitPrice VARCHAR(50), FilePath VARCHAR(300));
GO
CREATE TYPE AuditTrailDetailType AS TABLE (PropertyName VARCHAR(200), NewValue NVARCHAR(MAX), OldValue NVARCHAR(MAX), ID_Model INT, ID_CurrentObject INT, AuditType VARCHAR(10));
GO
CREATE TYPE EPP_CartItemType AS TABLE (Code VARCHAR(50), Quantity INT);
GO
