using System.Xml.Serialization;
using Plugin.Ixtano.App.Interfaces;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    ///     Плагин конфиги для Ixtano.
    /// </summary>
    public class IxtanoPluginConfig : IIxtanoPluginConfig
    {
        /// <summary>
        ///     Время ожидания для платежей с типом-группой "Terminal".
        /// </summary>
        [XmlElement]
        public int WaitingForPaymentInMinutes { get; set; }
        
        /// <summary>
        ///     Время ожидания для платежей с типом-группой "Terminal" из DeliveryIn.
        /// </summary>
        [XmlElement]
        public int DeliveryWaitingForPaymentInMinutes { get; set; }

        /// <summary>
        ///     Конфиг по умолчанию.
        /// </summary>
        public static IxtanoPluginConfig Default => new IxtanoPluginConfig
        {
            WaitingForPaymentInMinutes = 7,
            DeliveryWaitingForPaymentInMinutes = 300
        };
    }
}
