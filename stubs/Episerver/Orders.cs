// Stand-in for Episerver Commerce orders (Mediachase.Commerce, Mediachase.Commerce.Orders, EPiServer.Commerce.Order):
// carts and purchase orders kept in memory by OrderRepository. No promotions or shipping rates: those totals are zero.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EPiServer.Commerce.Order;
using Mediachase.Commerce;
using Mediachase.Commerce.Orders;

namespace Mediachase.Commerce
{
    public class Currency
    {
        public static readonly Currency ALL = new Currency("ALL");
        private readonly string _code;

        public Currency(string code)
        {
            _code = code;
        }

        public override string ToString() => _code;
    }

    public struct Money
    {
        public Money(decimal amount)
        {
            Amount = amount;
        }

        public decimal Amount { get; }
    }
}

namespace Mediachase.Commerce.Orders
{
    public enum PaymentType { CreditCard, Other }

    public class OrderAddress : IOrderAddress
    {
        public string Name { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Line1 { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string PostalCode { get; set; }
    }

    public class OrderNote
    {
        public Guid CustomerId { get; set; }
        public int? LineItemId { get; set; }
        public string Detail { get; set; }
    }

    public struct DiscountAmount
    {
        public double Amount { get; set; }
    }

    public class LineItem
    {
        public int LineItemId { get; set; }
        public string Code { get; set; }
        public string DisplayName { get; set; }
        public decimal PlacedPrice { get; set; }
        public decimal Quantity { get; set; }
        public DiscountAmount OrderLevelDiscountAmount { get; set; }
        public Hashtable Properties { get; } = new Hashtable();
    }

    public class Payment
    {
        public PaymentType PaymentType { get; set; }
        public string PaymentMethodName { get; set; }
        public decimal Amount { get; set; }
        public string Status { get; set; }
        public IOrderAddress BillingAddress { get; set; }
    }

    public class Shipment
    {
        public Guid ShippingMethodId { get; set; }
        public IOrderAddress ShippingAddress { get; set; }
        public List<LineItem> LineItems { get; } = new List<LineItem>();
    }

    public class OrderForm
    {
        public Hashtable Properties { get; } = new Hashtable();
        public List<Shipment> Shipments { get; } = new List<Shipment> { new Shipment() };
        public List<Payment> Payments { get; } = new List<Payment>();
    }

    public class OrderGroup : IOrderGroup
    {
        public OrderReference OrderLink { get; } = new OrderReference();
        public Guid CustomerId { get; set; }
        public string Name { get; set; }
        public Currency Currency { get; set; } = new Currency("USD");
        public Hashtable Properties { get; } = new Hashtable();
        public OrderForm OrderForm { get; } = new OrderForm();
    }

    public class Cart : OrderGroup, ICart { }

    public class PurchaseOrder : OrderGroup
    {
        public string TrackingNumber { get; set; }
        public string OrderNumber { get; set; }
        public string BillingCurrency { get; set; }
        public Guid InstanceId { get; set; }
        public string Status { get; set; }
        public List<OrderNote> OrderNotes { get; } = new List<OrderNote>();
        public List<OrderAddress> OrderAddresses { get; } = new List<OrderAddress>();

        public void SetMetaField(string name, object value, bool validate) => Properties[name] = value;
    }
}

namespace EPiServer.Commerce.Order
{
    public class OrderReference
    {
        public int OrderGroupId { get; set; }
    }

    public interface IOrderAddress
    {
        string City { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Email { get; set; }
        string Line1 { get; set; }
        string RegionCode { get; set; }
        string RegionName { get; set; }
        string CountryCode { get; set; }
        string CountryName { get; set; }
        string PostalCode { get; set; }
    }

    public interface IOrderGroup
    {
        OrderReference OrderLink { get; }
        Currency Currency { get; }
        Hashtable Properties { get; }
    }

    public interface ICart : IOrderGroup { }

    public interface IOrderRepository
    {
        T Create<T>(Guid customerId, string name) where T : IOrderGroup;
        OrderReference Save(IOrderGroup order);
        T LoadCart<T>(Guid customerId, string name) where T : ICart;
        void Delete(OrderReference orderLink);
    }

    public class OrderRepository : IOrderRepository
    {
        private readonly List<OrderGroup> _orders = new List<OrderGroup>();
        private int _lastId;

        public T Create<T>(Guid customerId, string name) where T : IOrderGroup
        {
            var order = typeof(T).IsInterface ? new Cart() : (OrderGroup)Activator.CreateInstance(typeof(T));
            order.CustomerId = customerId;
            order.Name = name;
            return (T)(IOrderGroup)order;
        }

        public OrderReference Save(IOrderGroup order)
        {
            lock (_orders)
            {
                if (!_orders.Contains(order))
                {
                    order.OrderLink.OrderGroupId = ++_lastId;
                    _orders.Add((OrderGroup)order);
                }
                return order.OrderLink;
            }
        }

        public T LoadCart<T>(Guid customerId, string name) where T : ICart
        {
            // This stub returns the very instance kept in the list, so changes show before any
            // Save. Episerver Commerce loads the cart again from its database.
            lock (_orders) return _orders.OfType<Cart>().Where(c => c.CustomerId == customerId && c.Name == name).OfType<T>().FirstOrDefault();
        }

        public void Delete(OrderReference orderLink)
        {
            lock (_orders) _orders.RemoveAll(o => o.OrderLink.OrderGroupId == orderLink.OrderGroupId);
        }
    }

    public static class OrderGroupExtensions
    {
        private static int _lastLineItemId;

        public static OrderForm GetFirstForm(this IOrderGroup order) => ((OrderGroup)order).OrderForm;

        public static Shipment GetFirstShipment(this IOrderGroup order) => order.GetFirstForm().Shipments.FirstOrDefault();

        public static IEnumerable<LineItem> GetAllLineItems(this IOrderGroup order) => order.GetFirstForm().Shipments.SelectMany(s => s.LineItems);

        public static LineItem CreateLineItem(this IOrderGroup order, string code) =>
            new LineItem { Code = code, DisplayName = code, LineItemId = Interlocked.Increment(ref _lastLineItemId) };

        public static void AddLineItem(this IOrderGroup order, LineItem lineItem) => order.GetFirstShipment().LineItems.Add(lineItem);

        public static Payment CreatePayment(this IOrderGroup order) => new Payment();

        public static void AddPayment(this IOrderGroup order, Payment payment) => order.GetFirstForm().Payments.Add(payment);

        public static Money GetDiscountedPrice(this LineItem lineItem) => new Money(lineItem.PlacedPrice * lineItem.Quantity);

        public static Money GetSubTotal(this IOrderGroup order) => new Money(order.GetAllLineItems().Sum(l => l.GetDiscountedPrice().Amount));

        public static Money GetShippingSubTotal(this IOrderGroup order) => new Money(0);

        public static Money GetShippingDiscountTotal(this IOrderGroup order) => new Money(0);

        public static Money GetOrderDiscountTotal(this IOrderGroup order, Currency currency) => new Money(0);

        /// <summary>
        /// The total here adds no tax and subtracts no discounts, unlike Episerver Commerce's order
        /// calculators.
        /// </summary>
        public static Money GetTotal(this IOrderGroup order) => new Money(order.GetSubTotal().Amount + order.GetShippingSubTotal().Amount);
    }
}
