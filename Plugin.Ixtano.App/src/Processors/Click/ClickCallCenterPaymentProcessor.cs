/*
 * Handles Click call-centre payments on delivery orders. When a payment is added, a delivery order
 * goes to ClickPay, and any other order only gets an error message. ClickPay works in the
 * background: it checks for a phone number, confirms the order can be fiscalized, creates an
 * invoice and then polls until the invoice is paid. Each failure is recorded as a delivery problem
 * on the order. Deleting a payment asks for a reversal using the PaymentId stored in the payment's
 * custom data.
 */
using System;
using System.Threading.Tasks;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.Click
{
    /// <summary>
    /// Процессор для оплаты колл центра
    /// </summary>
    internal sealed class ClickCallCenterPaymentProcessor : Base.CallCenterPaymentProcessorBase<ClickPaymentCustomData>
    {
        /// <summary>
        /// Hands the static PaymentNames array to the base class, so both names resolve to this
        /// processor.
        /// </summary>
        public override string[] PaymentSystemNames => PaymentNames;

        /// <summary>
        /// Имена всех способов оплаты Click
        /// </summary>
        public static readonly string[] PaymentNames = { "Click КЦ", "Клик КЦ" };

        /// <summary>
        /// Регистрация и заполнение конфигу
        /// </summary>
        public static IDisposable Register()
        {
            // Stays null if construction throws, so callers must handle a null registration.
            IDisposable registration = null;
            try
            {
                // The processor instance is itself the returned IDisposable registration.
                registration = new ClickCallCenterPaymentProcessor();
                Log.Information("{ProcessorName} was registered.", nameof(ClickCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException e)
            { 
                // A licence restriction is logged as a failed registration, while other exceptions
                // are logged by their message only.
                Log.Error(e, "{ProcessorName} was not registered.", nameof(ClickCallCenterPaymentProcessor)); 
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return registration;
        }

        /// <summary>
        /// Добавление оплаты колл центра в заказ
        /// </summary>
        /// <param name="order">Заказ, по которому оформляется платеж</param>
        /// <param name="paymentItem">Оплата заказа</param>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            // Only delivery orders are invoiced. A hall order keeps the payment item and only gets
            // a warning asking staff to remove it.
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\n" +
                                                         "Для корректной работы его необходимо удалить из заказа.");
            }
        }

        /// <summary>
        /// Добавление оплаты колл центра в заказ
        /// </summary>
        /// <param name="order">Заказ, по которому оформляется платеж</param>
        /// <param name="paymentItem">Оплата заказа</param>
        /// <param name="vm">Интерфейс взаимодействия с пользователем</param>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                ClickPay(deliveryOrder, paymentItem);
            }
            else
            {
                // Shows the same warning as the other overload, but as a popup through the
                // supplied view manager.
                vm.ShowErrorPopup($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\n" +
                                  "Для корректной работы его необходимо удалить из заказа.");
            }
        }

        /// <summary>
        /// Удаление оплаты колл центра
        /// </summary>
        public override void OnPaymentDeleted(ClickPaymentCustomData customData)
        {
            // A failed reversal only produces an error message and does not stop the deletion.
            if (!PluginContext.MerchantClient.PaymentReversal(customData.PaymentId))
            {
                PluginContext.Operations.AddErrorMessage($"Не удалось выполнить возврат средств по платежу Click {customData.PaymentId}.");
            }
        }

        /// <summary>
        /// Основной метод процессоров оплаты колл центра.
        /// Создает инвойс, затем ожидает его оплаты из iiko.office
        /// </summary>
        private void ClickPay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // Runs on the thread pool, so OnPaymentAdded returns at once. Results reach staff only
            // as delivery problems or log entries.
            Task.Run(() =>
            {
                try
                {
                    var phone = deliveryOrder.Phone;

                    // The invoice is addressed to this phone, so a missing phone stops the flow
                    // before any external call.
                    if (string.IsNullOrWhiteSpace(phone))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }
                    try
                    {
                        // Called only as a check and its result is discarded. A
                        // FiscalizationException means the order cannot be fiscalized.
                        deliveryOrder.ToFiscalRequest("");
                    }
                    catch (FiscalizationException e)
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, $"Предложите гостю другой способ оплаты.{e.Message}");
                        // The log includes the product name and id when the exception names a
                        // product.
                        if (e.Product == null) Log.Error(e, "Ошибка: {Message}", e.Message);
                        else Log.Error(e, "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]", e.Message, e.Product.Name, e.Product.Id);
                        return;
                    }


                    // The amount excludes certificate payments. For example, a 100000 payment item
                    // with 30000 paid by certificates gives an invoice for 70000. The payment item
                    // id is sent as the invoice identifier.
                    if (!PluginContext.MerchantClient.CreateInvoice(
                        phone,
                        paymentItem.Sum - deliveryOrder.GetCertificatePaymentSum(),
                        paymentItem.Id.ToString()))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    // False means polling ended without the invoice being paid.
                    if (!PayWait(deliveryOrder, paymentItem))
                    {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Время ожидания оплаты истекло.");
                    }
                    else
                    {
                        // Runs only after a confirmed payment, using the configured
                        // payment-waiting minutes.
                        deliveryOrder.SubtractExpectedDeliveryTime(TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig.DeliveryWaitingForPaymentInMinutes));
                    }
                }
                catch (Exception e)
                {
                    // Catches anything else, so no exception escapes the background task. The
                    // message is also shown as the delivery problem.
                    Log.Error(e, e.Message);
                    deliveryOrder.SetDeliveryProblem(PluginContext.Operations, $"Не удалось провести оплату заказа: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Ожидать пока не будет получен статус paid из iiko office или время запроса истечет
        /// </summary>
        private bool PayWait(IDeliveryOrder deliveryOrder,
            IPaymentItem paymentItem)
        {
            // Runs CheckClickPay under the retry policy, with null as its first argument. The
            // number of attempts and the delays come from GetRetryPolicy, and the result of the
            // last attempt is returned.
            return PolicyExtension.GetRetryPolicy().Execute(() => paymentItem.CheckClickPay(null, deliveryOrder, PluginContext.Operations));
        }
    }
}
