using Newtonsoft.Json;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Позиция фискального чека PayMe. Суммы в тийинах.
    /// </summary>
    public class ReceiptItem
    {
        /// <summary>Скидка.</summary>
        [JsonProperty("discount", NullValueHandling = NullValueHandling.Ignore)]
        public int? Discount { get; set; }

        /// <summary>Код ИКПУ.</summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>Количество.</summary>
        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>Наименование.</summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>Код упаковки.</summary>
        [JsonProperty("package_code")]
        public string PackageCode { get; set; }

        /// <summary>Цена за единицу.</summary>
        [JsonProperty("price")]
        public int Price { get; set; }

        /// <summary>Ставка НДС, %.</summary>
        [JsonProperty("vat_percent")]
        public int VatPercent { get; set; }

        /// <summary>Доля оплаты сертификатом (при расчёте скидки; в PayMe не передаётся).</summary>
        [JsonIgnore]
        public int? Voucher { get; set; }
    }
}
