/*
 * Builds POS orders with modifiers, a removed item, weighted quantities, line discounts and
 * certificate payments. It turns them into Click fiscal requests and PayMe receipt details, and
 * checks codes, tiyin amounts, VAT and discount shares against the Ixtano menu in the Harness data
 * file. The last test edits that data so that one product lacks an IKPU and another is missing
 * from the menu, and expects FiscalizationException naming the product.
 */
using System;
using System.Linq;
using Clients.PayMe.Enums;
using Plugin.Ixtano.App;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.PayMe;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>
    /// J14: фискальные данные Click (ToFiscalRequest) и PayMe (ToDetail) из заказа POS и меню Ixtano Epos
    /// </summary>
    public sealed class FiscalDataTests : IDisposable
    {
        private readonly Harness harness = new Harness();

        public FiscalDataTests() => PluginContext.Controller = new NinjectController(new PluginContextModule());

        public void Dispose() => harness.Dispose();

        private Resto.Front.Api.Data.Orders.IOrder CreateOrder(string certificate)
        {
            var order = harness.Pos.CreateOrder("Плов*2+Сыр+Соус", "Пицца Маргарита/Пицца Пепперони", "Доставка", "Лепёшка");
            // The last item, Лепёшка, is removed, so it must not appear in the fiscal data.
            harness.Pos.RemoveItem(order, order.Items.Last());
            harness.Pos.AddPayment(order, "Сертификат=" + certificate);
            return order;
        }

        [Fact]
        public void ClickFiscalRequestTakesMenuCodesTiyinVatAndCertificateShare()
        {
            var request = CreateOrder("10000").ToFiscalRequest("777");

            Assert.Equal("777", request.PaymentId);
            // The order total is 226000: two Плов at 35000, Сыр at 5000 and Соус at 3000 for each
            // Плов, pizzas at 60000 and 70000, and delivery at 10000. The 10000 certificate is
            // subtracted and the result is ×100 into tiyin.
            Assert.Equal((226000 - 10000) * 100, request.Cash);
            Assert.Equal(new[] { "Плов", "Сыр", "Соус", "Пицца Маргарита", "Пицца Пепперони", "Доставка" }, request.Items.Select(i => i.Name));
            var plov = request.Items[0];
            Assert.Equal("10202001001000000", plov.SPIC);
            Assert.Equal(1546UL, plov.Units);
            Assert.Equal("1510706", plov.PackageCode);
            Assert.Equal("301234567", plov.CommissionInfo.TIN);
            // Click Price and Amount cover the whole line: 2 × 3500000 tiyin and 2 × 1000.
            Assert.Equal(7000000UL, plov.Price);
            Assert.Equal(2000UL, plov.Amount);
            Assert.Equal(12, plov.VATPercent);
            // Other holds the line's certificate share: 7000000 / 22600000 × 1000000 ≈ 309734.5,
            // rounded to 309735.
            Assert.Equal(309735, plov.Other);
            // VAT at 12% is taken out of the line price less that share: (7000000 − 309735) / 112
            // × 12.
            Assert.Equal((7000000m - 309735) / 112 * 12, plov.VAT);
            // The sixth item, Доставка, carries no VAT.
            Assert.Equal(0, request.Items[5].VATPercent);
            Assert.Equal(0m, request.Items[5].VAT);
        }

        [Fact]
        public void PayMeDetailMovesCertificateShareIntoDiscountWithRoundingCut()
        {
            var detail = CreateOrder("10000").ToDetail(ReceiptType.Payment);

            Assert.Equal(ReceiptType.Payment, detail.ReceiptType);
            // PayMe prices are per unit, so Плов is 3500000 with Count 2 rather than the line's
            // 7000000.
            Assert.Equal(new[] { 3500000, 500000, 300000, 6000000, 7000000, 1000000 }, detail.Items.Select(i => i.Price));
            Assert.Equal(2, detail.Items[0].Count);
            Assert.Equal("10207001001000000", detail.Items[3].Code);
            // The certificate share is carried only as Discount, never as Voucher.
            Assert.All(detail.Items, i => Assert.Null(i.Voucher));
            // Доли сертификата 309735, 44248, 26549, 265487, 309735, 44248 дают на 2 тийина больше: срезается последняя.
            Assert.Equal(new int?[] { 309735, 44248, 26549, 265487, 309735, 44246 }, detail.Items.Select(i => i.Discount));
        }

        [Fact]
        public void LineDiscountAndWeightedQuantityCoverTheWholeLine()
        {
            var order = harness.Pos.CreateOrder("Плов*2-7000", "Лепёшка*0.5");

            var click = order.ToFiscalRequest("1").Items;
            // Плов gives a 7000000 line price, and its 7000 discount becomes 700000 tiyin. Half a
            // Лепёшка gives a 200000 line price with Amount 500.
            Assert.Equal(new[] { 7000000UL, 200000UL }, click.Select(i => i.Price));
            Assert.Equal(new[] { 700000, 0 }, click.Select(i => i.Discount));
            Assert.Equal(new[] { 2000UL, 500UL }, click.Select(i => i.Amount));

            var payMe = order.ToDetail(ReceiptType.Payment).Items[0];
            // PayMe keeps the unit price of 3500000 but still takes the discount for the whole
            // line, 700000.
            Assert.Equal(3500000, payMe.Price);
            Assert.Equal(700000, payMe.Discount);
        }

        [Fact]
        public void ProductWithoutIkpuOrUnknownToMenuFailsFiscalisation()
        {
            // The first replacement clears the IKPU that Лепёшка has in the menu data; the second
            // changes the id of the product Соус maps to, so the menu lookup fails.
            harness.EditIxtanoData(data => data
                .Replace("\"ikpu\": \"10701001001000000\"", "\"ikpu\": \"\"")
                .Replace("\"00000000-0000-0000-0000-000000000103\"", "\"00000000-0000-0000-0000-000000000999\""));

            var noIkpu = Assert.Throws<FiscalizationException>(() => harness.Pos.CreateOrder("Плов", "Лепёшка").ToFiscalRequest(""));
            Assert.Equal("Лепёшка", noIkpu.Product.Name);
            Assert.Contains("ИКПУ", noIkpu.Message);

            var unknown = Assert.Throws<FiscalizationException>(() => harness.Pos.CreateOrder("Плов+Соус").ToDetail(ReceiptType.Payment));
            Assert.Equal("Соус", unknown.Product.Name);
            Assert.Contains("Не удалось найти данные по товару", unknown.Message);
        }
    }
}
