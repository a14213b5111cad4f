/*
 * Registers routes once, at application start. First come Web API attribute routes and an
 * api/{controller}/{action} route, then MVC attribute routes. Last is a conventional route whose
 * defaults send an empty path to Login's Index action.
 */
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace DrateRo
{
    /// <summary>The start: MVC and Web API routes.</summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config =>
            {
                config.MapHttpAttributeRoutes();
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            });
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Login", action = "Index", id = UrlParameter.Optional });
        }
    }
}
