/*
 * Takes an uploaded Excel item list, saves it under the site's content folder, reads its first
 * sheet through Excel interop, and passes the valid rows to the database as a table-valued
 * parameter. Rows are collected only after a header row is found whose first cell matches
 * f_IAMSCODE and which also has quantity and unit-price headers. Problems with the sheet and
 * errors raised by the stored procedure both come back as a JSON string carrying an error list and
 * HasError set to 1. On success the procedure's result rows are returned under "_" together with
 * the saved file's relative path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using ElviVia.Utility;
using JSLibrary;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using DataTable = System.Data.DataTable;


namespace DrateRo.Controllers
{

  
     
    [DeflateCompressionAttribute]
    public partial class JsAppController : BaseController
    {

        /// <summary>
        /// Needs a multipart form with at least one file and a numeric ID_Model field; only the
        /// first file is read.
        /// </summary>
        [HttpPost]
        public ActionResult UploadItemExcel()
        {
            if (Request.Files.Count == 0)
            {
                throw new Exception("Report file not found.");
            }

            var file = Request.Files[0];
            // int.Parse throws on a missing or non-numeric ID_Model before anything is written to
            // disk.
            int CompanyId = int.Parse(Request["ID_Model"].ToString());
            //Saving file to server

            //Saving
            string excelPath;
            var folderPath = "App_Content/Files/ItemExcel/";
            var uploadedName = System.IO.Path.GetFileName(file.FileName);
            // The extension is lower-cased, so ".XLSX" passes the check and is also written in
            // lower case in the saved name.
            var extension = System.IO.Path.GetExtension(uploadedName).ToLower();
            if (extension != ".xls" && extension != ".xlsx")
            {
                throw new Exception("Only Excel files (.xls, .xlsx) can be uploaded.");
            }
            // The formatted date and seconds digits are appended to the original base name, so two
            // uploads of the same file get the same name when those digits match, and
            // FileMode.Create below overwrites the earlier copy.
            var fileName = System.IO.Path.GetFileNameWithoutExtension(uploadedName) + "_" + DateTime.Now.ToString("yyyyMMddss") + extension;
            using (var inputStream = file.InputStream)
            {
                var folder = Server.MapPath("~/" + folderPath);
                if (!System.IO.Directory.Exists(folder)) System.IO.Directory.CreateDirectory(folder);

                excelPath = folder + "/" + fileName;

                // Both paths are resolved to full form and the folder gets a trailing separator
                // before the prefix test, so a name that resolves outside the folder, or into a
                // sibling folder whose name merely starts the same way, throws instead of being
                // written.
                var folderFullPath = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!System.IO.Path.GetFullPath(excelPath).StartsWith(folderFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Invalid report file name.");
                }

                using (var fileStream = new System.IO.FileStream(excelPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    inputStream.CopyTo(fileStream);
                    fileStream.Close();                    
                }
            }

            //Turning Excel file into JS object list.
            Application application = new Application();
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            _Worksheet worksheet = null;
            Range range = null;

            // Filled by the sheet scan and read afterwards: items become table rows, and
            // validation messages decide whether the database is called at all.
            List<dynamic> itemExcelList = new List<dynamic>();
            List<string> validationErrorList = new List<string>();
            // Starts empty so that the check after the database call is true only when the stored
            // procedure raised a SqlException.
            string[] ErrorColumnList = new string[0];

            // Excel and its objects are released however the reading ends.
            try
            {
                workbook = application.Workbooks.Open(excelPath);
                // Sheets is 1-based in Excel interop, so this is the first sheet; other sheets are
                // ignored.
                worksheet = workbook.Sheets[1];
                range = worksheet.UsedRange;

                // UsedRange coordinates are used directly as cell indexes, which matches sheet
                // rows and columns only when the used range starts at A1.
                dynamic rowCount = range.Rows.Count;
                dynamic colCount = range.Columns.Count;

                int codeColumn = 0;
                int qtyCol = 0;
                int upCol = 0;
                int descCol = 0;


                // Scans column 1 downward for the header row; rows above it, such as titles, are
                // skipped.
                for(int row=1; row<=rowCount; row++)
                {
                    if (range.Cells[row, 1] != null && range.Cells[row, 1].Value2 != null)
                    {
                        string cellVal = TrimCell(range.Cells[row, 1].Value2.ToString().ToUpper());

                        if (cellVal == f_IAMSCODE.ToUpper())
                        {
                            codeColumn = 1;

                            // The header row is searched across all used columns; when a header
                            // name appears twice, the rightmost column wins because later matches
                            // overwrite the earlier one.
                            for (int col=1; col <= colCount; col++)
                            {
                                if (range.Cells[row, col] != null && range.Cells[row, col].Value2 != null)
                                {
                                    cellVal = TrimCell(range.Cells[row, col].Value2.ToString().ToUpper());

                                    if (cellVal == f_QTY.ToUpper())
                                    {
                                        qtyCol = col;
                                    }
                                    else if (cellVal == f_UNITPRICE.ToUpper())
                                    {
                                        upCol = col;
                                    }
                                    else if (cellVal == f_DESC.ToUpper())
                                    {
                                        descCol = col;
                                    }
                                }
                            }


                        

                            // Each break here leaves the outer scan, so no items are read;
                            // codeColumn is already 1, so the "IAMS Column is required" message is
                            // not added as well.
                            if(upCol == 0)
                            {
                                validationErrorList.Add("Unit Price column is required");
                                break;
                            }

                            if(qtyCol == 0)
                            {
                                validationErrorList.Add("Quantity column is required");
                                break;
                            }
                        
                            // Only when CompanyId equals 12483 is a missing or zero quantity
                            // rejected; for other ids such a row is still added as an item if it
                            // has a code.
                            bool isAMS = CompanyId == 12483;
                            for (int i=row+1; i<=rowCount; i++)
                            {                     

                                dynamic IAMSCode = range.Cells[i, codeColumn].Value2;
                                dynamic Qty = range.Cells[i, qtyCol].Value2;
                                dynamic UP = range.Cells[i, upCol].Value2;
                                // Description is optional: with no description header, Name is
                                // null for every item.
                                dynamic Desc = descCol == 0 ? null : range.Cells[i, descCol].Value2;

                                // Rows with no code and no quantity (or a zero quantity) count as
                                // blank and are skipped silently, e.g. an empty trailing row.
                                if (IAMSCode == null && (Qty == null || Qty == 0))
                                {
                                    continue;
                                }

                                if (IAMSCode == null)
                                {
                                    validationErrorList.Add("IAMS Code is required on row " + i + ", column " + codeColumn);
                                }
                                else if (IAMSCode != null)
                                {
                                    if ((Qty == null || Qty == 0) && isAMS)
                                    {
                                        validationErrorList.Add("Qty is required on row " + i + ", column " + qtyCol);
                                    }
                                    else
                                    {
                                        itemExcelList.Add(new
                                        {
                                            IAMSCode = IAMSCode,
                                            Qty = Qty,
                                            UnitPrice = UP,
                                            Name = Desc,
                                        });
                                    }


                                }
                            
                            }
                            // Only the first matching header row is used; a second header further
                            // down is read as data.
                            break;
                        }
                    }
                }

                // Still 0 only when no cell in column 1 matched the header text.
                if(codeColumn == 0)
                {
                    validationErrorList.Add("IAMS Column is required");
                }
            }
            finally
            {
                // Forcing a collection and waiting for finalizers lets the runtime release COM
                // wrappers held by temporaries such as range.Cells[row, col], before the named
                // objects are released and Excel is told to quit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (range != null) Marshal.ReleaseComObject(range);
                if (worksheet != null) Marshal.ReleaseComObject(worksheet);
                if (workbook != null)
                {
                    workbook.Close();
                    Marshal.ReleaseComObject(workbook);
                }
                application.Quit();
                Marshal.ReleaseComObject(application);
            }

            // Also true when the scan stopped with an error, so an empty-template message can
            // appear next to a missing-column message.
            if (itemExcelList.Count == 0)
                validationErrorList.Add("Template is Empty.");
            if(validationErrorList.Count > 0)
            {
                var retValObj = new { Error = validationErrorList, HasError = 1 };
                var settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT };

                // The payload is serialized to a string first and that string is passed to Json,
                // so the client receives a JSON-encoded string that it has to parse again.
                return Json(JsonConvert.SerializeObject(retValObj, Formatting.Indented, settings), JsonRequestBehavior.AllowGet);
            }
            IDictionary<string, object> retVal = new ExpandoObject();

            //binding template to DataTable
            DataTable itemExcelTVP = new DataTable();
            // Columns are all strings and are added in this order, which has to match the
            // ItemExcelImportListType table type on the server; numeric cell values are converted
            // to text when assigned.
            itemExcelTVP.Columns.Add("Code", typeof(string));
            itemExcelTVP.Columns.Add("Quantity", typeof(string));
            itemExcelTVP.Columns.Add("Description", typeof(string));
            itemExcelTVP.Columns.Add("UnitPrice", typeof(string));
            itemExcelTVP.Columns.Add("FilePath", typeof(string));

            foreach (var row in itemExcelList)
            {
                DataRow dr = itemExcelTVP.NewRow();

                dr["Code"] = row.IAMSCode;
                dr["Quantity"] = row.Qty;
                dr["Description"] = row.Name;
                dr["UnitPrice"] = row.UnitPrice;

                itemExcelTVP.Rows.Add(dr);
            }

            using (SqlConnection mCon = JSCommon.GetSQLConnection())
            {
                mCon.Open();
                //Insert Item Excel Data
                try
                {
                    SqlCommand mCmd = new SqlCommand("pImportItemTemplate", mCon) { CommandType = CommandType.StoredProcedure };
                    // SqlDbType.Structured with TypeName sends the whole DataTable as one
                    // table-valued parameter, so all items go to the server in a single call.
                    mCmd.Parameters.Add(new SqlParameter { TypeName = "ItemExcelImportListType", ParameterName = "@Items", SqlDbType = SqlDbType.Structured, Value = itemExcelTVP });
                    mCmd.Parameters.Add(new SqlParameter { ParameterName = "@ID_Model", SqlDbType = SqlDbType.Int, Value = CompanyId });

                    DataTable dataTable = new DataTable();
                    // A timeout of 0 lets the procedure run without a time limit, however long the
                    // import takes.
                    new SqlDataAdapter(mCmd) { SelectCommand = { CommandTimeout = 0 } }.Fill(dataTable);
                    List<object> result = DBCollection.GetDynamicObjectList(dataTable, true);

                    retVal.Add("_", result);
                }
                catch (SqlException ex)
                {
                    System.Console.WriteLine(ex.Message);
                    // The procedure's error text is split on '|' into one entry per message; Split
                    // always returns at least one element, so any SqlException leads to the error
                    // response below.
                    ErrorColumnList = ex.Message.ToString().Split('|');
                }
                finally
                {
                    mCon.Close();
                }
            }

            if (ErrorColumnList.Length > 0)
            {
                var retValObj = new { Error = ErrorColumnList, HasError = 1 };
                var settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT };
                return Json(JsonConvert.SerializeObject(retValObj, Formatting.Indented, settings), JsonRequestBehavior.AllowGet);
            }

            // The path is relative to the site root, e.g. App_Content/Files/ItemExcel/ followed by
            // the saved file name, not the server's physical path.
            retVal.Add("FilePath", folderPath + fileName);
            return Json(JsonConvert.SerializeObject(retVal, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }

    }
}
