CREATE VIEW vCompany AS SELECT ID, Code, Name, Address, PrimaryColor, IsActive FROM tCompany;
GO
CREATE VIEW vEmployee AS
SELECT e.ID, e.Code, e.Name, e.DateHired, e.Salary, e.IsActive, e.ImageFile, e.Thumbnail, e.ID_Company, c.Name AS Company, e.ID_Supervisor, e.ID_CreatedBy, e.DateCreated, e.DateModified
FROM tEmployee e LEFT JOIN tCompany c ON c.ID = e.ID_Company;
GO
CREATE VIEW vPaymentVoucher AS
SELECT p.ID, p.DocumentNo, p.Payee, p.Amount, p.Date, p.ID_Employee, e.Name AS Employee, p.ID_FilingStatus, f.Name AS FilingStatus, p.IsActive, p.ID_CreatedBy
FROM tPaymentVoucher p LEFT JOIN tEmployee e ON e.ID = p.ID_Employee LEFT JOIN tFilingStatus f ON f.ID = p.ID_FilingStatus;
GO
-- ReportView/DocApproval: one row per approval link (payment vouchers).
CREATE VIEW vApproverLinkList AS
SELECT a.ID, a.ApproverKey, r.ReportFile, a.ID_CurrentObject, p.DocumentNo AS DocumentName, p.Employee, p.ID_FilingStatus, p.FilingStatus, a.DateApproved, a.ID_Model,
 CONCAT('UPDATE tPaymentVoucher SET ID_FilingStatus = 2 WHERE ID = ', a.ID_CurrentObject) AS DocApprovalSQL, u.Username, c.PrimaryColor
FROM tApproverLink a INNER JOIN _tReport r ON r.ID = a.ID_Report INNER JOIN vPaymentVoucher p ON p.ID = a.ID_CurrentObject
 INNER JOIN tUser u ON u.ID = a.ID_User LEFT JOIN tCompany c ON c.ID = u.ID_Company;
GO
CREATE VIEW _vModelChildTables AS SELECT ID, ID_Model, TableName, Table_Link, Child_TableName, Child_TableName_Link FROM _tModelChildTable;
GO
CREATE VIEW _vUserDefinedTypes AS SELECT Type, ColumnName, TypeID, ColumnId FROM _tTableTypeColumn;
GO
-- Store API
CREATE VIEW vEPP_Product_API AS
SELECT i.ID, i.Code, i.Name, i.Description, c.Code AS CategoryCode, c.Name AS Category, i.UnitPrice
FROM tEPP_Item i LEFT JOIN tEPP_ItemCategory c ON c.ID = i.ID_ItemCategory WHERE i.IsActive = 1;
GO
CREATE VIEW vEPP_ProductMasterList_API AS
SELECT i.ID, i.Code, i.Name, i.Description, i.ID_ItemCategory, c.Name AS Category, i.UnitPrice, i.QtyOnHand, i.ImageFile, i.IsActive
FROM tEPP_Item i LEFT JOIN tEPP_ItemCategory c ON c.ID = i.ID_ItemCategory;
GO
CREATE VIEW vEPP_InventoryOnHand_API AS SELECT ID, Code, Name, QtyOnHand FROM tEPP_Item WHERE IsActive = 1;
GO
CREATE VIEW vEPP_ItemMasterList_Gallery_API AS SELECT ID, Code, Name, ImageFile, IsActive FROM tEPP_Item;
GO
CREATE VIEW vEPP_Item_ProductComponents_API AS
SELECT ic.ID, p.Code AS ProductCode, p.Name AS Product, c.Code, c.Name, ic.Quantity, c.IsActive
FROM tEPP_ItemComponent ic INNER JOIN tEPP_Item p ON p.ID = ic.ID_Item INNER JOIN tEPP_Item c ON c.ID = ic.ID_Component;
GO
CREATE VIEW vEPP_Item_InActive_API AS
SELECT ci.ID, cu.Code AS CustomerCode, i.Code, i.Name
FROM tEPP_CustomerItem ci INNER JOIN tEPP_Customer cu ON cu.ID = ci.ID_Customer INNER JOIN tEPP_Item i ON i.ID = ci.ID_Item WHERE ci.IsActive = 0;
GO
