using Clients.PayMe.Enums;
using Newtonsoft.Json;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Чек PayMe.
    /// </summary>
    public class Receipt
    {
        /// <summary>Идентификатор чека (_id).</summary>
        [JsonProperty("_id")]
        public string Id { get; set; }

        /// <summary>Состояние чека.</summary>
        [JsonProperty("state")]
        public ReceiptState State { get; set; }
    }
}
