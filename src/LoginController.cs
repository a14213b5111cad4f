/*
 * Handles sign-in for an MVC site. Index redirects to Home when Session already holds a user, and
 * otherwise shows the login view. SignIn reads Username and Password from the request, and
 * GetCurrentUser passes them with client host details to the pLogin procedure. On success the user
 * is stored in Session with a developer-mode flag; on any exception an object with Status -1 and
 * the error message is returned instead. GetCompanies returns active companies as JSON with "£-"
 * appended.
 */
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.Net;
using System.Web.Mvc;
using JSLibrary;

namespace DrateRo.Controllers
{
    public class LoginController : Controller
    {
        // GET: Login
        public ActionResult Index()
        {
            var CurrentUser = Session["CurrentUser"];

            if(CurrentUser != null)
            {
                return RedirectToAction("Index", "Home");
            }

            ViewBag.IsDebug = false; return View();
        }

        [HttpPost]
        public ActionResult SignIn()
        {
            // Request returns null for an absent field, so ToString throws here when Username or
            // Password is not posted.
            string Username = Request["Username"].ToString();
            string Password = Request["Password"].ToString();

            dynamic user = GetCurrentUser(Username, Password);
            // The user is serialized to a string first and then passed to Json, so the client
            // receives a JSON-encoded string that it must parse again.
            return Json(JsonConvert.SerializeObject(user, Formatting.Indented, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                DateFormatString = JSUtility.DATEFORMAT
            }), JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetCompanies()
        {
            using (DBCollection DB = new DBCollection())
            {
                string Query = "SELECT * FROM vCompany WHERE IsActive = 1";

                return Json(DB.ToJson(Query) + "£-", JsonRequestBehavior.AllowGet);
            }
        }

        private dynamic GetCurrentUser(string Username, string Password)
        {
            dynamic CurrentUser = null;

            string machine_name = "(Unknown)";
            string remote_host = "(Unknown)";

            try
            {
                // Only the first label of the reverse-DNS name is kept, so "pc01.corp.local" gives
                // "pc01".
                string[] HostNameParts = Dns.GetHostEntry(Request.ServerVariables["remote_addr"]).HostName.Split('.');
                machine_name = Environment.MachineName;
                remote_host = HostNameParts[0];
            }
            catch(Exception ex)
            {
                Console.Write(ex.Message);
                machine_name = "(Unknown)";
                remote_host = "(Unknown)";
            }

            // A literal "null" password counts as no password and is sent to pLogin as SQL NULL.
            if(Password == "null")
            {
                Password = null;
            }

            try
            {
                string ip = HttpContext.Request.UserHostAddress;

                string Query =
                    "EXEC pLogin " +
                        "'" + Username.Replace("'", "\"") + "' , " +
                        (string.IsNullOrEmpty(Password) ? "NULL" : "'" + Password.Replace("'","\"") + "'") + "," +
                        "'" + machine_name.Replace("'", "''") + "'," +
                        "'" + remote_host.Replace("'", "''") + "'," +
                        "'" + (ip ?? "").Replace("'", "''") + "'";

                CurrentUser = new DBCollection().GetDynamicObject(Query, true);

                CurrentUser.Status = 1;

                // Clearing first drops any values left by a previous login before the new user is
                // stored.
                Session.Clear();

                CurrentUser.IsDeveloperMode =
                    (CurrentUser.ID == 1 ||
                    CurrentUser.IsSystemUser == true);

                Session["CurrentUser"] = CurrentUser;

                Session["IsDevelopersMode"] =
                    (CurrentUser.ID == 1 ||
                    CurrentUser.IsSystemUser == true);
            }
            catch(Exception ex)
            {
                CurrentUser = new ExpandoObject();
                CurrentUser.Message = ex.Message;
                CurrentUser.Status = -1;
            }

            return CurrentUser;
        }
    }
}
