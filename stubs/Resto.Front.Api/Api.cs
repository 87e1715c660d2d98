// Stand-in for the POS front host's plug-in API (Resto.Front.Api), which no registry serves:
// the namespaces that TalleNo.FrontPlugin imports, with only the types and members it calls.
// No licence checking: the module licence is the real host's.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api
{
    /// <summary>A plug-in that the host creates and disposes on shutdown.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    /// <summary>What the host hands to its plug-ins; the host sets both before it creates one.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; } = null!;
        public static IOperationService Operations { get; set; } = null!;
    }

    public interface IOperationService
    {
        IRestaurant GetHostRestaurant();
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        IRestaurantSection? TryGetRestaurantSectionById(Guid id);
        ITable? TryGetTableById(Guid id);
        ISectionSchema? TryGetSectionSchemaByRestaurantSection(IRestaurantSection section);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IUser
    {
        string? Name { get; }
    }

    public interface IProduct
    {
        string? Name { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IStreet
    {
        string? Name { get; }
    }

    public interface IAddress
    {
        IStreet? Street { get; }
        string? House { get; }
        string? Building { get; }
        string? Flat { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string? IikoUid { get; }
        int? CrmId { get; }
        Guid DepartmentId { get; }
        string? Name { get; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string? Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string? Name { get; }
        IReadOnlyList<ITable>? Tables { get; }
        ITerminalsGroup? TerminalsGroup { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        IRestaurantSection? RestaurantSection { get; }
    }
}

namespace Resto.Front.Api.Data.View
{
    /// <summary>Floor plan of a restaurant section.</summary>
    public interface ISectionSchema
    {
        int Width { get; }
        int Height { get; }
        int Version { get; }
        IReadOnlyList<ITableElement>? TableElements { get; }
    }

    public interface ITableElement
    {
        ITable? Table { get; }
        int X { get; }
        int Y { get; }
        int Width { get; }
        int Height { get; }
        double Angle { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum DeliveryStatus
    {
        New,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable>? Tables { get; }
        string? TabName { get; }
        IUser? Waiter { get; }
        IReadOnlyList<IOrderRootItem>? Items { get; }
        IReadOnlyList<IGuest>? Guests { get; }
        int EstimatedGuestsCount { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        DateTime OpenTime { get; }
        bool IsBanquetOrder { get; }
        IOrderType? OrderType { get; }
        IReadOnlyList<IDiscountItem>? AppliedDiscounts { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        IAddress? Address { get; }
        DateTime ExpectedDeliverTime { get; }
        IUser? Courier { get; }
    }

    public interface IGuest
    {
    }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrderRootItem
    {
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        string? ProductCustomName { get; }
        IProduct? Product { get; }
        decimal Cost { get; }
        decimal Price { get; }
    }

    public interface IDiscountItem
    {
        decimal DiscountSum { get; }
        IDiscount? Discount { get; }
    }

    public interface IDiscount
    {
        IDiscountType? DiscountType { get; }
    }

    public interface IDiscountType
    {
        string? Name { get; }
    }
}
