// Stand-in for the host's side of the plug-in API: plain data classes filled from a JSON state
// file and one in-memory IOperationService over them. Not the real host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// The host's data as a JSON state file holds it. Deliveries are kept apart from the plain
    /// orders: GetOrders returns the orders, GetDeliveryOrders the deliveries.
    /// </summary>
    public sealed class HostState
    {
        public Restaurant Restaurant { get; set; } = new Restaurant();
        public List<TerminalsGroup> TerminalsGroups { get; set; } = new List<TerminalsGroup>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DeliveryOrder> Deliveries { get; set; } = new List<DeliveryOrder>();

        public static HostState Load(string path)
            => new JavaScriptSerializer().Deserialize<HostState>(File.ReadAllText(path));
    }

    public sealed class InMemoryOperationService : IOperationService
    {
        private readonly HostState _state;

        public InMemoryOperationService(HostState state)
        {
            _state = state;
            foreach (var section in state.Sections)
            {
                section.TerminalsGroup = state.TerminalsGroups.FirstOrDefault(g => g.Id == section.TerminalsGroupId);
                foreach (var table in section.Tables) table.RestaurantSection = section;
            }
        }

        public IRestaurant GetHostRestaurant() => _state.Restaurant;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
            => _state.Orders
                .Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed))
                .ToList<IOrder>();

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted)
            => _state.Deliveries.Where(d => includeDeleted || d.Status != OrderStatus.Deleted).ToList<IDeliveryOrder>();

        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => _state.TerminalsGroups;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group)
            => _state.Sections.Where(s => s.TerminalsGroupId == group.Id).ToList();

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => _state.Sections;

        /// <summary>Tables have no deleted state here, so every section table is returned.</summary>
        public IReadOnlyList<ITable> GetTables(bool includeDeleted) => _state.Sections.SelectMany(s => s.Tables).ToList();

        public IRestaurantSection? TryGetRestaurantSectionById(Guid id) => _state.Sections.FirstOrDefault(s => s.Id == id);

        public ITable? TryGetTableById(Guid id) => GetTables(true).FirstOrDefault(t => t.Id == id);

        public ISectionSchema? TryGetSectionSchemaByRestaurantSection(IRestaurantSection section)
            => _state.Sections.FirstOrDefault(s => s.Id == section.Id)?.Schema;
    }

    public sealed class Restaurant : IRestaurant
    {
        public string? IikoUid { get; set; }
        public int? CrmId { get; set; }
        public Guid DepartmentId { get; set; }
        public string? Name { get; set; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    public sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Guid? TerminalsGroupId { get; set; }
        public List<Table> Tables { get; set; } = new List<Table>();
        public SectionSchema? Schema { get; set; }
        public TerminalsGroup? TerminalsGroup { get; set; }

        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
        ITerminalsGroup? IRestaurantSection.TerminalsGroup => TerminalsGroup;
    }

    /// <summary>A table; the copy that an order or a schema element holds has no section.</summary>
    public sealed class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public Section? RestaurantSection { get; set; }

        IRestaurantSection? ITable.RestaurantSection => RestaurantSection;
    }

    public sealed class SectionSchema : ISectionSchema
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Version { get; set; }
        public List<TableElement>? TableElements { get; set; }

        IReadOnlyList<ITableElement>? ISectionSchema.TableElements => TableElements;
    }

    public sealed class TableElement : ITableElement
    {
        public Table? Table { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Angle { get; set; }

        ITable? ITableElement.Table => Table;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<Table>? Tables { get; set; }
        public string? TabName { get; set; }
        public User? Waiter { get; set; }
        public List<OrderItem>? Items { get; set; }
        public List<Guest>? Guests { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public decimal ResultSum { get; set; }
        public decimal FullSum { get; set; }
        public DateTime OpenTime { get; set; }
        public bool IsBanquetOrder { get; set; }
        public OrderType? OrderType { get; set; }
        public List<AppliedDiscount>? AppliedDiscounts { get; set; }
        public Guid? ReserveId { get; set; }

        IReadOnlyList<ITable>? IOrder.Tables => Tables;
        IUser? IOrder.Waiter => Waiter;
        IReadOnlyList<IOrderRootItem>? IOrder.Items => Items;
        IReadOnlyList<IGuest>? IOrder.Guests => Guests;
        IOrderType? IOrder.OrderType => OrderType;
        IReadOnlyList<IDiscountItem>? IOrder.AppliedDiscounts => AppliedDiscounts;
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
        public Address? Address { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public User? Courier { get; set; }

        IAddress? IDeliveryOrder.Address => Address;
        IUser? IDeliveryOrder.Courier => Courier;
    }

    /// <summary>A product item of an order.</summary>
    public sealed class OrderItem : IOrderProductItem
    {
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public string? ProductCustomName { get; set; }
        public Product? Product { get; set; }
        public decimal Cost { get; set; }
        public decimal Price { get; set; }

        IProduct? IOrderProductItem.Product => Product;
    }

    /// <summary>A discount applied to an order, with its type's name.</summary>
    public sealed class AppliedDiscount : IDiscountItem, IDiscount, IDiscountType
    {
        public string? Name { get; set; }
        public decimal DiscountSum { get; set; }

        IDiscount IDiscountItem.Discount => this;
        IDiscountType IDiscount.DiscountType => this;
    }

    public sealed class OrderType : IOrderType
    {
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public sealed class Address : IAddress
    {
        public Street? Street { get; set; }
        public string? House { get; set; }
        public string? Building { get; set; }
        public string? Flat { get; set; }

        IStreet? IAddress.Street => Street;
    }

    public sealed class Street : IStreet
    {
        public string? Name { get; set; }
    }

    public sealed class Guest : IGuest
    {
        public string? Name { get; set; }
    }

    public sealed class User : IUser
    {
        public string? Name { get; set; }
    }

    public sealed class Product : IProduct
    {
        public string? Name { get; set; }
    }
}
