/*
 * Adds four entries to the front end's plugins menu. Three open configuration views for PayMe,
 * Click and Ixtano Epos, and the fourth drops cached Ixtano Epos data. Each registration returns a
 * disposable held in one composite, so Dispose removes all four buttons together. The view openers
 * log any exception and swallow it, so it never escapes the button callback.
 */
using System;
using System.Reactive.Disposables;
using Plugin.Ixtano.App.Wpf.Views.Configs;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Handlers
{
    public sealed class PluginButtonsHandler : IDisposable
    {
        private readonly IDisposable _subscription;

        internal PluginButtonsHandler()
        {
            var disposable = new CompositeDisposable();
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор PayMe", OpenPayMeConfigurator));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор Click", OpenClickConfigurator));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu("Конфигуратор Ixtano Epos", OpenIxtanoConfigurator));
            disposable.Add(PluginContext.Operations.AddButtonToPluginsMenu("Синхронизация данных Ixtano Epos", args =>
            {
                var url = PluginContext.IxtanoConfig.OrganizationUrl;
                var terminalId = PluginContext.IxtanoConfig.TerminalId;
                var token = PluginContext.IxtanoConfig.OrganizationToken;
                // The key joins organization URL, terminal id and token with hyphens. It has to
                // match the format used wherever this data is cached; otherwise Remove finds
                // nothing and the stale entry stays.
                var cacheKey = $"{url}-{terminalId}-{token}";

                PluginContext.AppCache.Remove(cacheKey);

                var menuUrl = PluginContext.IxtanoConfig.MenuUrl;
                var menuToken = PluginContext.IxtanoConfig.MenuToken;
                // Menu data is cached under its own key, built from the menu URL and token. It is
                // cleared as well, so the next lookup for either dataset misses the cache.
                var menuKey = $"{menuUrl}-{menuToken}";
                
                PluginContext.AppCache.Remove(menuKey);
            }));

            _subscription = disposable;
        }
        
        private void OpenIxtanoConfigurator((IViewManager, IReceiptPrinter) arg)
        {
            try
            {
                // Only the view manager from the callback tuple reaches the view generator; the
                // receipt printer is ignored.
                PluginContext.ViewSession.ShowView(() => IxtanoConfiguratorView.Generator(arg.Item1));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        private void OpenClickConfigurator((IViewManager, IReceiptPrinter) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => ClickConfiguratorView.Generator(arg.Item1));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }
        
        private void OpenPayMeConfigurator((IViewManager, IReceiptPrinter) arg)
        {
            try
            {
                PluginContext.ViewSession.ShowView(() => PayMeConfiguratorView.Generator(arg.Item1));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, e.Message);
            }
        }

        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
