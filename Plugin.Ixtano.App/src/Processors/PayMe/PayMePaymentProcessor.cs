using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Awesome.Iiko.ViewSession.Helpers;
using Clients.PayMe.Enums;
using Clients.PayMe.Extensions;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Wpf.Views;
using Plugin.Ixtano.App.Wpf.Views.GuestScreen;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    /// <summary>
    /// Процессор для внешней карточной оплаты через PayMe
    /// </summary>
    internal sealed class PayMePaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        public const string PaymentKey = "paymepay";

        /// <summary>
        /// Уникальный идентификатор способа оплаты,
        /// который будет происходить через плагин
        /// </summary>
        public string PaymentSystemKey => PaymentKey;

        /// <summary>
        /// Название способа оплаты,
        /// который будет происходить через плагин
        /// </summary>
        public string PaymentSystemName => "PayMe external pay";

        /// <summary>
        /// Объект живет без ограничения времени аренды
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Регистрация и заполнение конфигу
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable registration = null;
            try
            {
                registration = PluginContext.Operations.RegisterPaymentSystem(new PayMePaymentProcessor(), false);
                Log.Information("{ProcessorName} was registered.", nameof(PayMePaymentProcessor));
            }
            catch (LicenseRestrictionException e)
            {
                Log.Error(e, "{ProcessorName} was not registered.", nameof(PayMePaymentProcessor));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }

            return registration;
        }

        /// <summary>
        /// Вызывается кассиром при нажатии на кнопку тендера.
        /// Может быть использован, если требуется вызвать специальные диалоги или проделать какие-то действия,
        /// предшествующие транзакции оплаты
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="paymentTypeId">Айди типа оплаты</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Интерфейс к операциям печати</param>
        /// <param name="viewManager">Интерфейс взаимодействия с пользователем</param>
        /// <param name="context">Объект контекста оплаты, в котором можно сохранить параметры операции оплаты.
        /// Он будет передан в метод Pay в той же транзакции оплаты</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            //Проверка на то, может ли быть пробит order
            CheckFiscalOrThrowException(order, viewManager);

            if (order is IDeliveryOrder)
            {
                throw new PaymentActionFailedException(string.Format(
                       "Зака доставки необходимо оплачивать через оплаты с типом {0}",
                       PayMeCallCenterPaymentProcessor.PaymentNames));
            }

            ShowPhoneKeyboard(context);
        }

        /// <summary>
        /// В случае если по каким-то причинам платеж оказалось необходимо удалить из заказа,
        /// нужно перенести логику операции возврата из метода ReturnPayment в данный метод.
        /// </summary>
        /// <param name="order">Заказ, по которому оформляется платеж</param>
        /// <param name="paymentItem">Оплата заказа</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operationService">Объект IOperationService в текущей транзакции</param>
        /// <param name="printer">Интерфейс к операциям печати</param>
        /// <param name="viewManager">Интерфейс взаимодействия с пользователем</param>
        /// <param name="context">Объект контекста оплаты, тот же, что и в Pay. В нем сохранены параметры операции оплаты</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem,
            IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            //Если в заказ доставки пытаются наложить способ оплаты PayMe,
            //То удаляем его и выводим ошибку
            if (order is IDeliveryOrder)
            {
                var session = operationService.CreateEditSession();
                session.DeletePaymentItem(paymentItem, order);
                session.SubmitChanges(operationService);
                throw new PaymentActionFailedException(string.Format(
                    "Зака доставки необходимо оплачивать через оплаты с типом {0}",
                    PayMeCallCenterPaymentProcessor.PaymentNames));
            }
        }

        /// <summary>
        /// Вызывается, когда кассир пытается отменить платеж
        /// Примечание: плагин ответственный за оформление конкретного способа оплаты - должен
        /// реализовывать данную функциональность в случае, если сторонняя платежная система
        /// поддерживает отправку отмен уже осуществленных платежей
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="paymentTypeId">Тип оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции</param>
        /// <param name="pointOfSale">Объект торгово точки</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Объект для вывода печатных форм</param>
        /// <param name="viewManager">Объект для вывода визульных диалогов</param>
        /// <param name="context">Объект контекста отмены оплаты, в котором можно сохранить параметры операции</param>
        /// <exception cref="PaymentActionFailedException"> Оплата не удалась</exception>
        /// <exception cref="PaymentActionCancelledException">Оплата отменена пользователем</exception>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                var customData = PluginContext.Operations.GetOrderById(orderId.Value)
                    .GetExternalData<PayMePaymentCustomData>(paymentTypeId.ToString());

                if (customData == null)
                {
                    viewManager.ShowErrorPopup("При попытке выполнить возврат не удалось получить контекст платежа.");
                    throw new PaymentActionCancelledException();
                }

                var refundResult = PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId)?.Data?.Result?.Receipt;
                if (refundResult == null || refundResult.State != ReceiptState.Canceled)
                {
                    throw new PaymentActionFailedException("Не удалось выполнить возврат средств, повторите запрос позже.");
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
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Метод, вызываемый кассиром для совершения оплаты.
        /// При ошибках (например, невозможности проведения транзакции из-за того, что карта не прошла проверку),
        /// оплата невозможна!
        /// Примечание : вместо предоставленного параметра sum, лучше использовать сумму оплаты, сохраненную в параметре context
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Оплата заказа. Этот параметр можно использовать, чтобы получить более полную информацию об оплате</param>
        /// <param name="transactionId">Идентификатор транзакции</param>
        /// <param name="pointOfSale">Объект торгово точки</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operationService">Класс операций(сессий) </param>
        /// <param name="printer">Объект для вывода печатных форм</param>
        /// <param name="viewManager">Объект для вывода визульных диалогов</param>
        /// <param name="context">Объект который содержит данные, необходимые для взаимодействия с системой оплаты</param>
        /// <exception cref="PaymentActionFailedException"> Оплата не удалась</exception>
        /// <exception cref="PaymentActionCancelledException">Оплата отменена пользователем</exception>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var customData = CreatePaymentLinkAndSendPush(order, context);
            RunPaymentWaiter(customData, order, paymentItem);
        }

        /// <summary>
        /// Создать ссылку на PayMe и отправить ее по смс
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="context">Контекст оплаты</param>
        private PayMePaymentCustomData CreatePaymentLinkAndSendPush(IOrder order, IPaymentDataContext context)
        {
            var customData = context.GetCustomData<PaymentCustomData<PayMePaymentCustomData>>();

            try
            {
                var isPhoneExist = !string.IsNullOrWhiteSpace(customData?.Data?.Phone);
                var resultReceipt = PluginContext.ReceiptClient.CreateReceipt(order.Id.ToString(),
                               order.ResultSum - order.GetCertificatePaymentSum(), order.ToDetail(ReceiptType.PreAuthorization))
                           ?.Data?.Result?.Receipt;
                if (resultReceipt?.State == ReceiptState.Unpaid)
                {
                    PluginContext.Operations.AddNotificationMessage("Оплата успешно создана.",
                        TimeSpan.FromSeconds(5));

                    if (isPhoneExist)
                    {
                        var sendInvoiceResult = PluginContext.ReceiptClient.SendSmsInvoice(resultReceipt.Id, customData.Data.Phone);

                        if (sendInvoiceResult?.Data?.Result?.Success == true)
                        {
                            PluginContext.Operations.AddNotificationMessage(
                                $"Ссылка для оплаты была отправлена на номер: {customData.Data.Phone}.",
                                TimeSpan.FromSeconds(5));
                        }
                        else
                        {
                            PluginContext.Operations.AddErrorMessage("Отправить ссылку на номер не удалось.",
                                TimeSpan.FromSeconds(8));
                            isPhoneExist = false;
                        }
                    }
                    else
                    {
                        PluginContext.Operations.AddNotificationMessage("Оплата применена без номера телефона.",
                            TimeSpan.FromSeconds(5));
                    }

                    if (!isPhoneExist)
                    {
                        var header = "Для заказа номер телефона не был указан.";
                        var payLink = PluginContext.PayMeConfig.GetPayLink(resultReceipt.Id);
                        var xElement = new XElement("left",
                            new XElement("split", header),
                            new XElement("np"),
                            new XElement("split", "QR code для оплаты:"),
                            payLink.GetQrCode());
                        PluginContext.Operations.Print(xElement);
                    }

                    return new PayMePaymentCustomData()
                    {
                        Phone = customData?.Data?.Phone,
                        ReceiptId = resultReceipt.Id
                    };
                }

                throw new PaymentActionFailedException(
                    "Не удалось провести операцию.\nПовторите позже или выберите другой тип оплаты.");
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Ожидать пока клиент сможет оплатить заказ
        /// </summary>
        /// <param name="customData">Данные платежа</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Способ оплаты</param>
        private void RunPaymentWaiter(PayMePaymentCustomData customData, IOrder order,
            IPaymentItem paymentItem)
        {
            try
            {
                Exception exception = new PaymentActionCancelledException();
                GuestQrCodeView guestQrCodeView = null;
                var qrValue = PluginContext.PayMeConfig.GetPayLink(customData.ReceiptId);
                var description = "Отсканируйте QR-код для\u00A0оплаты PayMe";
                PluginContext.ViewSession.ShowView(() =>
                {
                    return WaitPayView.Generator("PAYME", "Ожидание оплаты гостя",
                        view =>
                        {
                            view.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    if (ScreenHelper.GetScreen(
                                            item => !item.Primary) != null)
                                    {
                                        guestQrCodeView = GuestQrCodeView.Generator() as GuestQrCodeView;
                                        guestQrCodeView.Show();
                                        guestQrCodeView.Model.SetNormalState("ОЖИДАЕТ ОПЛАТЫ", description, qrValue);
                                    }
                                    else Log.Information(
                                        "There is no guest screen, a second monitor is required to display the QR-code");
                                }
                                catch (Exception e)
                                {
                                    Log.Information("Гостевое окно не удалось вывести: {ErrorMessage}", e.Message);
                                }
                            });
                        },
                        () =>
                        {
                            exception = null;
                            guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetSuccessState("ОПЛАЧЕНО", description, qrValue));
                            PluginContext.ViewSession.Close();
                        },
                        () =>
                        {
                            exception = new PaymentActionCancelledException();
                            PluginContext.ReceiptClient.CancelReceipt(customData.ReceiptId);
                            guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Model.SetFailState("ОТМЕНА", description, qrValue));
                            PluginContext.ViewSession.Close();
                        },
                        () => paymentItem.CheckPayMePay(order, customData.ReceiptId));
                });

                Task.Run(() =>
                {
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                    guestQrCodeView?.Dispatcher.Invoke(() => guestQrCodeView?.Close());
                });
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
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        private void CheckFiscalOrThrowException(IOrder order, IViewManager viewManager)
        {
            try
            {
                _ = order.ToDetail(ReceiptType.PreAuthorization);
            }
            catch (FiscalizationException e)
            {
                viewManager.ShowOkPopup("Ошибка фискализации", $"Предложите гостю другой способ оплаты.\n\n{e.Message}");
                if (e.Product == null) Log.Error(e, "Ошибка: {Message}", e.Message);
                else Log.Error(e, "Ошибка: {Message}\n  Product:[{ProductName}:{ProductId}]", e.Message, e.Product.Name, e.Product.Id);

                throw new PaymentActionCancelledException();
            }
        }

        /// <summary>
        /// Показать клавиатуру для ввода номера телефона
        /// </summary>
        /// <param name="context">Контекст оплаты</param>
        private void ShowPhoneKeyboard(IPaymentDataContext context)
        {
            try
            {
                Exception exception = new PaymentActionCancelledException();
                string phone = null;

                PluginContext.ViewSession.ShowView(() => PhoneKeyboardView.Generator("PAYME", "Введите номер телефона для отправки ссылки на оплату", enteredPhone =>
                {
                    exception = null;
                    phone = enteredPhone;
                    PluginContext.ViewSession.Close();
                }, () =>
                {
                    exception = new PaymentActionCancelledException();
                    PluginContext.ViewSession.Close();
                }));

                if (exception != null)
                {
                    throw exception;
                }

                context.SetCustomData(new PaymentCustomData<PayMePaymentCustomData>
                {
                    Data = new PayMePaymentCustomData
                    {
                        Phone = phone
                    }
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
            catch (Exception e)
            {
                Log.Error(e, e.Message);
                throw new PaymentActionCancelledException();
            }
        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Не реализуется
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
          IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
    }
}
