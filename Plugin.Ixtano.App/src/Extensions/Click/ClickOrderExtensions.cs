/*
 * Turns an iiko order into a Click FiscalRequest. ToFiscalRequest checks the organization and
 * computes the cash part as the order's result sum minus certificate payments. It sends each
 * non-deleted root item through RootItemToFiscalItems, which dispatches on product, compound or
 * service items. Every route ends in ProductToFiscalItem, which joins the Ixtano menu data for a
 * product with the order line's prices, tax and any certificate share. Failures surface as
 * FiscalizationException; other exceptions are logged and wrapped with their message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Resto.Front.Api.Data.Orders;

using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Exceptions;

using Clients.Click.Models;
using Clients.Ixtano.Models;

using Serilog;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickOrderExtensions
    {
        /// <summary>
        /// Throws FiscalizationException when the organization or its INN is missing, before any
        /// item is converted.
        /// </summary>
        public static FiscalRequest ToFiscalRequest(this IOrder order, string paymentId)
        {
            var organization = PluginContext.OrganizationClient.GetOrganization();
            if (organization is null)
            {
                throw new FiscalizationException("Не удалось найти данные по организации. Проверьте конфигурацию системы Epos.", null);
            }
            else if (string.IsNullOrWhiteSpace(organization.Inn))
            {
                throw new FiscalizationException("Не удалось найти ИНН по организации.", null);
            }
            var certPaymentSum = order.GetCertificatePaymentSum();
            // Certificate payments are taken out of the cash part: ResultSum 200 with certificate
            // payments 50 leaves 150 before the ToTiins conversion.
            var cash = (order.ResultSum - certPaymentSum).ToTiins();

            // Deleted modifiers come back as null and are dropped below, and items whose Price is
            // zero are dropped too. Modifier conversion is deferred and runs during ToList.
            var items = order.Items
                .Where(item => !item.Deleted)
                .SelectMany(item => RootItemToFiscalItems(item, organization, certPaymentSum, order.FullSum))
                .Where(item => item != null)
                .Where(item => item.Price != ulong.MinValue)
                .ToList();

            return new FiscalRequest()
            {
                Cash = cash,
                PaymentId = paymentId,
                Items = items
            };
        }

        /// <summary>
        /// Builds one receipt line. Price and amount give the full line sum, resultSum is the sum
        /// actually charged, and certPaymentSum with orderSum give this line's share of certificate
        /// payments.
        /// </summary>
        private static FiscalItem ProductToFiscalItem(Guid productId, decimal price, decimal resultSum, decimal? taxPercent, decimal amount, decimal certPaymentSum, decimal orderSum, OrganizationDto organization)
        {
            try
            {
                // Both lookups run before the checks, so the iiko product name is available for
                // the error messages.
                var ixtanoProduct = PluginContext.MenuItemsClient.GetProduct(productId);
                var iikoProduct = PluginContext.Operations.GetProductById(productId);
                if (ixtanoProduct is null)
                {
                    throw new FiscalizationException($"Не удалось найти данные по товару {iikoProduct.Name}.", iikoProduct);
                }
                // An empty Ixtano name falls back to the iiko name. A missing IKPU, unit or
                // package code has no fallback and stops fiscalization.
                if (string.IsNullOrWhiteSpace(ixtanoProduct.Name))
                {
                    ixtanoProduct.Name = iikoProduct.Name;
                }
                if (string.IsNullOrWhiteSpace(ixtanoProduct.Ikpu))
                {
                    throw new FiscalizationException($"Не удалось найти ИКПУ по товару {iikoProduct.Name}.", iikoProduct);
                }
                if (string.IsNullOrWhiteSpace(ixtanoProduct.Units))
                {
                    throw new FiscalizationException($"Не удалось найти код единицы измерения по товару {iikoProduct.Name}.", iikoProduct);
                }
                if (string.IsNullOrWhiteSpace(ixtanoProduct.PackageCode))
                {
                    throw new FiscalizationException($"Не удалось найти код упаковки по товару {iikoProduct.Name}.", iikoProduct);
                }

                // A null tax percent means zero VAT.
                var tax = taxPercent.HasValue ? taxPercent.GetValueOrDefault().TryToUInt32Parse() : 0;
                // Discount is full price minus the charged sum: for price 30, amount 2 and
                // resultSum 50 it is 10 before ToTiins.
                var discount = (price * amount - resultSum).ToTiins();

                var item = new FiscalItem()
                {
                    Discount = discount,
                    Name = ixtanoProduct.Name,
                    SPIC = ixtanoProduct.Ikpu,
                    Units = ixtanoProduct.Units.TryToUlongParse(),
                    PackageCode = ixtanoProduct.PackageCode,
                    Price = (price * amount).ToTiins().TryToUlongParse(),
                    Amount = (amount * 1000).TryToUlongParse(),
                    VATPercent = tax,
                    VAT = GetVatSum((resultSum * 100), tax),
                    CommissionInfo = new CommissionInfo()
                    {
                        TIN = organization.Inn
                    }
                };
                // When there are certificate payments, this line's part of them goes to Other and
                // VAT is taken only from the remainder.
                if (certPaymentSum > 0)
                {
                    var itemSum = price * amount;

                    item.Other = (certPaymentSum * (itemSum / orderSum)).ToTiins();
                    item.VAT = GetVatSum(((resultSum * 100) - item.Other), tax);
                }
                return item;
            }
            catch (FiscalizationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged with its stack trace and rewrapped with only its
                // message, so callers see one exception type.
                Log.Error(ex, ex.Message);
                throw new FiscalizationException(ex.Message, null);
            }
        }

        /// <summary>
        /// Extracts the VAT contained in a gross sum: for sum 11200 and tax 12, 11200 / 112 × 12 =
        /// 1200.
        /// </summary>
        private static decimal GetVatSum(decimal sum, decimal tax)
        {
            return sum / (100 + tax) * tax;
        }

        private static FiscalItem ModifierItemToFiscalItem(IOrderModifierItem item, OrganizationDto organization, decimal certPaymentSum, decimal orderSum)
        {
            // This null is filtered out in ToFiscalRequest.
            if (item.Deleted)
            {
                return null;
            }
            // Modifiers use their product's list price together with their own amount and result
            // sum.
            return ProductToFiscalItem(item.Product.Id, item.Product.Price, item.ResultSum, item.Product.TaxPercent, item.Amount, certPaymentSum, orderSum, organization);
        }

        private static IEnumerable<FiscalItem> ProductItemToFiscalItems(IOrderProductItem productItem, OrganizationDto organization, decimal certPaymentSum, decimal orderSum)
        {
            // Select is deferred, so modifiers convert only when the result is enumerated, while
            // the root product converts immediately.
            var items = productItem.AssignedModifiers.Select(item => ModifierItemToFiscalItem(item, organization, certPaymentSum, orderSum));
            var root = new List<FiscalItem> { ProductToFiscalItem(productItem.Product.Id, productItem.Product.Price, productItem.ResultSum, productItem.Product.TaxPercent, productItem.Amount, certPaymentSum, orderSum, organization) };
            // The root line comes first, then its modifiers; Union also removes entries that
            // compare equal.
            return root.Union(items);
        }

        private static IEnumerable<FiscalItem> CompoundItemToFiscalItems(IOrderCompoundItem compoundItem, OrganizationDto organization, decimal certPaymentSum, decimal orderSum)
        {
            IEnumerable<FiscalItem> items = new List<FiscalItem>();
            if (compoundItem.PrimaryComponent != null)
            {
                // Each component uses its own price and result sum but the compound item's amount,
                // and its line precedes its modifiers.
                items = items.Append(ProductToFiscalItem(compoundItem.PrimaryComponent.Product.Id, compoundItem.PrimaryComponent.Price, compoundItem.PrimaryComponent.ResultSum, compoundItem.PrimaryComponent.Product.TaxPercent, compoundItem.Amount, certPaymentSum, orderSum, organization))
                                .Union(compoundItem.PrimaryComponent.Modifiers.Select(item => ModifierItemToFiscalItem(item, organization, certPaymentSum, orderSum)));
            }
            if (compoundItem.SecondaryComponent != null)
            {
                items = items.Append(ProductToFiscalItem(compoundItem.SecondaryComponent.Product.Id, compoundItem.SecondaryComponent.Price, compoundItem.SecondaryComponent.ResultSum, compoundItem.SecondaryComponent.Product.TaxPercent, compoundItem.Amount, certPaymentSum, orderSum, organization))
                                .Union(compoundItem.SecondaryComponent.Modifiers.Select(item => ModifierItemToFiscalItem(item, organization, certPaymentSum, orderSum)));
            }
            // Common modifiers follow both components.
            if (compoundItem.CommonModifiers != null)
            {
                items = items.Union(compoundItem.CommonModifiers.Select(item => ModifierItemToFiscalItem(item, organization, certPaymentSum, orderSum)));
            }
            return items;
        }

        private static IEnumerable<FiscalItem> ServiceItemToFiscalItems(IOrderServiceItem serviceItem, OrganizationDto organization, decimal certPaymentSum, decimal orderSum)
        {
            // Services are fiscalized as a quantity of one at the service price.
            return new List<FiscalItem>() { ProductToFiscalItem(serviceItem.Service.Id, serviceItem.Service.Price, serviceItem.ResultSum, serviceItem.Service.TaxPercent, decimal.One, certPaymentSum, orderSum, organization) };
        }

        private static IEnumerable<FiscalItem> RootItemToFiscalItems(IOrderRootItem orderItem, OrganizationDto organization, decimal certPaymentSum, decimal orderSum)
        {
            try
            {
                if (orderItem is IOrderProductItem productItem)
                {
                    return ProductItemToFiscalItems(productItem, organization, certPaymentSum, orderSum);
                }
                else if (orderItem is IOrderCompoundItem compoundItem)
                {
                    return CompoundItemToFiscalItems(compoundItem, organization, certPaymentSum, orderSum);
                }
                else if (orderItem is IOrderServiceItem serviceItem)
                {
                    return ServiceItemToFiscalItems(serviceItem, organization, certPaymentSum, orderSum);
                }

                // Unknown root item kinds are logged and add no lines, so the request does not
                // fail.
                Log.Warning("Был обнаружен необработанный наследник IOrderRootItem: {Type}", orderItem.GetType());
                return Enumerable.Empty<FiscalItem>();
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
    }
}
