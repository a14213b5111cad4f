/*
 * Deletes a batch of records belonging to one model, inside a single SQL transaction, and reports
 * the outcome as JSON. DeleteModelObject writes one audit entry per id, deletes the model's child
 * and grandchild rows listed in dbo._vModelChildTables, and then deletes the parent rows. On
 * failure it rolls back, and for a SQL error it asks dbo.pCheckForeignKeyObject, over a second
 * connection, which models still reference the first id. ToIdList is the only helper here that
 * DeleteModelObject calls. The other helpers parse parameter names from SQL text, map type codes,
 * build error JSON, and fit images onto fixed-size white canvases.
 */
using JSLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Dynamic;
using System.Linq;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        /// <summary>
        /// Returns the parameter names from the statement text. Matching on "INSERT" is
        /// case-sensitive, and any statement without it is treated as an UPDATE.
        /// </summary>
        private List<string> GetFields(string Statement)
        {
            List<string> Fields = new List<string>();
            if (Statement.Contains("INSERT"))
            {
                // Keeps everything from the first "@" and removes spaces. With no "@", IndexOf
                // returns -1 and Substring throws. Example: "VALUES (@A, @B)" gives "@A,@B)", and
                // dropping the last character then gives "@A,@B".
                Statement = Statement.Substring(Statement.IndexOf("@")).Replace(" ", "");
                Statement = Statement.Substring(0, Statement.Length - 1);

                return Statement.Split(',').ToList();
            }
            else
            {
                // The +4 skips "SET" and the space after it.
                Statement = Statement.Substring(Statement.IndexOf("SET") + 4);
                // The WHERE parameter is added first, taken from two characters past the last "=".
                // Example: "UPDATE T SET A = @A, B = @B WHERE ID = @ID" yields "@ID", "@A", "@B"
                // in that order.
                Fields.Add(Statement.Substring(Statement.LastIndexOf("=") + 2));
                Statement = Statement.Substring(0, Statement.IndexOf("WHERE")).Trim();
                Fields.AddRange(Statement.Split(',').Select(s => s.Split('=')[1].Trim()).ToArray());
                return Fields;
            }
        }

        /// <summary>
        /// Maps numeric type codes to SqlDbType. Codes 4 and 5 both give Decimal, and any unlisted
        /// code falls back to VarChar.
        /// </summary>
        private SqlDbType getDBType(int id)
        {
            switch (id)
            {
                case 1:
                    return SqlDbType.VarChar;
                case 2:
                    return SqlDbType.Int;
                case 3:
                    return SqlDbType.Bit;
                case 4:
                    return SqlDbType.Decimal;
                case 5:
                    return SqlDbType.Decimal;
                case 6:
                    return SqlDbType.Date;
                default:
                    return SqlDbType.VarChar;
            }
        }

        /// <summary>
        /// Round-trips each id through int.Parse, so only integers reach the SQL IN lists.
        /// Surrounding whitespace is accepted, so "1, 2" becomes "1,2". An empty entry, such as one
        /// left by a trailing comma, throws FormatException.
        /// </summary>
        private static string ToIdList(string[] items)
        {
            return string.Join(",", items.Select(i => int.Parse(i).ToString()).ToArray());
        }

        [HttpPost]
        public ActionResult DeleteModelObject()
        {
            // This parse sits outside the try, so a missing or non-numeric ID_Model throws
            // straight out of the action.
            var ID_Model = int.Parse(Request["ID_Model"].ToString());
            dynamic CurrentUser = Session["CurrentUser"];
            SqlTransaction sqlTransaction = null;

            var _items = Request["items"].ToString().Split(',');
            string TableName = null;

            using (SqlConnection cn = JSCommon.GetSQLConnection())
            {
                cn.Open();

                try
                {
                    sqlTransaction = cn.BeginTransaction();
                    // Called inside the try, so a bad id rolls back the transaction and returns
                    // the error JSON.
                    string idList = ToIdList(_items);
                    // Reading Rows[0] assumes the model exists. An unknown ID_Model throws here
                    // and ends in the catch block.
                    DataTable dt = DBCollection.GetDataTable("SELECT * FROM _tModel WHERE ID = " + ID_Model, cn, sqlTransaction);
                    String ModelName = (dt.Rows[0]["DisplayName"] != DBNull.Value) ? dt.Rows[0]["DisplayName"].ToString() : dt.Rows[0]["Name"].ToString();

                    // The audit rows are written on the same transaction, so they vanish if any
                    // later delete fails.
                    foreach (var item in _items)
                    {

                        string information = CurrentUser.Name + " has deleted " + ModelName + " record (" + item + ").";
                        new SqlCommand("EXEC pGenerateObjectAuditTrail @ID_AuditType = 3, @ID_Model = " + ID_Model + ", @ID_CurrentObject = " + int.Parse(item) + ", @Description = '" + information.Replace("'", "''") + "',@ID_Session = " + CurrentUser.ID_Session.ToString(), cn, sqlTransaction).ExecuteNonQuery();

                    }
                    DataTable dtModelChildItems = DBCollection.GetDataTable("SELECT * FROM dbo._vModelChildTables WHERE ID_Model = " + ID_Model, cn, sqlTransaction);
                    if (dtModelChildItems.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dtModelChildItems.Rows)
                        {
                            string TableName_Child = dr["TableName"].ToString();
                            string Table_Link = dr["Table_Link"] == null ? null : dr["Table_Link"].ToString();
                            string Child_TableName = dr["Child_TableName"] == null ? null : dr["Child_TableName"].ToString();
                            string Child_TableName_Link = dr["Child_TableName_Link"] == null ? null : dr["Child_TableName_Link"].ToString();


                            // Grandchild rows are found through the child rows that link to the
                            // ids. They must go before the child delete below, because after it
                            // the subquery would match nothing.
                            if (!string.IsNullOrEmpty(Child_TableName) && !string.IsNullOrEmpty(Child_TableName_Link))
                            {
                                new SqlCommand("DELETE FROM " + Child_TableName + " WHERE " + Child_TableName_Link + " IN ( SELECT ID FROM " + TableName_Child + " WHERE " + Table_Link + " IN (" + idList + " ))", cn, sqlTransaction).ExecuteNonQuery();
                            }

                            new SqlCommand("DELETE FROM " + TableName_Child + " WHERE " + Table_Link + " IN (" + idList + " )", cn, sqlTransaction).ExecuteNonQuery();
                        }
                    }

                    // TableName is set only here, just before the parent delete, so the catch
                    // block sees a value only if the failure came from this delete.
                    TableName = dt.Rows[0]["TableName"].ToString();
                    new SqlCommand("DELETE FROM " + TableName + " WHERE ID IN ( " + idList + " )", cn, sqlTransaction).ExecuteNonQuery();
                    sqlTransaction.Commit();

                    cn.Close();

                    // The success body is the JSON string "{}", not an empty object.
                    return Json("{}", JsonRequestBehavior.AllowGet);

                }
                catch (Exception e)
                {
                    // This stays -1 for any exception that is not exactly a SqlException.
                    int errorNumber = -1;
                    string ReferenceModels = null;
                    if (e.GetType() == typeof(SqlException))
                    {
                        SqlException ex = (SqlException)e;
                        errorNumber = ex.Number;
                        Console.WriteLine("e");
                        try
                        {
                            // Cuts the table name out of the SQL Server message text, between
                            // 'table "dbo.' and '", column'. If either marker is missing,
                            // Substring throws, the inner catch swallows it, and ReferenceModels
                            // stays null.
                            int start = ex.Message.IndexOf("table \"dbo.") + "table \"dbo.".Length;
                            int end = ex.Message.IndexOf("\", column");
                            var tableName = ex.Message.Substring(start, end - start);

                            // A separate connection runs the lookup outside the still-open
                            // transaction, which is rolled back only afterwards.
                            using (SqlConnection refConnection = JSCommon.GetSQLConnection())
                            {
                                refConnection.Open();
                                // Only the first id in the batch is checked for references.
                                var refData = DBCollection.GetDataSet(refConnection, "EXEC dbo.pCheckForeignKeyObject @TableName = '" + TableName + "', @ID_CurrentObject = " + int.Parse(_items[0])).Tables[0];

                                if (refData.Rows.Count > 0)
                                {
                                    // Model names are joined with " , ", so rows "Order" and
                                    // "Invoice" give "Order , Invoice".
                                    ReferenceModels = string.Join(" , ", refData.Rows.Cast<DataRow>().Select(p => p["Model"].ToString()).ToArray());
                                }
                                refConnection.Close();
                            }
                        }
                        catch (Exception exe)
                        {
                            Console.WriteLine(exe.Message);
                        }

                    }

                    sqlTransaction.Rollback();
                    cn.Close();
                    // The object is serialized to a string before being passed to Json, so the
                    // client receives a JSON string that contains the object's JSON.
                    return Json(JsonConvert.SerializeObject(new
                    {
                        hasError = true
                        ,
                        ErrorMessage = e.Message
                        ,
                        // The stack trace is not sent to the browser.
                        ErrorStackTrace = (string)null
                        ,
                        ErrorNumber = errorNumber
                        ,
                        ErrorModels = ReferenceModels
                    }), JsonRequestBehavior.AllowGet);
                }
            }
        }

        /// <summary>
        /// Wraps an error message as indented JSON with Message and IsError = true.
        /// </summary>
        private string GetSerializeError(string Error)
        {
            dynamic ModelObj = new ExpandoObject();
            ModelObj.Message = Error;
            ModelObj.IsError = true;

            return JsonConvert.SerializeObject(ModelObj, Formatting.Indented, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateFormatString = JSUtility.DATEFORMAT
            });
        }

        private void PerformAuditTrail(SqlTransaction sqlTransaction, Object ModelObject, Object CurrentObject, bool IsUpdate, int ID_Session)
        {
        }


        /// <summary>
        /// Scales by the smaller of the two ratios so the whole image fits the box, upscaling as
        /// well as shrinking, and centres it. Example: 400x200 into 100x100 gives ratios 0.25 and
        /// 0.5. It uses 0.25 and draws 100x50 at (0, 25).
        /// </summary>
        private static System.Drawing.Image FixedSize(System.Drawing.Image imgPhoto, int Width, int Height)
        {
            int sourceWidth = imgPhoto.Width;
            int sourceHeight = imgPhoto.Height;
            int sourceX = 0;
            int sourceY = 0;
            int destX = 0;
            int destY = 0;

            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)Width / (float)sourceWidth);
            nPercentH = ((float)Height / (float)sourceHeight);
            if (nPercentH < nPercentW)
            {
                nPercent = nPercentH;
                // Convert.ToInt16 rounds the offset and throws OverflowException for values beyond
                // the short range.
                destX = System.Convert.ToInt16((Width - (sourceWidth * nPercent)) / 2);
            }
            else
            {
                nPercent = nPercentW;
                destY = System.Convert.ToInt16((Height - (sourceHeight * nPercent)) / 2);
            }
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);


            // The result is a 24-bit RGB bitmap at the source's resolution, cleared to white so
            // the borders around the image are white. The caller owns the bitmap, and the source
            // image is not disposed.
            Bitmap bmPhoto = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            bmPhoto.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);

            Graphics grPhoto = Graphics.FromImage(bmPhoto);
            grPhoto.Clear(Color.White);
            grPhoto.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            grPhoto.DrawImage(imgPhoto,
                new Rectangle(destX, destY, destWidth, destHeight),
                new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight),
                GraphicsUnit.Pixel);

            grPhoto.Dispose();
            return bmPhoto;
        }



        /// <summary>
        /// Unlike FixedSize, this never enlarges. Only an image larger than the canvas in either
        /// dimension is scaled down, by the smaller ratio.
        /// </summary>
        private static Image resizeImage(Image image, int canvasWidth, int canvasHeight)
        {
            int OriginalWidth = image.Size.Width;
            int OriginalHeight = image.Size.Height;
            Console.WriteLine("Original Width : " + OriginalWidth);
            Console.WriteLine("Original Height : " + OriginalHeight);

            Bitmap canvas = new Bitmap(canvasWidth, canvasHeight);
            Graphics graphic = Graphics.FromImage(canvas);
            graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphic.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            double ratio_w = (double)canvasWidth / (double)image.Size.Width;
            double ratio_h = (double)canvasHeight / (double)image.Size.Height;
            double ratio = ratio_w < ratio_h ? ratio_w : ratio_h;

            // Example: 300x150 on a 100x100 canvas gives ratio 1/3, so the image is drawn at
            // 100x50 with a top offset of 25. A 50x40 image keeps ratio 1 and is drawn at (25,
            // 30).
            if (image.Size.Height > canvasHeight || image.Size.Width > canvasWidth)
            {
                ratio = Math.Min(ratio_w, ratio_h);
            }

            else
            {
                ratio = 1;
            }
            int newHeight = Convert.ToInt32(image.Size.Height * ratio);
            int newWidth = Convert.ToInt32(image.Size.Width * ratio);
            int leftOffset = Convert.ToInt32((canvasWidth - newWidth) / 2);
            int topOffset = Convert.ToInt32((canvasHeight - newHeight) / 2);
            graphic.Clear(Color.White);
            graphic.DrawImage(image, leftOffset, topOffset, newWidth, newHeight);
            graphic.Dispose();

            ImageCodecInfo.GetImageEncoders();
            EncoderParameters encoderParameters = new EncoderParameters(1);
            encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);

            return canvas;

        }



    }
}
