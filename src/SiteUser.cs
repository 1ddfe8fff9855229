/*
 * Site user account with one extra yes-or-no field, NewsLetter.
 */
using EPiServer.Cms.UI.AspNetIdentity;

namespace Altenor.Punchout.Episerver
{
    public class SiteUser : ApplicationUser
    {
        public bool NewsLetter { get; set; }
    }
}
