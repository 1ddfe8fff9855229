/*
 * Checks the plug-in's administrator calls over HTTP against one running site, which the xUnit
 * collection named Site hands to this class as a fixture. Each test talks to the site through
 * Site's static helpers: with a fresh browser, as a signed-in shopper or with administrator
 * credentials. It then reads plain text or JSON from the answer. Tests that add contacts or carts
 * use a new email from Site.NewEmail, so they leave alone the shared buyer whose email and id the
 * fixture holds.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one Site instance and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection("Site")]
    public class AdminTests
    {
        private readonly Site _site;

        public AdminTests(Site site)
        {
            _site = site;
        }

        [Fact]
        public void Health()
        {
            Assert.Equal("Ok", Site.Text(Site.Browser(), HttpMethod.Get, "/punchout/health"));
        }

        [Fact]
        public void ConfigureStoresSettingsThatWereMissing()
        {
            // Both answers are held by the fixture, so this test calls nothing itself and checks
            // only what the site said before and after it was configured.
            Assert.Contains("Please configure plugin from vim first", _site.Unconfigured);
            Assert.Equal("{\"success\":true}", _site.Configured);
        }

        /// <summary>
        /// A correct password for the buyer, who is no administrator, gets the same refusal as no
        /// credentials at all. Every refusal comes back as JSON with success set to false.
        /// </summary>
        [Theory]
        [InlineData(null, null, "Requires Admin Access")]
        [InlineData("nobody@example.com", "x", "Wrong Username")]
        [InlineData("admin", "wrong", "Wrong Password")]
        [InlineData("buyer", "Buyer-Password1", "Requires Admin Access")]
        public void AdminCallsRefuseOthers(string user, string password, string message)
        {
            // Attribute arguments must be constants, so the words admin and buyer are swapped here
            // for the fixture's administrator email and buyer email.
            user = user == "admin" ? Site.AdminEmail : user == "buyer" ? _site.Buyer : user;
            var answer = JObject.Parse(Site.Text(Site.Browser(), HttpMethod.Post, "/punchout/configure", "{}", user, password));
            Assert.False((bool)answer["success"]);
            Assert.Equal(message, (string)answer["message"]);
        }

        [Fact]
        public void UpsertAccountReturnsTheSameContactForTheSameEmail()
        {
            var email = Site.NewEmail();
            var id = Site.Upsert(email);
            Assert.Equal(id, Site.Upsert(email));
            Assert.NotEqual(_site.BuyerId, id);
            // email.Substring(1) is contained in the first email, so this checks that a contained
            // email is not treated as the same contact.
            Assert.NotEqual(id, Site.Upsert(email.Substring(1)));
        }

        [Fact]
        public void CartShowsTheShoppersItemsAndDeleteCartRemovesIt()
        {
            var email = Site.NewEmail();
            var id = Site.Upsert(email);
            var browser = Site.SignIn(email);
            Site.AddToCart(browser, "SKU-1", 2, 2.5m);
            Site.AddToCart(browser, "SKU-2", 1, 4m);
            // The two lines give 2 × 2.5 = 5 and 1 × 4 = 4, so the total is 9. The items keep the
            // order in which they were added.
            var cart = JObject.Parse(Site.Admin(HttpMethod.Get, "/punchout/cart/" + id));
            Assert.Equal(id, (string)cart["customerId"]);
            Assert.Equal(9m, (decimal)cart["total"]);
            Assert.Equal(new[] { "SKU-1", "SKU-2" }, cart["items"].Select(i => (string)i["code"]));
            Assert.Equal(5m, (decimal)cart["items"][0]["discountedPrice"]);

            Assert.Equal("Removed cart", Site.Admin(HttpMethod.Delete, "/punchout/deletecart/" + id));
            // After deletion, both reading the cart and deleting it again answer with the same
            // text, spelled as the site writes it.
            Assert.Equal("Cant acccess cart", Site.Admin(HttpMethod.Get, "/punchout/cart/" + id));
            Assert.Equal("Cant acccess cart", Site.Admin(HttpMethod.Delete, "/punchout/deletecart/" + id));
        }

        [Fact]
        public void CartAndDeleteCartReportRefusedAccess()
        {
            // These calls answer with plain text rather than JSON, so a refusal is just the
            // message.
            Assert.Equal("Wrong Password", Site.Admin(HttpMethod.Get, "/punchout/cart/" + _site.BuyerId, password: "wrong"));
            Assert.Equal("Wrong Password", Site.Admin(HttpMethod.Delete, "/punchout/deletecart/" + _site.BuyerId, password: "wrong"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CreateOrderSavesAPurchaseOrderForTheCustomer(bool byEmail)
        {
            var order = new
            {
                customerId = byEmail ? null : _site.BuyerId,
                email = _site.Buyer,
                name = "Punchout order",
                currency = "USD",
                total = 7m,
                comments = "deliver before noon",
                status = "InProgress",
                items = new[] { new { code = "SKU-1", quantity = 2m, price = 3.5m, comments = "gift wrap", data = new { colour = "red" } } },
                billing = new { firstName = "Bo", lastName = "Buyer", city = "Lyon", country = "FR" },
                shipping = new { firstName = "Bo", lastName = "Buyer", city = "Paris", country = "FR", state = "IDF" },
                data = new { costCenter = "42" },
            };
            var answer = JObject.Parse(Site.Admin(HttpMethod.Post, "/punchout/createorder", JsonConvert.SerializeObject(order)));
            // The message argument prints the whole answer if no order id came back.
            Assert.True((int)answer["orderId"] > 0, answer.ToString());
            var logs = (string)answer["logs"];
            Assert.Contains("got customerId " + _site.BuyerId, logs);
            // The logs are one string of steps, so these checks fix the order: note, payment,
            // line, line note. The final step logs the state IDF twice before saveorder.
            Assert.Contains(", note added, payment added, line added, line note added", logs);
            Assert.DoesNotContain("contact not found", logs);
            Assert.EndsWith(", shipping stateIDFIDFsaveorder", logs);
        }
    }
}
