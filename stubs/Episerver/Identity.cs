// Stand-in for EPiServer.Cms.UI.AspNetIdentity: the site's users on the real ASP.NET Identity,
// kept in one Effort in-memory database that every context shares.
using Microsoft.AspNet.Identity.EntityFramework;

namespace EPiServer.Cms.UI.AspNetIdentity
{
    public class ApplicationUser : IdentityUser
    {
        public string Username => UserName;
        public bool IsApproved { get; set; }
    }

    public class ApplicationDbContext<TUser> : IdentityDbContext<TUser> where TUser : IdentityUser
    {
        static ApplicationDbContext()
        {
            Effort.Provider.EffortProviderConfiguration.RegisterProvider();
        }

        public ApplicationDbContext()
            : base(Effort.DbConnectionFactory.CreatePersistent("EcfSqlConnection"), true)
        {
        }
    }
}
