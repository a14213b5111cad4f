/*
 * Renders the default Index view with no model.
 */
using System;
using System.Web;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
public class DemoController : System.Web.Mvc.Controller
{
    public System.Web.Mvc.ActionResult Index()
    {
        return View();
    }
}

}
