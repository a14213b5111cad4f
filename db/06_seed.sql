-- Seed rows. Files named in FilePath/TemplatePath ship under src/App_Content/Files/.
SET IDENTITY_INSERT tCompany ON;
INSERT INTO tCompany (ID, Code, Name, Address, PrimaryColor, IsActive) VALUES
(1, 'DRT', 'Drate Trading', '12 Main St', '#3366cc', 1),
(2, 'VIA', 'Via Logistics', '45 Harbor Rd', '#2e8b57', 1),
(3, 'OLD', 'Old Ventures', '9 Side St', '#999999', 0);
SET IDENTITY_INSERT tCompany OFF;
GO
SET IDENTITY_INSERT tEmployee ON;
INSERT INTO tEmployee (ID, Code, Name, DateHired, Salary, IsActive, ID_Company, ID_Supervisor, ID_CreatedBy, DateCreated) VALUES
(1, 'E-001', 'Alice Santos', '2015-03-02', 55000.00, 1, 1, NULL, 1, '2015-03-02'),
(2, 'E-002', 'Ben Cruz', '2017-07-15', 42000.50, 1, 1, 1, 1, '2017-07-15'),
(3, 'E-003', 'Carla Reyes', '2019-01-10', 38000.00, 1, 2, 1, 2, '2019-01-10'),
(4, 'E-004', 'Dan Lim', '2020-11-23', 30500.75, 0, 2, 3, 2, '2020-11-23'),
(5, 'E-005', 'Eve Tan', '2022-05-30', 61000.00, 1, 1, 2, 1, '2022-05-30'),
(6, 'E-006', 'Fred Go', '2023-09-01', 28000.00, 1, 2, 3, 2, '2023-09-01');
SET IDENTITY_INSERT tEmployee OFF;
GO
SET IDENTITY_INSERT tEmployee_Dependent ON;
INSERT INTO tEmployee_Dependent (ID, ID_Employee, Name, Relationship) VALUES
(1, 1, 'Mark Santos', 'Spouse'), (2, 1, 'Mia Santos', 'Child'), (3, 3, 'Leo Reyes', 'Child'), (4, 4, 'Ana Lim', 'Spouse');
SET IDENTITY_INSERT tEmployee_Dependent OFF;
GO
SET IDENTITY_INSERT tUser ON;
INSERT INTO tUser (ID, Username, Password, Name, ID_Employee, ID_Company, ID_BusinessUnit, ID_Warehouse, ID_UserGroup, IsSystemUser, IsActive, ID_CreatedBy) VALUES
(1, 'admin', 'admin', 'Administrator', 1, 1, 1, 1, 1, 1, 1, 1),
(2, 'jdoe', 'secret', 'John Doe', 2, 1, 1, 1, 2, 0, 1, 1);
SET IDENTITY_INSERT tUser OFF;
GO
SET IDENTITY_INSERT tFilingStatus ON;
INSERT INTO tFilingStatus (ID, Name) VALUES (1, 'Filed'), (2, 'Approved'), (3, 'Cancelled');
SET IDENTITY_INSERT tFilingStatus OFF;
GO
SET IDENTITY_INSERT tPaymentVoucher ON;
INSERT INTO tPaymentVoucher (ID, DocumentNo, Payee, Amount, Date, ID_Employee, ID_FilingStatus, IsActive, ID_CreatedBy) VALUES
(1, 'PV-0001', 'Office Depot', 1500.00, '2024-01-15', 1, 1, 1, 1),
(2, 'PV-0002', 'City Power', 3250.50, '2024-02-20', 2, 2, 1, 2),
(3, 'PV-0003', 'Net Telecom', 899.99, '2024-03-05', 1, 1, 1, 1);
SET IDENTITY_INSERT tPaymentVoucher OFF;
GO
SET IDENTITY_INSERT tApproverLink ON;
INSERT INTO tApproverLink (ID, ApproverKey, ID_Model, ID_CurrentObject, ID_Report, ID_User, DateApproved) VALUES
(1, 'KEY1', 2, 1, 2, 1, NULL), (2, 'KEY2', 2, 2, 2, 2, '2024-02-21');
SET IDENTITY_INSERT tApproverLink OFF;
GO
SET IDENTITY_INSERT tFileAttachment_Detail ON;
INSERT INTO tFileAttachment_Detail (ID, ID_Model, ID_CurrentObject, PropertyName, FileName, FilePath, IsActive) VALUES
(1, 1, 1, 'Contract', 'contract.txt', 'App_Content/Files/Attachments/contract.txt', 1),
(2, 1, 2, 'Contract', 'contract2.txt', 'App_Content/Files/Attachments/contract2.txt', 1),
(3, 2, 1, 'Receipt', 'receipt.txt', 'App_Content/Files/Attachments/receipt.txt', 1);
SET IDENTITY_INSERT tFileAttachment_Detail OFF;
GO
SET IDENTITY_INSERT tBillOfQuantity ON;
INSERT INTO tBillOfQuantity (ID, Name, TemplatePath) VALUES (1, 'BOQ Sample', 'App_Content/Files/ItemExcel/UniversalTemplate.xlsx');
SET IDENTITY_INSERT tBillOfQuantity OFF;
GO
SET IDENTITY_INSERT tSetting ON;
INSERT INTO tSetting (ID, Name, IntValue) VALUES (1, 'SessionTimeout', 30), (2, 'TabLimit', 6);
SET IDENTITY_INSERT tSetting OFF;
GO
SET IDENTITY_INSERT _tModel ON;
INSERT INTO _tModel (ID, Name, DisplayName, TableName, DisplayProperty) VALUES
(1, 'Employee', 'Employee', 'tEmployee', 'Name'),
(2, 'PaymentVoucher', 'Payment Voucher', 'tPaymentVoucher', 'DocumentNo'),
(3, 'EmployeeDependent', 'Employee Dependent', 'tEmployee_Dependent', 'Name');
SET IDENTITY_INSERT _tModel OFF;
GO
SET IDENTITY_INSERT _tModelChildTable ON;
INSERT INTO _tModelChildTable (ID, ID_Model, TableName, Table_Link, Child_TableName, Child_TableName_Link) VALUES (1, 1, 'tEmployee_Dependent', 'ID_Employee', NULL, NULL);
SET IDENTITY_INSERT _tModelChildTable OFF;
GO
SET IDENTITY_INSERT _tModelListView ON;
INSERT INTO _tModelListView (ID, Name, Caption, ID_Model, DataSource, IsAllowAdd) VALUES
(1, 'Employee_ListView', 'Employees', 1, 'SELECT ID, Code, Name, DateHired, Salary, IsActive, ID_Company, Company, ID_CreatedBy FROM vEmployee', 1),
(2, 'PaymentVoucher_ListView', 'Payment Vouchers', 2, 'SELECT ID, DocumentNo, Payee, Amount, Date, ID_Employee, Employee, ID_FilingStatus, FilingStatus, ID_CreatedBy FROM vPaymentVoucher', 1),
(3, 'EmployeeDependent_ListView', 'Dependents', 3, 'SELECT ID, ID_Employee, Name, Relationship FROM tEmployee_Dependent WHERE ID_Employee = @ID_Employee ORDER BY Name', 0);
SET IDENTITY_INSERT _tModelListView OFF;
GO
-- ID_Type: 1 text, 2 int, 3 bit, 4 decimal, 6 date, 9 list. ID_ControlType 3: lookup (list), 15: lookup (detail).
-- ID_SummaryType: 1 Sum, 2 Avarage, 3 Count.
SET IDENTITY_INSERT _tModelListView_Detail ON;
INSERT INTO _tModelListView_Detail (ID, ID_ModelListView, Name, Caption, Width, IsVisible, ID_Type, ID_ControlType, IsRequired, IsAllowEdit, DataSource, IsLoadData, DisplayProperty, PropertyName, ID_SummaryType, [Precision], IsSearchColumn, SeqNo) VALUES
(1, 1, 'ID', 'ID', 60, 0, 2, 1, 0, 0, NULL, NULL, NULL, 'ID', NULL, NULL, 0, 1),
(2, 1, 'Code', 'Code', 100, 1, 1, 1, 1, 1, NULL, NULL, NULL, 'Code', NULL, NULL, 1, 2),
(3, 1, 'Name', 'Name', 200, 1, 1, 1, 1, 1, NULL, NULL, NULL, 'Name', NULL, NULL, 1, 3),
(4, 1, 'DateHired', 'Date Hired', 120, 1, 6, 1, 0, 1, NULL, NULL, NULL, 'DateHired', NULL, NULL, 0, 4),
(5, 1, 'Salary', 'Salary', 120, 1, 4, 1, 0, 1, NULL, NULL, NULL, 'Salary', 1, 2, 0, 5),
(6, 1, 'IsActive', 'Active', 80, 1, 3, 1, 0, 1, NULL, NULL, NULL, 'IsActive', NULL, NULL, 0, 6),
(7, 1, 'ID_Company', 'Company', 150, 1, 2, 3, 0, 1, 'SELECT ID, Name FROM tCompany WHERE IsActive = 1', 1, 'Company', 'ID_Company', NULL, NULL, 1, 7),
(8, 1, 'ID_CreatedBy', 'Created By', 80, 0, 2, 1, 0, 0, NULL, NULL, NULL, 'ID_CreatedBy', NULL, NULL, 0, 8),
(9, 2, 'ID', 'ID', 60, 0, 2, 1, 0, 0, NULL, NULL, NULL, 'ID', NULL, NULL, 0, 1),
(10, 2, 'DocumentNo', 'Document No', 120, 1, 1, 1, 1, 1, NULL, NULL, NULL, 'DocumentNo', 3, 0, 1, 2),
(11, 2, 'Payee', 'Payee', 200, 1, 1, 1, 1, 1, NULL, NULL, NULL, 'Payee', NULL, NULL, 1, 3),
(12, 2, 'Amount', 'Amount', 120, 1, 4, 1, 1, 1, NULL, NULL, NULL, 'Amount', 2, 2, 0, 4),
(13, 2, 'Date', 'Date', 120, 1, 6, 1, 0, 1, NULL, NULL, NULL, 'Date', NULL, NULL, 0, 5),
(14, 2, 'ID_Employee', 'Employee', 150, 1, 2, 3, 0, 1, 'SELECT ID, Name FROM tEmployee WHERE IsActive = 1', 0, 'Employee', 'ID_Employee', NULL, NULL, 1, 6),
(15, 2, 'ID_FilingStatus', 'Status', 100, 1, 2, 3, 0, 1, 'SELECT ID, Name FROM tFilingStatus', 1, 'FilingStatus', 'ID_FilingStatus', NULL, NULL, 0, 7),
(16, 2, 'ID_CreatedBy', 'Created By', 80, 0, 2, 1, 0, 0, NULL, NULL, NULL, 'ID_CreatedBy', NULL, NULL, 0, 8),
(17, 3, 'ID', 'ID', 60, 0, 2, 1, 0, 0, NULL, NULL, NULL, 'ID', NULL, NULL, 0, 1),
(18, 3, 'Name', 'Name', 200, 1, 1, 1, 1, 1, NULL, NULL, NULL, 'Name', NULL, NULL, 1, 2),
(19, 3, 'Relationship', 'Relationship', 120, 1, 1, 1, 0, 1, NULL, NULL, NULL, 'Relationship', NULL, NULL, 0, 3);
SET IDENTITY_INSERT _tModelListView_Detail OFF;
GO
SET IDENTITY_INSERT _tModelDetailView ON;
INSERT INTO _tModelDetailView (ID, Name, Caption, ID_Model, DataSource, ID_Orientation, IsEnabledAuditTrail) VALUES
(1, 'Employee_DetailView', 'Employee', 1, 'pGetEmployee', 0, 1),
(2, 'PaymentVoucher_DetailView', 'Payment Voucher', 2, 'pGetPaymentVoucher', 1, 1);
SET IDENTITY_INSERT _tModelDetailView OFF;
GO
SET IDENTITY_INSERT _tModelDetailView_Detail ON;
INSERT INTO _tModelDetailView_Detail (ID, ID_ModelDetailView, Name, Caption, ID_Type, ID_ControlType, SeqNo, IsRequired, DataSource, DisplayProperty, PropertyName, ID_ModelListView, ID_PropertyModel, PropertyModelIcon) VALUES
(1, 1, 'Code', 'Code', 1, 1, 1, 1, NULL, NULL, 'Code', NULL, NULL, NULL),
(2, 1, 'Name', 'Name', 1, 1, 2, 1, NULL, NULL, 'Name', NULL, NULL, NULL),
(3, 1, 'DateHired', 'Date Hired', 6, 1, 3, 0, NULL, NULL, 'DateHired', NULL, NULL, NULL),
(4, 1, 'Salary', 'Salary', 4, 1, 4, 0, NULL, NULL, 'Salary', NULL, NULL, NULL),
(5, 1, 'IsActive', 'Active', 3, 1, 5, 0, NULL, NULL, 'IsActive', NULL, NULL, NULL),
(6, 1, 'ID_Company', 'Company', 2, 15, 6, 0, 'SELECT ID, Name FROM tCompany WHERE IsActive = 1', 'Company', 'ID_Company', NULL, NULL, NULL),
(7, 1, 'Dependents', 'Dependents', 9, 1, 7, 0, NULL, NULL, 'Dependents', 3, 3, 'mdi mdi-account-multiple'),
(8, 2, 'DocumentNo', 'Document No', 1, 1, 1, 1, NULL, NULL, 'DocumentNo', NULL, NULL, NULL),
(9, 2, 'Payee', 'Payee', 1, 1, 2, 1, NULL, NULL, 'Payee', NULL, NULL, NULL),
(10, 2, 'Amount', 'Amount', 4, 1, 3, 1, NULL, NULL, 'Amount', NULL, NULL, NULL),
(11, 2, 'Date', 'Date', 6, 1, 4, 0, NULL, NULL, 'Date', NULL, NULL, NULL),
(12, 2, 'ID_Employee', 'Employee', 2, 15, 5, 0, 'SELECT ID, Name FROM tEmployee WHERE IsActive = 1', 'Employee', 'ID_Employee', NULL, NULL, NULL),
(13, 2, 'ID_FilingStatus', 'Status', 2, 15, 6, 0, 'SELECT ID, Name FROM tFilingStatus', 'FilingStatus', 'ID_FilingStatus', NULL, NULL, NULL);
SET IDENTITY_INSERT _tModelDetailView_Detail OFF;
GO
SET IDENTITY_INSERT _tModelTreeView ON;
INSERT INTO _tModelTreeView (ID, Name, Caption, ID_Model, DataSource, PropertyKey, ParentPropertyKey, DisplayProperty) VALUES
(1, 'Employee_TreeView', 'Employees', 1, 'SELECT ID, Name, ID_Supervisor FROM tEmployee', 'ID', 'ID_Supervisor', 'Name');
SET IDENTITY_INSERT _tModelTreeView OFF;
GO
SET IDENTITY_INSERT _tListViewFormat ON;
INSERT INTO _tListViewFormat (ID, Name, IsActive, formatKey) VALUES (1, 'Employee_ListView', 1, 'Employee_ListView');
SET IDENTITY_INSERT _tListViewFormat OFF;
GO
SET IDENTITY_INSERT _tListViewFormat_Detail ON;
INSERT INTO _tListViewFormat_Detail (ID, ID_ListViewFormat, Name, Caption, Width, SeqNo, GroupIndex, IsFixed, FixedPosition) VALUES
(1, 1, 'Code', 'Code', 100, 1, NULL, 1, 'left'), (2, 1, 'Name', 'Employee Name', 220, 2, NULL, 0, NULL);
SET IDENTITY_INSERT _tListViewFormat_Detail OFF;
GO
-- Report 3's Layout is filled by 90_report_layouts.sql.
SET IDENTITY_INSERT _tReport ON;
INSERT INTO _tReport (ID, Name, IsActive, Title, Subtitle, Caption, ReportFile, Layout, ID_Orientation, ID_ReportType, IsLoadImmediately, IsStoredProc, Script, ID_CreatedBy) VALUES
(1, 'EmployeeList', 1, 'Employee List', 'All employees', 'Employee List', 'EmployeeList', NULL, 1, 1, 1, 0, NULL, 1),
(2, 'PaymentVoucher', 1, 'Payment Voucher', NULL, 'Payment Voucher', 'PaymentVoucher', NULL, 1, 1, 1, 0, NULL, 1),
(3, 'CompanyList', 1, 'Company List', NULL, 'Company List', NULL, NULL, 1, 1, 1, 0, NULL, 2),
(4, 'BlankReport', 1, 'Blank Report', NULL, 'Blank Report', NULL, NULL, 1, 1, 1, 0, NULL, 1);
SET IDENTITY_INSERT _tReport OFF;
GO
SET IDENTITY_INSERT _tReport_Parameter ON;
INSERT INTO _tReport_Parameter (ID, Name, Caption, IsActive, ID_Report, ID_PropertyType, ID_ControlType, DataSource, FormatKey, SeqNo, IsReportDateFilter) VALUES
(1, 'DateHired', 'Date Hired', 1, 1, 6, NULL, NULL, NULL, 1, 1),
(2, 'ID_Company', 'Company', 1, 1, 2, 3, 'SELECT ID, Name FROM tCompany WHERE IsActive = 1', 'Company', 2, 0),
(3, 'Name', 'Name', 1, 1, 1, NULL, NULL, NULL, 3, 0),
(4, 'Date', 'Date', 1, 2, 6, NULL, NULL, NULL, 1, 1),
(5, 'Payee', 'Payee', 1, 2, 1, NULL, NULL, NULL, 2, 0);
SET IDENTITY_INSERT _tReport_Parameter OFF;
GO
SET IDENTITY_INSERT _tReport_DataSource ON;
INSERT INTO _tReport_DataSource (ID, Name, SQLQuery, ID_Report, IsActive) VALUES
(1, 'dsMain', 'SELECT ID, Code, Name, DateHired, Salary, IsActive FROM tEmployee', 1, 1),
(2, 'dsMain', 'SELECT ID, DocumentNo, Payee, Amount, Date FROM tPaymentVoucher', 2, 1),
(3, 'dsMain', 'SELECT ID, Code, Name, Address FROM tCompany', 3, 1);
SET IDENTITY_INSERT _tReport_DataSource OFF;
GO
-- TypeID: int 56, bit 104, varchar 167, nvarchar 231.
INSERT INTO _tTableTypeColumn (Type, ColumnName, TypeID, ColumnId) VALUES
('UserType', 'ID', 56, 1), ('UserType', 'Username', 167, 2), ('UserType', 'Password', 167, 3), ('UserType', 'Name', 167, 4),
('UserType', 'ID_Employee', 56, 5), ('UserType', 'ID_Company', 56, 6), ('UserType', 'ID_UserGroup', 56, 7), ('UserType', 'IsSystemUser', 104, 8),
('UserType', 'IsActive', 104, 9), ('UserType', 'ImageFile', 167, 10),
('ItemExcelImportListType', 'Code', 167, 1), ('ItemExcelImportListType', 'Quantity', 167, 2), ('ItemExcelImportListType', 'Description', 167, 3),
('ItemExcelImportListType', 'UnitPrice', 167, 4), ('ItemExcelImportListType', 'FilePath', 167, 5),
('AuditTrailDetailType', 'PropertyName', 167, 1), ('AuditTrailDetailType', 'NewValue', 231, 2), ('AuditTrailDetailType', 'OldValue', 231, 3),
('AuditTrailDetailType', 'ID_Model', 56, 4), ('AuditTrailDetailType', 'ID_CurrentObject', 56, 5), ('AuditTrailDetailType', 'AuditType', 167, 6),
('EPP_CartItemType', 'Code', 167, 1), ('EPP_CartItemType', 'Quantity', 56, 2);
GO
SET IDENTITY_INSERT tEPP_ItemCategory ON;
INSERT INTO tEPP_ItemCategory (ID, Code, Name) VALUES (1, 'CAT-01', 'Furniture'), (2, 'CAT-02', 'Electronics');
SET IDENTITY_INSERT tEPP_ItemCategory OFF;
GO
SET IDENTITY_INSERT tEPP_Item ON;
INSERT INTO tEPP_Item (ID, Code, Name, Description, ID_ItemCategory, UnitPrice, QtyOnHand, ImageFile, IsActive) VALUES
(1, 'ITM-001', 'Office Chair', 'Ergonomic office chair', 1, 2500.00, 40, 'App_Content/Files/Items/ITM-001.png', 1),
(2, 'ITM-002', 'Desk', 'Steel office desk', 1, 5400.00, 15, 'App_Content/Files/Items/ITM-002.png', 1),
(3, 'ITM-003', 'Monitor 24in', '24 inch LED monitor', 2, 7800.00, 25, 'App_Content/Files/Items/ITM-003.png', 1),
(4, 'ITM-004', 'Keyboard', 'USB keyboard', 2, 950.00, 100, 'App_Content/Files/Items/ITM-004.png', 1),
(5, 'ITM-005', 'Chair Wheel Set', 'Five spare chair wheels', 1, 300.00, 200, NULL, 1),
(6, 'ITM-006', 'Desk Lamp', 'Discontinued lamp', 1, 450.00, 0, NULL, 0);
SET IDENTITY_INSERT tEPP_Item OFF;
GO
SET IDENTITY_INSERT tEPP_ItemComponent ON;
INSERT INTO tEPP_ItemComponent (ID, ID_Item, ID_Component, Quantity) VALUES (1, 1, 5, 1), (2, 3, 4, 1), (3, 2, 6, 1);
SET IDENTITY_INSERT tEPP_ItemComponent OFF;
GO
SET IDENTITY_INSERT tEPP_Customer ON;
INSERT INTO tEPP_Customer (ID, Code, Name) VALUES (1, 'CUST-001', 'Acme Corp'), (2, 'CUST-002', 'Globex');
SET IDENTITY_INSERT tEPP_Customer OFF;
GO
SET IDENTITY_INSERT tEPP_CustomerItem ON;
INSERT INTO tEPP_CustomerItem (ID, ID_Customer, ID_Item, SRP, IsActive) VALUES
(1, 1, 1, 2300.00, 1), (2, 1, 3, 7500.00, 1), (3, 1, 2, 5400.00, 0), (4, 2, 4, 900.00, 1), (5, 2, 1, 2400.00, 0);
SET IDENTITY_INSERT tEPP_CustomerItem OFF;
GO
SET IDENTITY_INSERT tEPP_CartOrder ON;
INSERT INTO tEPP_CartOrder (ID, ID_Customer, Status, SalesOrderNo, DateCreated) VALUES (1, 1, 'Pending', NULL, '2024-05-01'), (2, 2, 'Ordered', 'SO-2', '2024-05-02');
SET IDENTITY_INSERT tEPP_CartOrder OFF;
GO
SET IDENTITY_INSERT tEPP_CartOrder_Detail ON;
INSERT INTO tEPP_CartOrder_Detail (ID, ID_CartOrder, ID_Item, Quantity, UnitPrice) VALUES (1, 1, 1, 2, 2300.00), (2, 1, 3, 1, 7500.00), (3, 2, 4, 5, 900.00);
SET IDENTITY_INSERT tEPP_CartOrder_Detail OFF;
GO
