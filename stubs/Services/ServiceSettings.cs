/*
 * Stand-in for the Click, PayMe and Ixtano Epos servers: its settings (ports on 127.0.0.1, the credentials it
 * accepts, the Ixtano data file).
 */
namespace Stubs.Services
{
    /// <summary>
    ///     Настройки заглушки сервисов.
    /// </summary>
    public sealed class ServiceSettings
    {
        /// <summary>Порт Click (Merchant API и страница оплаты /services/pay).</summary>
        public int ClickPort { get; set; }

        /// <summary>Порт PayMe (JSON-RPC /api и страница оплаты /{id чека}).</summary>
        public int PayMePort { get; set; }

        /// <summary>Порт Ixtano Epos (/api/organization, /api/menu).</summary>
        public int IxtanoPort { get; set; }

        /// <summary>service_id Click.</summary>
        public int ClickServiceId { get; set; }

        /// <summary>merchant_user_id Click.</summary>
        public int ClickMerchantUserId { get; set; }

        /// <summary>secret_key Click.</summary>
        public string ClickSecretKey { get; set; }

        /// <summary>Идентификатор кассы PayMe.</summary>
        public string PayMeId { get; set; }

        /// <summary>Ключ кассы PayMe.</summary>
        public string PayMeKey { get; set; }

        /// <summary>Токен Ixtano Epos (для организации и меню).</summary>
        public string IxtanoToken { get; set; }

        /// <summary>
        ///     Путь к JSON-файлу данных Ixtano Epos, читается на каждый запрос:
        ///     {"organizations": {"&lt;terminalId&gt;": {"inn": ...}},
        ///      "products": {"&lt;id товара iiko&gt;": {"name", "ikpu", "units", "package_code"}}}.
        /// </summary>
        public string DataFile { get; set; }
    }
}
