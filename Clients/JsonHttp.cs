using System;
using System.Net;
using System.Text;
using LazyCache;
using Newtonsoft.Json;
using Serilog;

namespace Clients
{
    /// <summary>
    ///     Синхронные JSON-запросы по HTTP, общие для клиентов.
    /// </summary>
    internal static class JsonHttp
    {
        /// <summary>
        ///     Выполняет запрос (GET, POST, DELETE) с заголовком авторизации и разбирает ответ. Ошибку HTTP или
        ///     соединения выбрасывает: её ловит и логирует клиент.
        /// </summary>
        public static T Send<T>(string method, string url, object body, string authHeader, string authValue)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                client.Headers[authHeader] = authValue;
                if (method == "GET")
                {
                    return JsonConvert.DeserializeObject<T>(client.DownloadString(url));
                }

                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var json = body == null ? string.Empty : JsonConvert.SerializeObject(body);
                return JsonConvert.DeserializeObject<T>(client.UploadString(url, method, json));
            }
        }

        /// <summary>
        ///     Возвращает значение из кэша приложения по ключу или получает его GET-запросом с токеном (Bearer) и
        ///     кладёт в кэш. Ошибку логирует и возвращает null, не кэшируя.
        /// </summary>
        public static T GetCached<T>(IAppCache cache, string key, string url, string token)
            where T : class
        {
            if (cache.TryGetValue(key, out T value))
            {
                return value;
            }

            try
            {
                value = Send<T>("GET", url, null, "Authorization", $"Bearer {token}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Запрос {Url} не выполнен: {ErrorMessage}", url, ex.Message);
                return null;
            }

            if (value != null)
            {
                cache.Add(key, value);
            }

            return value;
        }
    }
}
