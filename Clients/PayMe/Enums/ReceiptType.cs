namespace Clients.PayMe.Enums
{
    /// <summary>
    ///     Тип фискального чека (detail.receipt_type). Значения в документации не найдены: 0 взят из её примера,
    ///     1 - договорённость клиента и заглушки сервиса.
    /// </summary>
    public enum ReceiptType
    {
        /// <summary>Оплата.</summary>
        Payment = 0,

        /// <summary>Предавторизация.</summary>
        PreAuthorization = 1
    }
}
