/*
 * When the signed-in user has a PunchoutSession claim, this fetches a script for that session from
 * the configured punchout API. It adds the script inline to the page header. It then adds a footer
 * call that runs initPunchout if the fetched script defined it.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web;
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Web.Resources;
using Altenor.Punchout.Episerver.Core;

namespace Altenor.Punchout.Episerver
{
    [ClientResourceRegistrator]
    public class ClientResourceRegister : IClientResourceRegistrator
    {
        /// <summary>
        /// Static, so every registration call reuses one HttpClient.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        public void RegisterResources(IRequiredClientResourceList requiredResources)
        {
            Claim claim = HttpContext.Current.GetOwinContext().Authentication.User.Claims.FirstOrDefault(x => x.Type == "PunchoutSession");

            if (claim != null)
            {
                var cartId = Mediachase.Commerce.Customers.CustomerContext.Current.CurrentContactId; 

                var store = typeof(PunchoutSettings).GetOrCreateStore();
                PunchoutSettings settings = store.Items<PunchoutSettings>().FirstOrDefault();

                // For session s1 and contact c1 this builds ApiUrl +
                // "/punchout/files/s1/episerver.js?cart=c1", so the current contact id is sent as
                // the cart parameter.
                var url = settings.ApiUrl + "/punchout/files/" + claim.Value + "/episerver.js?cart=" + cartId;
                                              
                using var response = http.GetAsync(url).Result;
                
                // A non-success status gives an empty script, so the header block is empty and the
                // footer's typeof guard skips initPunchout.
                var stringResult = response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result : "";


                requiredResources.RequireScriptInline(stringResult).AtHeader();

                requiredResources.RequireScriptInline("if(typeof initPunchout==='function'){initPunchout();}").AtFooter();
            }
        }
    }
}
