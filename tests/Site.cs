// Helpers for the tests, which run over HTTP against the example site and the punchout service replacement that ./run.sh starts.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The name must match the [Collection("Site")] attribute on the test classes.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<Site> { }

    /// <summary>
    /// Serves both as the collection fixture, through its instance fields, and as a set of static
    /// request helpers.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// Each value is read once per process from an environment variable; the literal is used
        /// only when the variable is unset.
        /// </summary>
        public static readonly string Url = Setting("SITE_URL", "http://127.0.0.1:8080"), ApiUrl = Setting("API_URL", "http://127.0.0.1:8090"),
            AdminEmail = Setting("ADMIN_EMAIL", "admin@example.com"), AdminPassword = Setting("ADMIN_PASSWORD", "Admin-Password1");

        /// <summary>
        /// Buyer is set by its initializer before the constructor body runs, so the constructor can
        /// pass it to Upsert.
        /// </summary>
        public readonly string Unconfigured, Configured, Buyer = NewEmail(), BuyerId;

        // The settings are missing until the first configure: what the site answers before is kept for the Configure test.
        public Site()
        {
            // Must run before the configure call below, or it would capture the configured answer.
            Unconfigured = Text(Browser(), HttpMethod.Get, "/punchout/login");
            // The supplier id has to match the "supplier-1" path segment that StartPage posts to;
            // apiUrl points the site at the replacement service.
            Configured = Admin(HttpMethod.Post, "/punchout/configure", JsonConvert.SerializeObject(new { supplierId = "supplier-1", apiUrl = ApiUrl }));
            BuyerId = Upsert(Buyer);
        }

        /// <summary>
        /// An empty but set variable is kept as is, because ?? falls back only on null.
        /// </summary>
        private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each call returns a new address.
        /// </summary>
        public static string NewEmail() => "buyer-" + Guid.NewGuid().ToString("N") + "@example.com";

        /// <summary>
        /// Each client is its own browser with its own cookie jar. Relative paths resolve against
        /// Url, while absolute ones, such as a start page URL, are used unchanged.
        /// </summary>
        public static HttpClient Browser() =>
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

        public static HttpResponseMessage Send(HttpClient client, HttpMethod method, string path, string body = null, string user = null, string password = null)
        {
            // A null body sends no content; otherwise the body goes as UTF-8 text/plain.
            var request = new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8) };
            // Basic credentials encode "user:password"; a null password leaves just "user:".
            if (user != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            // Blocks until the response arrives; any transport failure surfaces as an
            // AggregateException.
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// The body is read whatever the status code, so error pages come back as text.
        /// </summary>
        public static string Text(HttpClient client, HttpMethod method, string path, string body = null, string user = null, string password = null) =>
            Send(client, method, path, body, user, password).Content.ReadAsStringAsync().Result;

        public static string Admin(HttpMethod method, string path, string body = null, string password = null) =>
            Text(Browser(), method, path, body, AdminEmail, password ?? AdminPassword);

        /// <summary>
        /// Returns the "id" property of the JSON answer, or null if it is absent.
        /// </summary>
        public static string Upsert(string email) =>
            (string)JsonConvert.DeserializeObject<dynamic>(Admin(HttpMethod.Post, "/punchout/upsertaccount", JsonConvert.SerializeObject(new { email, password = "Buyer-Password1", firstName = "Bo", lastName = "Buyer" }))).id;

        /// <summary>
        /// Each call uses a new payloadID; the buyer cookie and the UserEmail extrinsic both carry
        /// the email.
        /// </summary>
        public static string SetupRequest(string email) =>
            "<?xml version=\"1.0\"?><cXML payloadID=\"" + Guid.NewGuid() + "\" timestamp=\"2026-12-18T10:00:00\"><Header><From><Credential domain=\"NetworkId\"><Identity>BUYER-1</Identity></Credential></From></Header>" +
            "<Request><PunchOutSetupRequest operation=\"create\"><BuyerCookie>cookie-" + email + "</BuyerCookie><Extrinsic name=\"UserEmail\">" + email + "</Extrinsic>" +
            "<BrowserFormPost><URL>https://procurement.example/return</URL></BrowserFormPost></PunchOutSetupRequest></Request></cXML>";

        /// <summary>
        /// Group 1 is the text between the URL tags; if the answer has no URL element, the result
        /// is empty.
        /// </summary>
        public static string StartPage(string email) =>
            Regex.Match(Text(Browser(), HttpMethod.Post, "/punchout/apirequest/supplier-1", SetupRequest(email)), "<URL>(.*)</URL>").Groups[1].Value;

        // The buyer's browser, signed in through the start page of a new punchout session.
        public static HttpClient SignIn(string email)
        {
            var browser = Browser();
            // An assertion failure here fails whichever test called SignIn.
            Assert.Equal(HttpStatusCode.Found, Send(browser, HttpMethod.Get, StartPage(email)).StatusCode);
            return browser;
        }

        /// <summary>
        /// The site must answer with exactly "Added " followed by the code.
        /// </summary>
        public static void AddToCart(HttpClient browser, string code, int quantity, decimal price) =>
            Assert.Equal("Added " + code, Text(browser, HttpMethod.Post, "/add?code=" + code + "&quantity=" + quantity + "&price=" + price));
    }
}
