/*
 * Defines the JSON shapes exchanged with the remote punchout API and the admin callers. Newtonsoft
 * maps them by field name, so renaming a field changes the wire format. PunchoutAddress also
 * converts itself into commerce order addresses.
 */
using Mediachase.Commerce.Orders;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using EPiServer.Commerce.Order;

namespace Altenor.Punchout.Episerver.Core
{
    /// <summary>
    /// ToAddress builds a new address for a purchase order, while CopyTo fills an address that
    /// already exists.
    /// </summary>
    public class PunchoutAddress
    {
        public string firstName, lastName, email, street, state, city, country, zipcode, stateName, countryName;

        /// <summary>
        /// state fills both State and RegionCode; name labels the address, for example "Billing
        /// Address".
        /// </summary>
        public OrderAddress ToAddress(string name)
        {
            var address = new OrderAddress();
            address.Name = name;
            address.City = city;
            address.FirstName = firstName;
            address.LastName = lastName;
            address.Email = email;
            address.Line1 = street;
            address.State = state;
            address.RegionCode = state;
            address.RegionName = stateName;
            address.CountryCode = country;
            address.CountryName = countryName;
            address.PostalCode = zipcode;
            return address;
        }
        /// <summary>
        /// Unlike ToAddress, this leaves Name and State untouched and overwrites only the fields
        /// set here.
        /// </summary>
        public void CopyTo(IOrderAddress address)
        {
            address.City = city;
            address.FirstName = firstName;
            address.LastName = lastName;
            address.Email = email;
            address.Line1 = street;
            address.RegionCode = state;
            address.RegionName = stateName;
            address.CountryCode = country;
            address.CountryName = countryName;
            address.PostalCode = zipcode;
        }

    }
    public struct Attribute
    {
        public string name, kind;
        public object value;
    }

    public struct AuthenticateForm
    {
        public string session;
        public string username;
        public string password;
    }

    public struct AuthenticateResponse
    {
        public bool authenticated;
    }

    public struct ConfigureForm
    {
        public string supplierId;
        public string apiUrl;
    }

    public struct LoginBody
    {
        public string url;
        public Dictionary<string, string> query;
        public object body;
    }

    public struct LoginForm
    {
        public string username, password;
        public string HOOK_URL;
    }

    /// <summary>
    /// A non-null error marks a failed login, with message as its text; otherwise id becomes the
    /// punchout session.
    /// </summary>
    public struct LoginResponse
    {
        public string id;
        public string username, password;
        public string error, message;
    }


    /// <summary>
    /// Input to CreateOrder: customerId takes precedence over email, billing triggers a payment for
    /// total, and data keys go to order meta fields.
    /// </summary>
    public struct PunchoutOrder
    {
        public string name;
        public string trackingNumber;
        public string orderNumber;
        public string customerId;
        public string currency;
        public string email;
        public PunchoutCartItem[] items;
        public decimal total;
        public string comments;
        public PunchoutAddress shipping;
        public PunchoutAddress billing;
        public string shippingMethodId;
        public string status;
        public Dictionary<string, object> data;
    }

    /// <summary>
    /// Output of the Cart endpoint; id is the cart's order group id and customerId echoes the
    /// requested id.
    /// </summary>
    public struct PunchoutCart
    {
        public int id;
        public string customerId;
        public string currency;
        public decimal total;
        public decimal subtotal;
        public decimal shippingSubTotal;
        public decimal discountShippingDiscountTotal;
        public string shippingMethodId;
        public decimal discountTotal;
        public Dictionary<string, object> data;
        public List<PunchoutCartItem> items;
    }

    /// <summary>
    /// Used both for cart output and for order input. comments is read only when creating orders,
    /// and data carries line properties in both directions.
    /// </summary>
    public struct PunchoutCartItem
    {
        public string code;
        public string name;
        public decimal price;
        public double tax;
        public decimal discountedPrice;
        public decimal quantity;
        public string comments;
        public Dictionary<string, object> data;
    }

    public struct UpserAccount
    {
        public string username;
        public string email;
        public string firstName, lastName;
        public string password;
        public string group;
        public Dictionary<string, object> data;
    }

    public struct UpsertCustomer
    {
        public String username;
        public String role;
        public List<Attribute> attributes;
    }
}
