// The host's part, standing in for an Episerver site: starts the plug-in's [InitializableModule]s, creates its
// controller with the site's IOrderRepository, signs users in by OWIN cookie, keeps an administrator, renders the
// start page with the [ClientResourceRegistrator] scripts and lets the signed-in shopper fill their cart.
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Altenor.Punchout.Episerver;
using EPiServer.Cms.UI.AspNetIdentity;
using EPiServer.Commerce.Order;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Web.Resources;
using Mediachase.Commerce.Customers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Owin;

[assembly: OwinStartup(typeof(Example.Startup))]

namespace Example
{
    /// <summary>
    /// OWIN calls Configuration once at start-up because of the OwinStartup attribute. Sign-in
    /// cookies are issued for identities whose authentication type is ApplicationCookie.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app) =>
            app.UseCookieAuthentication(new CookieAuthenticationOptions { AuthenticationType = "ApplicationCookie" });
    }

    public class Global : HttpApplication
    {
        /// <summary>
        /// There is one repository for the application. The resolver hands it to PunchoutController
        /// and HomeController.Add saves carts into it, so the plug-in reads the carts that shoppers
        /// fill.
        /// </summary>
        public static readonly IOrderRepository Orders = new OrderRepository();
        /// <summary>
        /// Building the engine creates one instance of each [InitializableModule] type found in the
        /// referenced assemblies outside the GAC.
        /// </summary>
        private static readonly InitializationEngine Engine = new InitializationEngine();

        protected void Application_Start()
        {
            Engine.Initialize();
            RouteTable.Routes.MapRoute("Home", "{action}", new { controller = "Home", action = "Index" });
            // Only PunchoutController is built here. For every other type the resolver gives null,
            // and MVC then creates it with its default constructor, as it does for HomeController.
            DependencyResolver.SetResolver(t => t == typeof(PunchoutController) ? new PunchoutController(Orders) : null, t => new object[0]);
            // This runs on every start. An account with that email is left as it is, so changing
            // AdminPassword later has no effect.
            CreateAdministrator(WebConfigurationManager.AppSettings["AdminEmail"], WebConfigurationManager.AppSettings["AdminPassword"]);
        }

        protected void Application_End() => Engine.Uninitialize();

        private static void CreateAdministrator(string email, string password)
        {
            var context = new ApplicationDbContext<SiteUser>();
            var users = new UserManager<SiteUser>(new UserStore<SiteUser>(context));
            if (users.FindByEmail(email) != null) return;
            var admin = new SiteUser { UserName = email, Email = email, IsApproved = true };
            users.Create(admin, password);
            new RoleManager<IdentityRole>(new RoleStore<IdentityRole>(context)).Create(new IdentityRole("Administrators"));
            users.AddToRole(admin.Id, "Administrators");
        }
    }

    public class HomeController : Controller
    {
        private static readonly List<Type> Registrators = InitializationEngine.TypesWith<ClientResourceRegistratorAttribute>().ToList();

        public ActionResult Index()
        {
            // A fresh list on each request keeps scripts from piling up across requests. Each
            // registrator picks Header or Footer through AtHeader or AtFooter.
            var resources = new RequiredClientResourceList();
            foreach (var type in Registrators)
                ((IClientResourceRegistrator)Activator.CreateInstance(type)).RegisterResources(resources);
            return Content("<html><head>" + Scripts(resources.Header) + "</head><body><h1>Shop</h1>" + Scripts(resources.Footer) + "</body></html>", "text/html");
        }

        private static string Scripts(IEnumerable<string> scripts) => string.Concat(scripts.Select(s => "<script>" + s + "</script>"));

        [Authorize, HttpPost]
        public ActionResult Add(string code, decimal quantity, decimal price)
        {
            var contactId = CustomerContext.Current.CurrentContactId;
            // The cart named Default is loaded, or created when none exists, and gets its id only
            // at Save. A user with no contact gets Guid.Empty, so all such users share one cart.
            var cart = Global.Orders.LoadCart<ICart>(contactId, "Default") ?? Global.Orders.Create<ICart>(contactId, "Default");
            var line = cart.CreateLineItem(code);
            line.Quantity = quantity;
            line.PlacedPrice = price;
            // Each call adds a new line even when the code is already in the cart.
            cart.AddLineItem(line);
            Global.Orders.Save(cart);
            return Content("Added " + code);
        }
    }
}
