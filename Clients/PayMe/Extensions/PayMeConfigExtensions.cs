using Clients.PayMe.Interfaces;

namespace Clients.PayMe.Extensions
{
    /// <summary>
    ///     Расширения настроек PayMe.
    /// </summary>
    public static class PayMeConfigExtensions
    {
        /// <summary>
        ///     Ссылка для оплаты чека гостем. Ссылка по идентификатору чека в документации не найдена:
        ///     клиент и заглушка сервиса договорились о простейшей форме {CheckoutUrl}/{receiptId}.
        /// </summary>
        public static string GetPayLink(this IPayMeConfig config, string receiptId)
        {
            return $"{config.CheckoutUrl.TrimEnd('/')}/{receiptId}";
        }
    }
}
