using Clients.Click.Models;

namespace Clients.Click.Interfaces
{
    /// <summary>
    ///     Клиент Click Merchant API.
    /// </summary>
    public interface IMerchantClient
    {
        /// <summary>
        ///     Выставляет счёт на номер телефона. Сумма в сумах.
        /// </summary>
        /// <returns>true, если счёт создан.</returns>
        bool CreateInvoice(string phone, decimal amount, string merchantTransId);

        /// <summary>
        ///     Возвращает статус платежа по merchant_trans_id или null, если платежа нет или запрос не удался.
        /// </summary>
        PaymentStatusResponse GetPaymentStatus(string merchantTransId);

        /// <summary>
        ///     Отменяет (возвращает) платёж.
        /// </summary>
        /// <returns>true, если платёж отменён.</returns>
        bool PaymentReversal(string paymentId);

        /// <summary>
        ///     Передаёт фискальные данные платежа. Возвращает ответ сервиса или null, если запрос не удался.
        /// </summary>
        ClickResponse PaymentFiscalization(FiscalRequest request);

        /// <summary>
        ///     Возвращает ссылку для оплаты гостем. Сумма в сумах.
        /// </summary>
        string GetPayLink(decimal amount, string merchantTransId);
    }
}
