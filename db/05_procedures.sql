-- Procedures. Several result sets follow the program's convention: the first set's column names name
-- the sets that follow, "_" being the object itself.

-- Sign-in: checks the user, starts a session and answers the user with ID_Session.
CREATE PROCEDURE pLogin @Username VARCHAR(50), @Password VARCHAR(100) = NULL, @Machine VARCHAR(100) = NULL, @Host VARCHAR(100) = NULL, @IP VARCHAR(50) = NULL AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID_User INT;
SELECT @ID_User = ID FROM tUser WHERE Username = @Username AND Password = @Password AND IsActive = 1;
IF @ID_User IS NULL THROW 51000, 'Invalid username or password.', 1;
INSERT INTO tUserSession (ID_User, Machine, Host, IP) VALUES (@ID_User, @Machine, @Host, @IP);
DECLARE @ID_Session INT = SCOPE_IDENTITY();
SELECT s.ID AS ID_Session, u.ID, u.Username, u.Name, u.IsSystemUser, u.ID_Employee, e.Name AS Employee, u.ID_Company, c.Name AS Company, c.PrimaryColor,
 u.ID_BusinessUnit, u.ID_Warehouse, u.ID_UserGroup, u.ImageFile
FROM tUserSession s INNER JOIN tUser u ON u.ID = s.ID_User LEFT JOIN tEmployee e ON e.ID = u.ID_Employee LEFT JOIN tCompany c ON c.ID = u.ID_Company
WHERE s.ID = @ID_Session;
END
GO
CREATE PROCEDURE pGetUser @ID INT AS
BEGIN
SELECT u.ID, u.Username, u.Name, u.ID_Employee, e.Name AS Employee, u.ID_Company, u.ID_BusinessUnit, u.ID_Warehouse, u.ID_UserGroup, u.IsSystemUser, u.IsActive, u.ImageFile
FROM tUser u LEFT JOIN tEmployee e ON e.ID = u.ID_Employee WHERE u.ID = @ID;
END
GO
-- JsApp/SaveUser: inserts (ID <= 0) or updates the one user row; a NULL Password or ImageFile keeps the stored one.
CREATE PROCEDURE pSaveUser @UserType UserType READONLY, @ID_Session INT = NULL AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID INT;
SELECT @ID = ID FROM @UserType;
IF ISNULL(@ID, 0) <= 0
BEGIN
 INSERT INTO tUser (Username, Password, Name, ID_Employee, ID_Company, ID_BusinessUnit, ID_Warehouse, ID_UserGroup, IsSystemUser, IsActive, ImageFile, ID_CreatedBy)
 SELECT t.Username, t.Password, t.Name, t.ID_Employee, ISNULL(t.ID_Company, 1), 1, 1, t.ID_UserGroup, ISNULL(t.IsSystemUser, 0), ISNULL(t.IsActive, 1), t.ImageFile,
  (SELECT ID_User FROM tUserSession WHERE ID = @ID_Session) FROM @UserType t;
 SET @ID = SCOPE_IDENTITY();
END
ELSE
 UPDATE tUser SET Username = (SELECT Username FROM @UserType), Name = (SELECT Name FROM @UserType),
  ID_Employee = (SELECT ID_Employee FROM @UserType), ID_UserGroup = (SELECT ID_UserGroup FROM @UserType),
  ID_Company = ISNULL((SELECT ID_Company FROM @UserType), ID_Company), IsSystemUser = ISNULL((SELECT IsSystemUser FROM @UserType), IsSystemUser),
  IsActive = ISNULL((SELECT IsActive FROM @UserType), IsActive), Password = ISNULL((SELECT Password FROM @UserType), Password),
  ImageFile = ISNULL((SELECT ImageFile FROM @UserType), ImageFile)
 WHERE ID = @ID;
SELECT @ID AS ID;
END
GO
-- JsApp/ChangeUserPassword (JSON keys OldPassword, NewPassword).
CREATE PROCEDURE pChangeUserPassword @ID_Session INT, @OldPassword VARCHAR(100) = NULL, @NewPassword VARCHAR(100) = NULL AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID_User INT;
SELECT @ID_User = ID_User FROM tUserSession WHERE ID = @ID_Session;
IF NOT EXISTS (SELECT ID FROM tUser WHERE ID = @ID_User AND Password = @OldPassword) THROW 51000, 'Invalid password.', 1;
IF LEN(ISNULL(@NewPassword, '')) = 0 THROW 51000, 'The new password is required.', 1;
UPDATE tUser SET Password = @NewPassword WHERE ID = @ID_User;
END
GO
CREATE PROCEDURE _pGetModelListViewObject @ID INT AS
BEGIN
SELECT '_' AS [_], '' AS ModeListViewDetails;
SELECT v.ID, v.ID AS ID_View, v.Name, v.Caption, v.ID_Model, m.Name AS ModelName, m.DisplayName, m.TableName, v.DataSource, v.IsAllowAdd, v.JsController
FROM _tModelListView v INNER JOIN _tModel m ON m.ID = v.ID_Model WHERE v.ID = @ID;
SELECT ID, Name, Caption, Width, IsVisible, ID_Type, ID_ControlType, IsRequired, IsAllowEdit, DataSource, IsLoadData, DisplayProperty, PropertyName, ID_ModelProperty,
 ID_SummaryType, [Precision], IsSearchColumn, DefaultValue, SeqNo, GroupIndex, Fixed, FixedPosition
FROM _tModelListView_Detail WHERE ID_ModelListView = @ID ORDER BY SeqNo;
END
GO
CREATE PROCEDURE _pGetModelDetailViewObject @ID INT AS
BEGIN
SELECT '_' AS [_], '' AS ModelDetailViewDetails;
SELECT v.ID, v.Name, v.Caption, v.ID_Model, m.Name AS ModelName, m.DisplayName, m.DisplayProperty, m.TableName, v.DataSource, v.ID_Orientation, v.IsEnabledAuditTrail, v.JsController
FROM _tModelDetailView v INNER JOIN _tModel m ON m.ID = v.ID_Model WHERE v.ID = @ID;
SELECT d.ID, d.Name, d.Caption, d.ID_Type, d.ID_ControlType, d.SeqNo, d.IsRequired, d.DataSource, d.DisplayProperty, d.PropertyName, d.ID_ModelProperty, d.ID_ModelProperty_ParentTable,
 d.ID_ModelListView, l.Name AS ModelListViewName, d.ID_PropertyModel, pm.Name AS PropertyModelName, d.PropertyModelIcon
FROM _tModelDetailView_Detail d LEFT JOIN _tModelListView l ON l.ID = d.ID_ModelListView LEFT JOIN _tModel pm ON pm.ID = d.ID_PropertyModel
WHERE d.ID_ModelDetailView = @ID ORDER BY d.SeqNo;
END
GO
CREATE PROCEDURE _pGetListView @ID INT, @ID_User INT = NULL AS
BEGIN
EXEC _pGetModelListViewObject @ID = @ID;
END
GO
CREATE PROCEDURE _pGetDetailView @ID INT, @ID_User INT = NULL AS
BEGIN
EXEC _pGetModelDetailViewObject @ID = @ID;
END
GO
-- The report with its list Parameters.
CREATE PROCEDURE pGetReport @ID INT AS
BEGIN
SELECT '_' AS [_], '' AS Parameters;
SELECT ID, Name, Title, Subtitle, Caption, ReportFile, ID_Orientation, ID_ReportType, IsLoadImmediately, IsStoredProc, Script FROM _tReport WHERE ID = @ID;
SELECT ID, Name, Caption, IsActive, ID_PropertyType, ID_ControlType, DataSource, FormatKey, IsReportDateFilter, ID_Report, SeqNo
FROM _tReport_Parameter WHERE ID_Report = @ID ORDER BY SeqNo;
END
GO
CREATE PROCEDURE _pGetReportView @ID INT, @ID_Navigation INT = NULL, @ID_User INT = NULL AS
BEGIN
EXEC pGetReport @ID = @ID;
END
GO
-- Model view (JsApp/GetModelView types 5 and 7): DataSource is the procedure that answers the model's record.
CREATE PROCEDURE pGetModelView @ID INT, @ID_Session INT = NULL AS
BEGIN
SELECT m.ID, m.Name, m.DisplayName, m.TableName, v.DataSource FROM _tModel m LEFT JOIN _tModelDetailView v ON v.ID_Model = m.ID WHERE m.ID = @ID;
END
GO
CREATE PROCEDURE _pGetTreeView @ID INT, @ID_Session INT = NULL AS
BEGIN
SELECT ID, Name, Caption, ID_Model, DataSource, PropertyKey, ParentPropertyKey, DisplayProperty FROM _tModelTreeView WHERE ID = @ID;
END
GO
-- Detail view data sources (run with @ID and @ID_Session).
CREATE PROCEDURE pGetEmployee @ID INT = -1, @ID_Session INT = NULL AS
BEGIN
SELECT '_' AS [_], '' AS Dependents;
SELECT * FROM vEmployee WHERE ID = @ID;
SELECT ID, ID_Employee, Name, Relationship FROM tEmployee_Dependent WHERE ID_Employee = @ID;
END
GO
CREATE PROCEDURE pGetPaymentVoucher @ID INT = -1, @ID_Session INT = NULL AS
BEGIN
SELECT * FROM vPaymentVoucher WHERE ID = @ID;
END
GO
-- JsApp/LoadGridViewState: a saved grid layout by its key, columns as the grid state names them.
CREATE PROCEDURE _pGetListViewFormat @formatKey VARCHAR(200) AS
BEGIN
SELECT '_' AS [_], '' AS columns;
SELECT ID, Name, formatKey FROM _tListViewFormat WHERE formatKey = @formatKey;
SELECT d.Name AS dataField, d.Caption AS caption, d.Width AS width, d.SeqNo AS visibleIndex, d.GroupIndex AS groupIndex, d.IsFixed AS fixed, d.FixedPosition AS fixedPosition
FROM _tListViewFormat_Detail d INNER JOIN _tListViewFormat f ON f.ID = d.ID_ListViewFormat WHERE f.formatKey = @formatKey ORDER BY d.SeqNo;
END
GO
CREATE PROCEDURE pGenerateAuditTrail @ID_Session INT, @ID_Model INT, @ID_AuditType INT, @IsSendNotification BIT = 0, @ID_CurrentObject INT = NULL,
 @Description NVARCHAR(MAX) = NULL, @Details AuditTrailDetailType READONLY AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID_User INT;
SELECT @ID_User = ID_User FROM tUserSession WHERE ID = @ID_Session;
INSERT INTO tAuditTrail (ID_Model, ID_CurrentObject, ID_AuditType, ID_User, ID_Session, IsSendNotification, Description)
VALUES (@ID_Model, @ID_CurrentObject, @ID_AuditType, @ID_User, @ID_Session, @IsSendNotification, @Description);
DECLARE @ID_AuditTrail INT = SCOPE_IDENTITY();
INSERT INTO tAuditTrail_Detail (ID_AuditTrail, PropertyName, NewValue, OldValue, ID_Model, ID_CurrentObject, AuditType)
SELECT @ID_AuditTrail, PropertyName, NewValue, OldValue, ID_Model, ID_CurrentObject, AuditType FROM @Details;
END
GO
CREATE PROCEDURE pGenerateObjectAuditTrail @ID_Session INT, @ID_Model INT, @ID_AuditType INT, @ID_CurrentObject INT = NULL, @Description NVARCHAR(MAX) = NULL AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID_User INT;
SELECT @ID_User = ID_User FROM tUserSession WHERE ID = @ID_Session;
INSERT INTO tAuditTrail (ID_Model, ID_CurrentObject, ID_AuditType, ID_User, ID_Session, IsSendNotification, Description)
VALUES (@ID_Model, @ID_CurrentObject, @ID_AuditType, @ID_User, @ID_Session, 0, @Description);
END
GO
-- JsApp/DeleteModelObject after error 547: the models whose records still reference the record.
CREATE PROCEDURE pCheckForeignKeyObject @TableName VARCHAR(100), @ID_CurrentObject INT AS
BEGIN
SELECT ISNULL(m.DisplayName, m.Name) AS Model FROM _tModel m
WHERE m.TableName = 'tPaymentVoucher' AND @TableName = 'tEmployee' AND EXISTS (SELECT ID FROM tPaymentVoucher WHERE ID_Employee = @ID_CurrentObject);
END
GO
CREATE PROCEDURE pGetAttachmentPath @ID_Model INT, @ID_CurrentObject INT, @PropertyName VARCHAR(100), @ID_Detail INT = NULL AS
BEGIN
SELECT '_' AS [_], '' AS Attachements;
SELECT @ID_Model AS ID_Model, @ID_CurrentObject AS ID_CurrentObject, @PropertyName AS PropertyName;
SELECT ID, FileName, FilePath FROM tFileAttachment_Detail
WHERE ID_Model = @ID_Model AND ID_CurrentObject = @ID_CurrentObject AND PropertyName = @PropertyName AND IsActive = 1 AND (@ID_Detail IS NULL OR ID = @ID_Detail);
END
GO
-- JsApp/UploadItemExcel: the uploaded lines with the item names.
CREATE PROCEDURE pImportItemTemplate @Items ItemExcelImportListType READONLY, @ID_Model INT = NULL AS
BEGIN
SELECT i.Code, ISNULL(i.Description, it.Name) AS Description, i.Quantity, i.UnitPrice, it.ID AS ID_Item FROM @Items i LEFT JOIN tEPP_Item it ON it.Code = i.Code;
END
GO
-- Store API (JSON keys name the parameters).
CREATE PROCEDURE pEPP_GetProductSRPbyCustomer @CustomerCode VARCHAR(50), @Code VARCHAR(50) = NULL AS
BEGIN
DECLARE @ID_Customer INT;
SELECT @ID_Customer = ID FROM tEPP_Customer WHERE Code = @CustomerCode;
SELECT '_' AS [_], '' AS Products;
SELECT ID, Code, Name FROM tEPP_Customer WHERE ID = @ID_Customer;
SELECT i.ID, i.Code, i.Name, i.UnitPrice, CAST(ISNULL(ci.SRP, i.UnitPrice) AS DECIMAL(18,2)) AS SRP
FROM tEPP_Item i LEFT JOIN tEPP_CustomerItem ci ON ci.ID_Item = i.ID AND ci.ID_Customer = @ID_Customer
WHERE i.IsActive = 1 AND ISNULL(ci.IsActive, 1) = 1 AND (@Code IS NULL OR i.Code = @Code) ORDER BY i.Code;
END
GO
CREATE PROCEDURE pEPP_GetInvetoryOnHandByCode @Code VARCHAR(50) AS
BEGIN
SELECT ID, Code, Name, QtyOnHand FROM tEPP_Item WHERE Code = @Code;
END
GO
CREATE PROCEDURE pEPP_CheckCartOrderStatus @ID_CartOrder INT AS
BEGIN
IF NOT EXISTS (SELECT ID FROM tEPP_CartOrder WHERE ID = @ID_CartOrder) THROW 51000, 'Cart order not found.', 1;
SELECT '_' AS [_], '' AS Items;
SELECT o.ID AS ID_CartOrder, c.Code AS CustomerCode, c.Name AS Customer, o.Status, o.SalesOrderNo, o.DateCreated, o.DateModified,
 CAST((SELECT SUM(d.Quantity * d.UnitPrice) FROM tEPP_CartOrder_Detail d WHERE d.ID_CartOrder = o.ID) AS DECIMAL(18,2)) AS TotalAmount
FROM tEPP_CartOrder o INNER JOIN tEPP_Customer c ON c.ID = o.ID_Customer WHERE o.ID = @ID_CartOrder;
SELECT i.Code, i.Name, d.Quantity, d.UnitPrice FROM tEPP_CartOrder_Detail d INNER JOIN tEPP_Item i ON i.ID = d.ID_Item WHERE d.ID_CartOrder = @ID_CartOrder;
END
GO
-- New Pending cart order from @Items (Code, Quantity) at the customer's SRP.
CREATE PROCEDURE pEPP_CreateCartOrder @CustomerCode VARCHAR(50), @Items EPP_CartItemType READONLY AS
BEGIN
SET NOCOUNT ON;
DECLARE @ID_Customer INT;
SELECT @ID_Customer = ID FROM tEPP_Customer WHERE Code = @CustomerCode;
IF @ID_Customer IS NULL THROW 51000, 'Customer not found.', 1;
IF NOT EXISTS (SELECT Code FROM @Items) THROW 51000, 'The cart is empty.', 1;
IF EXISTS (SELECT Code FROM @Items WHERE Code NOT IN (SELECT Code FROM tEPP_Item WHERE IsActive = 1)) THROW 51000, 'Item not found.', 1;
INSERT INTO tEPP_CartOrder (ID_Customer, Status) VALUES (@ID_Customer, 'Pending');
DECLARE @ID_CartOrder INT = SCOPE_IDENTITY();
INSERT INTO tEPP_CartOrder_Detail (ID_CartOrder, ID_Item, Quantity, UnitPrice)
SELECT @ID_CartOrder, i.ID, t.Quantity, ISNULL(ci.SRP, i.UnitPrice)
FROM @Items t INNER JOIN tEPP_Item i ON i.Code = t.Code LEFT JOIN tEPP_CustomerItem ci ON ci.ID_Item = i.ID AND ci.ID_Customer = @ID_Customer;
EXEC pEPP_CheckCartOrderStatus @ID_CartOrder = @ID_CartOrder;
END
GO
CREATE PROCEDURE pEPP_CartOrderToSalesOrder @ID_CartOrder INT AS
BEGIN
SET NOCOUNT ON;
IF NOT EXISTS (SELECT ID FROM tEPP_CartOrder WHERE ID = @ID_CartOrder AND Status = 'Pending') THROW 51000, 'Only a pending cart order can be checked out.', 1;
UPDATE tEPP_CartOrder SET Status = 'Ordered', SalesOrderNo = CONCAT('SO-', @ID_CartOrder), DateModified = GETDATE() WHERE ID = @ID_CartOrder;
EXEC pEPP_CheckCartOrderStatus @ID_CartOrder = @ID_CartOrder;
END
GO
CREATE PROCEDURE pEPP_CartOrderCancel @ID_CartOrder INT AS
BEGIN
SET NOCOUNT ON;
IF NOT EXISTS (SELECT ID FROM tEPP_CartOrder WHERE ID = @ID_CartOrder AND Status = 'Pending') THROW 51000, 'Only a pending cart order can be cancelled.', 1;
UPDATE tEPP_CartOrder SET Status = 'Cancelled', DateModified = GETDATE() WHERE ID = @ID_CartOrder;
EXEC pEPP_CheckCartOrderStatus @ID_CartOrder = @ID_CartOrder;
END
GO
