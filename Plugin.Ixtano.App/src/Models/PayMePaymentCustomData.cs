using Newtonsoft.Json;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    ///     Данные платежа 'Payme'.
    /// </summary>
    public sealed class PayMePaymentCustomData
    {
        /// <summary>
        ///     Номер телефона.
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        ///     Идентификатор чека в системе PayMe (полученный от сервера).
        /// </summary>
        [JsonProperty("receipt_id")]
        public string ReceiptId { get; set; }
    }
}
