using Newtonsoft.Json;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    ///     Внешние данные заказа.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class OrderExternalData<T>
    {
        /// <summary>
        ///     Данные.
        /// </summary>
        [JsonProperty("data")] public T Data { get; set; }
    }
}
