using System;
using Polly;
using Polly.Retry;

namespace Plugin.Ixtano.App.Extensions
{
    /// <summary>
    /// Политики повторов
    /// </summary>
    public static class PolicyExtension
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Повторяет проверку оплаты, пока она не вернёт true или не истечёт время ожидания оплаты заказа доставки
        /// </summary>
        public static RetryPolicy<bool> GetRetryPolicy()
        {
            var wait = TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig.DeliveryWaitingForPaymentInMinutes);
            return Policy.HandleResult(false).WaitAndRetry((int)(wait.Ticks / CheckInterval.Ticks), _ => CheckInterval);
        }
    }
}
