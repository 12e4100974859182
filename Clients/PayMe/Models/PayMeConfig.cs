using Clients.PayMe.Interfaces;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Настройки подключения к PayMe (сериализуются в XML).
    /// </summary>
    public class PayMeConfig : IPayMeConfig
    {
        /// <inheritdoc />
        public string ApiUrl { get; set; }

        /// <inheritdoc />
        public string CheckoutUrl { get; set; }

        /// <inheritdoc />
        public string Id { get; set; }

        /// <inheritdoc />
        public string Key { get; set; }

        /// <summary>
        ///     Конфиг по умолчанию: реальные адреса сервиса, учётные данные не заданы.
        /// </summary>
        public static PayMeConfig Default => new PayMeConfig
        {
            ApiUrl = "https://checkout.paycom.uz/api",
            CheckoutUrl = "https://checkout.paycom.uz",
            Id = string.Empty,
            Key = string.Empty
        };
    }
}
