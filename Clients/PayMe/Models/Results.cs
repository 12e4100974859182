using Clients.PayMe.Enums;
using Newtonsoft.Json;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Результат receipts.create и receipts.cancel.
    /// </summary>
    public class ReceiptResult
    {
        /// <summary>Чек.</summary>
        [JsonProperty("receipt")]
        public Receipt Receipt { get; set; }
    }

    /// <summary>
    ///     Результат receipts.send.
    /// </summary>
    public class SendResult
    {
        /// <summary>Счёт отправлен.</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    ///     Результат receipts.check.
    /// </summary>
    public class CheckResult
    {
        /// <summary>Состояние чека.</summary>
        [JsonProperty("state")]
        public ReceiptState State { get; set; }
    }
}
