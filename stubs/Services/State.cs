/*
 * Stand-in for the Click, PayMe and Ixtano Epos servers: the records of its state (invoices, payments, fiscal
 * submissions, receipts, sent SMS), open to tests read-only.
 */
using Newtonsoft.Json.Linq;

namespace Stubs.Services
{
    /// <summary>Счёт Click на телефон.</summary>
    public sealed class ClickInvoice
    {
        public long InvoiceId { get; internal set; }
        public string Phone { get; internal set; }
        public decimal Amount { get; internal set; }
        public string MerchantTransId { get; internal set; }
        public bool Paid { get; internal set; }
    }

    /// <summary>Платёж Click (создаётся, когда гость открывает ссылку оплаты).</summary>
    public sealed class ClickPayment
    {
        public long PaymentId { get; internal set; }
        public string MerchantTransId { get; internal set; }
        public decimal Amount { get; internal set; }

        /// <summary>payment_status: 2 - проведён, -1 - отменён (reversal; в таблице статусов значения нет).</summary>
        public int Status { get; internal set; }
    }

    /// <summary>Переданные фискальные данные платежа Click.</summary>
    public sealed class FiscalSubmission
    {
        public long PaymentId { get; internal set; }
        public long ReceivedEcash { get; internal set; }
        public JArray Items { get; internal set; }
    }

    /// <summary>Чек PayMe.</summary>
    public sealed class PayMeReceipt
    {
        public string Id { get; internal set; }
        public string OrderId { get; internal set; }

        /// <summary>Сумма в тийинах.</summary>
        public long Amount { get; internal set; }

        /// <summary>state: 0 - создан, 4 - оплачен, 50 - отменён.</summary>
        public int State { get; internal set; }
        public JObject Detail { get; internal set; }
    }

    /// <summary>SMS-счёт PayMe.</summary>
    public sealed class SentSms
    {
        public string ReceiptId { get; internal set; }
        public string Phone { get; internal set; }
    }
}
