using System.Xml.Linq;

namespace Plugin.Ixtano.App.Extensions
{
    /// <summary>
    /// Разметка печатных документов POS
    /// </summary>
    public static class PrintExtension
    {
        /// <summary>
        /// Элемент разметки, печатающий текст QR-кодом
        /// </summary>
        public static XElement GetQrCode(this string value) => new XElement("qrcode", value);
    }
}
