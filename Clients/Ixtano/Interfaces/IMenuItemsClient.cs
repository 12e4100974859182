using System;
using Clients.Ixtano.Models;

namespace Clients.Ixtano.Interfaces
{
    /// <summary>
    ///     Клиент меню Ixtano Epos.
    /// </summary>
    public interface IMenuItemsClient
    {
        /// <summary>
        ///     Возвращает товар меню по идентификатору товара iiko или null, если его нет или меню получить не удалось.
        /// </summary>
        ProductDto GetProduct(Guid productId);
    }
}
