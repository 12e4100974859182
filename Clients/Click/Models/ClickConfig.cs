using Clients.Click.Interfaces;

namespace Clients.Click.Models
{
    /// <summary>
    ///     Настройки подключения к Click (сериализуются в XML).
    /// </summary>
    public class ClickConfig : IClickConfig
    {
        /// <inheritdoc />
        public string MerchantApiUrl { get; set; }

        /// <inheritdoc />
        public string PayUrl { get; set; }

        /// <inheritdoc />
        public int ServiceId { get; set; }

        /// <inheritdoc />
        public int MerchantId { get; set; }

        /// <inheritdoc />
        public int MerchantUserId { get; set; }

        /// <inheritdoc />
        public string SecretKey { get; set; }

        /// <summary>
        ///     Конфиг по умолчанию: реальные адреса сервиса, учётные данные не заданы.
        /// </summary>
        public static ClickConfig Default => new ClickConfig
        {
            MerchantApiUrl = "https://api.click.uz/v2/merchant/",
            PayUrl = "https://my.click.uz/services/pay",
            SecretKey = string.Empty
        };
    }
}
