/*
 * Opens the shared configurator window for the PayMe config; saving there clears the PayMeConfig
 * cache entry.
 */
using System.Windows;
using Plugin.Ixtano.App.Helpers.Config;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    /// <summary>
    /// Конфигуратор PayMe
    /// </summary>
    public static class PayMeConfiguratorView
    {
        public static Window Generator(IViewManager viewManager) =>
            ConfiguratorView.Create("Конфигуратор PayMe", new PayMeConfigLoader(), "PayMeConfig", viewManager);
    }
}
