/*
 * Ixtano Epos не имеет публичного протокола. Клиент и заглушка сервиса (stubs/Services) договорились:
 * GET {MenuUrl}/api/menu с заголовком Authorization: Bearer {MenuToken} отвечает объектом
 * {"<id товара iiko>": {"name", "ikpu", "units", "package_code"}, ...}.
 */
using System;
using System.Collections.Generic;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;

namespace Clients.Ixtano.Clients
{
    /// <summary>
    ///     Клиент меню. Полученное меню хранится в кэше приложения под ключом "{MenuUrl}-{MenuToken}"
    ///     до синхронизации данных.
    /// </summary>
    public class MenuItemsClient : IMenuItemsClient
    {
        private readonly IIxtanoConfig config;
        private readonly IAppCache cache;

        /// <summary>
        ///     Создаёт клиент с настройками Ixtano Epos и кэшем приложения.
        /// </summary>
        public MenuItemsClient(IIxtanoConfig config, IAppCache cache)
        {
            this.config = config;
            this.cache = cache;
        }

        /// <inheritdoc />
        public ProductDto GetProduct(Guid productId)
        {
            var menu = JsonHttp.GetCached<Dictionary<Guid, ProductDto>>(cache, $"{config.MenuUrl}-{config.MenuToken}",
                $"{config.MenuUrl.TrimEnd('/')}/api/menu", config.MenuToken);
            return menu != null && menu.TryGetValue(productId, out var product) ? product : null;
        }
    }
}
