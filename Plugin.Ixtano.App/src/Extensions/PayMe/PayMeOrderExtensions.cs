/*
 * Builds a PayMe ReceiptDetail from an iiko order for a fiscal receipt. ToDetail walks the order's
 * non-deleted root items. RootItemToReceiptItem sends each one to a product, compound or service
 * converter, and these flatten products and modifiers into ReceiptItems through
 * ProductToReceiptItem. ProductToReceiptItem looks up fiscal codes, computes discount and price,
 * and adds a proportional voucher share when part of the order was paid by certificate.
 * DeductionCertificateFromOrder then reconciles the rounded shares with the certificate total and
 * folds them into discounts. Lookup failures surface as FiscalizationException.
 */
using Clients.Ixtano.Models;
using Clients.PayMe.Enums;
using Clients.PayMe.Models;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMeOrderExtensions
    {
        public static ReceiptDetail ToDetail(this IOrder order, ReceiptType receiptType)
        {
            // The certificate-paid sum is computed once and passed down together with the order's
            // full sum, so each line can take its proportional share.
            var certPaymentSum = order.GetCertificatePaymentSum();
            // Lines without a positive price are dropped. This also removes the nulls returned for
            // deleted modifiers, because null?.Price > 0 is false.
            var list = order.Items
                .Where(item => !item.Deleted)
                .SelectMany(item => RootItemToReceiptItem(item, certPaymentSum, order.FullSum))
                .Where(item => item?.Price > 0)
                .Where(item => item != null)
                .ToList();
            // Runs only after ToList has built every line, because it edits the ReceiptItem
            // objects in place.
            DeductionCertificateFromOrder(list, certPaymentSum.ToTiins());

            return new ReceiptDetail()
            {
                ReceiptType = receiptType,
                Items = list
            };
        }

        private static ReceiptItem ProductToReceiptItem(Guid productId, decimal price, decimal resultSum, decimal? taxPercent, decimal amount, decimal certPaymentSum, decimal orderSum)
        {
            try
            {
                var ixtanoProduct = PluginContext.MenuItemsClient.GetProduct(productId);
                var iikoProduct = PluginContext.Operations.GetProductById(productId);
                // Both catalogues are queried. The Ixtano product supplies the fiscal codes, and
                // the iiko product supplies a fallback name and the name shown in error messages.
                if (ixtanoProduct == null)
                    throw new FiscalizationException($"Не удалось найти данные по товару {iikoProduct.Name}.", iikoProduct);

                if (string.IsNullOrWhiteSpace(ixtanoProduct.Name))
                    ixtanoProduct.Name = iikoProduct.Name;

                if (string.IsNullOrWhiteSpace(ixtanoProduct.Ikpu))
                    throw new FiscalizationException($"Не удалось найти ИКПУ по товару {iikoProduct.Name}.", iikoProduct);

                if (string.IsNullOrWhiteSpace(ixtanoProduct.PackageCode))
                    throw new FiscalizationException($"Не удалось найти код упаковки по товару {iikoProduct.Name}.", iikoProduct);

                // A null tax percent gives a VatPercent of 0.
                int vatPercent = taxPercent.HasValue ? taxPercent.GetValueOrDefault().TryToUInt32Parse() : default;
                // The discount is the gap between the list total and the result sum, times 100.
                // For example, price 10000, amount 2 and result sum 18000 give (20000 - 18000) *
                // 100 = 200000 before conversion.
                int discount = ((price * amount - resultSum) * 100).TryToUInt32Parse();

                var receiptItem = new ReceiptItem()
                {
                    Discount = discount,
                    Code = ixtanoProduct.Ikpu,
                    Count = amount.TryToUInt32Parse(),
                    Title = ixtanoProduct.Name,
                    PackageCode = ixtanoProduct.PackageCode,
                    Price = price.ToTiins().TryToUInt32Parse(),
                    VatPercent = vatPercent
                };
                if (certPaymentSum > decimal.Zero)
                {
                    var itemSum = price * amount;
                    receiptItem.Voucher = (certPaymentSum * (itemSum / orderSum)).ToTiins();
                }
                return receiptItem;
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                throw new FiscalizationException(ex.Message, null);
            }
        }

        private static void DeductionCertificateFromOrder(List<ReceiptItem> items, int amountCert)
        {
            // Each voucher was converted separately, so their sum can drift from the certificate
            // total.
            int totalVoucher = items.Where(item => item.Voucher.HasValue).Sum(item => item.Voucher).GetValueOrDefault();

            // The whole drift is taken from the last line with a positive voucher. For example, a
            // certificate of 100 against vouchers of 33, 33 and 35 gives a cut of 1, which leaves
            // the last voucher at 34.
            if (amountCert != totalVoucher)
            {
                var itemToCut = items.FindLast(item => item.Voucher > 0);
                var voucher = itemToCut.Voucher;
                var amountToCut = items.Sum(item => item.Voucher) - amountCert;
                var amountReplaceToCut = amountToCut.TryToUInt32Parse();
                itemToCut.Voucher = voucher - amountReplaceToCut;
            }

            // Positive vouchers are then added to Discount, and every voucher is cleared, so the
            // receipt carries only discounts.
            foreach (var item in items.Where(item => item.Voucher.HasValue))
            {
                var voucher = item.Voucher;

                if (voucher > 0)
                    item.Discount += item.Voucher;

                item.Voucher = null;
            }
        }

        private static ReceiptItem ModifierItemToReceiptItem(IOrderModifierItem item, decimal certPaymentSum, decimal orderSum)
        {
            // A deleted modifier becomes a null entry, which the price filter in ToDetail removes
            // later.
            if (item.Deleted)
                return null;

            return ProductToReceiptItem(item.Product.Id, item.Product.Price, item.ResultSum, item.Product.TaxPercent, item.Amount, certPaymentSum, orderSum);
        }

        private static IEnumerable<ReceiptItem> ProductItemToReceiptItem(IOrderProductItem productItem, decimal certPaymentSum, decimal orderSum)
        {
            // Modifiers are mapped lazily, so ProductToReceiptItem runs for them only when ToList
            // in ToDetail enumerates the sequence.
            var modifiers = productItem.AssignedModifiers.Select(item => ModifierItemToReceiptItem(item, certPaymentSum, orderSum));
            // The product line is built eagerly. Union then appends its modifiers and drops
            // duplicates under the default equality of ReceiptItem.
            return new List<ReceiptItem>() { ProductToReceiptItem(productItem.Product.Id, productItem.Product.Price, productItem.ResultSum, productItem.Product.TaxPercent, productItem.Amount, certPaymentSum, orderSum) }
                .Union(modifiers);
        }

        private static IEnumerable<ReceiptItem> CompoundItemToReceiptItem(IOrderCompoundItem compoundItem, decimal certPaymentSum, decimal orderSum)
        {
            IEnumerable<ReceiptItem> items = new List<ReceiptItem>();
            if (compoundItem.PrimaryComponent != null)
                items = items
                    .Append(ProductToReceiptItem(compoundItem.PrimaryComponent.Product.Id, compoundItem.PrimaryComponent.Product.Price, compoundItem.PrimaryComponent.ResultSum, compoundItem.PrimaryComponent.Product.TaxPercent, compoundItem.Amount, certPaymentSum, orderSum))
                    .Union(compoundItem.PrimaryComponent.Modifiers.Select(item => ModifierItemToReceiptItem(item, certPaymentSum, orderSum)));
            if (compoundItem.SecondaryComponent != null)
                items = items
                    .Append(ProductToReceiptItem(compoundItem.SecondaryComponent.Product.Id, compoundItem.SecondaryComponent.Price, compoundItem.SecondaryComponent.ResultSum, compoundItem.SecondaryComponent.Product.TaxPercent, compoundItem.Amount, certPaymentSum, orderSum))
                    .Union(compoundItem.SecondaryComponent.Modifiers.Select(item => ModifierItemToReceiptItem(item, certPaymentSum, orderSum)));

            // Common modifiers are added after both components.
            if (compoundItem.CommonModifiers != null)
                items = items
                    .Union(compoundItem.CommonModifiers.Select(item => ModifierItemToReceiptItem(item, certPaymentSum, orderSum)));
            return items;
        }

        private static IEnumerable<ReceiptItem> ServiceItemToReceiptItem(IOrderServiceItem serviceItem, decimal certPaymentSum, decimal orderSum)
        {
            // A service is always counted as a quantity of one.
            return new List<ReceiptItem>() { ProductToReceiptItem(serviceItem.Service.Id, serviceItem.Service.Price, serviceItem.ResultSum, serviceItem.Service.TaxPercent, decimal.One, certPaymentSum, orderSum) };
        }

        private static IEnumerable<ReceiptItem> RootItemToReceiptItem(IOrderRootItem orderItem, decimal certPaymentSum, decimal orderSum)
        {
            try
            {
                // Root item types other than product, compound and service are logged as a warning
                // and contribute no receipt lines.
                if (orderItem is IOrderProductItem productItem)
                    return ProductItemToReceiptItem(productItem, certPaymentSum, orderSum);
                else if (orderItem is IOrderCompoundItem compoundItem)
                    return CompoundItemToReceiptItem(compoundItem, certPaymentSum, orderSum);
                else if (orderItem is IOrderServiceItem serviceItem)
                    return ServiceItemToReceiptItem(serviceItem, certPaymentSum, orderSum);
                else
                    Log.Warning("Был обнаружен необработанный наследник IOrderRootItem: {Type}", orderItem.GetType());

                return Enumerable.Empty<ReceiptItem>();
            }
            catch (FiscalizationException)
            {
                // A FiscalizationException passes through unchanged, so its product-specific
                // message reaches the caller. Other errors are logged and wrapped without a
                // product.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                throw new FiscalizationException(ex.Message, null);
            }
        }
    }
}
