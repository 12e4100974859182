/*
 * Confirms a Click payment for an order and records it on the order. CheckClickPay asks the
 * merchant client for the status of the payment item. When the status is Confirmed, it returns
 * true at once and starts a background task. That task stores the payment id and phone as order
 * external data, keyed by the payment type id, and then sends a fiscalization request.
 * PaymentClickCompleted reads the same key to tell whether a payment id was stored.
 */
using Plugin.Ixtano.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Threading.Tasks;
using static Plugin.Ixtano.App.Extensions.Order.OrderExternalDataExtensions;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickPaymentItemExtensions
    {
        /// <summary>
        /// Reads the same key that CheckClickPay writes, so both must keep using
        /// paymentItem.Type.Id.ToString() as the key.
        /// </summary>
        public static bool PaymentClickCompleted(this IPaymentItem paymentItem, IOrder order)
        {
            if (order.GetExternalData<ClickPaymentCustomData>(paymentItem.Type.Id.ToString())?.PaymentId != null)
                return true;
            return false;
        }

        public static bool CheckClickPay(this IPaymentItem paymentItem, ClickPaymentCustomData customData, IOrder order, IOperationService operationService)
        {
            try
            {
                // The status is looked up by the payment item's own id, not by a Click payment id.
                // A null response counts as not paid.
                var resp = PluginContext.MerchantClient.GetPaymentStatus(paymentItem.Id.ToString());
                if (resp == null)
                    return false;

                if (resp.PaymentStatus == Clients.Click.Enums.PaymentStatus.Confirmed)
                {
                    // The true result does not wait for this task, so it does not wait for the
                    // data write or for fiscalization. Failures inside the task only reach the log
                    // and a ten-second on-screen message.
                    Task.Run(() =>
                    {
                        try
                        {
                            var phone = customData?.Phone;
                            // A delivery order's phone replaces the phone passed in customData.
                            if (order is IDeliveryOrder deliveryOrder)
                            {
                                phone = deliveryOrder.Phone;
                            }
                            order.TrySetExternalData(paymentItem.Type.Id.ToString(), new ClickPaymentCustomData()
                            {
                                PaymentId = resp.PaymentId,
                                Phone = phone
                            }, operationService);
                            // Fiscalization is requested only after the external data write
                            // returns, and that write can itself wait through the retries in
                            // TrySetExternalData.
                            var result = PluginContext.MerchantClient.PaymentFiscalization(order.ToFiscalRequest(resp.PaymentId));
                            Log.Logger.Information("Fiscalization request from 'click' service? return {FiscalResult}", result);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Не удалось сохранить данные о платеже: {ErrorMessage}", ex.Message);
                            PluginContext.Operations.AddErrorMessage($"Не удалось сохранить данные о платеже: {ex.Message}", TimeSpan.FromSeconds(10));
                        }
                    });
                    return true;
                }
                return false;
            }
            catch (EntityAlreadyInUseException)
            {
                // Reached when the order is locked during the status check. The cashier is asked
                // to close the editor, and the payment is treated as unconfirmed.
                PluginContext.Operations.AddErrorMessage("Не удается завершить оплату заказа, пожалуйста закройте окно редактора.", TimeSpan.FromSeconds(10));
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                return false;
            }
        }
    }
}
