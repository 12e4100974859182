using Clients.Click.Enums;
using Newtonsoft.Json;

namespace Clients.Click.Models
{
    /// <summary>
    ///     Статус платежа по merchant_trans_id.
    /// </summary>
    public class PaymentStatusResponse : ClickResponse
    {
        /// <summary>Идентификатор платежа в Click.</summary>
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }

        /// <summary>Статус платежа.</summary>
        [JsonProperty("payment_status")]
        public PaymentStatus PaymentStatus { get; set; }
    }
}
