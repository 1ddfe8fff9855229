/*
 * Tests the punchout session flow over HTTP. A cXML setup request posted to the apirequest path
 * returns a start page URL that carries a session id. Following that URL signs the buyer in with a
 * redirect and a cookie. The login path is also checked against the password that the service
 * reports for the session. All tests share the one Site fixture, whose constructor configures the
 * site and creates the buyer. They also use its static helpers, which give a new cookie-holding
 * client for each simulated browser.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the collection so xUnit passes in the single shared Site instance.
    /// </summary>
    [Collection("Site")]
    public class SessionTests
    {
        private readonly Site _site;

        public SessionTests(Site site)
        {
            _site = site;
        }

        /// <summary>
        /// The query is appended as given, so callers pass it already joined with '&amp;'.
        /// </summary>
        private static HttpResponseMessage Login(HttpClient browser, string query) => Site.Send(browser, HttpMethod.Get, "/punchout/login?" + query);

        [Fact]
        public void ApiRequestAnswersWithTheServicesStartPage()
        {
            var answer = Site.Text(Site.Browser(), HttpMethod.Post, "/punchout/apirequest/supplier-1", Site.SetupRequest(_site.Buyer));
            Assert.Contains("<Status code=\"200\" text=\"OK\" />", answer);
            // The session id in the start page URL must be exactly 32 lowercase hex digits.
            Assert.Matches("<StartPage>\\s*<URL>" + Site.Url + "/punchout/login\\?sid=[0-9a-f]{32}</URL>", answer);
        }

        [Fact]
        public void LoginFromTheStartPageSignsTheBuyerIn()
        {
            var response = Site.Send(Site.Browser(), HttpMethod.Get, Site.StartPage(_site.Buyer));
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // Browser() turns off automatic redirects, so the 302 and its Location header can be
            // read directly; u2 must be the id that Upsert returned.
            Assert.Equal("/?username=" + _site.Buyer + "&u2=" + _site.BuyerId, response.Headers.Location.OriginalString);
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNet.ApplicationCookie="));
        }

        [Fact]
        public void LoginWithASessionIsCheckedByTheService()
        {
            // The start page URL ends in "?sid=<hex>", and the only '=' in it comes before the id,
            // so index 1 is the id.
            var sid = Site.StartPage(_site.Buyer).Split('=')[1];
            // Asks the replacement service directly for this session's data; the client has no
            // base address, so the URL is absolute.
            var session = JObject.Parse(Site.Text(new HttpClient(), HttpMethod.Post, Site.ApiUrl + "/punchout/supplier-1/login", "{\"query\":{\"sid\":\"" + sid + "\"}}"));
            var query = "session=" + sid + "&username=" + _site.Buyer + "&password=";
            // The query ends in "password=", so appending the service's password should give a
            // redirect.
            Assert.Equal(HttpStatusCode.Found, Login(Site.Browser(), query + session["password"]).StatusCode);

            var refused = Login(Site.Browser(), query + "wrong");
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Contains("Authentication failed", refused.Content.ReadAsStringAsync().Result);
            // Here the password parameter is left out entirely, not just sent empty.
            Assert.Contains("username or password can not be null or empty", Login(Site.Browser(), "session=" + sid + "&username=" + _site.Buyer).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void LoginRefusesUnknownSessionsAndUsers()
        {
            Assert.Contains("Unknown punchout session 0000", Login(Site.Browser(), "sid=0000").Content.ReadAsStringAsync().Result);
            // A fresh address that was never upserted, so the site has no account for it.
            var stranger = Site.NewEmail();
            var response = Site.Send(Site.Browser(), HttpMethod.Get, Site.StartPage(stranger));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("User not found with email " + stranger, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PagesCarryThePunchoutScriptOnlyInAPunchoutSession()
        {
            var page = Site.Text(Site.SignIn(_site.Buyer), HttpMethod.Get, "/");
            // Only the head is searched, so this checks where the script is placed.
            var head = page.Substring(0, page.IndexOf("</head>"));
            Assert.Contains("function initPunchout(){window.punchout={session:\"", head);
            Assert.Contains("cart:\"" + _site.BuyerId + "\"", head);
            Assert.EndsWith("<script>if(typeof initPunchout==='function'){initPunchout();}</script></body></html>", page);

            // A browser without the session cookie must get the bare page, byte for byte.
            Assert.Equal("<html><head></head><body><h1>Shop</h1></body></html>", Site.Text(Site.Browser(), HttpMethod.Get, "/"));
        }

        [Fact]
        public void MessageReturnsTheServicesOrderMessageForTheCart()
        {
            // A fresh account keeps the cart to the single item added below.
            var email = Site.NewEmail();
            Site.Upsert(email);
            var browser = Site.SignIn(email);
            Site.AddToCart(browser, "SKU-9", 3, 1.5m);
            var message = JObject.Parse(Site.Text(browser, HttpMethod.Post, "/punchout/message", "{}"));
            // Must match the BrowserFormPost URL from SetupRequest.
            Assert.Equal("https://procurement.example/return", (string)message["url"]);
            Assert.Contains("<BuyerCookie>cookie-" + email + "</BuyerCookie>", (string)message["message"]);
            Assert.Matches("<ItemIn quantity=\"3\">\\s*<ItemID>\\s*<SupplierPartID>SKU-9</SupplierPartID>", (string)message["message"]);

            // A plain browser has no punchout cookie, so the request must be refused.
            var outside = Site.Send(Site.Browser(), HttpMethod.Post, "/punchout/message", "{}");
            Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
            Assert.Contains("Requires punchout context", outside.Content.ReadAsStringAsync().Result);
        }
    }
}
