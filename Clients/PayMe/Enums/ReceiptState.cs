namespace Clients.PayMe.Enums
{
    /// <summary>
    ///     Состояние чека PayMe (state). Прочие коды документации (1-3, 5, 6, 20, 21, 30) - платёж ещё в процессе.
    /// </summary>
    public enum ReceiptState
    {
        /// <summary>Чек создан, ожидает оплаты.</summary>
        New = 0,

        /// <summary>То же, что <see cref="New" />: чек создан и не оплачен.</summary>
        Unpaid = New,

        /// <summary>Чек оплачен.</summary>
        Confirmed = 4,

        /// <summary>Чек отменён.</summary>
        Canceled = 50
    }
}
