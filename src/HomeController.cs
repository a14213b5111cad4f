using System.Web.Mvc;

namespace DrateRo.Controllers
{
    /// <summary>The signed-in home page; LoginController sends a signed-in user here.</summary>
    public class HomeController : BaseController
    {
        /// <summary>
        /// Renaming this action changes which view View() looks up, by MVC convention.
        /// </summary>
        public ActionResult Index()
        {
            return View();
        }
    }
}
