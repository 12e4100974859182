/*
 * Guards the step to the payment screen by checking the order's Click and PayMe call-center
 * payments. Navigation is cancelled when an order holds more than one payment of a kind or any
 * such payment is not completed. Cancelling means showing an error popup and throwing
 * OperationCanceledException. That exception is rethrown to the caller, while any other error is
 * only logged and does not stop navigation.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.PayMe;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using IDeliveryOrder = Resto.Front.Api.Data.Orders.IDeliveryOrder;
using IOrder = Resto.Front.Api.Data.Orders.IOrder;
using IPaymentItem = Resto.Front.Api.Data.Payments.IPaymentItem;
using IPaymentType = Resto.Front.Api.Data.Payments.IPaymentType;

namespace Plugin.Ixtano.App.Handlers
{
    public sealed class ScreenChangeHandler : IDisposable
    {
        private readonly IDisposable _subscription;

        internal ScreenChangeHandler()
        {
            var disposable = new CompositeDisposable();
            disposable.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen));
            _subscription = disposable;
        }

        private void OnNavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService op, IViewManager vm, INavigatingToPaymentScreenOperationContext ctx) arg)
        {
            try
            {
                // Click is checked first; if it cancels, the PayMe check never runs.
                CheckUnpaidClick(arg);
                CheckUnpaidPayMe(arg);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the cancellation reaches the caller; the general catch below would
                // otherwise swallow it.
                throw;
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
        
        private void CheckUnpaidClick((IOrder order, IPointOfSale pos, IOperationService op, IViewManager vm, INavigatingToPaymentScreenOperationContext ctx) arg)
        {
            // Payments are matched to Click types by type id, and the type list is fetched again
            // from the operation service for each payment.
            var clickPaymentItems = arg.order.Payments.Where(item => arg.op.GetClickCallCenterPaymentTypes().Any(type => type.Id == item.Type.Id)).ToList();
            // Two or more Click payments in one order are rejected; the popup lists every matched
            // type name in quotes, separated by commas.
            if (clickPaymentItems.Count > 1)
            {
                arg.vm.ShowErrorPopup($"Платежи {string.Join(",", clickPaymentItems.Select(x => $"'{x.Type.Name}'"))} несовместимы.");
                throw new OperationCanceledException();
            }

            // Reached only with zero or one Click payment. With none, Any is false and the check
            // passes; with one, PaymentClickCompleted decides for this order.
            if (clickPaymentItems.Any(item => !item.PaymentClickCompleted(arg.order)))
            {
                arg.vm.ShowErrorPopup($"В заказе присутствуют не оплаченный платеж '{clickPaymentItems.FirstOrDefault()?.Type?.Name}'.");
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Applies the same rules as the Click check to PayMe types; this unpaid popup shows the
        /// type name without quotes.
        /// </summary>
        private void CheckUnpaidPayMe((IOrder order, IPointOfSale pos, IOperationService op, IViewManager vm, INavigatingToPaymentScreenOperationContext ctx) arg)
        {
            var paymeItems = arg.order.Payments.Where(item => arg.op.GetPayMeCallCenterPaymentTypes().Any(type => type.Id == item.Type.Id)).ToList();
            if (paymeItems.Count > 1)
            {
                arg.vm.ShowErrorPopup($"Платежи {string.Join(",", paymeItems.Select(x => $"'{x.Type.Name}'"))} несовместимы.");
                throw new OperationCanceledException();
            }

            if (paymeItems.Any(item => !item.PaymentPayMeCompleted(arg.order)))
            {
                arg.vm.ShowErrorPopup($"В заказе присутствуют не оплаченный платеж {paymeItems.FirstOrDefault()?.Type?.Name}.");
                throw new OperationCanceledException();
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
