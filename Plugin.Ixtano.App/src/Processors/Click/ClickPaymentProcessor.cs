/*
 * Adds a Click payment type to the Resto Front API and runs its whole flow. CollectData checks
 * that the order can be fiscalized, rejects delivery orders and asks the cashier for a phone
 * number, which it stores in the payment data context. Pay reads that phone back and either sends
 * an invoice to the phone or prints a QR pay link. It then blocks in a waiting view while a second
 * monitor, if present, shows the guest a QR code. ReturnPayment reverses using a payment id read
 * from the order's external data. Cancel and fail exceptions pass through unchanged, and any other
 * exception is logged and rethrown as PaymentActionFailedException.
 */
using Clients.Click.Interfaces;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Utils;
using Plugin.Ixtano.App.Wpf.Views;
using Plugin.Ixtano.App.Wpf.Views.GuestScreen;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using Awesome.Iiko.ViewSession.Helpers;

namespace Plugin.Ixtano.App.Processors.Click
{
    /// <summary>
    /// Derives from MarshalByRefObject because the front calls the processor across an
    /// application-domain boundary; the lifetime override below returns null so the remoting lease
    /// never expires and the proxy stays valid.
    /// </summary>
    internal sealed class ClickPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Key under which the payment system is registered; other code can refer to it through
        /// this constant.
        /// </summary>
        public const string PaymentKey = "clickpay";

        public string PaymentSystemKey => PaymentKey;

        public string PaymentSystemName => "Click external pay";

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Returns the registration handle, and the caller disposes it to unregister; on a license
        /// restriction or any other error it logs and returns null, so callers must handle null.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable registration = null;
            try
            {
                registration = PluginContext.Operations.RegisterPaymentSystem(new ClickPaymentProcessor(), registerValidationHandlers: false);
                Log.Information("{ProcessorName} was registered.", nameof(ClickPaymentProcessor));
            }
            catch (LicenseRestrictionException ex)
            {
                Log.Error(ex, "{ProcessorName} was not registered.", nameof(ClickPaymentProcessor));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            return registration;
        }

        /// <summary>
        /// Runs before Pay. The fiscal check comes first, so an order that cannot be fiscalized is
        /// cancelled before the delivery check or the phone prompt.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            CheckFiscalOrThrowException(order, viewManager);
            if (order is IDeliveryOrder)
            {
                // The message lists ClickCallCenterPaymentProcessor.PaymentNames joined with " или
                // ", pointing the cashier to that processor for delivery orders.
                throw new PaymentActionFailedException($"Заказ доставки необходимо оплачивать через оплату с названием {String.Join(" или ", ClickCallCenterPaymentProcessor.PaymentNames)}");
            }
            ShowPhoneKeyboard(context);
        }

        /// <summary>
        /// If a delivery order still gets this payment, the item is deleted and submitted in a
        /// separate edit session before throwing, so it does not stay on the order.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (order is IDeliveryOrder)
            {
                var editSession = operationService.CreateEditSession();
                editSession.DeletePaymentItem(paymentItem, order);
                editSession.SubmitChanges(operationService);
                throw new PaymentActionFailedException($"Заказ доставки необходимо оплачивать через оплату с типом {String.Join(" или ", ClickCallCenterPaymentProcessor.PaymentNames)}");
            }
        }

        /// <summary>
        /// orderId must have a value, and the order's external data must hold a
        /// ClickPaymentCustomData under this payment type id.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            var customData = order.GetExternalData<ClickPaymentCustomData>(paymentTypeId.ToString());
            try
            {
                if (customData == null)
                    throw new PaymentActionFailedException("При попытке выполнить возврат не удалось получить контекст платежа.");

                // A true result from the reversal call counts as success and the method returns
                // normally; false falls through to a failure the cashier can retry.
                if (PluginContext.MerchantClient.PaymentReversal(customData.PaymentId))
                    return;

                throw new PaymentActionFailedException("Не удалось выполнить возврат средств, повторите запрос позже.");
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and wrapped so the front only ever sees the
                // payment-action exception types.
                Log.Error(ex, ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Steps in order: send the invoice or print the link, then block until the waiting view
        /// reports paid or cancelled.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var customData = CreatePaymentLinkAndSendPush(order, paymentItem, context);
            RunPaymentWaiter(customData, order, paymentItem);
        }

        /// <summary>
        /// Uses one of two branches. If a phone was collected, an invoice goes to that phone.
        /// Otherwise a QR link is printed on the receipt printer. Only the invoice branch puts the
        /// phone into the returned data.
        /// </summary>
        private ClickPaymentCustomData CreatePaymentLinkAndSendPush(IOrder order, IPaymentItem paymentItem, IPaymentDataContext context)
        {
            PaymentCustomData<ClickPaymentCustomData> customData;
            try
            {
                // Reads the data ShowPhoneKeyboard stored; the null-conditional chain sends a
                // missing context value, missing data or a blank phone to the QR branch.
                customData = context.GetCustomData<PaymentCustomData<ClickPaymentCustomData>>();
                if (!string.IsNullOrWhiteSpace(customData?.Data?.Phone))
                {
                    // The invoice amount excludes certificate payments, e.g. ResultSum 100000 with
                    // 30000 paid by certificate gives 70000. The payment item id string identifies
                    // the invoice. A false result becomes a failure, not a fallback to QR.
                    if (PluginContext.MerchantClient.CreateInvoice(customData.Data.Phone, order.ResultSum - order.GetCertificatePaymentSum(), paymentItem.Id.ToString()))
                    {
                        PluginContext.Operations.AddNotificationMessage($"Ссылка для оплаты была отправлена на номер: {customData.Data.Phone}.", TimeSpan.FromSeconds(5));
                        return new ClickPaymentCustomData()
                        {
                            Phone = customData.Data.Phone,
                        };
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Не удалось провести операцию.\nПовторите позже или выберите другой тип оплаты.");
                    }
                }

                // Without a phone, the amount is paymentItem.Sum rather than the order total minus
                // certificates.
                PluginContext.Operations.AddNotificationMessage("Оплата применена без номера телефона.", TimeSpan.FromSeconds(5));
                var value = PluginContext.MerchantClient.GetPayLink(paymentItem.Sum, paymentItem.Id.ToString());
                // Builds printer document markup: a text line, a line break element, a caption and
                // the QR element made from the pay link.
                var print = new XElement("left",
                    new XElement("split", "Для заказа номер телефона не был указан."),
                    new XElement("np"),
                    new XElement("split", "QR code для оплаты:"),
                    value.GetQrCode()
                );
                PluginContext.Operations.Print(print);

                // The returned data is empty in this branch, so the payment check gets no phone.
                return new ClickPaymentCustomData();
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// exception starts as a cancellation, so every way the view closes except onSuccess ends
        /// in PaymentActionCancelledException. The outcome is read only after ShowView returns.
        /// </summary>
        private void RunPaymentWaiter(ClickPaymentCustomData customData, IOrder order, IPaymentItem paymentItem)
        {
            try
            {
                Exception exception = new PaymentActionCancelledException();
                GuestQrCodeView guestQrCodeView = null;

                // Uses the same sum and item id as the printed link, so the guest screen QR is
                // built from the same inputs as the printed one.
                var qrValue = PluginContext.MerchantClient.GetPayLink(paymentItem.Sum, paymentItem.Id.ToString());
                string description = "Отсканируйте QR-код для\u00A0оплаты Click";
                PluginContext.ViewSession.ShowView(() =>
                {
                    string title = "CLICK";
                    string message = "Ожидание оплаты гостя";
                    // Shows the guest QR window only when a non-primary screen exists. A missing
                    // screen or an error here is just logged, so the cashier's waiting view works
                    // regardless.
                    Action<System.Windows.Window> onLoaded = (view) => view.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var screen = ScreenHelper.GetScreen(item => !item.Primary);
                            if (screen != null)
                            {
                                guestQrCodeView = GuestQrCodeView.Generator() as GuestQrCodeView;
                                guestQrCodeView.Show();
                                guestQrCodeView.Model.SetNormalState("ОЖИДАЕТ ОПЛАТЫ", description, qrValue);
                            }
                            else
                            {
                                Log.Information("There is no guest screen, a second monitor is required to display the QR-code");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Information("Гостевое окно не удалось вывести: {ErrorMessage}", ex.Message);
                        }
                    });
                    // Clearing exception marks success, and the guest window switches to its paid
                    // state before the session closes.
                    Action onSuccess = () =>
                    {
                        exception = null;
                        guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetSuccessState("ОПЛАЧЕНО", description, qrValue));
                        PluginContext.ViewSession.Close();
                    };
                    // Cashier cancellation resets the outcome to cancelled and shows the fail
                    // state to the guest.
                    Action onClose = () =>
                    {
                        exception = new PaymentActionCancelledException();
                        guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetFailState("ОТМЕНА", description, qrValue));
                        PluginContext.ViewSession.Close();
                    };
                    // The completion check given to WaitPayView: the CheckClickPay extension with
                    // the collected data, the order and the front operations.
                    Func<bool> checkClickPayResult = () => paymentItem.CheckClickPay(customData, order, PluginContext.Operations);
                    return WaitPayView.Generator(title, message, onLoaded, onSuccess, onClose, checkClickPayResult);
                });

                // Closes the guest window after two seconds in the background, leaving the final
                // paid or cancelled state visible briefly without delaying the result of Pay.
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
                    guestQrCodeView?.Dispatcher.Invoke(() =>
                    {
                        guestQrCodeView?.Close();
                    });
                });

                // Rethrows the cancellation unless onSuccess ran.
                if (exception != null)
                {
                    throw exception;
                }
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
        }
        
        /// <summary>
        /// Builds a fiscal request only to see whether it throws; the request is discarded. On
        /// FiscalizationException the cashier is told to offer another payment method, the product
        /// is logged when known, and the payment is cancelled.
        /// </summary>
        private void CheckFiscalOrThrowException(IOrder order, IViewManager viewManager)
        {
            try
            {
                order.ToFiscalRequest("");
            }
            catch (FiscalizationException exception)
            {
                viewManager.ShowOkPopup("Ошибка фискализации", $"Предложите гостю другой способ оплаты.\n\n{exception.Message}");
                if (exception.Product == null)
                {
                    Log.Error(exception, "Ошибка: {Message}", exception.Message);
                }
                else
                {
                    Log.Error(exception, "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]", exception.Message, exception.Product.Name, exception.Product.Id);
                }
                throw new PaymentActionCancelledException();
            }
        }
        
        /// <summary>
        /// Uses the same outcome-variable pattern as the waiter. Only the confirm callback clears
        /// the cancellation, and the entered phone is saved in the context for
        /// CreatePaymentLinkAndSendPush. A blank phone later selects the QR branch.
        /// </summary>
        private void ShowPhoneKeyboard(IPaymentDataContext context)
        {
            try
            {
                Exception exception = new PaymentActionCancelledException();
                string phone = null;
                PluginContext.ViewSession.ShowView(() =>
                {
                    return PhoneKeyboardView.Generator("CLICK", "Введите номер телефона для отправки ссылки на оплату", enteredPhone =>
                    {
                        exception = null;
                        phone = enteredPhone;
                        PluginContext.ViewSession.Close();
                    }, () =>
                    {
                        exception = new PaymentActionCancelledException();
                        PluginContext.ViewSession.Close();
                    });
                });
                if (exception != null)
                {
                    throw exception;
                }
                context.SetCustomData(new PaymentCustomData<ClickPaymentCustomData>()
                {
                    Data = new ClickPaymentCustomData()
                    {
                        Phone = phone,
                    },
                });
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                throw new PaymentActionFailedException(ex.Message);
            }
        }
        
        /// <summary>
        /// Returning false keeps the front off the silent path, so the empty silent-payment methods
        /// below are not reached through that path.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;

        /// <summary>
        /// Emergency cancellation does nothing here; no reversal is attempted.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Returns false, the same answer for every order and payment item.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;
    }
}
