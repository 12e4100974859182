/*
 * Turns order changes and payment-screen updates into added and deleted callbacks for the derived
 * class, looking only at payments whose type name starts with one of PaymentSystemNames. Both
 * handlers narrow payments to the matching types and send a single match through CallPaymentAdded.
 * CallPaymentAdded remembers payment item ids, so each one is announced once. Order changes also
 * run CallPaymentDeleted, which spots a vanished payment through external data stored under the
 * payment type id. Subscriptions start in the constructor and end in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.Ixtano.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Base
{
    /// <summary>
    ///     Обработчик callcenter-оплаты.
    /// </summary>
    /// <typeparam name="TPaymentCustomData"></typeparam>
    internal abstract class CallCenterPaymentProcessorBase<TPaymentCustomData> : IDisposable
        where TPaymentCustomData : class
    {
        /// <summary>
        ///     Флаг нужен для реализации шаблона высвобождения ресурсов.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        ///     Нужен чтобы избежать дубликации вызова метода OnPaymentAdded(order, item).
        /// </summary>
        private readonly List<Guid> _addedPaymentItemIds;

        /// <summary>
        /// Owns both notification subscriptions, so one Dispose call stops every callback.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;

        /// <summary>
        ///     Массив строк, представляющих типы платежных систем.
        /// </summary>
        public abstract string[] PaymentSystemNames { get; }

        /// <summary>
        ///     Вызывается при добавлении оплаты в заказ.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem);

        /// <summary>
        ///     Вызывается при добавлении оплаты в заказ через iiko POS (Удобная касса) или через Официанта.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <param name="vm"></param>
        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm);

        /// <summary>
        ///     Вызывается при удалении оплаты в заказе.
        /// </summary>
        /// <param name="customData"></param>
        public abstract void OnPaymentDeleted(TPaymentCustomData customData);

        protected CallCenterPaymentProcessorBase()
        {
            // Seeds the id list with matching payments already in existing orders, so payments
            // present when the processor starts are never reported as added. PaymentSystemNames is
            // read here before the derived constructor body runs, so it must not rely on state set
            // there.
            _addedPaymentItemIds = PluginContext.Operations.GetOrders()
                .SelectMany(item => item.Payments)
                .Where(CheckPaymentType)
                .Select(item => item.Id)
                .ToList();

            var subscriptions = new CompositeDisposable();
            subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));
            subscriptions.Add(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(OnPaymentScreenUpdated));
            _subscriptions = subscriptions;
        }

        private bool CheckPaymentType(IPaymentItem item)
        {
            // Matches by case-insensitive prefix. With the name Click, a type named CLICK online
            // matches, but a type named Pay by Click does not.
            return PaymentSystemNames.Any(name => item.Type.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        private IPaymentType[] GetPaymentTypes()
        {
            return PluginContext.Operations.GetPaymentTypes()
                .Where(item => PaymentSystemNames.Any(name => item.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }

        private void OnOrderChanged(EntityChangedEventArgs<IOrder> arg)
        {
            try
            {
                var paymentTypes = GetPaymentTypes();
                // With no matching payment type there is nothing to compare payments against, so
                // the change is only logged.
                if (paymentTypes == null || !paymentTypes.Any())
                {
                    Log.Error("Типы оплаты {@Name} не найдены", PaymentSystemNames);
                    return;
                }

                var items = arg.Entity.Payments
                    .Where(item => paymentTypes.Any(type => type.Id == item.Type.Id))
                    .ToList();
                // Two or more matching payments, for example one from each provider, mark the
                // order as a problem and skip both the added and the deleted checks for this
                // change.
                if (items.Count > 1)
                {
                    var problem = "В заказе не могут быть два одинаковых типа оплаты: " +
                                  string.Join(", ", items.Select(x => x.Type.Name));

                    // The problem text is set only for delivery orders, and only when the existing
                    // problem comment does not already contain it. Repeated change notifications
                    // for the same order therefore do not set it again.
                    if (arg.Entity is IDeliveryOrder deliveryOrder && !deliveryOrder.ProblemComment.Contains(problem))
                    {
                        arg.Entity.SetDeliveryProblem(PluginContext.Operations, problem);
                        
                        Log.Error("В заказе {Number} было более одного типа оплаты: {@Types}", arg.Entity.Number,
                            items.Select(x => x.Type.Name));
                    }

                    return;
                }

                try
                {
                    // FirstOrDefault gives null when no matching payment is left, and
                    // CallPaymentAdded ignores null. The separate try keeps a failure here from
                    // skipping the deletion check below.
                    CallPaymentAdded(arg.Entity, items.FirstOrDefault());
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }

                try
                {
                    CallPaymentDeleted(arg.Entity, paymentTypes);
                }
                catch (Exception e)
                {
                    Log.Error(e, e.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Works from the payments shown on the payment screen rather than from the stored order,
        /// and passes the view manager on to the three-argument OnPaymentAdded.
        /// </summary>
        private void OnPaymentScreenUpdated((PaymentScreenUpdatedContext ctx, IViewManager vm) args)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(args.ctx.OrderId);
                var paymentTypes = GetPaymentTypes();
                if (paymentTypes == null || !paymentTypes.Any())
                {
                    Log.Error("Типы оплаты {@Name} не найдены", PaymentSystemNames);
                    return;
                }

                var items = args.ctx.Payments
                    .Where(item => paymentTypes.Any(type => type.Id == item.Type.Id))
                    .ToList();
                if (items == null || !items.Any())
                {
                    return;
                }

                // Only a single matching payment is announced. Several are only logged, and unlike
                // order changes, no delivery problem is set.
                if (items.Count == 1)
                {
                    CallPaymentAdded(order, items.First(), args.vm);
                }
                else
                {
                    Log.Error("В заказе {Number} найдено больше одного подходящего типа оплаты: {@Types}",
                        order.Number, items.Select(x => x.Type.Name));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
        }

        /// <inheritdoc cref="OnPaymentAdded(IOrder, IPaymentItem)" />
        /// <inheritdoc cref="OnPaymentAdded(IOrder, IPaymentItem, IViewManager)" />
        private void CallPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm = null)
        {
            if (paymentItem == null)
            {
                return;
            }

            // Ids stay in the list for the processor's lifetime, so a payment reported by both
            // notifications reaches OnPaymentAdded at most once.
            if (_addedPaymentItemIds.Contains(paymentItem.Id))
            {
                return;
            }

            // The id is recorded before the callback runs, so it counts as announced even if
            // OnPaymentAdded throws.
            _addedPaymentItemIds.Add(paymentItem.Id);
            if (vm == null)
            {
                OnPaymentAdded(order, paymentItem);
            }
            else
            {
                OnPaymentAdded(order, paymentItem, vm);
            }
        }

        /// <summary>
        ///     Проверяет, был ли удален платеж и делает соответствующий вызов.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentTypes"></param>
        private void CallPaymentDeleted(IOrder order, IEnumerable<IPaymentType> paymentTypes)
        {
            try
            {
                // Acts only once the order holds no payment of any matching type. The type whose
                // external data is still present is taken to be the deleted one.
                if (!order.Payments.Any(item => paymentTypes.Select(x => x.Id).Contains(item.Type.Id)))
                {
                    foreach (var paymentType in paymentTypes)
                    {
                        var paymentTypeKey = paymentType.Id.ToString();
                        var customData = order.GetExternalData<TPaymentCustomData>(paymentTypeKey);

                        if (customData != null)
                        {
                            Log.Information("В заказе {Number} был удален оплаченный платеж {Name}", order.Number,
                                paymentType.Name);
                            OnPaymentDeleted(customData);
                            // Clearing the stored data after the callback stops later order
                            // changes from reporting the same deletion. The return means at most
                            // one type is handled per change.
                            order.TrySetExternalData<TPaymentCustomData>(paymentTypeKey, null, PluginContext.Operations);
                            return;
                        }
                    }
                }
            }
            catch (EntityNotFoundException)
            {
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _subscriptions.Dispose();
                }

                disposedValue = true;
            }
        }

        ~CallCenterPaymentProcessorBase()
        {
            // The finalizer passes false, so it only sets the flag and leaves the subscriptions to
            // the explicit Dispose path.
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
