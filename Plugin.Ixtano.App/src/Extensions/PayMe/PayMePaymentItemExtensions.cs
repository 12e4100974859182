/*
 * Confirms a PayMe receipt payment and records it on the order. CheckPayMePay asks the receipt
 * client for the receipt's state. When it is Confirmed, the method returns true and, in a
 * background task, stores the receipt id and phone as external data under the payment type id.
 * PaymentPayMeCompleted reads that key to tell whether the payment was recorded.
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

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMePaymentItemExtensions
    {
        public static bool PaymentPayMeCompleted(this IPaymentItem paymentItem, IOrder order)
        {
            if (order.GetExternalData<PayMePaymentCustomData>(paymentItem.Type.Id.ToString())?.ReceiptId != null)
                return true;
            return false;
        }

        public static bool CheckPayMePay(this IPaymentItem paymentItem, IOrder order, string receiptId)
        {
            try
            {
                // A missing response, data or result at any level counts as not paid.
                var paymentDetails = PluginContext.ReceiptClient.CheckReceipt(receiptId)?.Data?.Result;
                if (paymentDetails == null)
                    return false;
                if (paymentDetails.State == Clients.PayMe.Enums.ReceiptState.Confirmed)
                {
                    // The write is not awaited, so true only means the receipt is confirmed.
                    // Errors in the task go to the log and to a ten-second on-screen message.
                    Task.Run(() =>
                    {
                        try
                        {
                            // The phone already stored under this key is kept, unless the order is
                            // a delivery order, whose own phone wins.
                            var phone = order.GetExternalData<PayMePaymentCustomData>(paymentItem.Type.Id.ToString())?.Phone;

                            if (order is IDeliveryOrder deliveryOrder)
                                phone = deliveryOrder.Phone;

                            order.TrySetExternalData(paymentItem.Type.Id.ToString(), new PayMePaymentCustomData() { Phone = phone, ReceiptId = receiptId }, PluginContext.Operations);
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
                // Shown when the order is locked by an open editor. The payment is then reported
                // as unconfirmed.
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
