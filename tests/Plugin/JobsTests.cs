/*
 * Loads the plugin the way the POS does, from Manifest.xml in the build output, and drives it
 * through the POS object and the Harness services. It covers start and stop, the data sync button,
 * hall and call-centre Click and PayMe payments, delivery rescheduling, the payment-screen check
 * and the cooking worker. Results the plugin reaches later are awaited by polling. The recorded
 * invoices, receipts, SMS, fiscal submissions and reversals show what the plugin sent, and
 * disposing Services mid-test makes the server stop answering.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Clients.PayMe.Extensions;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.Click;
using Plugin.Ixtano.App.Processors.PayMe;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Xunit;
using PluginContext = Plugin.Ixtano.App.PluginContext;

namespace Tests.Plugin
{
    /// <summary>
    /// Задачи плагина, запущенного так, как его запускает POS, на стенде POS и заглушке сервисов
    /// </summary>
    public sealed class JobsTests : IDisposable
    {
        /// <summary>
        /// Computed once, when the class is first used, so each delivery in a test can be compared
        /// exactly with Later or with Later plus one minute.
        /// </summary>
        private static readonly DateTime Later = DateTime.Now.AddHours(2);
        private readonly Harness harness = new Harness();
        /// <summary>
        /// Null until Start runs; it is reset to null after an explicit dispose, so Dispose does
        /// not dispose the plugin twice.
        /// </summary>
        private IFrontPlugin plugin;

        private Resto.Front.Api.StandIn.FrontPos Pos => harness.Pos;

        /// <summary>Создаёт класс плагина, как POS: по Manifest.xml рядом со сборкой.</summary>
        private void Start()
        {
            var manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Manifest.xml"));
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, (string)manifest.Element("FileName")));
            // The true argument makes GetType throw when the manifest names a type the assembly
            // lacks, instead of returning null.
            plugin = (IFrontPlugin)Activator.CreateInstance(assembly.GetType((string)manifest.Element("TypeName"), true));
        }

        public void Dispose()
        {
            plugin?.Dispose();
            harness.Dispose();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms and fails the test once 15 seconds have passed without the
            // condition holding.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "Не дождались");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Payment data is read from the order's external data, keyed by the id string of the
        /// payment type with the given name; null means nothing is stored there.
        /// </summary>
        private T Stored<T>(IOrder order, string paymentType) where T : class =>
            order.GetExternalData<T>(Pos.GetPaymentTypes().First(t => t.Name == paymentType).Id.ToString());

        /// <summary>
        /// Holds the custom data string in memory for processor calls made directly by the test.
        /// </summary>
        private sealed class DataContext : IPaymentDataContext
        {
            private string data;
            public string GetCustomData() => data;
            public void SetCustomData(string serializedData) => data = serializedData;
        }

        [Fact]
        public void J1StartRegistersAndStopReleasesEverything()
        {
            Start();
            // After start there are four buttons, and exactly two registrations are logged as
            // refused with LicenseRestrictionException.
            Assert.Equal(4, Pos.Buttons.Count);
            Assert.Equal(2, Pos.LogLines.Count(l => l.Contains("was not registered") && l.Contains(nameof(LicenseRestrictionException))));
            Pos.AddPayment(Pos.CreateOrder("Плов"), "Click КЦ");
            // Adding a call-centre payment to a hall order produces both a message to the cashier
            // and a log line about hall order 1.
            Assert.Contains(Pos.Messages, m => m.Contains("Click КЦ не предназначен для использования в зале"));
            Assert.Contains(Pos.LogLines, l => l.Contains("Заказ зала 1"));

            // After disposal the buttons are gone, and the same misuse adds neither messages nor
            // log lines.
            plugin.Dispose();
            plugin = null;
            var messages = Pos.Messages.Count;
            var log = Pos.LogLines.Count;
            Pos.AddPayment(Pos.CreateOrder("Плов"), "PayMe КЦ");
            Assert.Empty(Pos.Buttons);
            Assert.Equal(messages, Pos.Messages.Count);
            Assert.Equal(log, Pos.LogLines.Count);
        }

        [Fact]
        public void J6SyncButtonMakesNextFiscalCheckReadChangedIxtanoData()
        {
            Start();
            var order = Pos.CreateOrder("Лепёшка");
            order.ToFiscalRequest("");
            harness.EditIxtanoData(data => data.Replace("\"ikpu\": \"10701001001000000\"", "\"ikpu\": \"\""));
            // The second call still succeeds after the IKPU is cleared; only after the sync button
            // does the next check read the edited data and throw.
            order.ToFiscalRequest("");

            Pos.PressButton("Синхронизация данных Ixtano Epos");
            Assert.Throws<FiscalizationException>(() => order.ToFiscalRequest(""));
        }

        [Fact]
        public void J7ClickHallPaymentBehindLicenceCheck()
        {
            Start();
            var processor = new ClickPaymentProcessor();
            var delivery = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "Click");
            // On a delivery order the hall Click processor refuses both collecting data and adding
            // the payment, and no payment is left on the order.
            Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(delivery.Id, delivery.Payments[0].Type.Id, null, Pos, Pos, new DataContext()));
            Assert.Throws<PaymentActionFailedException>(() => processor.OnPaymentAdded(delivery, delivery.Payments[0], null, Pos, Pos, Pos, new DataContext()));
            Assert.Empty(Pos.GetOrderById(delivery.Id).Payments);

            var order = Pos.CreateOrder("Плов");
            var payment = Pos.AddPayment(order, "Click");
            var context = new DataContext();
            context.SetCustomData(new PaymentCustomData<ClickPaymentCustomData> { Data = new ClickPaymentCustomData { Phone = "998901234567" } });
            // Pay fails in the test, but only after it has sent the invoice, whose 35000 is the
            // price of one Плов.
            Assert.ThrowsAny<Exception>(() => processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), Pos, null, Pos, Pos, Pos, context)); // окно ожидания оплаты не открывается под Mono
            Assert.Equal(35000m, harness.Services.Invoices.Single().Amount);

            Harness.Pay(PluginContext.MerchantClient.GetPayLink(payment.Sum, payment.Id.ToString()));
            Assert.True(payment.CheckClickPay(new ClickPaymentCustomData { Phone = "998901234567" }, order, Pos));
            // Fiscalisation and storing the payment data come after the payment check, so the test
            // waits for both.
            WaitFor(() => harness.Services.FiscalSubmissions.Count == 1 && Stored<ClickPaymentCustomData>(order, "Click") != null);
            processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), Pos, null, Pos, Pos, context);
            // The return reverses exactly the payment id recorded by the server.
            Assert.Equal(harness.Services.Payments.Single().PaymentId, harness.Services.Reversals.Single());
        }

        [Fact]
        public void J8PayMeHallPaymentBehindLicenceCheck()
        {
            Start();
            var processor = new PayMePaymentProcessor();
            var delivery = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "PayMe");
            Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(delivery.Id, delivery.Payments[0].Type.Id, null, Pos, Pos, new DataContext()));
            Assert.Throws<PaymentActionFailedException>(() => processor.OnPaymentAdded(delivery, delivery.Payments[0], null, Pos, Pos, Pos, new DataContext()));
            Assert.Empty(Pos.GetOrderById(delivery.Id).Payments);

            var order = Pos.CreateOrder("Плов");
            var payment = Pos.AddPayment(order, "PayMe");
            Assert.ThrowsAny<Exception>(() => processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), Pos, null, Pos, Pos, Pos, new DataContext())); // окно ожидания оплаты не открывается под Mono
            var receipt = harness.Services.Receipts.Single();
            // The printout's qrcode element carries the same PayMe pay link the guest opens next.
            Assert.Contains(Pos.Prints, p => p.Element("qrcode")?.Value == PluginContext.PayMeConfig.GetPayLink(receipt.Id));

            Harness.Pay(PluginContext.PayMeConfig.GetPayLink(receipt.Id));
            Assert.True(payment.CheckPayMePay(order, receipt.Id));
            WaitFor(() => Stored<PayMePaymentCustomData>(order, "PayMe") != null);
            processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), Pos, null, Pos, Pos, new DataContext());
            // State 50 is the cancelled receipt state.
            Assert.Equal(50, harness.Services.Receipts.Single().State);

            // Возврат без данных платежа или без ответа PayMe на отмену не проходит.
            Assert.Throws<PaymentActionCancelledException>(() => processor.ReturnPayment(payment.Sum, Pos.CreateOrder("Плов").Id, payment.Type.Id, Guid.NewGuid(), Pos, null, Pos, Pos, new DataContext()));
            // With a fresh order there is no stored payment data, so the return is cancelled and
            // the cashier gets a popup.
            Assert.Contains("не удалось получить контекст платежа", Pos.Popups.Last());
            harness.Services.Dispose();
            // With the server gone the cancel request gets no answer, and the return fails instead
            // of being cancelled.
            Assert.Throws<PaymentActionFailedException>(() => processor.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), Pos, null, Pos, Pos, new DataContext()));
        }

        [Fact]
        public void J9ClickCallCenterPaymentPaidByGuestThenReversedWhenRemoved()
        {
            Start();
            var order = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов*2+Сыр" }, "Click КЦ");
            var payment = order.Payments[0];
            WaitFor(() => harness.Services.Invoices.Any());
            // 80000 is two Плов at 35000 plus Сыр at 5000 for each of them.
            Assert.Equal(80000m, harness.Services.Invoices.Single().Amount);

            Harness.Pay(PluginContext.MerchantClient.GetPayLink(payment.Sum, payment.Id.ToString()));
            // The wait covers both the fiscal submission and the delivery time coming back to
            // Later from the pushed-back time J11 shows.
            WaitFor(() => harness.Services.FiscalSubmissions.Any() && ((IDeliveryOrder)Pos.GetOrderById(order.Id)).ExpectedDeliverTime == Later);
            var paymentId = Stored<ClickPaymentCustomData>(order, "Click КЦ").PaymentId;
            Assert.Equal(paymentId, harness.Services.FiscalSubmissions.Single().PaymentId.ToString());

            // Removing the payment reverses it at Click and clears the stored payment data.
            Pos.RemovePayment(order, payment);
            Assert.Equal(long.Parse(paymentId), harness.Services.Reversals.Single());
            Assert.Null(Stored<ClickPaymentCustomData>(order, "Click КЦ"));

            var noPhone = Pos.CreateDeliveryOrder(null, Later, new[] { "Плов" }, "Click КЦ");
            // A delivery without a phone gets no invoice; the reason shows up in the order's
            // problem comment.
            WaitFor(() => ((IDeliveryOrder)Pos.GetOrderById(noPhone.Id)).ProblemComment.Contains("Отсутствует номер телефона"));

            // Оплата удалена, а Click не ответил на отмену: кассир видит ошибку.
            var second = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "Click КЦ");
            WaitFor(() => harness.Services.Invoices.Count == 2);
            Harness.Pay(PluginContext.MerchantClient.GetPayLink(second.Payments[0].Sum, second.Payments[0].Id.ToString()));
            WaitFor(() => Stored<ClickPaymentCustomData>(second, "Click КЦ") != null && ((IDeliveryOrder)Pos.GetOrderById(second.Id)).ExpectedDeliverTime == Later);
            harness.Services.Dispose();
            // The server is disposed before removal, so the reversal gets no answer and the
            // cashier sees the error message.
            Pos.RemovePayment(second, second.Payments[0]);
            Assert.Contains(Pos.Messages, m => m.Contains("Не удалось выполнить возврат средств по платежу Click"));
        }

        [Fact]
        public void J10PayMeCallCenterPaymentPaidByGuestThenCancelledWhenRemoved()
        {
            Start();
            var order = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "PayMe КЦ");
            WaitFor(() => harness.Services.SmsSent.Any());
            var receipt = harness.Services.Receipts.Single();
            // 3500000 tiyin is the 35000 price of one Плов.
            Assert.Equal(3500000, receipt.Amount);
            Assert.Equal("998901234567", harness.Services.SmsSent.Single().Phone);

            Harness.Pay(PluginContext.PayMeConfig.GetPayLink(receipt.Id));
            WaitFor(() => Stored<PayMePaymentCustomData>(order, "PayMe КЦ") != null && ((IDeliveryOrder)Pos.GetOrderById(order.Id)).ExpectedDeliverTime == Later);
            Assert.Equal(receipt.Id, Stored<PayMePaymentCustomData>(order, "PayMe КЦ").ReceiptId);

            Pos.RemovePayment(order, order.Payments[0]);
            // Removing the paid payment cancels the receipt, leaving it in state 50.
            Assert.Equal(50, harness.Services.Receipts.Single().State);

            var noPhone = Pos.CreateDeliveryOrder(null, Later, new[] { "Плов" }, "PayMe КЦ");
            WaitFor(() => ((IDeliveryOrder)Pos.GetOrderById(noPhone.Id)).ProblemComment.Contains("Отсутствует номер телефона"));

            // Оплата удалена, а PayMe не ответил на отмену: кассир видит ошибку.
            var second = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "PayMe КЦ");
            WaitFor(() => harness.Services.SmsSent.Count == 2);
            Harness.Pay(PluginContext.PayMeConfig.GetPayLink(harness.Services.Receipts.Last().Id));
            WaitFor(() => Stored<PayMePaymentCustomData>(second, "PayMe КЦ") != null && ((IDeliveryOrder)Pos.GetOrderById(second.Id)).ExpectedDeliverTime == Later);
            harness.Services.Dispose();
            Pos.RemovePayment(second, second.Payments[0]);
            Assert.Contains(Pos.Messages, m => m.Contains("Не удалось выполнить возврат средств по чеку PayMe"));
        }

        [Fact]
        public void J11NewCallCenterDeliveryIsPushedBackAndMisuseIsReported()
        {
            Start();
            var order = Pos.CreateDeliveryOrder(null, Later, new[] { "Плов" }, "Click КЦ"); // без телефона: ожидание оплаты не переживёт тест
            // A new call-centre delivery is pushed back by the Harness default
            // DeliveryWaitingForPaymentInMinutes of 1.
            Assert.Equal(Later.AddMinutes(1), ((IDeliveryOrder)Pos.GetOrderById(order.Id)).ExpectedDeliverTime);

            Pos.AddPayment(Pos.CreateOrder("Плов"), "PayMe КЦ");
            Assert.Contains(Pos.Messages, m => m.Contains("PayMe КЦ не предназначен для использования в зале"));

            var twice = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "Click КЦ=10000", "Click КЦ");
            // Two payments of the same call-centre type are reported in the problem comment,
            // naming the type twice.
            Assert.Contains("В заказе не могут быть два одинаковых типа оплаты: Click КЦ, Click КЦ", ((IDeliveryOrder)Pos.GetOrderById(twice.Id)).ProblemComment);
        }

        [Fact]
        public void J12PaymentScreenWaitsForCallCenterPayment()
        {
            Start();
            var order = Pos.CreateDeliveryOrder("998901234567", Later, new[] { "Плов" }, "PayMe КЦ");
            WaitFor(() => harness.Services.SmsSent.Any());
            // While the PayMe КЦ payment is unpaid, the payment screen is refused with one popup;
            // after payment it opens.
            Assert.False(Pos.GoToPaymentScreen(order));
            Assert.Contains("В заказе присутствуют не оплаченный платеж PayMe КЦ.", Pos.Popups.Single());

            Harness.Pay(PluginContext.PayMeConfig.GetPayLink(harness.Services.Receipts.Single().Id));
            WaitFor(() => Stored<PayMePaymentCustomData>(order, "PayMe КЦ") != null && ((IDeliveryOrder)Pos.GetOrderById(order.Id)).ExpectedDeliverTime == Later);
            Assert.True(Pos.GoToPaymentScreen(order));
        }

        [Fact]
        public void J13WorkerSendsPaidDeliveryDueSoonToCooking()
        {
            var paid = Pos.CreateDeliveryOrder("998901234567", DateTime.Now.AddMinutes(30), new[] { "Плов", "Лепёшка" }, "Наличные");
            var unpaid = Pos.CreateDeliveryOrder("998901234567", DateTime.Now.AddMinutes(30), new[] { "Плов" }, "Click КЦ");
            // Both orders exist before Start, so the worker has to find them on its own; each is
            // due in 30 minutes.
            Start();

            WaitFor(() => paid.Items.All(i => i.Status == OrderItemStatus.CookingStarted));
            // The only kitchen order is the paid one, and all its items are in Processing1.
            Assert.All(Pos.GetKitchenOrders().Single().Items, i => Assert.Equal(Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus.Processing1, i.ProcessingStatus));
            // The delivery with an unpaid Click КЦ payment is not sent to cooking.
            Assert.Equal(OrderItemStatus.Added, unpaid.Items.Single().Status);

            // Следующий заказ с той же ревизией, что у отправленного, тоже уходит в готовку.
            var next = Pos.CreateDeliveryOrder("998901234567", DateTime.Now.AddMinutes(30), new[] { "Плов" });
            Pos.AddPayment(next, "Наличные");
            Assert.Equal(next.Revision, paid.Revision);
            WaitFor(() => next.Items.All(i => i.Status == OrderItemStatus.CookingStarted));
        }
    }
}
