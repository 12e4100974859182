using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Clients.PayMe.Models
{
    /// <summary>
    ///     Ответ PayMe на запрос клиента.
    /// </summary>
    /// <typeparam name="T">Тип результата.</typeparam>
    public class PayMeResponse<T>
    {
        /// <summary>
        ///     Ответ JSON-RPC.
        /// </summary>
        public RpcAnswer<T> Data { get; set; }
    }

    /// <summary>
    ///     Ответ JSON-RPC 2.0: result или error.
    /// </summary>
    /// <typeparam name="T">Тип результата.</typeparam>
    public class RpcAnswer<T>
    {
        /// <summary>
        ///     Результат.
        /// </summary>
        [JsonProperty("result")]
        public T Result { get; set; }

        /// <summary>
        ///     Ошибка: code и message (строка или объект с переводами).
        /// </summary>
        [JsonProperty("error")]
        public JObject Error { get; set; }
    }
}
