using Clients.Ixtano.Interfaces;

namespace Clients.Ixtano.Models
{
    /// <summary>
    ///     Настройки подключения к Ixtano Epos (сериализуются в XML).
    /// </summary>
    public class IxtanoConfig : IIxtanoConfig
    {
        /// <inheritdoc />
        public string OrganizationUrl { get; set; }

        /// <inheritdoc />
        public string OrganizationToken { get; set; }

        /// <inheritdoc />
        public string TerminalId { get; set; }

        /// <inheritdoc />
        public string MenuUrl { get; set; }

        /// <inheritdoc />
        public string MenuToken { get; set; }
    }
}
