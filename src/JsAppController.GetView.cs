/*
 * Renders a view chosen by the "Url" request value from the App_Content/Views folder, passing
 * optional ID and ViewName values through ViewBag, and returns not found for paths that leave that
 * folder.
 */
using System.Web;
using System.Web.Mvc;
using System.Configuration;
using ElviVia.Utility;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        // GET: JsApp
        public ActionResult GetView()
        {
            if (Request["ID"] != null)
            {
                // int.Parse throws on a non-numeric ID, so only whole numbers reach the view.
                this.ViewBag.ID = int.Parse(Request["ID"].ToString());
            }

            if (Request["ViewName"] != null)
            {
                this.ViewBag.ViewName = Request["ViewName"].ToString();
            }
            string url = Request["Url"].ToString();
            // For example, "a/../b" splits into "a", "..", "b", and ".." trims to empty, so the
            // request gets a 404.
            if (!StaysInsideViewsFolder(url))
            {
                return HttpNotFound();
            }
            var viewName = "~/App_Content/Views/" + url + ".cshtml";
            string path = ConfigurationManager.AppSettings["AppContentPath"];
            if (!string.IsNullOrEmpty(path))
            {
                // A configured AppContentPath replaces the "~" application root as the prefix.
                viewName = path + "/App_Content/Views/" + url + ".cshtml";
            }


            return View(viewName);
        }

        private static bool StaysInsideViewsFolder(string relativePath)
        {
            foreach (var segment in relativePath.Split('/', '\\'))
            {
                // Empty segments from doubled slashes are skipped, while segments of only dots and
                // whitespace, such as "." or "..", are rejected.
                if (segment.Length > 0 && segment.Trim().Trim('.').Trim().Length == 0)
                {
                    return false;
                }
            }
            // A colon anywhere is rejected, which rules out drive-qualified paths like "C:".
            return relativePath.IndexOf(':') < 0;
        }
    }
}
