/*
 * Registers routes at startup: Web API actions under api/{controller}/{action}/{id}, then MVC
 * pages that default to Home/Index, with id optional in both.
 */
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace eCoSticker
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config => config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional }));
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
