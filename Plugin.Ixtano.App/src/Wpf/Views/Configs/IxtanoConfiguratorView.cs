/*
 * Opens the shared configurator window for the Ixtano Epos config; saving there clears the
 * IxtanoConfig cache entry.
 */
using System.Windows;
using Plugin.Ixtano.App.Helpers.Config;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    /// <summary>
    /// Конфигуратор Ixtano Epos
    /// </summary>
    public static class IxtanoConfiguratorView
    {
        public static Window Generator(IViewManager viewManager) =>
            ConfiguratorView.Create("Конфигуратор Ixtano Epos", new IxtanoConfigLoader(), "IxtanoConfig", viewManager);
    }
}
