/*
 * Exposes an MVC controller that links an Episerver Commerce site to a remote punchout API. The
 * API's base URL and supplier id come from a single Dynamic Data Store settings record. Inbound
 * punchout logins, cart messages and XML requests are forwarded to that API through Post. Its
 * answers are either relayed back or turned into a site login through the subclass hooks.
 * Endpoints guarded by HTTP Basic credentials, which are checked via IsAdmin, let the remote side
 * read or delete a customer's cart and create purchase orders.
 */
using EPiServer.Commerce.Order;
using EPiServer.Data.Dynamic;
using EPiServer.Web;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Orders;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Convert = System.Convert;

namespace Altenor.Punchout.Episerver.Core
{
    public abstract class PunchoutCore : Controller
    {
        /// <summary>
        /// Hooks a concrete subclass must supply. CreateOrder calls GetCustomerIdByEmail when the
        /// order has no customerId. Login ends with SetLoggedIn, whose returned string becomes the
        /// redirect query. Message reads GetSession, CheckAccess relies on IsAdmin, and the cart
        /// and order endpoints take their repository from GetOrderRepository.
        /// </summary>
        public abstract Task<Guid> GetCustomerIdByEmail(String email);
        public abstract Task<String> SetLoggedIn(String username, String session);
        public abstract String GetSession();
        public abstract Task<Boolean> IsAdmin(String username, String password);
        public abstract IOrderRepository GetOrderRepository();
        public abstract Task<ActionResult> UpsertAccount();

        /// <summary>
        /// Reads the first PunchoutSettings record from its store. Every call to the remote API
        /// goes through here, so until Configure has saved a record each such endpoint fails with a
        /// 400 HttpException.
        /// </summary>
        public PunchoutSettings GetSettings()
        {
            DynamicDataStore dds = typeof(PunchoutSettings).GetOrCreateStore();
            var settings = dds.Items<PunchoutSettings>().FirstOrDefault();
            if (settings == null)
            {
                throw new HttpException(400, "Please configure plugin from vim first");
            }
            return settings;
        }

        public String RequestBody()
        {
            // The input stream is rewound before reading because MVC may already have consumed it;
            // without the Seek, a second read would return an empty string.
            StreamReader inputStreamReader = new StreamReader(Request.InputStream);
            inputStreamReader.BaseStream.Seek(0, SeekOrigin.Begin);
            string data = inputStreamReader.ReadToEnd();
            return data;
        }

        /// <summary>
        /// One client is shared by every controller instance and request; only the URL and content
        /// differ per call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Builds the target by plain concatenation, so ApiUrl "X" and path
        /// "/punchout/authenticate" give "X/punchout/authenticate". The response body is returned
        /// whatever the status code, so callers parse error payloads like normal responses.
        /// </summary>
        private async Task<String> Post(string path, HttpContent content)
        {
            var settings = GetSettings();
            if (!string.IsNullOrEmpty(settings.ApiUrl))
            {
                string url = settings.ApiUrl+path;
                using HttpResponseMessage response = await client.PostAsync(url, content);
                string responseString = await response.Content.ReadAsStringAsync();
                return responseString;
            }
            throw new HttpException(400, "Api Url missing");
        }

        /// <summary>
        /// Parses an HTTP Basic header. The text after "Basic " is Base64-decoded as ISO-8859-1 and
        /// split at the first colon, so "admin:p:w" gives user "admin" and password "p:w". A
        /// missing or non-Basic header, or a failed IsAdmin check, throws a 400. Malformed Base64,
        /// or a value with no colon, throws a format or argument exception instead.
        /// </summary>
        public async Task CheckAccess()
        {
            string authHeader = Request.Headers["Authorization"];
            if (authHeader != null && authHeader.StartsWith("Basic"))
            {
                string encodedUsernamePassword = authHeader.Substring("Basic ".Length).Trim();
                Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                string usernamePassword = encoding.GetString(Convert.FromBase64String(encodedUsernamePassword));
                int seperatorIndex = usernamePassword.IndexOf(':');
                var username = usernamePassword.Substring(0, seperatorIndex);
                var password = usernamePassword.Substring(seperatorIndex + 1);
                if (!await IsAdmin(username, password))
                {
                    throw new HttpException(400, "Requires Admin Access");
                }
            }
            else
            {
                throw new HttpException(400, "Requires Admin Access");
            }
        }
        
        [AllowAnonymous, HttpPost]
        public async Task<ActionResult> Configure()
        {
            try
            {
                await CheckAccess();
            }
            catch(Exception e)
            {
                return Json(new { success = false, message = e.Message });
            }
            ConfigureForm form = JsonConvert.DeserializeObject<ConfigureForm>(RequestBody());
            DynamicDataStore store = typeof(PunchoutSettings).GetOrCreateStore();
            var settings = store.Items<PunchoutSettings>().FirstOrDefault();
            if(settings == null) settings = new PunchoutSettings { SupplierId = form.supplierId, ApiUrl = form.apiUrl };
            settings.SupplierId = form.supplierId;
            settings.ApiUrl = form.apiUrl;
            store.Save(settings);
            return Json(new
            {
                success=true
            });
        }

        [AllowAnonymous, HttpGet, AcceptVerbs(HttpVerbs.Get)]
        public async Task<ActionResult> Login(string username, string password, string session)
        {
            var settings = GetSettings();
            try
            {
                var authenticated = false;
                if (String.IsNullOrEmpty(session))
                {
                    // For supplier id "S" the route is "/punchout/S/login".
                    var url = "/punchout/" + settings.SupplierId + "/login";
                    Dictionary<string, string> query = new Dictionary<string, string>();
                    foreach (string key in Request.QueryString.Keys)
                    {
                        // A key repeated in the query string arrives from QueryString.Get as one
                        // comma-separated value.
                        query[key] = Request.QueryString.Get(key);
                    }
                    LoginBody loginBody = new LoginBody
                    {
                        url = Request.Url.ToString(),
                        query = query,
                        body = JsonConvert.DeserializeObject(RequestBody())
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(loginBody), Encoding.UTF8, "application/json");
                    string responseString = await Post(url, content);
                    LoginResponse res = JsonConvert.DeserializeObject<LoginResponse>(responseString);
                    // A non-null error field means the remote login failed; its message becomes
                    // the text of the 400.
                    if(res.error!=null)
                    {
                        throw new HttpException(400, res.message);
                    }
                    session = res.id;
                    username = res.username;
                    password = res.password;
                    authenticated = true;
                }
                else
                {
                    if(String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                    {
                        throw new HttpException(400, "username or password can not be null or empty");
                    }
                }
                // Only fires when the remote login returned no id, since a caller-supplied session
                // is already non-empty here.
                if (String.IsNullOrEmpty(session))
                {
                    throw new HttpException("Punchout session required");
                }
                if (!authenticated)
                {
                    AuthenticateForm authForm = new AuthenticateForm
                    {
                        username = username,
                        password = password,
                        session = session
                    };
                    var content = new StringContent(JsonConvert.SerializeObject(authForm), Encoding.UTF8, "application/json");
                    string responseString = await Post("/punchout/authenticate", content);
                    AuthenticateResponse res = JsonConvert.DeserializeObject<AuthenticateResponse>(responseString);
                    if (!res.authenticated)
                    {
                        // The echoed form leaves out the password, while the raw response text is
                        // included in the error.
                        throw new HttpException("Authentication failed. sent " + JsonConvert.SerializeObject(new AuthenticateForm { username = username, session = session }) + " got " + responseString);
                    }
                }
                var msg = await SetLoggedIn(username, session);
                return Redirect("/?" + msg);
            }
            catch(Exception ex)
            {
                // Every failure, including the 400s above, is rethrown as a plain HttpException
                // carrying only the message, so the 400 status is not kept.
                throw new HttpException(ex.Message);
            }
        }

        [AllowAnonymous, HttpPost]
        public async Task<ActionResult> Message()
        {
            string punchoutSession = GetSession();
            if (punchoutSession != null)
            {
                Guid customerId = CustomerContext.Current.CurrentContactId;
                string url = string.Format("/punchout/message/{0}?cartId={1}&format=episerver-cart", punchoutSession, customerId);
                var content = new StringContent(RequestBody(), Encoding.UTF8, "application/json");
                string responseString = await Post(url, content);
                return Content(responseString, "application/json");
            }
            throw new HttpException(400, "Requires punchout context");
        }

        [AllowAnonymous, HttpGet]
        public async Task<ActionResult> Cart(string id)
        {
            var logs = new List<string>();
            try
            {
                await CheckAccess();
                logs.Add("customer id " + id);
                IOrderRepository _orderRepository = GetOrderRepository();
                logs.Add("repo" + _orderRepository?.ToString());
                Guid customerId = new Guid(id);
                logs.Add("repo" + _orderRepository?.ToString());
                var cart = GetCustomerCart(customerId);
                if (cart == null)
                {
                    return Content("Cant acccess cart");
                }
                logs.Add("cart loaded " + cart?.ToString());
                // Maps the cart to the JSON shape the remote side reads. Totals come from the
                // order extension calculators, and discountTotal is asked with Currency.ALL.
                // shippingMethodId comes from the first shipment only and is null without one.
                // Cart and line properties are copied key by key into data dictionaries.
                var punchoutCart = new PunchoutCart
                {
                    customerId = id,
                    id = cart.OrderLink.OrderGroupId,
                    currency = cart.Currency.ToString(),
                    total = cart.GetTotal().Amount,
                    subtotal = cart.GetSubTotal().Amount,
                    shippingSubTotal = cart.GetShippingSubTotal().Amount,
                    discountShippingDiscountTotal = cart.GetShippingDiscountTotal().Amount,
                    shippingMethodId = cart.GetFirstShipment()?.ShippingMethodId.ToString(),
                    discountTotal = cart.GetOrderDiscountTotal(Mediachase.Commerce.Currency.ALL).Amount,
                    data = cart.Properties.Cast<DictionaryEntry>().ToDictionary(d => (string)d.Key, d => d.Value),
                    items = cart.GetAllLineItems().Select(x => new PunchoutCartItem
                    {
                        code = x.Code,
                        name = x.DisplayName,
                        price = x.PlacedPrice,
                        tax = x.OrderLevelDiscountAmount.Amount,
                        discountedPrice = x.GetDiscountedPrice().Amount,
                        quantity = x.Quantity,
                        data = x.Properties.Keys.Cast<string>().ToDictionary(d => d, d => x.Properties[d])
                    }).ToList()
                };
                // AllowGet is needed because MVC otherwise refuses JSON results on GET requests.
                return Json(punchoutCart, JsonRequestBehavior.AllowGet);
            }
            catch(Exception e)
            {
                return Content(e.Message + string.Join(",", logs));
            }
        }

        /// <summary>
        /// Tries cart names in a fixed order and returns the first one found. With start page ID 5
        /// it checks "Default", then "ShoppingCart", then "Default5", and returns null when none
        /// exists. A cart under an earlier name hides one under a later name.
        /// </summary>
        private ICart GetCustomerCart(Guid customerId)
        {
            var cartNames = new string[] { "Default", "ShoppingCart", "Default" + SiteDefinition.Current.StartPage.ID.ToString() };
            foreach (var name in cartNames)
            {
                var cart = GetOrderRepository().LoadCart<ICart>(customerId, name);
                if (cart != null)
                {
                    return cart;
                }
            }
            return null;
        }

        [AllowAnonymous, HttpDelete]
        public async Task<ActionResult> DeleteCart(string id)
        {
            var logs = new List<string>();
            try
            {
                await CheckAccess();
                logs.Add("customer id " + id);
                IOrderRepository _orderRepository = GetOrderRepository();
                logs.Add("repo" + _orderRepository?.ToString());
                Guid customerId = new Guid(id);
                logs.Add("repo" + _orderRepository?.ToString());
                var cart = GetCustomerCart(customerId);
                if (cart == null)
                {
                    return Content("Cant acccess cart");
                }
                logs.Add("cart loaded " + cart?.ToString());
                _orderRepository.Delete(cart.OrderLink);
                return Content("Removed cart");
            }
            catch (Exception e)
            {
                return Content(e.Message + string.Join(",", logs));
            }
        }

        [AllowAnonymous, HttpPost]
        public async Task<ActionResult> CreateOrder()
        {
            await CheckAccess();
            var logs = "gotaccess";
            try
            {
                PunchoutOrder form = JsonConvert.DeserializeObject<PunchoutOrder>(RequestBody());
                logs += "form parsed";
                Guid customerId;
                // customerId takes precedence over email; a customerId that is not a Guid throws
                // and ends the request with the JSON error.
                if (form.customerId != null)
                {
                    customerId = new Guid(form.customerId);
                } else
                {
                    customerId = await GetCustomerIdByEmail(form.email);
                }
                logs += "got customerId " + customerId;
                var _orderRepository = GetOrderRepository();
                logs += ", order repo: " + _orderRepository?.ToString();
                var po = _orderRepository.Create<PurchaseOrder>(customerId, form.name);
                logs += ", po: " + _orderRepository?.ToString();
                if(form.trackingNumber != null) {
                    po.TrackingNumber = form.trackingNumber;
                }
                if (form.orderNumber != null)
                {
                    po.OrderNumber = form.orderNumber;
                }
                po.BillingCurrency = form.currency;
                if (form.comments != null)
                {
                    po.OrderNotes.Add(new OrderNote
                    {
                        CustomerId = customerId,
                        Detail = form.comments,
                    });
                    logs += ", note added";
                } 
                if(form.billing != null) {
                    var address = form.billing.ToAddress("Billing Address");
                    po.OrderAddresses.Add(address);
                    // Billing alone triggers one payment: method "Terms", status "Processed", for
                    // the full form total, bound to the billing address.
                    var payment = po.CreatePayment();
                    payment.PaymentType = PaymentType.Other;
                    payment.PaymentMethodName = "Terms";
                    payment.Amount = form.total;
                    payment.Status = "Processed";
                    payment.BillingAddress = address;
                    po.AddPayment(payment);
                    logs += ", payment added";
                }
                
                foreach (var item in form.items)
                {
                    var line = po.CreateLineItem(item.code);
                    line.Quantity = item.quantity;
                    line.PlacedPrice = item.price;
                    po.AddLineItem(line);
                    logs += ", line added";
                    if(item.data != null)
                    {
                        foreach(string key in item.data.Keys)
                        {
                            try
                            {
                                // Each key is replaced rather than added a second time, since Add
                                // on an existing key would fail. A failing key is logged and the
                                // remaining keys are still applied.
                                if (line.Properties.ContainsKey(key))
                                {
                                    line.Properties.Remove(key);
                                }
                                line.Properties.Add(key, item.data[key]);
                            }
                            catch (Exception e)
                            {
                                logs+=",line: failed to add key "+key + e.Message;
                            }
                        }
                    }
                    if (item.comments != null)
                    {
                        var note = new OrderNote
                        {
                            CustomerId = customerId,
                            LineItemId = line.LineItemId,
                            Detail = item.comments,
                        };
                        po.OrderNotes.Add(note);
                        logs += ", line note added";
                    }
                    logs += ", po line added";
                }
                // Every created order gets a fresh InstanceId; status is copied from the form as
                // given, even when it is null.
                po.InstanceId = Guid.NewGuid();
                po.Status = form.status;
                if (form.data != null)
                {
                    foreach (string key in form.data.Keys)
                    {
                        try
                        {
                            // Order-level data goes to meta fields; a key that SetMetaField
                            // rejects is only logged.
                            po.SetMetaField(key, form.data[key], false);
                        }
                        catch (Exception)
                        {
                            logs += ", failed to add key " + key;
                        }
                    }
                }
                // The contact is looked up by the resolved customerId. Its BackOfficeCustomerID
                // and Email are copied to the first order form as OrderBOID and OrderEmail, and
                // each copy can fail on its own.
                var contact = CustomerContext.Current.GetContactById(customerId);
                logs+=", contact: " + contact?.ToString();
                if (contact != null)
                {
                    try
                    {
                        var backOfficeCustomerId = Convert.ToString(contact["BackOfficeCustomerID"]);
                        logs += ", backOfficeCustomerId" + backOfficeCustomerId;
                        po.GetFirstForm().Properties["OrderBOID"] = backOfficeCustomerId;
                    } catch(Exception e)
                    {
                        logs += ", failed to add BackOfficeCustomerId " + e.Message;
                    }
                    try
                    {
                        po.GetFirstForm().Properties["OrderEmail"] = contact.Email;
                    } catch(Exception e)
                    {
                        logs += ", failed to add OrderEmail " + e.Message;
                    }
                } else
                {
                    logs += ", contact not found " + customerId;
                }
                
                if (form.shipping != null)
                {
                    try
                    {
                        var shippingAddress = form.shipping.ToAddress("Shipping Address");
                        logs += ", shipping state" + shippingAddress.State + shippingAddress.RegionCode;
                        // If this fails, for example when the order has no first shipment, the
                        // exception is only logged. The same holds for an unparsable
                        // shippingMethodId below.
                        po.GetFirstShipment().ShippingAddress = shippingAddress;
                    }
                    catch (Exception e)
                    {
                        logs += ", err adding ship address" + e.Message;
                    }
                }
                if(form.shippingMethodId!=null)
                {
                    try
                    {
                        var shipment = po.GetFirstShipment();
                        if (shipment!=null)
                        {
                            shipment.ShippingMethodId = new Guid(form.shippingMethodId);
                        }
                        logs += ", shippingmethod added";
                    } catch(Exception e)
                    {
                        logs += ", failed to add shipping method " + e.Message;
                    }
                }
                logs += "saveorder";
                // Nothing is persisted until this Save. Caught failures earlier still let the
                // order save, and the log string tells which parts were skipped.
                var order = _orderRepository.Save(po);
                return Json(new { orderId = order.OrderGroupId, logs = logs });
            } catch(Exception e)
            {
                return Json(new { message = e.Message, logs = logs});
            }
        }

        [AllowAnonymous, HttpGet, AcceptVerbs(HttpVerbs.Get)]
        public async Task<ActionResult> Health()
        {
            return Content("Ok", "text");
        }

        [AllowAnonymous, HttpPost]
        public async Task<ActionResult> ApiRequest(String id)
        {
            try
            {
                string url = "/punchout/request/" + id;
                var content = new StringContent(RequestBody(), Encoding.UTF8, "text/xml");
                string responseString = await Post(url, content);
                return Content(responseString, "text/xml");
            }
            
            catch (Exception ex)
            {
                throw new HttpException(400, ex.Message);
            }
        }
    }
}
