using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Clients.Click.Clients;
using Clients.Click.Enums;
using Clients.Click.Models;
using Clients.Ixtano.Clients;
using Clients.Ixtano.Models;
using Clients.PayMe.Clients;
using Clients.PayMe.Enums;
using Clients.PayMe.Extensions;
using Clients.PayMe.Models;
using LazyCache;
using Stubs.Services;
using Xunit;

namespace Tests.Clients
{
    /// <summary>
    ///     Клиенты Click, PayMe, Ixtano Epos против заглушки сервисов: оплаченный путь и ошибки, на которых стоят задачи.
    /// </summary>
    public sealed class ClientsTests : IDisposable
    {
        private readonly string dataFile = Path.GetTempFileName();
        private readonly ServiceSettings settings;
        private readonly ServiceStandIn standIn;

        public ClientsTests()
        {
            settings = new ServiceSettings
            {
                ClickPort = FreePort(), PayMePort = FreePort(), IxtanoPort = FreePort(),
                ClickServiceId = 11, ClickMerchantUserId = 22, ClickSecretKey = "secret",
                PayMeId = "kassa", PayMeKey = "key", IxtanoToken = "token", DataFile = dataFile
            };
            WriteData("301234567", "Плов");
            standIn = new ServiceStandIn(settings);
            standIn.Start();
        }

        public void Dispose()
        {
            standIn.Dispose();
            File.Delete(dataFile);
        }

        [Fact]
        public void ClickInvoicePaidByLinkFiscalisedAndReversed()
        {
            var client = new MerchantClient(ClickConfig());
            var mti = Guid.NewGuid().ToString();

            Assert.True(client.CreateInvoice("998901234567", 15000.50m, mti));
            Assert.Null(client.GetPaymentStatus(mti));

            Pay(client.GetPayLink(15000.50m, mti));
            var status = client.GetPaymentStatus(mti);
            Assert.Equal(PaymentStatus.Confirmed, status.PaymentStatus);
            Assert.True(standIn.Invoices.Single().Paid);

            var item = new FiscalItem
            {
                Name = "Плов", SPIC = "10202001001000000", Units = 1546, PackageCode = "1510706", Price = 1500050,
                Amount = 1000, VATPercent = 12, VAT = 160719.64m, CommissionInfo = new CommissionInfo { TIN = "301234567" }
            };
            var answer = client.PaymentFiscalization(new FiscalRequest { Cash = 1500050, PaymentId = status.PaymentId, Items = new List<FiscalItem> { item } });
            Assert.Equal(0, answer.ErrorCode);
            var submitted = standIn.FiscalSubmissions.Single();
            Assert.Equal(1500050, submitted.ReceivedEcash);
            Assert.Equal(160720, (long)submitted.Items[0]["VAT"]);

            Assert.True(client.PaymentReversal(status.PaymentId));
            Assert.False(client.PaymentReversal(status.PaymentId));
            Assert.Equal(long.Parse(status.PaymentId), standIn.Reversals.Single());
        }

        [Fact]
        public void ClickErrorsGiveFalseOrNull()
        {
            var wrongKey = ClickConfig();
            wrongKey.SecretKey = "other";
            var noServer = ClickConfig();
            noServer.MerchantApiUrl = $"http://127.0.0.1:{FreePort()}/v2/merchant/";
            foreach (var client in new[] { new MerchantClient(wrongKey), new MerchantClient(noServer) })
            {
                Assert.False(client.CreateInvoice("998901234567", 100m, "1"));
                Assert.Null(client.GetPaymentStatus("1"));
                Assert.False(client.PaymentReversal("1001"));
                Assert.Null(client.PaymentFiscalization(new FiscalRequest { PaymentId = "1001", Items = new List<FiscalItem>() }));
            }

            Assert.Empty(standIn.Invoices);
        }

        [Fact]
        public void PayMeReceiptSentPaidByLinkAndCancelled()
        {
            var config = PayMeConfig();
            var client = new ReceiptClient(config);
            var detail = new ReceiptDetail
            {
                ReceiptType = ReceiptType.Payment,
                Items = new List<ReceiptItem> { new ReceiptItem { Code = "10202001001000000", Count = 1, Title = "Плов", PackageCode = "1510706", Price = 1500050, VatPercent = 12 } }
            };

            var receipt = client.CreateReceipt("order-1", 15000.50m, detail)?.Data?.Result?.Receipt;
            Assert.Equal(ReceiptState.New, receipt.State);
            Assert.Equal(1500050, standIn.Receipts.Single().Amount);
            Assert.True(client.SendSmsInvoice(receipt.Id, "998901234567")?.Data?.Result?.Success);
            Assert.Equal("998901234567", standIn.SmsSent.Single().Phone);
            Assert.Equal(ReceiptState.Unpaid, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);

            Pay(config.GetPayLink(receipt.Id));
            Assert.Equal(ReceiptState.Confirmed, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);
            Assert.Equal(ReceiptState.Canceled, client.CancelReceipt(receipt.Id)?.Data?.Result?.Receipt?.State);
            Assert.Equal(ReceiptState.Canceled, client.CheckReceipt(receipt.Id)?.Data?.Result?.State);
        }

        [Fact]
        public void PayMeErrorsGiveNull()
        {
            var wrongKey = PayMeConfig();
            wrongKey.Key = "other";
            var noServer = PayMeConfig();
            noServer.ApiUrl = $"http://127.0.0.1:{FreePort()}/api";
            foreach (var client in new[] { new ReceiptClient(wrongKey), new ReceiptClient(noServer) })
            {
                Assert.Null(client.CreateReceipt("order-1", 100m, new ReceiptDetail { Items = new List<ReceiptItem>() }));
                Assert.Null(client.SendSmsInvoice("x", "998901234567"));
                Assert.Null(client.CancelReceipt("x"));
            }

            Assert.Null(new ReceiptClient(PayMeConfig()).CheckReceipt("unknown"));
            Assert.Empty(standIn.Receipts);
        }

        [Fact]
        public void IxtanoDataCachedUntilSyncButtonKeysRemoved()
        {
            var cache = new CachingService();
            var config = IxtanoConfig("token");
            var productId = Guid.Parse("00000000-0000-0000-0000-000000000001");

            Assert.Equal("301234567", new OrganizationClient(config, cache).GetOrganization().Inn);
            Assert.Equal("Плов", new MenuItemsClient(config, cache).GetProduct(productId).Name);
            Assert.Null(new MenuItemsClient(config, cache).GetProduct(Guid.NewGuid()));

            WriteData("309876543", "Лагман");
            Assert.Equal("301234567", new OrganizationClient(config, cache).GetOrganization().Inn);

            // Так ключи удаляет кнопка «Синхронизация данных Ixtano Epos».
            cache.Remove($"{config.OrganizationUrl}-{config.TerminalId}-{config.OrganizationToken}");
            cache.Remove($"{config.MenuUrl}-{config.MenuToken}");
            Assert.Equal("309876543", new OrganizationClient(config, cache).GetOrganization().Inn);
            var product = new MenuItemsClient(config, cache).GetProduct(productId);
            Assert.Equal(("Лагман", "10202001001000000", "1546", "1510706"), (product.Name, product.Ikpu, product.Units, product.PackageCode));

            var wrongToken = IxtanoConfig("other");
            Assert.Null(new OrganizationClient(wrongToken, new CachingService()).GetOrganization());
            Assert.Null(new MenuItemsClient(wrongToken, new CachingService()).GetProduct(productId));
        }

        private ClickConfig ClickConfig() => new ClickConfig
        {
            MerchantApiUrl = $"http://127.0.0.1:{settings.ClickPort}/v2/merchant/",
            PayUrl = $"http://127.0.0.1:{settings.ClickPort}/services/pay",
            ServiceId = 11, MerchantId = 33, MerchantUserId = 22, SecretKey = "secret"
        };

        private PayMeConfig PayMeConfig() => new PayMeConfig
        {
            ApiUrl = $"http://127.0.0.1:{settings.PayMePort}/api",
            CheckoutUrl = $"http://127.0.0.1:{settings.PayMePort}",
            Id = "kassa", Key = "key"
        };

        private IxtanoConfig IxtanoConfig(string token) => new IxtanoConfig
        {
            OrganizationUrl = $"http://127.0.0.1:{settings.IxtanoPort}", OrganizationToken = token, TerminalId = "terminal-1",
            MenuUrl = $"http://127.0.0.1:{settings.IxtanoPort}/", MenuToken = token
        };

        private void WriteData(string inn, string name)
        {
            File.WriteAllText(dataFile, $@"{{""organizations"": {{""terminal-1"": {{""inn"": ""{inn}""}}}},
 ""products"": {{""00000000-0000-0000-0000-000000000001"": {{""name"": ""{name}"", ""ikpu"": ""10202001001000000"", ""units"": 1546, ""package_code"": ""1510706""}}}}}}");
        }

        private static void Pay(string link)
        {
            using (var web = new WebClient())
            {
                web.DownloadString(link);
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
