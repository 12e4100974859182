using System;
using Newtonsoft.Json;

namespace Clients.Click.Models
{
    /// <summary>
    ///     Позиция фискального чека Click (ключи JSON - как в документации, PascalCase).
    /// </summary>
    public class FiscalItem
    {
        /// <summary>Скидка, в тийинах.</summary>
        public int Discount { get; set; }

        /// <summary>Наименование.</summary>
        public string Name { get; set; }

        /// <summary>Код ИКПУ.</summary>
        public string SPIC { get; set; }

        /// <summary>Код единицы измерения.</summary>
        public ulong Units { get; set; }

        /// <summary>Код упаковки.</summary>
        public string PackageCode { get; set; }

        /// <summary>Стоимость позиции с учётом количества, без скидок, в тийинах.</summary>
        public ulong Price { get; set; }

        /// <summary>Количество.</summary>
        public ulong Amount { get; set; }

        /// <summary>Ставка НДС, %.</summary>
        public int VATPercent { get; set; }

        /// <summary>Сумма НДС, в тийинах.</summary>
        [JsonIgnore]
        public decimal VAT { get; set; }

        /// <summary>Сумма НДС для Click: целое число тийинов.</summary>
        [JsonProperty("VAT")]
        private ulong VatTiins => (ulong)Math.Round(Math.Max(VAT, 0m));

        /// <summary>Данные комитента.</summary>
        public CommissionInfo CommissionInfo { get; set; }

        /// <summary>Прочие скидки (оплата сертификатом), в тийинах.</summary>
        public int Other { get; set; }
    }
}
