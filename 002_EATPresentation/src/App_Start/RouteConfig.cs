/*
 * Registers the MVC URL patterns: .axd handler requests bypass routing, and every other path maps
 * to controller/action/id, with id optional and an empty path going to the Index action of
 * Default.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace EAT.Presentation
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Default", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
