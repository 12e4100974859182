/*
 * Static access point to the plugin's services. Each property resolves its interface from the
 * Ninject kernel held by Controller at the moment it is read. Nothing is cached here, so whether
 * two reads return the same object depends on the container's bindings.
 */
using LazyCache;
using Ninject;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Awesome.Iiko.ViewSession;
using Clients.Click.Interfaces;
using Clients.PayMe.Interfaces;
using Clients.Ixtano.Interfaces;
using Plugin.Ixtano.App.Interfaces;
using Plugin.Ixtano.App.DependencyInjection.Modules;

namespace Plugin.Ixtano.App
{
    /// <summary>
    ///     Сервисы плагина, получаемые из контейнера <see cref="NinjectController" />.
    /// </summary>
    public static class PluginContext
    {
        /// <summary>
        ///     Контейнер плагина; задаётся при старте плагина.
        /// </summary>
        public static NinjectController Controller { get; set; }

        /// <summary>
        /// Controller must already be set, as the IxtanoPlugin constructor does; before that, every
        /// property here fails with a NullReferenceException.
        /// </summary>
        private static T Get<T>() => Controller.Kernel.Get<T>();

        public static IOperationService Operations => Get<IOperationService>();
        public static INotificationService Notifications => Get<INotificationService>();
        public static IPluginIntegrationService Integration => Get<IPluginIntegrationService>();
        public static ICredentials Credentials => Get<ICredentials>();
        public static IAppCache AppCache => Get<IAppCache>();
        public static IViewSession ViewSession => Get<IViewSession>();
        public static IMerchantClient MerchantClient => Get<IMerchantClient>();
        public static IReceiptClient ReceiptClient => Get<IReceiptClient>();
        public static IMenuItemsClient MenuItemsClient => Get<IMenuItemsClient>();
        public static IOrganizationClient OrganizationClient => Get<IOrganizationClient>();
        public static IIxtanoConfig IxtanoConfig => Get<IIxtanoConfig>();
        public static IPayMeConfig PayMeConfig => Get<IPayMeConfig>();
        public static IIxtanoPluginConfig IxtanoPluginConfig => Get<IIxtanoPluginConfig>();
    }
}
