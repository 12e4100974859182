namespace Clients.Ixtano.Interfaces
{
    /// <summary>
    ///     Настройки подключения к Ixtano Epos.
    /// </summary>
    public interface IIxtanoConfig
    {
        /// <summary>Адрес сервиса организации.</summary>
        string OrganizationUrl { get; }

        /// <summary>Токен сервиса организации.</summary>
        string OrganizationToken { get; }

        /// <summary>Идентификатор терминала.</summary>
        string TerminalId { get; }

        /// <summary>Адрес сервиса меню.</summary>
        string MenuUrl { get; }

        /// <summary>Токен сервиса меню.</summary>
        string MenuToken { get; }
    }
}
