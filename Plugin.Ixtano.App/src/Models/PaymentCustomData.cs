using Newtonsoft.Json;

namespace Plugin.Ixtano.App.Models
{
    /// <summary>
    ///     Данные платежа.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class PaymentCustomData<T>
    {
        /// <summary>
        ///     Данные.
        /// </summary>
        [JsonProperty("data")] public T Data { get; set; }
    }
}
