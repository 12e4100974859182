/*
 * Finds the POS payment types that the PayMe processors use. One is the type whose payment system
 * key equals the PayMe processor's key; the others are call-centre types recognised by name
 * prefix. On failure both methods log the error and return null.
 */
using Plugin.Ixtano.App.Processors.PayMe;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    public static class PayMeOperationServiceExtensions
    {
        public static IPaymentType GetPayMePaymentType(this IOperationService operationService)
        {
            try
            {
                // First throws when no type has the key, so null covers both a missing type and a
                // failed POS call.
                return operationService
                    .GetPaymentTypes()
                    .First(item => operationService.GetPaymentSystemKey(item) == PayMePaymentProcessor.PaymentKey);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }

        public static IEnumerable<IPaymentType> GetPayMeCallCenterPaymentTypes(this IOperationService operationService)
        {
            try
            {
                // Names are matched by case-insensitive prefix against every listed name. The
                // filtering is deferred until the caller enumerates the result.
                return operationService.GetPaymentTypes()
                    .Where(item => PayMeCallCenterPaymentProcessor.PaymentNames.Any(name => item.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось получить тип оплаты: {ErrorMessage}", ex.Message);
                return null;
            }
        }
    }
}
