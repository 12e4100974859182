using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    /// <summary>
    ///     Организация терминала.
    /// </summary>
    public class OrganizationDto
    {
        /// <summary>ИНН.</summary>
        [JsonProperty("inn")]
        public string Inn { get; set; }
    }
}
