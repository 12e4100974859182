/*
 * Loads IxtanoPluginConfig with its built-in defaults and logs the XML text on the first load and
 * whenever a later load differs. The last text is kept in the shared app cache. Every save is also
 * logged before the file is written.
 */
using System;
using LazyCache;
using Plugin.Ixtano.App.Extensions;
using Plugin.Ixtano.App.Models;
using Serilog;

namespace Plugin.Ixtano.App.Helpers.Config
{
    internal sealed class IxtanoPluginConfigLoader : BaseConfigLoader<IxtanoPluginConfig>
    {
        private const string prevConfigCacheKey = "PrevConfig";

        protected override string BaseConfigFileName => "base.ixtano_plugin_config.xml";

        protected override string ConfigFileName => "ixtano_plugin_config.xml";

        public override IxtanoPluginConfig GetDefaultConfig()
        {
            return IxtanoPluginConfig.Default;
        }

        public override IxtanoPluginConfig Load()
        {
            var config = base.Load();

            try
            {
                var configAsString = config.ToXml();
                var prevConfig = GetPrevConfig();
                // Nothing cached means this is the first load the cache has seen, so the text is
                // stored and logged as loaded.
                if (prevConfig == null)
                {
                    SetPrevConfig(configAsString);
                    Log.Information($"Загружен конфиг: {configAsString}");
                    return config;
                }

                // Because the XML texts are compared, any changed value, such as
                // WaitingForPaymentInMinutes going from 7 to 10, is logged once and becomes the
                // new baseline.
                if (prevConfig != configAsString)
                {
                    Log.Information($"Конфиг изменился: {configAsString}");
                    SetPrevConfig(configAsString);
                }
            }
            catch (Exception ex)
            {
                // A logging or cache failure only produces a warning, and the loaded config is
                // still returned.
                Log.Warning(ex, "Произошла незначительная ошибка при сравнении конфигов: {ErMsg}", ex.Message);
            }

            return config;
        }

        public override void Save(IxtanoPluginConfig config)
        {
            try
            {
                Log.Information($"Сохранен новый конфиг: {config.ToXml()}");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Произошла незначительная ошибка при логировании сохранении конфига: {ErMsg}", ex.Message);
            }

            // This also runs when base.Load falls back to a file or the defaults, because Load
            // calls the virtual Save.
            base.Save(config);
        }

        private void SetPrevConfig(string config)
        {
            PluginContext.AppCache.Add(prevConfigCacheKey, config);
        }

        private string GetPrevConfig()
        {
            if (PluginContext.AppCache.TryGetValue(prevConfigCacheKey, out string config))
            {
                return config;
            }

            return null;
        }
    }
}
