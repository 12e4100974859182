using Newtonsoft.Json;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    ///     Данные платежа 'Click'.
    /// </summary>
    public sealed class ClickPaymentCustomData
    {
        /// <summary>
        ///     Номер телефона.
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        ///     Идентификатор платежа в системе Click (полученный в момент проведения платежа).
        /// </summary>
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }
    }
}
