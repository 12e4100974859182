/*
 * Drives the Click MerchantClient, the PayMe ReceiptClient and the Ixtano clients against the
 * services started by Harness, and checks both their replies and what the server recorded. The
 * paid paths take a Click invoice through the payment link, fiscalisation and reversal, and take a
 * PayMe receipt through SMS, payment and cancellation. The error tests point copies of the configs
 * at a wrong key or an unused port and expect false or null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.Click.Clients;
using Clients.Click.Enums;
using Clients.Click.Models;
using Clients.Ixtano.Clients;
using Clients.PayMe.Clients;
using Clients.PayMe.Enums;
using Clients.PayMe.Extensions;
using Clients.PayMe.Models;
using LazyCache;
using Xunit;

namespace Tests.Clients
{
    /// <summary>
    ///     Клиенты Click, PayMe, Ixtano Epos против заглушки сервисов: оплаченный путь и ошибки, на которых стоят задачи.
    /// </summary>
    public sealed class ClientsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// Harness with fresh ports, data and recorded state, and Dispose releases it.
        /// </summary>
        private readonly Harness harness = new Harness();

        public void Dispose() => harness.Dispose();

        [Fact]
        public void ClickInvoicePaidByLinkFiscalisedAndReversed()
        {
            var client = new MerchantClient(harness.ClickConfig);
            var mti = Guid.NewGuid().ToString();

            Assert.True(client.CreateInvoice("998901234567", 15000.50m, mti));
            // Before the link is opened no payment exists, so the status is null rather than an
            // unpaid status.
            Assert.Null(client.GetPaymentStatus(mti));

            Harness.Pay(client.GetPayLink(15000.50m, mti));
            var status = client.GetPaymentStatus(mti);
            Assert.Equal(PaymentStatus.Confirmed, status.PaymentStatus);
            Assert.True(harness.Services.Invoices.Single().Paid);

            var item = new FiscalItem
            {
                Name = "Плов", SPIC = "10202001001000000", Units = 1546, PackageCode = "1510706", Price = 1500050,
                Amount = 1000, VATPercent = 12, VAT = 160719.64m, CommissionInfo = new CommissionInfo { TIN = "301234567" }
            };
            // Cash and Price are in tiyin: 15000.50 × 100 = 1500050, the same figure the server
            // records as ReceivedEcash.
            var answer = client.PaymentFiscalization(new FiscalRequest { Cash = 1500050, PaymentId = status.PaymentId, Items = new List<FiscalItem> { item } });
            Assert.Equal(0, answer.ErrorCode);
            var submitted = harness.Services.FiscalSubmissions.Single();
            Assert.Equal(1500050, submitted.ReceivedEcash);
            // The item was sent with VAT 160719.64 and reads back from the recorded JSON as
            // 160720.
            Assert.Equal(160720, (long)submitted.Items[0]["VAT"]);

            Assert.True(client.PaymentReversal(status.PaymentId));
            // A second reversal of the same payment returns false, and the server holds only one
            // reversal.
            Assert.False(client.PaymentReversal(status.PaymentId));
            Assert.Equal(long.Parse(status.PaymentId), harness.Services.Reversals.Single());
        }

        [Fact]
        public void ClickErrorsGiveFalseOrNull()
        {
            // ClickConfig builds a new object on each access, so changing SecretKey here leaves
            // noServer and harness.ClickConfig unchanged.
            var wrongKey = harness.ClickConfig;
            wrongKey.SecretKey = "other";
            var noServer = harness.ClickConfig;
            // FreePort hands back a port with nothing listening on it, so every call from this
            // client fails at connection.
            noServer.MerchantApiUrl = $"http://127.0.0.1:{Harness.FreePort()}/v2/merchant/";
            foreach (var client in new[] { new MerchantClient(wrongKey), new MerchantClient(noServer) })
            {
                Assert.False(client.CreateInvoice("998901234567", 100m, "1"));
                Assert.Null(client.GetPaymentStatus("1"));
                Assert.False(client.PaymentReversal("1001"));
                Assert.Null(client.PaymentFiscalization(new FiscalRequest { PaymentId = "1001", Items = new List<FiscalItem>() }));
            }

            // No invoice is recorded, so the wrong-key request was refused before the server
            // stored anything.
            Assert.Empty(harness.Services.Invoices);
        }

        [Fact]
        public void PayMeReceiptSentPaidByLinkAndCancelled()
        {
            var config = harness.PayMeConfig;
            var client = new ReceiptClient(config);
            var detail = new ReceiptDetail
            {
                ReceiptType = ReceiptType.Payment,
                Items = new List<ReceiptItem> { new ReceiptItem { Code = "10202001001000000", Count = 1, Title = "Плов", PackageCode = "1510706", Price = 1500050, VatPercent = 12 } }
            };

            // Any null along this chain makes receipt null, and the next assertion then fails on
            // receipt.State.
            var receipt = client.CreateReceipt("order-1", 15000.50m, detail)?.Data?.Result?.Receipt;
            Assert.Equal(ReceiptState.New, receipt.State);
            // The 15000.50 amount is stored as 1500050 tiyin.
            Assert.Equal(1500050, harness.Services.Receipts.Single().Amount);
            Assert.True(client.SendSmsInvoice(receipt.Id, "998901234567")?.Data?.Result?.Success);
            Assert.Equal("998901234567", harness.Services.SmsSent.Single().Phone);
            // Sending the SMS moves the receipt from New to Unpaid. Opening the pay link then
            // makes it Confirmed, and cancelling makes it Canceled.
            Assert.Equal(ReceiptState.Unpaid, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);

            Harness.Pay(config.GetPayLink(receipt.Id));
            Assert.Equal(ReceiptState.Confirmed, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);
            Assert.Equal(ReceiptState.Canceled, client.CancelReceipt(receipt.Id)?.Data?.Result?.Receipt?.State);
            Assert.Equal(ReceiptState.Canceled, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);
        }

        [Fact]
        public void PayMeErrorsGiveNull()
        {
            var wrongKey = harness.PayMeConfig;
            wrongKey.Key = "other";
            var noServer = harness.PayMeConfig;
            noServer.ApiUrl = $"http://127.0.0.1:{Harness.FreePort()}/api";
            foreach (var client in new[] { new ReceiptClient(wrongKey), new ReceiptClient(noServer) })
            {
                Assert.Null(client.CreateReceipt("order-1", 100m, new ReceiptDetail { Items = new List<ReceiptItem>() }));
                Assert.Null(client.SendSmsInvoice("x", "998901234567"));
                Assert.Null(client.CancelReceipt("x"));
            }

            // Even with the correct key, an unknown receipt id yields null.
            Assert.Null(new ReceiptClient(harness.PayMeConfig).CheckReceipt("unknown"));
            Assert.Empty(harness.Services.Receipts);
        }

        [Fact]
        public void IxtanoErrorsGiveNull()
        {
            var wrongToken = harness.IxtanoConfig;
            // Both tokens are replaced, so the organization client and the menu client are each
            // refused by the server.
            wrongToken.OrganizationToken = wrongToken.MenuToken = "other";
            Assert.Null(new OrganizationClient(wrongToken, new CachingService()).GetOrganization());
            Assert.Null(new MenuItemsClient(wrongToken, new CachingService()).GetProduct(Guid.Parse("00000000-0000-0000-0000-000000000101")));
        }
    }
}
