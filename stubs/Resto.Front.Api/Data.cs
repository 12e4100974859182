// Stand-in for the iikoFront POS: the data types of its plug-in API (Resto.Front.Api.Data.*), only the members the
// plug-in reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public interface IVersionedEntity : IEntity
    {
        int Revision { get; }
    }

    public enum EntityEventType { Created = 0, Updated = 1, Removed = 2 }

    [Serializable]
    public struct EntityChangedEventArgs<T> where T : class, IEntity
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct : Common.IEntity
    {
        string Name { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    /// <summary>
    /// Declared with no members here, so a plug-in gets no details of the cashier through it, while
    /// the POS's own user type exposes at least the user's name.
    /// </summary>
    public interface IUser { }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Unknown = 0, Cash = 1, Card = 2, Credit = 3, Writeoff = 4, Voucher = 5, External = 6, SmartSale = 7, Sberbank = 8, Trpos = 9 }

    public interface IPaymentType : Common.IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : Common.IEntity
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
        Orders.PaymentStatus Status { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Common;

    public enum OrderStatus { New = 0, Bill = 1, Closed = 2, Deleted = 3 }

    public enum OrderItemStatus { Added = 0, PrintedNotCooking = 1, CookingStarted = 2, CookingCompleted = 3, Served = 4 }

    public enum PaymentStatus { New = 0, Processed = 1, Storned = 2, Cancelled = 3 }

    public interface IOrder : IOrderStub, IVersionedEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        DateTime OpenTime { get; }
        DateTime? PricingTime { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        string Phone { get; }
        TimeSpan? Duration { get; }
        TimeSpan? ExpectedDuration { get; }
        DateTime ExpectedDeliverTime { get; }
        bool HasProblem { get; }
        string ProblemComment { get; }
        DateTime CreateTime { get; }
        DateTime? ConfirmTime { get; }
        DateTime? CancelTime { get; }
        DateTime? CookingFinishTime { get; }
        DateTime? DeliveryCloseTime { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderRootItem : IEntity
    {
        OrderItemStatus Status { get; }
        bool Deleted { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderCookingItem : IEntity
    {
        decimal Amount { get; }
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem, IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem, IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus { Idle = 0, Processing1 = 1, Processing2 = 2, Processing3 = 3, Processing4 = 4, Processed = 5, Served = 6 }

    public interface IKitchenOrder : Common.IEntity
    {
        Guid OrderId { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItem : Common.IEntity
    {
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }

    public interface IKitchenOrderModifierItem : Common.IEntity { }
}
