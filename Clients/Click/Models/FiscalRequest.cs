using System.Collections.Generic;

namespace Clients.Click.Models
{
    /// <summary>
    ///     Фискальные данные платежа (ofd_data/submit_items).
    /// </summary>
    public class FiscalRequest
    {
        /// <summary>Сумма, полученная через Click, в тийинах (received_ecash).</summary>
        public int Cash { get; set; }

        /// <summary>Идентификатор платежа в Click.</summary>
        public string PaymentId { get; set; }

        /// <summary>Позиции чека.</summary>
        public List<FiscalItem> Items { get; set; }
    }
}
