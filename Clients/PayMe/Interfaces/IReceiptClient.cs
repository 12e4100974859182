using Clients.PayMe.Models;

namespace Clients.PayMe.Interfaces
{
    /// <summary>
    ///     Клиент чеков PayMe (Subscribe API). Каждый метод при ошибке возвращает null.
    /// </summary>
    public interface IReceiptClient
    {
        /// <summary>
        ///     Создаёт чек на заказ. Сумма в сумах.
        /// </summary>
        PayMeResponse<ReceiptResult> CreateReceipt(string orderId, decimal amount, ReceiptDetail detail);

        /// <summary>
        ///     Отправляет чек SMS-счётом на номер телефона.
        /// </summary>
        PayMeResponse<SendResult> SendSmsInvoice(string receiptId, string phone);

        /// <summary>
        ///     Возвращает состояние чека.
        /// </summary>
        PayMeResponse<CheckResult> CheckReceipt(string receiptId);

        /// <summary>
        ///     Отменяет чек.
        /// </summary>
        PayMeResponse<ReceiptResult> CancelReceipt(string receiptId);
    }
}
