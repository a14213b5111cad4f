-- Application tables. Metadata tables (_t...) describe the screens; t... tables hold the records.
CREATE TABLE tCompany (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200), Address VARCHAR(300), PrimaryColor VARCHAR(20), IsActive BIT DEFAULT (1));
GO
CREATE TABLE tEmployee (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200), DateHired DATETIME, Salary DECIMAL(18,2), IsActive BIT DEFAULT (1), ImageFile VARCHAR(300), Thumbnail VARCHAR(300), ID_Company INT, ID_Supervisor INT, ID_CreatedBy INT, ID_LastModifiedBy INT, DateCreated DATETIME DEFAULT (GETDATE()), DateModified DATETIME);
GO
CREATE TABLE tEmployee_Dependent (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Employee INT REFERENCES tEmployee(ID), Name VARCHAR(200), Relationship VARCHAR(50));
GO
CREATE TABLE tUser (ID INT IDENTITY(1,1) PRIMARY KEY, Username VARCHAR(50), Password VARCHAR(100), Name VARCHAR(200), ID_Employee INT, ID_Company INT, ID_BusinessUnit INT, ID_Warehouse INT, ID_UserGroup INT, IsSystemUser BIT DEFAULT (0), IsActive BIT DEFAULT (1), ImageFile VARCHAR(300), ID_CreatedBy INT, DateCreated DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE tUserSession (ID INT IDENTITY(1,1) PRIMARY KEY, ID_User INT, Machine VARCHAR(100), Host VARCHAR(100), IP VARCHAR(50), DateCreated DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE tFilingStatus (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(50));
GO
CREATE TABLE tPaymentVoucher (ID INT IDENTITY(1,1) PRIMARY KEY, DocumentNo VARCHAR(50), Payee VARCHAR(200), Amount DECIMAL(18,2), Date DATETIME, ID_Employee INT REFERENCES tEmployee(ID), ID_FilingStatus INT, IsActive BIT DEFAULT (1), ID_CreatedBy INT, DateCreated DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE tApproverLink (ID INT IDENTITY(1,1) PRIMARY KEY, ApproverKey VARCHAR(100), ID_Model INT, ID_CurrentObject INT, ID_Report INT, ID_User INT, DateApproved DATETIME);
GO
CREATE TABLE tFileAttachment_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Model INT, ID_CurrentObject INT, PropertyName VARCHAR(100), FileName VARCHAR(200), FilePath VARCHAR(300), IsActive BIT DEFAULT (1), DateCreated DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE tBillOfQuantity (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(200), TemplatePath VARCHAR(300));
GO
CREATE TABLE tSetting (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), IntValue INT, TextValue VARCHAR(MAX));
GO
CREATE TABLE tAuditTrail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Model INT, ID_CurrentObject INT, ID_AuditType INT, ID_User INT, ID_Session INT, IsSendNotification BIT, Description NVARCHAR(MAX), Date DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE tAuditTrail_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_AuditTrail INT, PropertyName VARCHAR(200), NewValue NVARCHAR(MAX), OldValue NVARCHAR(MAX), ID_Model INT, ID_CurrentObject INT, AuditType VARCHAR(10));
GO
CREATE TABLE _tModel (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), DisplayName VARCHAR(200), TableName VARCHAR(100), DisplayProperty VARCHAR(100));
GO
CREATE TABLE _tModelChildTable (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Model INT, TableName VARCHAR(100), Table_Link VARCHAR(100), Child_TableName VARCHAR(100), Child_TableName_Link VARCHAR(100));
GO
CREATE TABLE _tModelListView (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), Caption VARCHAR(200), ID_Model INT, DataSource VARCHAR(MAX), IsAllowAdd BIT DEFAULT (1), JsController VARCHAR(200));
GO
CREATE TABLE _tModelListView_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_ModelListView INT, Name VARCHAR(100), Caption VARCHAR(200), Width INT, IsVisible BIT DEFAULT (1), ID_Type INT, ID_ControlType INT, IsRequired BIT NOT NULL DEFAULT (0), IsAllowEdit BIT, DataSource VARCHAR(MAX), IsLoadData BIT, DisplayProperty VARCHAR(100), PropertyName VARCHAR(100), ID_ModelProperty INT, ID_SummaryType INT, [Precision] INT, IsSearchColumn BIT, DefaultValue VARCHAR(200), SeqNo INT, GroupIndex INT, Fixed BIT, FixedPosition VARCHAR(20));
GO
CREATE TABLE _tModelDetailView (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), Caption VARCHAR(200), ID_Model INT, DataSource VARCHAR(200), ID_Orientation INT NOT NULL DEFAULT (0), IsEnabledAuditTrail BIT DEFAULT (0), JsController VARCHAR(200));
GO
CREATE TABLE _tModelDetailView_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_ModelDetailView INT, Name VARCHAR(100), Caption VARCHAR(200), ID_Type INT, ID_ControlType INT, SeqNo INT, IsRequired BIT NOT NULL DEFAULT (0), DataSource VARCHAR(MAX), DisplayProperty VARCHAR(100), PropertyName VARCHAR(100), ID_ModelProperty INT, ID_ModelProperty_ParentTable INT, ID_ModelListView INT, ID_PropertyModel INT, PropertyModelIcon VARCHAR(100));
GO
CREATE TABLE _tModelTreeView (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), Caption VARCHAR(200), ID_Model INT, DataSource VARCHAR(MAX), PropertyKey VARCHAR(100), ParentPropertyKey VARCHAR(100), DisplayProperty VARCHAR(100));
GO
CREATE TABLE _tListViewFormat (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(200), IsActive BIT DEFAULT (1), formatKey VARCHAR(200));
GO
CREATE TABLE _tListViewFormat_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_ListViewFormat INT, Name VARCHAR(100), Caption VARCHAR(200), Width INT, SeqNo INT, GroupIndex INT, IsFixed BIT, FixedPosition VARCHAR(20));
GO
CREATE TABLE _tReport (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(200), IsActive BIT DEFAULT (1), Title VARCHAR(200), Subtitle VARCHAR(200), Caption VARCHAR(200), ReportFile VARCHAR(200), Layout NVARCHAR(MAX), ID_Orientation INT, ID_ReportType INT, IsLoadImmediately BIT, IsStoredProc BIT NOT NULL DEFAULT (0), Script VARCHAR(MAX), ID_CreatedBy INT, DateCreated DATETIME DEFAULT (GETDATE()));
GO
CREATE TABLE _tReport_Parameter (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200), IsActive BIT DEFAULT (1), DateCreated DATETIME, DateModified DATETIME, ID_CreatedBy INT, ID_LastModifiedBy INT, ID_Company INT, Comment VARCHAR(200), ID_Report INT, ID_Report_DataSource INT, ID_ControlType INT, Caption VARCHAR(100), DataSource VARCHAR(MAX), ID_PropertyType INT, FormatKey VARCHAR(100), SeqNo INT, IsReportDateFilter BIT);
GO
CREATE TABLE _tReport_DataSource (ID INT IDENTITY(1,1) PRIMARY KEY, Name VARCHAR(100), SQLQuery VARCHAR(MAX), ID_Report INT, IsActive BIT DEFAULT (1));
GO
-- One row per column of each table type in 02_types.sql (TypeID = sys system_type_id), read through _vUserDefinedTypes.
CREATE TABLE _tTableTypeColumn (ID INT IDENTITY(1,1) PRIMARY KEY, Type VARCHAR(100), ColumnName VARCHAR(100), TypeID INT, ColumnId INT);
GO
-- Store API
CREATE TABLE tEPP_ItemCategory (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200));
GO
CREATE TABLE tEPP_Item (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200), Description VARCHAR(500), ID_ItemCategory INT, UnitPrice DECIMAL(18,2), QtyOnHand INT, ImageFile VARCHAR(300), IsActive BIT DEFAULT (1));
GO
CREATE TABLE tEPP_ItemComponent (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Item INT, ID_Component INT, Quantity INT);
GO
CREATE TABLE tEPP_Customer (ID INT IDENTITY(1,1) PRIMARY KEY, Code VARCHAR(50), Name VARCHAR(200));
GO
-- A customer's own price (SRP) for an item; IsActive 0 hides the item from that customer.
CREATE TABLE tEPP_CustomerItem (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Customer INT, ID_Item INT, SRP DECIMAL(18,2), IsActive BIT DEFAULT (1));
GO
CREATE TABLE tEPP_CartOrder (ID INT IDENTITY(1,1) PRIMARY KEY, ID_Customer INT, Status VARCHAR(20), SalesOrderNo VARCHAR(50), DateCreated DATETIME DEFAULT (GETDATE()), DateModified DATETIME);
GO
CREATE TABLE tEPP_CartOrder_Detail (ID INT IDENTITY(1,1) PRIMARY KEY, ID_CartOrder INT, ID_Item INT, Quantity INT, UnitPrice DECIMAL(18,2));
GO
