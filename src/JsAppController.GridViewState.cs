/*
 * Looks up a stored list view format by the posted ID_View value through a database procedure and
 * returns it to the client as JSON.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using JSLibrary;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;
using ElviVia.Utility;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        

        bool IsDeveloperMode = true;

        List<string> CrudTableIDs = new List<string>();


        public JsAppController() { }

        [HttpPost]
        public ActionResult LoadGridViewState()
        {
            string ViewID = Request["ID_View"] == null ? null : Request["ID_View"].ToString();
            dynamic gridViewState = null;
            if (ViewID != null)
            {
                // Doubling single quotes keeps an apostrophe in the ID inside the SQL string
                // literal.
                gridViewState = new DBCollection().GetDynamicObject("EXEC _pGetListViewFormat '" + ViewID.Replace("'", "''") + "'", true);

            }

            // The object is serialized to text first, so the client receives a JSON string it must
            // parse again; with no ID, that string is "null".
            return Json(JsonConvert.SerializeObject(gridViewState, Formatting.Indented,
       new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }
    }
}
