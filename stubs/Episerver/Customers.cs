// Stand-in for Episerver Commerce customers (Mediachase.Commerce.Customers, Mediachase.BusinessFoundation.Data):
// contacts kept in memory; the current contact is the one of the signed-in user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mediachase.BusinessFoundation.Data;

namespace Mediachase.BusinessFoundation.Data
{
    public struct PrimaryKeyId
    {
        private readonly Guid _id;

        public PrimaryKeyId(Guid id)
        {
            _id = id;
        }

        public static implicit operator Guid(PrimaryKeyId id) => id._id;

        public override string ToString() => _id.ToString();
    }
}

namespace Mediachase.Commerce.Customers
{
    public class CustomerContact
    {
        public static IEnumerable<string> TextProperties { get; set; } = new[] { "FirstName", "LastName", "FullName" };

        public PrimaryKeyId? PrimaryKeyId { get; set; }
        public string UserId { get; set; }
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string RegistrationSource { get; set; }

        public object this[string name] => GetType().GetProperty(name)?.GetValue(this);

        public static CustomerContact CreateInstance() => new CustomerContact { PrimaryKeyId = new PrimaryKeyId(Guid.NewGuid()) };

        public void SaveChanges() => CustomerContext.Current.Save(this);
    }

    public class CustomerContext
    {
        private readonly List<CustomerContact> _contacts = new List<CustomerContact>();

        public static CustomerContext Current { get; } = new CustomerContext();

        public Guid CurrentContactId
        {
            get
            {
                var user = HttpContext.Current?.User?.Identity;
                var contact = user?.IsAuthenticated == true ? GetContactByUserId("String:" + user.Name) : null;
                // An anonymous visitor gets Guid.Empty in this stub, whereas Episerver Commerce
                // gives anonymous visitors an id of their own.
                return contact?.PrimaryKeyId ?? Guid.Empty;
            }
        }

        internal void Save(CustomerContact contact)
        {
            lock (_contacts) if (!_contacts.Contains(contact)) _contacts.Add(contact);
        }

        private List<CustomerContact> All()
        {
            lock (_contacts) return _contacts.ToList();
        }

        public CustomerContact GetContactById(Guid id) => All().FirstOrDefault(c => c.PrimaryKeyId == id);

        public CustomerContact GetContactByUserId(string userId) => All().FirstOrDefault(c => c.UserId == userId);

        public IEnumerable<CustomerContact> GetContactsByPattern(string pattern) => All().Where(c =>
            CustomerContact.TextProperties.Any(p => (c[p] as string)?.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0));
    }
}
