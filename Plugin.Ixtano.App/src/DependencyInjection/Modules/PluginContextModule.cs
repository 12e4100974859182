/*
 * Registers the plugin's services in Ninject: logging and cache, the iiko front API services taken
 * from Resto.Front.Api.PluginContext, a view session, and configs and clients for Click, PayMe and
 * Ixtano. Config bindings read through a shared cache, so each config is loaded again only after
 * its one-minute cache entry expires. The Click and PayMe clients are singletons, while the Ixtano
 * clients are created on each resolution.
 */
using LazyCache;

using Ninject.Modules;

using Resto.Front.Api;
using Resto.Front.Api.Data.Security;

using Serilog;

using System;

using Awesome.Iiko.ViewSession;
using Awesome.Iiko.ViewSession.Enums;

using Clients.Click.Interfaces;
using Clients.Click.Models;
using Clients.Click.Clients;

using Clients.PayMe.Interfaces;
using Clients.PayMe.Models;
using Clients.PayMe.Clients;

using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Clients.Ixtano.Clients;

using Plugin.Ixtano.App.Interfaces;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Helpers.Config;

namespace Plugin.Ixtano.App.DependencyInjection.Modules
{
    public class PluginContextModule : NinjectModule
    {
        public override void Load()
        {
            // Resolved each time, so a later change to Log.Logger is picked up.
            Bind<ILogger>().ToMethod(context => Log.Logger);

            Bind<IAppCache>().ToMethod(context => new CachingService()).InSingletonScope();

            Bind<ILog>().ToMethod(context => Resto.Front.Api.PluginContext.Log);
            // No scope is set, so every resolution authenticates by PIN again and returns fresh
            // credentials.
            Bind<ICredentials>().ToMethod(context => Resto.Front.Api.PluginContext.Operations.AuthenticateByPin("<PIN>"));
            Bind<IServiceProvider>().ToMethod(context => Resto.Front.Api.PluginContext.Services);
            Bind<IOperationService>().ToMethod(context => Resto.Front.Api.PluginContext.Operations);
            Bind<INotificationService>().ToMethod(context => Resto.Front.Api.PluginContext.Notifications);
            Bind<IPluginIntegrationService>().ToMethod(context => Resto.Front.Api.PluginContext.Integration);

            Kernel.Bind<IViewSession>().ToMethod(context => new ViewSession(ProcessAttachingType.OnThisProcess)).InSingletonScope();

            // The expiry is computed when the entry is added, so a loaded config lives one minute
            // and the next resolution after that runs the loader again.
            Kernel.Bind<IIxtanoPluginConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd("IxtanoPluginConfig", () => new IxtanoPluginConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));

            ClickServicesLoad();
            PayMeServicesLoad();
            IxtanoServicesLoad();
        }

        private void ClickServicesLoad()
        {
            Kernel.Bind<IClickConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd("ClickConfig", () => new ClickConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));
            Kernel.Bind<IMerchantClient>().To<MerchantClient>().InSingletonScope();
        }

        private void PayMeServicesLoad()
        {
            Kernel.Bind<IPayMeConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd("PayMeConfig", () => new PayMeConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));
            Kernel.Bind<IReceiptClient>().To<ReceiptClient>().InSingletonScope();
        }

        private void IxtanoServicesLoad()
        {
            Kernel.Bind<IIxtanoConfig>().ToMethod(context => PluginContext.AppCache.GetOrAdd("IxtanoConfig", () => new IxtanoConfigLoader().Load(), DateTimeOffset.Now.AddMinutes(1)));
            // No scope is set: each resolution gets a new client instance.
            Kernel.Bind<IMenuItemsClient>().To<MenuItemsClient>();
            Kernel.Bind<IOrganizationClient>().To<OrganizationClient>();
        }

    }
}
