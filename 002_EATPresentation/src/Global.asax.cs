/*
 * Configures the MVC application at startup and redirects requests for the site root to
 * /Default/Index. Startup registers areas and routes, loads two property files into shared
 * instances, then calls SystemUtil setup last.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EAT.Commons.Constants;
using EAT.Commons.Utilities;

namespace EAT.Presentation
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_BeginRequest(Object sender, EventArgs e)
        {
            // Only the exact root path is redirected; every other path goes on to routing.
            if (Context.Request.FilePath == "/")
                HttpContext.Current.Response.Redirect("/Default/Index");
        }

        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
           
            // The instance has to be created before the GetInstance().Add call below. The
            // PhantomJS entry is stored as an absolute server path resolved by MapPath.
            PropertiesUtil.CreateInstance(Server.MapPath("~/System.properties"));
            PropertiesUtil.GetInstance().Add(EATConstants.KEY_PhantomJS_Path,
                Server.MapPath("~/" + EATConstants.VAL_PhantomJS_Path));
            PreferenceUtil.CreateInstance(Server.MapPath("~/Preference.properties"));
            SystemUtil.GetInstance().SetUp();
        }
    }
}
