using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Clients
{
    /// <summary>
    ///     Синхронные JSON-запросы по HTTP, общие для клиентов.
    /// </summary>
    internal static class JsonHttp
    {
        /// <summary>
        ///     Выполняет запрос и возвращает разобранный ответ. Ошибка HTTP или соединения выбрасывает исключение,
        ///     его ловит и логирует вызывающий клиент.
        /// </summary>
        /// <param name="method">GET, POST или DELETE.</param>
        /// <param name="url">Адрес.</param>
        /// <param name="body">Тело (сериализуется в JSON) или null.</param>
        /// <param name="headerName">Заголовок авторизации.</param>
        /// <param name="headerValue">Значение заголовка авторизации.</param>
        public static T Send<T>(string method, string url, object body, string headerName, string headerValue)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                client.Headers[headerName] = headerValue;
                string answer;
                if (method == "GET")
                {
                    answer = client.DownloadString(url);
                }
                else
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answer = client.UploadString(url, method, body == null ? string.Empty : JsonConvert.SerializeObject(body));
                }

                return JsonConvert.DeserializeObject<T>(answer);
            }
        }
    }
}
