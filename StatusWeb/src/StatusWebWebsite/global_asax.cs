using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.WebPages;
using StatusWebConfigurationLib;
using StatusWebWebsite;
using StatusWebWebsite.Hubs;

namespace ASP
{
    /// <summary>
    /// The site's application class (Global.asax inherits it); both precompiled views cast
    /// Context.ApplicationInstance to it. On start it loads the configuration the home page reads,
    /// sets the default route and lets the precompiled views be found.
    /// </summary>
    public class global_asax : HttpApplication
    {
        protected void Application_Start()
        {
            JobStatusHub.g_SWebConfig = StatusWebConfiguration.LoadOrCreateConfiguration(JobStatusHub.ConfigFolder);

            PrecompiledViewEngine lEngine = new PrecompiledViewEngine();
            ViewEngines.Engines.Insert(0, lEngine);
            VirtualPathFactoryManager.RegisterVirtualPathFactory(lEngine);

            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
