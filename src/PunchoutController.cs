/*
 * Implements the overrides PunchoutCore calls: reading the punchout session from the caller's
 * claims, signing a user in with that session attached, creating or finding a customer contact by
 * email, checking administrator credentials, and resolving contact ids. Email links identity users
 * to commerce contacts. Contacts are matched on Email and are created with UserId "String:" +
 * email and the identity user's id as primary key. The PunchoutSession claim added at sign-in is
 * what GetSession and ClientResourceRegister read on later requests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using EPiServer.Cms.UI.AspNetIdentity;
using EPiServer.Commerce.Order;
using EPiServer.Web.Mvc;
using Mediachase.Commerce.Customers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Web;
using Altenor.Punchout.Episerver.Core;


namespace Altenor.Punchout.Episerver 
{
    [AuthorizeContent]
    [VisitorGroupImpersonation]
    public class PunchoutController : PunchoutCore
    {
        private readonly IOrderRepository _orderRepository;

        public PunchoutController(IOrderRepository orderRepository)
        {
            _orderRepository = orderRepository;
        }

        /// <summary>
        /// Returns null when the current principal has no PunchoutSession claim.
        /// </summary>
        public override string GetSession()
        {


            return Request.GetOwinContext().Authentication.User.Claims
                .FirstOrDefault(x => x.Type == "PunchoutSession")?.Value;
        }

        public override async Task<string> SetLoggedIn(string username, string session)
        {
            var store = new UserStore<ApplicationUser>(new ApplicationDbContext<ApplicationUser>());

            // The username argument is treated as an email throughout this method.
            var user = await store.FindByEmailAsync(username);
            if (user == null)
            {
                throw new HttpException(400, "User not found with email " + username);
            }

            // Adds Email to CustomerContact.TextProperties before the pattern search; Union with
            // Distinct keeps repeated calls from adding it twice.
            CustomerContact.TextProperties =
                CustomerContact.TextProperties.Union(new[] { "Email" }).Distinct();

            // The pattern search may return looser matches, so results are narrowed to contacts
            // whose Email equals the username, ignoring case.
            var contacts = CustomerContext.Current.GetContactsByPattern(username).Where(c => string.Equals(c.Email, username, StringComparison.OrdinalIgnoreCase));
            if (contacts.Count() == 0)
            {
                throw new HttpException(400, "Contact not found with email " + username);
            }
                        

            var usersContext = new ApplicationDbContext<ApplicationUser>();
            var userStore = new UserStore<ApplicationUser>(usersContext);
            var userManager = new UserManager<ApplicationUser>(userStore);

            // The identity uses the ApplicationCookie authentication type and carries the session
            // as a PunchoutSession claim, which GetSession reads on later requests.
            var identity = userManager.CreateIdentity(user, "ApplicationCookie");
            identity.AddClaim(new Claim("PunchoutSession", session));

            HttpContext.GetOwinContext().Authentication.SignIn(identity);


            // For user name jdoe and contact key k this returns "username=jdoe&u2=k"; when several
            // contacts match, the first is used.
            return "username=" + user.Username + "&u2=" + contacts.First().PrimaryKeyId.Value.ToString();



        }


        private static readonly string[] _roles = new[] { "customer" };

        [System.Web.Mvc.HttpPost]
        [AllowAnonymous]
        public override async Task<ActionResult> UpsertAccount()
        {

            // Awaited before the body is read or any account is touched.
            await CheckAccess();

            // The request body is parsed as JSON; its email, password, firstName and lastName
            // drive the contact creation below.
            UpserAccount form = JsonConvert.DeserializeObject<UpserAccount>(RequestBody());



            CustomerContact.TextProperties =
                CustomerContact.TextProperties.Union(new[] { "Email" }).Distinct();

            var contacts = CustomerContext.Current.GetContactsByPattern(form.email).Where(c => string.Equals(c.Email, form.email, StringComparison.OrdinalIgnoreCase));

            // With no exact email match, a new identity user and contact are created. Otherwise
            // the first existing contact's id is returned without changing its names or password,
            // so both branches return the same {id} shape.
            if (contacts.Count() == 0)
            {
                //create contact here
                CustomerContact contact = CreateCustomerContact(form);


                return Json(new { id = contact.PrimaryKeyId.Value.ToString() });
            }
            else
            {

                var contact = contacts.First();



                return Json(new { id = contact.PrimaryKeyId.Value.ToString() });
            }
        }



        private SiteUser CreateUser(UserStore<SiteUser> store, string username, string password, string email)
        {

            // The hash is set directly on the user, so the store never receives the plain
            // password.
            var hasher = new PasswordHasher();

            var hashedPassword = hasher.HashPassword(password);


            var user = new SiteUser()
            {
                Email = email,
                EmailConfirmed = true,
                IsApproved = true,
                LockoutEnabled = true,
                UserName = username,
                PasswordHash = hashedPassword,
                SecurityStamp = Guid.NewGuid().ToString(),
                NewsLetter = false
            };

           
            // The user is read back by name after creation, so the returned object is the stored
            // record whose Id becomes the contact key.
            store.CreateAsync(user).GetAwaiter().GetResult();
            var u = store.FindByNameAsync(username).GetAwaiter().GetResult();
            return u;
        }

        /// <summary>
        /// Missing roles are created before assignment, and roles the user already holds are
        /// skipped, so a second run adds no duplicate memberships.
        /// </summary>
        private void AddUserToRoles(UserStore<SiteUser> store, SiteUser user, string[] roles)
        {
            IUserRoleStore<SiteUser, string> userRoleStore = store;

            using (var roleStore = new RoleStore<IdentityRole>(new ApplicationDbContext<SiteUser>()))
            {
                var existingRoles = userRoleStore.GetRolesAsync(user).GetAwaiter().GetResult();

                foreach (string role in roles)
                {
                    if (roleStore.FindByNameAsync(role).GetAwaiter().GetResult() == null)
                    {
                        roleStore.CreateAsync(new IdentityRole { Name = role }).GetAwaiter().GetResult();
                    }
                    if (!existingRoles.Contains(role))
                        userRoleStore.AddToRoleAsync(user, role).GetAwaiter().GetResult();
                }
            }
        }

        public CustomerContact CreateCustomerContact(UpserAccount form)
        {


            // The email serves as user name, as email and, with the "String:" prefix, as the
            // contact's UserId, which GetCustomerIdByEmail looks up.
            var store = new UserStore<SiteUser>(new ApplicationDbContext<SiteUser>());
            var user = CreateUser(store, form.email, form.password, form.email);
            AddUserToRoles(store, user, _roles);
            store.UpdateAsync(user).GetAwaiter().GetResult();
            var contact = CustomerContact.CreateInstance();

            // The contact shares the identity user's key; new Guid throws if user.Id is not in
            // Guid format.
            contact.PrimaryKeyId = new Mediachase.BusinessFoundation.Data.PrimaryKeyId(new Guid(user.Id));
            contact.UserId = "String:" + form.email;

            // FullName is set only if a name part is present; with only a first name it ends in a
            // space, e.g. "Ann ".
            if (!String.IsNullOrEmpty(form.firstName) || !String.IsNullOrEmpty(form.lastName))
            {
                contact.FullName = form.firstName + ' ' + form.lastName;
            }

            contact.FirstName = form.firstName;
            contact.LastName = form.lastName;
            contact.Email = form.email;
            contact.RegistrationSource = "PunchoutUser";
            contact.SaveChanges();


            return contact;
        }
        /// <summary>
        /// An unknown email and a wrong password both throw 400. A correct password for a user
        /// outside Administrators returns false instead of throwing.
        /// </summary>
        public override async Task<bool> IsAdmin(string username, string password)
        {
            var usersContext = new ApplicationDbContext<SiteUser>();
            var store = new UserStore<SiteUser>(usersContext);

            var user = await store.FindByEmailAsync(username);
            if (user == null)
            {
                throw new HttpException(400, "Wrong Username");
            }

            PasswordHasher hasher = new PasswordHasher();

            // Only Failed is rejected, so SuccessRehashNeeded counts as a correct password.
            var res = hasher.VerifyHashedPassword(user.PasswordHash, password);

            if (res == PasswordVerificationResult.Failed)
            {
                throw new HttpException(400, "Wrong Password");
            }

            UserManager<SiteUser> userManager = new UserManager<SiteUser>(store);
            if (!userManager.IsInRole(user.Id, "Administrators"))
            {
                return false;
            }

            return true;
        }

        public override IOrderRepository GetOrderRepository()
        {
            return _orderRepository;
        }

        public override async Task<Guid> GetCustomerIdByEmail(string email)
        {

            // Uses the same "String:" + email UserId format that CreateCustomerContact writes.
            var customer = CustomerContext.Current.GetContactByUserId("String:" + email);



            // A missing contact raises a plain Exception here, not an HttpException as the other
            // methods use.
            if (customer == null)
                throw new Exception("Contact not found for " + email);

            return customer.PrimaryKeyId.Value;

        }
    }
}
