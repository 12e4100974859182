namespace Clients.PayMe.Interfaces
{
    /// <summary>
    ///     Настройки подключения к PayMe.
    /// </summary>
    public interface IPayMeConfig
    {
        /// <summary>Адрес JSON-RPC API.</summary>
        string ApiUrl { get; }

        /// <summary>Адрес страницы оплаты (checkout).</summary>
        string CheckoutUrl { get; }

        /// <summary>Идентификатор кассы.</summary>
        string Id { get; }

        /// <summary>Ключ кассы.</summary>
        string Key { get; }
    }
}
