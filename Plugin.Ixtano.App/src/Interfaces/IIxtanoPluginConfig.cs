namespace Plugin.Ixtano.App.Interfaces
{
    public interface IIxtanoPluginConfig
    {
        /// <summary>
        /// Время одидания оплаты QR платежа
        /// </summary>
        int WaitingForPaymentInMinutes { get; set; }
        /// <summary>
        /// Время одидания оплаты QR платежа для заказов на доставку
        /// </summary>
        int DeliveryWaitingForPaymentInMinutes { get; set; }
    }
}
