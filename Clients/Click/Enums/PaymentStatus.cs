namespace Clients.Click.Enums
{
    /// <summary>
    ///     Статус платежа Click (payment_status). Отрицательное значение - ошибка, описанная в error_note.
    /// </summary>
    public enum PaymentStatus
    {
        /// <summary>Платёж создан.</summary>
        Created = 0,

        /// <summary>Платёж в обработке.</summary>
        Processing = 1,

        /// <summary>Платёж успешно проведён.</summary>
        Confirmed = 2
    }
}
