using System.Collections.Generic;
using Clients.PayMe.Enums;
using Newtonsoft.Json;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Фискальные данные чека (detail в receipts.create).
    /// </summary>
    public class ReceiptDetail
    {
        /// <summary>Тип фискального чека.</summary>
        [JsonProperty("receipt_type")]
        public ReceiptType ReceiptType { get; set; }

        /// <summary>Позиции чека.</summary>
        [JsonProperty("items")]
        public List<ReceiptItem> Items { get; set; }
    }
}
