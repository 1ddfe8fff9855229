// Replacement for the punchout service that the plug-in calls at PunchoutSettings.ApiUrl: opens punchout sessions
// from cXML set-up requests, keeps them in memory and answers the plug-in's calls for them.
// Arguments: the address to listen on (http://127.0.0.1:PORT/), the shop's address, the shop administrator's email and password.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PunchoutApi
{
    public class Session
    {
        public string Id, SupplierId, Username, Password, BuyerIdentity, BuyerCookie, FormPostUrl;
    }

    public static class Program
    {
        private static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();
        private static readonly HttpClient Shop = new HttpClient();

        public static void Main(string[] args)
        {
            Shop.BaseAddress = new Uri(args[1]);
            Shop.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3])));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Split('/');
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var type = "application/json";
            string answer;
            try
            {
                if (path[2] == "request")
                {
                    type = "text/xml";
                    answer = SetupResponse(path[3], XDocument.Parse(body));
                }
                else if (path[2] == "authenticate")
                {
                    var form = JObject.Parse(body);
                    answer = Json(new { authenticated = Sessions.TryGetValue((string)form["session"], out var s) && s.Username == (string)form["username"] && s.Password == (string)form["password"] });
                }
                else if (path[2] == "files")
                {
                    type = "application/javascript";
                    answer = Script(Find(path[3]), context.Request.QueryString["cart"]);
                }
                else if (path[2] == "message")
                    answer = Message(Find(path[3]), context.Request.QueryString["cartId"]);
                else if (path.Length == 4 && path[3] == "login")
                {
                    var session = Find((string)JObject.Parse(body)["query"]?["sid"]);
                    if (session.SupplierId != path[2]) throw new Exception("The punchout session is not for supplier " + path[2]);
                    answer = Json(new { id = session.Id, username = session.Username, password = session.Password });
                }
                else throw new Exception("Unknown call " + context.Request.Url.AbsolutePath);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = type == "application/json" ? 200 : 400;
                answer = Json(new { error = "punchout_error", message = e.Message });
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Json(object value) => JsonConvert.SerializeObject(value);

        private static Session Find(string id) =>
            id != null && Sessions.TryGetValue(id, out var session) ? session : throw new Exception("Unknown punchout session " + id);

        private static string SetupResponse(string supplierId, XDocument request)
        {
            var setup = request.Descendants("PunchOutSetupRequest").Single();
            var session = new Session
            {
                Id = Guid.NewGuid().ToString("N"),
                SupplierId = supplierId,
                Username = setup.Elements("Extrinsic").FirstOrDefault(e => (string)e.Attribute("name") == "UserEmail")?.Value
                    ?? throw new Exception("The set-up request names no UserEmail"),
                Password = Guid.NewGuid().ToString("N"),
                BuyerIdentity = (string)request.Descendants("From").Descendants("Identity").FirstOrDefault(),
                BuyerCookie = (string)setup.Element("BuyerCookie"),
                FormPostUrl = (string)setup.Element("BrowserFormPost")?.Element("URL"),
            };
            Sessions[session.Id] = session;
            return CXml(new XElement("Response", new XElement("Status", new XAttribute("code", 200), new XAttribute("text", "OK")),
                new XElement("PunchOutSetupResponse", new XElement("StartPage",
                    new XElement("URL", new Uri(Shop.BaseAddress, "/punchout/login?sid=" + session.Id))))));
        }

        private static string CXml(params XElement[] content) =>
            new XElement("cXML", new XAttribute("payloadID", Guid.NewGuid() + "@punchout"), new XAttribute("timestamp", DateTime.UtcNow.ToString("s")), content).ToString();

        private static string Script(Session session, string cart) =>
            "function initPunchout(){window.punchout={session:" + Json(session.Id) + ",cart:" + Json(cart) + ",transfer:function(){" +
            "fetch('/punchout/message',{method:'POST',credentials:'same-origin',body:'{}'}).then(function(r){return r.json();}).then(function(m){" +
            "var f=document.createElement('form'),i=document.createElement('input');f.method='POST';f.action=m.url;" +
            "i.type='hidden';i.name='cxml-urlencoded';i.value=m.message;f.appendChild(i);document.body.appendChild(f);f.submit();});}};}";

        private static string Message(Session session, string cartId)
        {
            var text = Shop.GetStringAsync("/punchout/cart/" + cartId).Result;
            var cart = text.StartsWith("{") ? JObject.Parse(text) : throw new Exception(text);
            var message = CXml(
                new XElement("Header", new XElement("To", new XElement("Credential", new XElement("Identity", session.BuyerIdentity)))),
                new XElement("Message", new XElement("PunchOutOrderMessage", new XElement("BuyerCookie", session.BuyerCookie),
                    new XElement("PunchOutOrderMessageHeader", new XAttribute("operationAllowed", "edit"), new XElement("Total", Money(cart["total"], cart["currency"]))),
                    cart["items"].Select(item => new XElement("ItemIn", new XAttribute("quantity", (string)item["quantity"]),
                        new XElement("ItemID", new XElement("SupplierPartID", (string)item["code"])),
                        new XElement("ItemDetail", new XElement("UnitPrice", Money(item["price"], cart["currency"])), new XElement("Description", (string)item["name"])))))));
            return Json(new { url = session.FormPostUrl, message });
        }

        private static XElement Money(JToken amount, JToken currency) => new XElement("Money", new XAttribute("currency", (string)currency), (string)amount);
    }
}
