-- JsApp/GetTextFile: the bank text line of a payment voucher.
CREATE FUNCTION fGetPaymentVoucherTextFile(@ID INT) RETURNS VARCHAR(MAX) AS
BEGIN
RETURN (SELECT CONCAT(DocumentNo, '|', Payee, '|', Amount) FROM tPaymentVoucher WHERE ID = @ID);
END
GO
