using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    /// <summary>
    ///     Товар меню с фискальными кодами.
    /// </summary>
    public class ProductDto
    {
        /// <summary>Наименование.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Код ИКПУ.</summary>
        [JsonProperty("ikpu")]
        public string Ikpu { get; set; }

        /// <summary>Код единицы измерения.</summary>
        [JsonProperty("units")]
        public string Units { get; set; }

        /// <summary>Код упаковки.</summary>
        [JsonProperty("package_code")]
        public string PackageCode { get; set; }
    }
}
