/*
 * Moves a delivery order's expected delivery time earlier or later through the operation service,
 * running each change under one shared Polly retry policy. Inside the retried action, both methods
 * re-read the order by id so every attempt works from current data. They then compute the new
 * time, submit it with the plugin credentials and read the order again. Failures are logged with
 * the order number taken from the Polly context and retried ten times, ten seconds apart. After
 * the last retry fails, Polly rethrows the exception to the caller.
 */
using System;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace Plugin.Ixtano.App.Extensions
{
    static class DeliveryOrderExtensions
    {
        private static readonly int countRetry = 10;

        /// <summary>
        /// Both methods share this policy. Its logging callback looks up "OrderNumber" in the
        /// execution context, which is why each call builds a Context with that key; without the
        /// key it logs an empty string.
        /// </summary>
        private static readonly Polly.Retry.RetryPolicy _policy =
            Policy.Handle<Exception>().WaitAndRetry(countRetry, _ => TimeSpan.FromSeconds(10),
                (ex, time, count, ctx) =>
                {
                    Serilog.Log.Error(
                        "[{0}|{1}] При попытке выполнить операцию смещения времени доставки для заказа {2} произошел сбой, повторная попытке через {3}: \r\n{4}.",
                        count, countRetry, ctx.ContainsKey("OrderNumber") ? ctx["OrderNumber"] : string.Empty, time, ex.Message);
                });

        public static void SubtractExpectedDeliveryTime(this IDeliveryOrder order, TimeSpan removeTime, IOperationService operationService = null)
        {
            Serilog.Log.Information("Для заказа [{0}|{1}] начались попытки уменьшения ожидаемого времени доставки", order.Number, order.Id);
            // Falls back to the plugin-wide operation service when the caller passes none.
            operationService ??= PluginContext.Operations;

            var policyContext = new Context()
            {
                ["OrderNumber"] = order.Number,
            };

            _policy.Execute((Context ctx) =>
            {
                order = operationService?.GetDeliveryOrderById(order.Id);
                // A zero shift is treated as 300 minutes.
                removeTime = removeTime == TimeSpan.Zero ? TimeSpan.FromMinutes(300) : removeTime;
                // The new time never lands closer to now than the order's duration. Example:
                // expected 18:00, shift 60 min, now 16:30, duration 40 min gives 17:00 − 16:30 =
                // 30 min, which is below 40, so the result is now + 40 = 17:10. A null Duration
                // makes the lifted comparison false, so the result is now plus 40 minutes.
                var newDeliveryDateTime = (order.ExpectedDeliverTime - removeTime - DateTime.Now) >= order.Duration
                    ? order.ExpectedDeliverTime - removeTime
                    : DateTime.Now + (order.Duration ?? TimeSpan.FromMinutes(40));

                operationService.ChangeDeliveryExpectedDeliverTime(newDeliveryDateTime, order, PluginContext.Credentials);
                operationService.GetDeliveryOrderById(order.Id);
                Serilog.Log.Information("Ожидаемое время доставки для заказа [{0}|{1}] было уменьшено, новое время доставки: {2}", order.Number, order.Id, newDeliveryDateTime);
            }, policyContext);
        }

        public static void AddExpectedDeliveryTime(this IDeliveryOrder order, TimeSpan addTime, IOperationService operationService = null)
        {
            Serilog.Log.Information("Для заказа [{0}|{1}] начались попытки увеличения ожидаемого времени доставки", order.Number, order.Id);
            operationService ??= PluginContext.Operations;

            var policyContext = new Context()
            {
                ["OrderNumber"] = order.Number,
            };

            _policy.Execute((Context ctx) =>
            {
                // Unlike the subtract path, no lower bound is applied: the re-read expected time
                // simply gains the shift, and zero again means 300 minutes.
                addTime = addTime == TimeSpan.Zero ? TimeSpan.FromMinutes(300) : addTime;
                order = operationService?.GetDeliveryOrderById(order.Id);
                var newDeliveryDateTime = order.ExpectedDeliverTime.Add(addTime);
                operationService.ChangeDeliveryExpectedDeliverTime(newDeliveryDateTime, order, PluginContext.Credentials);
                operationService.GetDeliveryOrderById(order.Id);
                Serilog.Log.Information("Ожидаемое время доставки для заказа [{0}|{1}] было увеличено на {2}, новое время доставки: {3}", order.Number, order.Id, addTime, newDeliveryDateTime);
            }, policyContext);
        }
    }
}
