/*
 * Subscribes to order notifications for two jobs. It logs a structured snapshot of every changed
 * order. It also gives newly created delivery orders that carry a Click or PayMe call-center
 * payment extra expected delivery time. The list of those payment types is read once, in the
 * constructor, so types that appear later are not matched. Both subscriptions sit in one
 * CompositeDisposable, and Dispose releases them together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.PayMe;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using IDeliveryOrder = Resto.Front.Api.Data.Orders.IDeliveryOrder;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;

namespace Plugin.Ixtano.App.Handlers
{
    public sealed class OrderChangeHandler : IDisposable
    {
        private readonly IDisposable _subscription;

        /// <summary>
        /// The delivery filter checks order payments against this list with List.Contains, which
        /// relies on the payment type objects' own equality rather than comparing ids.
        /// </summary>
        private readonly List<IPaymentType> _paymentTypes;


        internal OrderChangeHandler() 
        {
            _paymentTypes = new List<IPaymentType>();
            _paymentTypes.AddRange(PluginContext.Operations.GetClickCallCenterPaymentTypes());
            _paymentTypes.AddRange(PluginContext.Operations.GetPayMeCallCenterPaymentTypes());

            var disposable = new CompositeDisposable();
            disposable.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));
            // Only Created events pass, so later edits to the same order never shift its time
            // again. The shift is the configured number of minutes; a configured zero becomes 300
            // minutes inside AddExpectedDeliveryTime. That call blocks this callback while it
            // retries, and an exception left after the final retry escapes the callback.
            disposable.Add(PluginContext.Notifications.DeliveryOrderChanged.Where(q => q.EventType == EntityEventType.Created && q.Entity.Payments.Any(p => _paymentTypes.Contains(p.Type))).Subscribe(arg =>
            {
                arg.Entity.AddExpectedDeliveryTime(TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig.DeliveryWaitingForPaymentInMinutes));
            }));
            _subscription = disposable;
        }


        /// <summary>
        /// Логирует изменения в заказе
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> arg)
        {
            // Exceptions thrown while building either log entry are caught and logged at
            // Information level instead of propagating into the notification subscription.
            try
            {
                // Delivery orders log delivery durations, the full set of time fields and the
                // problem flag; hall orders in the else branch use a shorter template.
                if (arg.Entity is IDeliveryOrder deliveryOrder)
                {
                    // The @ prefix makes Serilog destructure the projected payments and items into
                    // structured properties instead of calling ToString on them.
                    Serilog.Log.Information(@"Заказ доставки {OrderNumber}:{OrderId} был изменен.
  Сумма заказа {ResultSum}. Cумма покрытая проведенными платежами {PaymentsSum}
  Статус заказа: {Status}

  Продолжительность доставки:
    Duration:{Duration}
    ExpectedDuration:{ExpectedDuration}

  Параметры времени:
    CreateTime:{CreateTime}
    OpenTime:{OpenTime}
    ConfirmTime:{ConfirmTime}
    CancelTime:{CancelTime}
    CookingFinishTime:{CookingFinishTime}
    DeliveryCloseTime:{DeliveryCloseTime}
    ExpectedDeliverTime:{ExpectedDeliverTime}
    PricingTime:{PricingTime}
    PrintTime:{PrintTime}

  Проблемный: {ProblemStatus}
  Комментарий: {ProblemComment}
  Платежи: {@PaymentItem}
  Список позиций: {@Items}",
            deliveryOrder.Number,
            deliveryOrder.Id,
            deliveryOrder.ResultSum,
            deliveryOrder.ProcessedPaymentsSum,
            deliveryOrder.Status.ToString(),
            deliveryOrder.Duration,
            deliveryOrder.ExpectedDuration,
            deliveryOrder.CreateTime,
            deliveryOrder.OpenTime,
            deliveryOrder.ConfirmTime,
            deliveryOrder.CancelTime,
            deliveryOrder.CookingFinishTime,
            deliveryOrder.DeliveryCloseTime,
            deliveryOrder.ExpectedDeliverTime,
            deliveryOrder.PricingTime,
            deliveryOrder.PrintTime,
            deliveryOrder.HasProblem,
            deliveryOrder.ProblemComment,
            deliveryOrder.Payments.Select(item => new { Id = item.Id, Sum = item.Sum, TypeId = item.Type.Id, TypeName = item.Type.Name, Status = item.Status.ToString() }),
            deliveryOrder.Items.Select(item => new
            {
                ItemId = item.Id,
                PrintTime = item.PrintTime,
                Status = item.Status.ToString(),
                ItemInfo = GetProductInfo(item)
            }));
                }
                else
                {
                    var order = arg.Entity;
                    // In this branch payments log only the type name, without the type id the
                    // delivery branch includes.
                    Serilog.Log.Information(@"Заказ зала {OrderNumber}:{OrderId} был изменен.
  Сумма заказа {ResultSum}. Cумма покрытая проведенными платежами {PaymentsSum}
  Статус заказа: {Status}

  Параметры времени:
    OpenTime:{OpenTime}
    PricingTime:{PricingTime}

  Платежи: {@PaymentItem}
  Список позиций: {@Items}",
            order.Number,
            order.Id,
            order.ResultSum,
            order.ProcessedPaymentsSum,
            order.Status.ToString(),
            order.OpenTime,
            order.PricingTime,
            order.Payments.Select(item => new { Id = item.Id, Sum = item.Sum, Type = item.Type.Name, Status = item.Status.ToString() }),
            order.Items.Select(item => new
            {
                ItemId = item.Id,
                PrintTime = item.PrintTime,
                Status = item.Status.ToString(),
                ItemInfo = GetProductInfo(item)
            }));
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Information(e, e.Message);
            }
        }

        /// <summary>
        /// Builds a one-line description of an order item from its runtime type: product item,
        /// modifier item, or compound item with its primary and secondary components. Any other
        /// item type yields null. The null-conditional chains keep a missing product or component
        /// from throwing and leave those values blank in the text.
        /// </summary>
        public string GetProductInfo(IOrderRootItem item)
        {
            if (item is IOrderProductItem orderProduct)
            {
                return $"ItemType: ProductItem, Product: [Id:{orderProduct?.Product?.Id} Name:{orderProduct?.Product?.Name}]";
            }

            if (item is IOrderModifierItem orderModifier)
            {
                return $"ItemType: ModifierItem, Product: [Id:{orderModifier?.Product?.Id} Name:{orderModifier?.Product?.Name}]";
            }

            if (item is IOrderCompoundItem orderCompound)
            {
                var itemInfo = "ItemType: CompoundItem, ";
                var primary = $"PrimaryProduct: [Id:{orderCompound?.PrimaryComponent?.Product?.Id} Name:{orderCompound?.PrimaryComponent?.Product?.Name}]";
                var secondary = $"SecondaryProduct: [Id:{orderCompound?.SecondaryComponent?.Product?.Id} Name:{orderCompound?.SecondaryComponent?.Product?.Name}]";
                // The primary and secondary parts are joined with no separator between them.
                return itemInfo + primary + secondary;
            }
            return null;
        }

        public void Dispose()
        {
            // Disposing the composite ends both the order-change and the delivery-change
            // subscriptions.
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
