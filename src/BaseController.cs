/*
 * Common base for the app's controllers. It loads list and detail view metadata through
 * DBCollection by running stored procedures keyed by ID, and it stores values in the cache or the
 * session. OnActionExecuting rejects any request once the session has no CurrentUser. OnException
 * turns that and other failures into a JSON body with a status code, so client scripts can tell an
 * expired session (600) from an application error (601) or anything else (599).
 */
using System.Web;
using System.Web.Mvc;
using JSLibrary;
using System;
using ElviVia;

namespace DrateRo.Controllers
{
    public class BaseController : Controller
    {
     

        public dynamic GetDetailViewModelObject(int ID, string ViewName)
        {
            // The trimmed value is not used afterwards; a name without an underscore stays whole.
            ViewName = ViewName.LastIndexOf("_") < 0 ? ViewName : ViewName.Substring(0, ViewName.LastIndexOf("_"));
            DBCollection dbc = new DBCollection();
            return dbc.GetDynamicObject("EXEC _pGetModelDetailViewObject " + ID);
        }

        protected dynamic GetListViewModelObject(Int32 ID, string ViewName)
        {
            DBCollection dbc = new DBCollection();
            return dbc.GetDynamicObject("EXEC _pGetModelListViewObject " + ID);
        }

        protected void AddCacheVariable(String Key, object Value)
        {
            // The entry expires five minutes after it is added, however often it is read.
            // Cache.Add keeps an item already stored under Key instead of replacing it.
            DateTime absoluteExpiration = System.DateTime.Now.AddMinutes(5);


            //For Webserver
            HttpContext.Cache.Add(Key, Value,
                    null,
                     absoluteExpiration,
                     System.Web.Caching.Cache.NoSlidingExpiration,
                     System.Web.Caching.CacheItemPriority.Normal,
                     null);

        }

        protected void AddSessionVariable(String key, object Value)
        {
            Session[key] = Value;
        }

        protected string GetSQLViewDataSource(Int32 ID, string ViewName)
        {
            var dynObj = GetListViewModelObject(ID, ViewName);
            // DataSource is read from the list view object loaded for this ID.
            return dynObj.DataSource.ToString();
        }



        protected override void OnActionExecuting(System.Web.Mvc.ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            // Runs before every action of a derived controller. The exception raised here reaches
            // OnException and becomes status 600.
            if (Session["CurrentUser"] == null)
            {
                throw new SessionExpiredException("Session Expired");
            }
        }
        protected override void OnException(ExceptionContext filterContext)
        {

            filterContext.ExceptionHandled = true;
            int statusCode = 599;
            string errMsg = filterContext.Exception.Message;
            // Types are compared exactly, so a subclass of either exception falls through to 599.
            // A JsAppException with ErrorNumber 51000 becomes 601, and any other number becomes
            // 599.
            if (filterContext.Exception.GetType() == typeof(JsAppException))
            {
                statusCode = ((JsAppException)filterContext.Exception).ErrorNumber;
                if (statusCode!=51000)
                {
                    statusCode = 599;
                }
                else
                {
                    statusCode = 601;
                }
            }
            else if (filterContext.Exception.GetType() == typeof(SessionExpiredException))
            {
                statusCode = 600;
            }


            if (filterContext.Exception != null)
            {
                filterContext.ExceptionHandled = true;
                filterContext.HttpContext.Response.Clear();
                // Stops IIS from swapping the JSON error body for its own error page on this
                // non-2xx status.
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                filterContext.HttpContext.Response.StatusCode = statusCode;
                // AllowGet lets the error body reach GET requests too.
                filterContext.Result = new JsonResult { Data = new { errormsg = errMsg }, JsonRequestBehavior = JsonRequestBehavior.AllowGet };
            }
        }

    }
}
