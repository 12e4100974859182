/*
 * Checks the plugin config loaders against a Harness whose configs directory already holds
 * click_config.xml and ixtano_plugin_config.xml. The first test removes files step by step to show
 * which source ClickConfigLoader takes at each stage. The second counts the lines the plugin
 * config loader leaves in the POS log across repeated loads.
 */
using System;
using System.IO;
using Clients.Click.Models;
using Plugin.Ixtano.App;
using Plugin.Ixtano.App.DependencyInjection.Modules;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Helpers.Config;
using Plugin.Ixtano.App.Models;
using Xunit;

namespace Tests.Plugin
{
    /// <summary>
    /// J2: файл в каталоге конфигов, затем базовый файл рядом со сборкой, затем настройки по умолчанию; изменения в журнал
    /// </summary>
    public sealed class ConfigLoaderTests : IDisposable
    {
        private readonly Harness harness = new Harness();
        /// <summary>
        /// base.click_config.xml sits next to the plugin assembly, outside the per-test directory,
        /// so Dispose deletes it to keep it from reaching other tests.
        /// </summary>
        private readonly string baseFile = Path.Combine(Path.GetDirectoryName(typeof(PluginContext).Assembly.Location), "base.click_config.xml");

        /// <summary>
        /// Field initialisers run before the constructor body, so the Harness already exists when
        /// the controller is set.
        /// </summary>
        public ConfigLoaderTests() => PluginContext.Controller = new NinjectController(new PluginContextModule());

        public void Dispose()
        {
            File.Delete(baseFile);
            harness.Dispose();
        }

        [Fact]
        public void ConfigsDirectoryFileWinsThenBaseFileIsCopiedThenDefaultsAreWritten()
        {
            var configFile = Path.Combine(harness.ConfigsDirectory, "click_config.xml");
            var loader = new ClickConfigLoader();
            File.WriteAllText(baseFile, new ClickConfig { MerchantApiUrl = "http://base/", ServiceId = 5 }.ToXml());
            // With both files present, the configs-directory file wins over the base file's URL.
            Assert.Equal(harness.ClickConfig.MerchantApiUrl, loader.Load().MerchantApiUrl);

            File.Delete(configFile);
            Assert.Equal(5, loader.Load().ServiceId);
            // A load from the base file also copies it into the configs directory, so ServiceId 5
            // reads back from the written file.
            Assert.Equal(5, File.ReadAllText(configFile).FromXml<ClickConfig>().ServiceId);

            File.Delete(configFile);
            File.Delete(baseFile);
            // With neither file present, ClickConfig.Default is returned and written to the
            // configs directory.
            Assert.Equal(ClickConfig.Default.MerchantApiUrl, loader.Load().MerchantApiUrl);
            Assert.Equal(ClickConfig.Default.MerchantApiUrl, File.ReadAllText(configFile).FromXml<ClickConfig>().MerchantApiUrl);
        }

        [Fact]
        public void PluginConfigIsLoggedOnFirstLoadAndOnceWhenChanged()
        {
            var loader = new IxtanoPluginConfigLoader();
            loader.Load();
            loader.Load();
            harness.Write("ixtano_plugin_config.xml", new IxtanoPluginConfig { WaitingForPaymentInMinutes = 10, DeliveryWaitingForPaymentInMinutes = 1 });
            loader.Load();
            loader.Load();

            // Four loads with one change between them leave exactly one first-load line and one
            // change line, and the change line carries the new value 10.
            Assert.Single(harness.Pos.LogLines, line => line.StartsWith("INFO Загружен конфиг"));
            Assert.Contains("<WaitingForPaymentInMinutes>10<", Assert.Single(harness.Pos.LogLines, line => line.StartsWith("INFO Конфиг изменился")));
        }
    }
}
