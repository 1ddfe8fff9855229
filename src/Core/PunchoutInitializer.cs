/*
 * Once the commerce initialization modules have run, this maps punchout/{action}/{id} URLs to the
 * Punchout controller, and it removes that route by name on shutdown.
 */
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Mediachase.Commerce.Initialization;


namespace Altenor.Punchout.Episerver.Core
{
    [InitializableModule]
    [ModuleDependency(typeof(CommerceInitialization), typeof(EPiServer.Commerce.Initialization.InitializationModule))]
    public class PunchoutInitializer : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            RouteTable.Routes.MapRoute("Punchout", "punchout/{action}/{id}", new {controller="Punchout",
                action="", id=""});
        }

        public void Preload(string[] parameters)
        {
            
        }

        public void Uninitialize(InitializationEngine context)
        {
            // The route is found by the name given in Initialize, so the two names must match.
            RouteTable.Routes.Remove(RouteTable.Routes["Punchout"]);
        }
    }
}
