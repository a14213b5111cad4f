/*
 * Saves a grid's column layout, sent as JSON, under a format key. It first finds or creates the
 * header row in _tListViewFormat for that key, then walks the columns array and updates or inserts
 * one _tListViewFormat_Detail row per saved column. Every command runs on one open connection, so
 * each reader is closed before the next command starts.
 */
using JSLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Data.SqlClient;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        /// <summary>
        /// Expects form fields "format" (a JSON object with a columns array) and "formatKey"; the
        /// response is always the string "OK" when no exception occurs.
        /// </summary>
        [HttpPost]
        public ActionResult SaveViewGridLookupState()
        {
            var format = Request["format"].ToString();
            var formatKey = Request["formatKey"].ToString();


            // Parsed as dynamic, so a property the client omitted reads as null instead of
            // failing.
            dynamic obj = JObject.Parse(format);
            using (var con = JSCommon.GetSQLConnection())
            {
                con.Open();
                var qryFormat = new SqlCommand("SELECT ID FROM dbo.[_tListViewFormat] WHERE formatKey = @formatKey", con);
                qryFormat.Parameters.AddWithValue("@formatKey", formatKey);
                var cmdQryFormat = qryFormat.ExecuteReader();
                int? ID_ListViewFormat = null;
                // A new key creates its header with formatKey as both Name and formatKey, and the
                // batch's trailing SELECT returns the new identity as the first column of the
                // reader.
                if (!cmdQryFormat.HasRows)
                {
                    // The lookup reader must be closed before the insert can execute on the same
                    // connection.
                    cmdQryFormat.Close();
                    var insertFormat = new SqlCommand("INSERT INTO dbo.[_tListViewFormat] (Name,IsActive,formatKey) VALUES (@formatKey,1,@formatKey);SELECT @@IDENTITY", con);
                    insertFormat.Parameters.AddWithValue("@formatKey", formatKey);
                    var idFormat = insertFormat.ExecuteReader();
                    idFormat.Read();
                    ID_ListViewFormat = int.Parse(idFormat[0].ToString());
                    idFormat.Close();
                }
                else
                {
                    // If several headers share the key, only the first row's ID is used.
                    cmdQryFormat.Read();
                    ID_ListViewFormat = int.Parse(cmdQryFormat["ID"].ToString());
                    cmdQryFormat.Close();
                }

                foreach (var col in obj.columns)
                {
                    // Only an explicit visible of false skips a column; a column with no visible
                    // property is still saved.
                    if (!(col.visible == false))
                    {
                        var dataField = (string)col.dataField;
                        // Columns whose dataField starts with "ID_" are never stored.
                        if (!dataField.StartsWith("ID_"))
                        {

                            string caption = col.caption != null ? (string)col.caption : null;
                            int? width = (int?)col.width;
                            string seqNo = col.visibleIndex.ToString();
                            int? groupIndex = col.groupIndex;
                            // Gives 1 only when fixed is true; false or a missing property both
                            // give 0.
                            int isFixed = col["fixed"] != null ? (col["fixed"] == true ? 1 : 0) : 0;
                            string fixedPosition = col["fixedPosition"] != null ? col["fixedPosition"].ToString() : null;

                            string query = "";
                            // A detail row is matched by format ID plus column name, so saving the
                            // same dataField again updates the existing row.
                            var selectDetail = new SqlCommand("SELECT ID FROM dbo.[_tListViewFormat_Detail] WHERE ID_ListViewFormat = " + ID_ListViewFormat + " AND Name = @name", con);
                            selectDetail.Parameters.AddWithValue("@name", dataField);
                            var reader = selectDetail.ExecuteReader();
                            if (reader.Read())
                            {
                                var id = int.Parse(reader[0].ToString());
                                // Width and GroupIndex are written into the SQL text: width 120
                                // becomes "Width = 120", a missing width becomes "Width = NULL".
                                query = "UPDATE dbo.[_tListViewFormat_Detail] SET Name = @name," +
                                        "SeqNo = @seqNo," +
                                        "Width = " + (!width.HasValue ? "NULL" : width.ToString()) +  "," +
                                        "Caption = @caption," +
                                        "GroupIndex = " + (groupIndex.HasValue ? groupIndex.ToString() : "NULL") + "," +
                                        "IsFixed = " + isFixed + "," +
                                        "FixedPosition = @fixedPosition" +
                                        " WHERE ID = " + id;
                            }
                            else
                            {
                                query = "INSERT INTO dbo.[_tListViewFormat_Detail] (Name,ID_ListViewFormat,Caption,Width, SeqNo, GroupIndex, IsFixed, FixedPosition ) VALUES (@name," + ID_ListViewFormat + "," +
                                        "@caption," + (!width.HasValue ? "NULL" : width.ToString()) + ",@seqNo," + (groupIndex.HasValue ? groupIndex.ToString() : "NULL") + "," + isFixed +
                                        ",@fixedPosition)";
                            }
                            // Closed before the update or insert runs on the shared connection.
                            reader.Close();
                            var cmd = new SqlCommand(query, con);
                            cmd.Parameters.AddWithValue("@name", dataField);
                            cmd.Parameters.AddWithValue("@seqNo", seqNo);
                            // A missing caption or fixedPosition is sent as DBNull so the column
                            // is stored as NULL.
                            cmd.Parameters.AddWithValue("@caption", (object)caption ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@fixedPosition", (object)fixedPosition ?? DBNull.Value);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                con.Close();
            }
            return Json("OK", JsonRequestBehavior.AllowGet);
        }

    }

}
