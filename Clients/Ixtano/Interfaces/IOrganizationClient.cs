using Clients.Ixtano.Models;

namespace Clients.Ixtano.Interfaces
{
    /// <summary>
    ///     Клиент данных организации Ixtano Epos.
    /// </summary>
    public interface IOrganizationClient
    {
        /// <summary>
        ///     Возвращает организацию терминала или null, если её получить не удалось.
        /// </summary>
        OrganizationDto GetOrganization();
    }
}
