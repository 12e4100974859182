/*
 * Runs the call-center PayMe payment type for delivery orders. When such a payment is added to a
 * delivery order, a background task checks the phone and the products' fiscal details. It then
 * creates a PayMe receipt, sends an SMS invoice and waits under a retry policy for payment; each
 * failure is recorded as a delivery problem on the order rather than thrown. Hall orders only get
 * an error message. Deleting the payment cancels the receipt stored in its custom data.
 */
using System;
using System.Threading.Tasks;
using Clients.PayMe.Enums;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Exceptions;
using Polly;
using Plugin.Ixtano.App.Processors.Base;
using Plugin.Ixtano.App.Models;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    /// <summary>
    /// Обработчик для типа оплаты PayMe КЦ.
    /// </summary>
    internal sealed class PayMeCallCenterPaymentProcessor : CallCenterPaymentProcessorBase<PayMePaymentCustomData>
    {
        public static readonly string[] PaymentNames = { "PayMe КЦ", "Пэйми КЦ" };

        /// <summary>
        /// Returns the same two-name array held in PaymentNames.
        /// </summary>
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Регистрирует обработчик платежей.
        /// </summary>
        public static IDisposable Register()
        {
            // Stays null when the constructor throws, so callers get null instead of an exception.
            IDisposable disposable = null;

            try
            {
                disposable = new PayMeCallCenterPaymentProcessor();
                Log.Information("{ProcessorName} was registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException exception)
            {
                //не выдавать ошибку, если нет полноценной версии системы
                Log.Error(exception, "{ProcessorName} was not registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (Exception exception)
            {
                // Any other construction failure is also only logged, so Register itself never
                // throws.
                Log.Error(exception, exception.Message);
            }

            return disposable;
        }

        #region Overrides

        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            // Only delivery orders go on to the PayMe flow, which needs the order's phone for the
            // SMS invoice; no receipt is created for other orders.
            if (order is IDeliveryOrder deliveryOrder)
            {
                this.PayMePay(deliveryOrder, paymentItem);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале." +
                                           "\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                this.PayMePay(deliveryOrder, paymentItem);
            }
            else
            {
                // Same check as the overload above, but the error is shown as a popup through the
                // given view manager.
                vm.ShowErrorPopup($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале." +
                                  "\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        public override void OnPaymentDeleted(PayMePaymentCustomData customData)
        {
            // A null response or any missing level of the chain compares as not Canceled, so
            // transport failures also produce the refund error.
            if (PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId)?.Data?.Result?.Receipt?.State != ReceiptState.Canceled)
            {
                PluginContext.Operations.AddErrorMessage($"Не удалось выполнить возврат средств по чеку PayMe {customData.ReceiptId}.");
            }
        }
        #endregion

        #region Support

        /// <summary>
        /// Запуск процесс оплаты чеком PayMe.
        /// Внимание процесс асинхронный.
        /// </summary>
        /// <param name="deliveryOrder">Доставка</param>
        private void PayMePay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // The work runs on a thread-pool thread and this method returns at once; errors never
            // reach the caller and end up as delivery problems on the order.
            Task.Run(() =>
            {
                try
                {
                    // Without a phone no invoice can be sent, so the flow stops before PayMe is
                    // contacted.
                    if (string.IsNullOrWhiteSpace(deliveryOrder.Phone))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }

                    // The detail is built here only to trigger a FiscalizationException early; it
                    // is built again for the receipt request.
                    try
                    {
                        //Для проверки корректности всех продуктов в заказе
                        deliveryOrder.ToDetail(ReceiptType.Payment);
                    }
                    catch (FiscalizationException fiscalizationException)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            $"Предложите гостю другой способ оплаты.{fiscalizationException.Message}");
                        // Product is null when the fiscal error is not tied to a specific product,
                        // so only the message is logged.
                        if (fiscalizationException.Product == null)
                        {
                            Log.Error(fiscalizationException, "Ошибка: {Message}", fiscalizationException.Message);
                        }
                        else
                        {
                            Log.Error(fiscalizationException, "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]", fiscalizationException.Message, fiscalizationException.Product.Name, fiscalizationException.Product.Id);
                        }
                        return;
                    }

                    // The receipt amount excludes certificate payments: a payment sum of 100000
                    // with 20000 paid by certificate gives a receipt for 80000.
                    var responseCreate = PluginContext.ReceiptClient.CreateReceipt(deliveryOrder.Id.ToString(), paymentItem.Sum - deliveryOrder.GetCertificatePaymentSum(), deliveryOrder.ToDetail(ReceiptType.Payment));
                    var receipt = responseCreate?.Data?.Result?.Receipt;
                    // Only a receipt in state New continues; a null response or missing receipt
                    // also fails here.
                    if (receipt?.State != ReceiptState.New)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }
                    
                    var responseSend = PluginContext.ReceiptClient.SendSmsInvoice(receipt.Id, deliveryOrder.Phone);
                    // Comparing with true treats a null Success the same as false.
                    if (responseSend?.Data?.Result?.Success != true)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отправить ссылку на номер не удалось.");
                        return;
                    }

                    // False means the retry policy finished without the payment being confirmed.
                    if (!this.PayWait(deliveryOrder, paymentItem, receipt.Id))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations,
                            "Время ожидания оплаты истекло.");
                        return;
                    }

                    // Reached only after a confirmed payment; passes the configured
                    // payment-waiting minutes to SubtractExpectedDeliveryTime.
                    deliveryOrder.SubtractExpectedDeliveryTime(TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig
                        .DeliveryWaitingForPaymentInMinutes));
                }
                catch (Exception exception)
                {
                    // Catches everything so the background task never ends with an unobserved
                    // exception; the message is also copied into the delivery problem text.
                    Log.Error(exception, exception.Message);
                    deliveryOrder.SetDeliveryProblem(PluginContext.Operations, $"Не удалось провести оплату заказа: {exception.Message}");
                }
            });
        }

        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem, string receiptId)
        {
            // The result is whatever the retry policy's Execute returns for the CheckPayMePay
            // call; the number of attempts and the delays come from GetRetryPolicy.
            return PolicyExtension.GetRetryPolicy().Execute(() => paymentItem.CheckPayMePay(deliveryOrder, receiptId));
        }
        #endregion

    }
}
