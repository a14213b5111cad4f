/*
 * Saves a list view's column layout posted by the client. The State JSON's columns array is read,
 * and each column updates its matching _tModelListView_Detail row for the given ID_ListView, all
 * over one connection. The groupIndex, width and fixedPosition properties enter the SET clause and
 * the parameter list only when present, so the SQL text and the parameters must come from the same
 * checks.
 */
using Newtonsoft.Json.Linq;
using ElviVia.Utility;
using JSLibrary;
using System;
using System.Web.Mvc;
using System.Data.SqlClient;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        [HttpPost]
        public ActionResult SaveListViewFormat()
        {
            JObject state = JObject.Parse(Request["State"].ToString());
            int id_listView = int.Parse(Request["ID_ListView"].ToString());
            JArray columns = (JArray)state["columns"];
            using (SqlConnection sqlConn = JSCommon.GetSQLConnection()) {
                sqlConn.Open();
                foreach (dynamic column in columns) {
                    // JObject keys are case-sensitive, so the lowercase fixed flag is copied into
                    // a new Fixed property; without fixed, Fixed reads as null and NULL is stored.
                    if (((JObject)column).Property("fixed") != null)
                    {
                        column.Fixed = bool.Parse(((JObject)column).Property("fixed").Value.ToString());
                    }

                    // A missing groupIndex writes NULL, which clears grouping; a visible value
                    // that is not true, including an absent one, stores 0.
                    SqlCommand command = new SqlCommand("UPDATE _tModelListView_Detail SET GroupIndex = " + ((((JObject)column).Property("groupIndex") == null) ? "NULL" : "@GroupIndex") + " ,Fixed = " + ((column.Fixed == true) ? "1" : "NULL") + " , SeqNo = @SeqNo, IsVisible = " + ((column.visible == true) ? "1" : "0") + ((((JObject)column).Property("width") == null) ? "" : ", width  = @Width") + ((((JObject)column).Property("fixedPosition") == null) ? "" : ", fixedPosition = @FixedPosition") + " WHERE ( Name = @DataField OR DisplayProperty = @DataField ) AND ID_ModelListView = @ID_ModelListView", sqlConn);
                    if (((JObject)column).Property("groupIndex") != null)
                    {
                        // The client's index is shifted by one before it is stored, so a
                        // groupIndex of 0 is saved as 1.
                        command.Parameters.AddWithValue("@GroupIndex", Convert.ToString((object)(column.groupIndex + 1)));
                    }
                    command.Parameters.AddWithValue("@SeqNo", (string)column.visibleIndex.ToString());
                    if (((JObject)column).Property("width") != null)
                    {
                        // A width property that holds JSON null is written as DBNull.
                        command.Parameters.AddWithValue("@Width", (column.width.Value != null) ? (object)column.width.Value : DBNull.Value);
                    }
                    if (((JObject)column).Property("fixedPosition") != null)
                    {
                        command.Parameters.AddWithValue("@FixedPosition", Convert.ToString((object)column.fixedPosition));
                    }
                    command.Parameters.AddWithValue("@DataField", Convert.ToString((object)column.dataField));
                    command.Parameters.AddWithValue("@ID_ModelListView", id_listView);
                    command.ExecuteNonQuery();
                }
                sqlConn.Close();
            }
            // Reached only after every column's update has run without an exception.
            return Json("OK", JsonRequestBehavior.DenyGet);
        }
    }
}
