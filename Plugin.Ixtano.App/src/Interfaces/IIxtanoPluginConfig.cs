namespace Plugin.Ixtano.App.Interfaces
{
    public interface IIxtanoPluginConfig
    {
        /// <summary>
        /// Время ожидания оплаты QR платежа
        /// </summary>
        int WaitingForPaymentInMinutes { get; set; }
        /// <summary>
        /// Время ожидания оплаты QR платежа для заказов на доставку
        /// </summary>
        int DeliveryWaitingForPaymentInMinutes { get; set; }
    }
}
