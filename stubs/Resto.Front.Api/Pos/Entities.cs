// Stand-in for the iikoFront POS: the in-memory entities behind its API. Lists are replaced, never changed in place,
// so the plug-in's threads can read an order while the POS changes it.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.StandIn
{
    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        /// <summary>Услуга: в заказ попадает позицией-услугой.</summary>
        public bool Service { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
    }

    internal sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Product.Price * Amount;
        public bool Deleted { get; set; }
    }

    internal abstract class RootItem : IOrderRootItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public decimal Amount { get; set; } = 1;
        public abstract IEnumerable<ModifierItem> AllModifiers { get; }
        public abstract decimal OwnSum { get; }
        /// <summary>Сумма позиции вместе с её модификаторами.</summary>
        public decimal TotalSum => Deleted ? 0 : OwnSum + AllModifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);
    }

    internal sealed class ProductItem : RootItem, IOrderProductItem
    {
        public IProduct Product { get; set; }
        public decimal Price => Product.Price;
        /// <summary>Скидка на всю строку.</summary>
        public decimal Discount { get; set; }
        public decimal ResultSum => Price * Amount - Discount;
        public List<ModifierItem> Modifiers { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
        public override IEnumerable<ModifierItem> AllModifiers => Modifiers;
        public override decimal OwnSum => ResultSum;
    }

    internal sealed class Component : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price => Product.Price;
        public decimal ResultSum => Price * Amount;
        /// <summary>
        /// Always an empty list in this stub, so the halves of a compound item never carry their
        /// own modifiers, whereas the real POS lists the modifiers assigned to each half.
        /// </summary>
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
    }

    internal sealed class CompoundItem : RootItem, IOrderCompoundItem
    {
        public Component Primary { get; set; }
        public Component Secondary { get; set; }
        public List<ModifierItem> Modifiers { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Modifiers;
        public override IEnumerable<ModifierItem> AllModifiers => Modifiers;
        public override decimal OwnSum => Primary.ResultSum + (Secondary?.ResultSum ?? 0);
    }

    internal sealed class ServiceItem : RootItem, IOrderServiceItem
    {
        public IProduct Service { get; set; }
        public decimal ResultSum => Service.Price * Amount;
        public override IEnumerable<ModifierItem> AllModifiers => Enumerable.Empty<ModifierItem>();
        public override decimal OwnSum => ResultSum;
    }

    internal class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum => RootItems.Sum(i => i.TotalSum);
        public decimal FullSum => ResultSum + RootItems.OfType<ProductItem>().Where(i => !i.Deleted).Sum(i => i.Discount);
        public decimal ProcessedPaymentsSum => PaymentItems.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
        public List<RootItem> RootItems { get; set; } = new List<RootItem>();
        public List<PaymentItem> PaymentItems { get; set; } = new List<PaymentItem>();
        public IReadOnlyList<IOrderRootItem> Items => RootItems;
        public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
        public DateTime OpenTime { get; } = DateTime.Now;
        public DateTime? PricingTime => OpenTime;
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
    }

    internal sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Phone { get; set; }
        public TimeSpan? Duration { get; set; }
        public TimeSpan? ExpectedDuration => Duration;
        public DateTime ExpectedDeliverTime { get; set; }
        public bool HasProblem { get; set; }
        public string ProblemComment { get; set; } = "";
        public DateTime CreateTime => OpenTime;
        /// <summary>
        /// Confirm time is fixed to the opening time in this stub, so every delivery looks
        /// confirmed from the start; the real POS leaves it null until the delivery is confirmed.
        /// </summary>
        public DateTime? ConfirmTime => OpenTime;
        /// <summary>
        /// These three times are always null in this stub, unlike the real POS, which sets them
        /// when the delivery is cancelled, finishes cooking or is closed.
        /// </summary>
        public DateTime? CancelTime => null;
        public DateTime? CookingFinishTime => null;
        public DateTime? DeliveryCloseTime => null;
        public DateTime? PrintTime => RootItems.Min(i => i.PrintTime);
    }

    internal sealed class KitchenItem : IKitchenOrderCookingItem
    {
        public Guid Id { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    }

    internal sealed class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public List<KitchenItem> CookingItems { get; set; } = new List<KitchenItem>();
        public IReadOnlyList<IKitchenOrderCookingItem> Items => CookingItems;
    }
}
