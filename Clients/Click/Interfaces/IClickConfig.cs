namespace Clients.Click.Interfaces
{
    /// <summary>
    ///     Настройки подключения к Click.
    /// </summary>
    public interface IClickConfig
    {
        /// <summary>Адрес Merchant API.</summary>
        string MerchantApiUrl { get; }

        /// <summary>Адрес страницы оплаты гостем.</summary>
        string PayUrl { get; }

        /// <summary>Идентификатор сервиса (service_id).</summary>
        int ServiceId { get; }

        /// <summary>Идентификатор поставщика (merchant_id).</summary>
        int MerchantId { get; }

        /// <summary>Идентификатор пользователя поставщика (merchant_user_id).</summary>
        int MerchantUserId { get; }

        /// <summary>Секретный ключ (secret_key).</summary>
        string SecretKey { get; }
    }
}
