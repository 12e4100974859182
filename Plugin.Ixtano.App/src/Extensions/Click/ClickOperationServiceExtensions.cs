/*
 * Finds the POS payment types that the Click processors use. One is the type whose payment system
 * key equals the Click processor's key; the others are call-centre types recognised by name
 * prefix. On failure both methods log the exception and return null instead of throwing.
 */
using Plugin.Ixtano.App.Processors.Click;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Ixtano.App.Extensions.Click
{
    public static class ClickOperationServiceExtensions
    {
        public static IPaymentType GetClickPaymentType(this IOperationService operationService)
        {
            try
            {
                // First throws when no type carries the key, so null means either that there is no
                // such type or that the POS call failed.
                return operationService
                    .GetPaymentTypes()
                    .First(item => operationService.GetPaymentSystemKey(item) == ClickPaymentProcessor.PaymentKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }

        public static IEnumerable<IPaymentType> GetClickCallCenterPaymentTypes(this IOperationService operationService)
        {
            try
            {
                // A type matches when its name starts with any of the listed names, ignoring case.
                // GetPaymentTypes is called at once, but the filter runs only when the caller
                // enumerates the result.
                return operationService.GetPaymentTypes()
                    .Where(item => ClickCallCenterPaymentProcessor.PaymentNames.Any(name => item.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
