/*
 * Ixtano Epos не имеет публичного протокола. Клиент и заглушка сервиса (stubs/Services) договорились:
 * GET {OrganizationUrl}/api/organization?terminalId={TerminalId} с заголовком Authorization: Bearer {OrganizationToken}
 * отвечает {"inn": "..."}.
 */
using System;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;

namespace Clients.Ixtano.Clients
{
    /// <summary>
    ///     Клиент данных организации. Полученная организация хранится в кэше приложения под ключом
    ///     "{OrganizationUrl}-{TerminalId}-{OrganizationToken}" до синхронизации данных.
    /// </summary>
    public class OrganizationClient : IOrganizationClient
    {
        private readonly IIxtanoConfig config;
        private readonly IAppCache cache;

        /// <summary>
        ///     Создаёт клиент с настройками Ixtano Epos и кэшем приложения.
        /// </summary>
        public OrganizationClient(IIxtanoConfig config, IAppCache cache)
        {
            this.config = config;
            this.cache = cache;
        }

        /// <inheritdoc />
        public OrganizationDto GetOrganization()
        {
            return JsonHttp.GetCached<OrganizationDto>(cache,
                $"{config.OrganizationUrl}-{config.TerminalId}-{config.OrganizationToken}",
                $"{config.OrganizationUrl.TrimEnd('/')}/api/organization?terminalId={Uri.EscapeDataString(config.TerminalId ?? string.Empty)}",
                config.OrganizationToken);
        }
    }
}
