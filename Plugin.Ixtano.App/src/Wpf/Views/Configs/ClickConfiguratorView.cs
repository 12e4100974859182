/*
 * Opens the shared configurator window for the Click config; saving there clears the ClickConfig
 * cache entry.
 */
using System.Windows;
using Plugin.Ixtano.App.Helpers.Config;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Wpf.Views.Configs
{
    /// <summary>
    /// Конфигуратор Click
    /// </summary>
    public static class ClickConfiguratorView
    {
        public static Window Generator(IViewManager viewManager) =>
            ConfiguratorView.Create("Конфигуратор Click", new ClickConfigLoader(), "ClickConfig", viewManager);
    }
}
